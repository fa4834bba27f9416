// Stand-in for Unity's uGUI (UnityEngine.UI, Canvas) and TextMeshPro (TMPro): plain holders for the members the plug-in reads;
// a root overlay canvas covers the screen.
namespace UnityEngine {
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    public sealed class Canvas : Behaviour {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }

        // Before each frame a root overlay canvas covers the screen (in pixels), so its children follow their anchors.
        internal static void FitScreen() {
            foreach (Canvas canvas in Object.FindObjectsOfType<Canvas>()) {
                RectTransform rect = canvas.transform as RectTransform;
                if (canvas.renderMode != RenderMode.ScreenSpaceOverlay || rect == null || rect.parent != null) continue;
                rect.sizeDelta = new Vector2(Screen.width, Screen.height);
                rect.position = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
            }
        }
    }

    public sealed class CanvasRenderer : Component {
        Color tint = Color.white;
        public Color GetColor() => tint;
        public void SetColor(Color color) { tint = color; }
    }
}

namespace UnityEngine.UI {
    public abstract class Graphic : MonoBehaviour {
        public virtual Color color { get; set; } = Color.white;

        public CanvasRenderer canvasRenderer {
            get {
                CanvasRenderer renderer = GetComponent<CanvasRenderer>();
                return renderer != null ? renderer : gameObject.AddComponent<CanvasRenderer>();
            }
        }

        public virtual Texture mainTexture => Texture2D.whiteTexture;
    }

    public class Image : Graphic {
        Sprite overridden;

        public Sprite sprite { get; set; }
        public Sprite overrideSprite { get => overridden != null ? overridden : sprite; set => overridden = value; }

        public override Texture mainTexture => overrideSprite != null && overrideSprite.texture != null ? overrideSprite.texture : Texture2D.whiteTexture;
    }

    public class InputField : MonoBehaviour {
        public string text { get; set; } = "";
        /// <summary>
        /// isFocused is never set in this stub, so it is always false here and in TMP_InputField,
        /// unlike Unity, where it is true while the field has focus.
        /// </summary>
        public bool isFocused { get; private set; }
    }

    public class Slider : MonoBehaviour {
        float current;

        public float minValue { get; set; }
        public float maxValue { get; set; } = 1f;
        /// <summary>
        /// Setting value here never notifies anyone, just like SetValueWithoutNotify, unlike Unity,
        /// whose value setter also invokes onValueChanged.
        /// </summary>
        public float value { get => current; set => SetValueWithoutNotify(value); }

        public void SetValueWithoutNotify(float input) { current = Mathf.Clamp(input, minValue, maxValue); }
    }
}

namespace TMPro {
    public class TMP_InputField : UnityEngine.MonoBehaviour {
        public string text { get; set; } = "";
        public bool isFocused { get; private set; }
    }
}
