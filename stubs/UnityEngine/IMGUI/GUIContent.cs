// Stand-in for Unity's engine (UnityEngine): GUIContent, the text/image/tooltip a control shows.
namespace UnityEngine
{
    /// <summary>
    /// Unity's constructors taking a Texture or another GUIContent are absent here.
    /// </summary>
    public class GUIContent
    {
        static readonly GUIContent s_None = new GUIContent("");
        string m_Text = "", m_Tooltip = "";

        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }

        public static GUIContent none { get { return s_None; } }

        public string text { get { return m_Text; } set { m_Text = value ?? ""; } }
        public Texture image { get; set; }
        public string tooltip { get { return m_Tooltip; } set { m_Tooltip = value ?? ""; } }
    }
}
