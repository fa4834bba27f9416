// Stand-in for Unity's engine (UnityEngine.SceneManagement): the namespace the plug-in imports; scenes are
// changed by the host (Host.DestroyScene).
namespace UnityEngine.SceneManagement {
    public static class SceneManager { }
}
