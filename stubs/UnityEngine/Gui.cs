// Stand-in for the Unity engine: immediate-mode GUI (GUI.Label records what was drawn into
// EngineHost.GuiLabels), styles, textures, shaders and materials as plain holders; only the
// members the mod calls.
namespace UnityEngine
{
    public static class GUI
    {
        public static Color color { get; set; } = Color.white;
        public static GUISkin skin { get; } = new GUISkin();
        /// <summary>
        /// Nothing is drawn and the rect and style are ignored; the text is only appended to
        /// EngineHost.GuiLabels.
        /// </summary>
        public static void Label(Rect position, string text) => EngineHost.GuiLabels.Add(text ?? "");
        public static void Label(Rect position, string text, GUIStyle style) => EngineHost.GuiLabels.Add(text ?? "");
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
    }

    public sealed class GUIStyleState
    {
        public Color textColor { get; set; } = Color.white;
        public Texture2D background { get; set; }
    }

    public sealed class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            normal.textColor = other.normal.textColor;
            normal.background = other.normal.background;
        }
        public int fontSize { get; set; }
        public GUIStyleState normal { get; } = new GUIStyleState();

        // Plausible size: an average glyph is ~0.55 em wide and a line ~1.3 em tall (default 13 px).
        public Vector2 CalcSize(GUIContent content)
        {
            float em = fontSize > 0 ? fontSize : 13;
            return new Vector2((content?.text?.Length ?? 0) * em * 0.55f, em * 1.3f);
        }
    }

    public sealed class GUIContent
    {
        public string text { get; set; }
        public GUIContent(string text) { this.text = text; }
    }

    public enum TextureFormat { RGBA32 = 4 }

    public class Texture2D : Object
    {
        readonly Color[] m_Pixels;
        readonly int m_Width;
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            m_Width = width;
            m_Pixels = new Color[width * height];
        }
        public void SetPixel(int x, int y, Color color) => m_Pixels[y * m_Width + x] = color;
        /// <summary>
        /// Empty here, whereas Unity uploads the pixels to the GPU.
        /// </summary>
        public void Apply() { }
    }

    public class Shader : Object
    {
        public bool isSupported => true;
        /// <summary>
        /// Unity returns null for an unknown shader name; this stub returns a new shader for any
        /// non-empty name.
        /// </summary>
        public static Shader Find(string name) => string.IsNullOrEmpty(name) ? null : new Shader { name = name };
    }

    public class Material : Object
    {
        public Shader shader { get; set; }
        public Color color { get; set; } = Color.white;
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
    }
}
