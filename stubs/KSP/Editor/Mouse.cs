// Stand-in for the game's assembly (Assembly-CSharp): the part under the pointer and the hangar's flag.
using UnityEngine;

public static class Mouse {
    // The game sets this from its own raycast each frame; the host sets it when it points at a part.
    public static Part HoveredPart;
}

public class EditorBackgroundFlag : MonoBehaviour {
    public MeshRenderer flagMeshRenderer;
    public SkinnedMeshRenderer skinnedMeshRender;
}
