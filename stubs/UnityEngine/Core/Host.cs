// Stand-in for Unity's engine (UnityEngine): the public hooks the start program and the tests use to run
// the engine: one frame at a time in Unity's order, input, quit, scene change and reset.
using System;

namespace UnityEngine {
    public static class Host {
        // Raised by Application.Quit; QuitRequested stays set until Reset.
        public static event Action Quit;
        public static bool QuitRequested { get; private set; }

        // Raised each frame after LateUpdate and before the IMGUI pass, where Unity renders the cameras.
        public static event Action Render;

        // Every Debug line as (kind, text); kind is Log, Warning, Error or Exception.
        public static event Action<string, string> Logged;

        static bool InFrame;

        // One frame: time (1/60 s), queued input, Start, FixedUpdate, Update, coroutines, LateUpdate, Render,
        // the IMGUI pass (OnGUI once per event), WaitForEndOfFrame coroutines, then the queued destroys.
        public static void Frame() {
            if (InFrame) throw new InvalidOperationException("Host.Frame is already running.");
            InFrame = true;
            try {
                EngineCore.RunFrame();
            } finally {
                InFrame = false;
            }
        }

        // Input is queued and applied at the start of the next frames: a key or button changes at most once a
        // frame (down and up queued together span two frames); a pointer move after a button change waits a frame.
        public static void KeyDown(KeyCode key) { Input.Enqueue(new Input.Queued { kind = Input.QueuedKind.Key, key = key, down = true }); }
        public static void KeyUp(KeyCode key) { Input.Enqueue(new Input.Queued { kind = Input.QueuedKind.Key, key = key, down = false }); }
        public static void MouseButton(int button, bool down) { Input.Enqueue(new Input.Queued { kind = Input.QueuedKind.Key, key = Input.MouseKey(button), down = down }); }
        // Screen position with Unity's bottom-left origin.
        public static void MouseMove(Vector2 screenPos) { Input.Enqueue(new Input.Queued { kind = Input.QueuedKind.Move, value = screenPos }); }
        // Input.mouseScrollDelta for one frame (y > 0 scrolls up).
        public static void MouseScroll(Vector2 delta) { Input.Enqueue(new Input.Queued { kind = Input.QueuedKind.Scroll, value = delta }); }

        // Scene change: destroys now every root object not kept by DontDestroyOnLoad or HideFlags.DontSave.
        public static void DestroyScene() { EngineCore.DestroyScene(false); }

        // Back to a fresh engine (for tests): destroys every object, clears input, time, focus and quit.
        public static void Reset() {
            EngineCore.Reset();
            Input.Reset();
            Time.Reset();
            Application.isFocused = true;
            Screen.SetResolution(1920, 1080, FullScreenMode.FullScreenWindow, 0);
            QuitRequested = false;
        }

        internal static void RequestQuit() {
            QuitRequested = true;
            Quit?.Invoke();
        }

        internal static void OnRender() {
            try {
                Render?.Invoke();
            } catch (Exception e) {
                Debug.LogException(e);
            }
        }

        internal static void OnLogged(string kind, string text) { Logged?.Invoke(kind, text); }
    }
}
