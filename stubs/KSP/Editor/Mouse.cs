// Stand-in for the game's assembly (Assembly-CSharp): the part under the pointer and the hangar's flag.
using UnityEngine;

public static class Mouse {
    // The part under the pointer: the editor sets it from its own ray each frame.
    public static Part HoveredPart;
}

public class EditorBackgroundFlag : MonoBehaviour {
    public MeshRenderer flagMeshRenderer;
    public SkinnedMeshRenderer skinnedMeshRender;
}
