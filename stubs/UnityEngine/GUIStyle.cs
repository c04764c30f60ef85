// Stand-in (Unity): IMGUI styles, skin, content, layout options, Event and GUIUtility. Values are kept; nothing is drawn.
namespace UnityEngine
{
    public class GUIStyleState
    {
        public Color textColor = new Color(1f, 1f, 1f, 1f);
        public Texture2D background;
    }

    public class GUIStyle
    {
        public string name = "";
        public GUIStyleState normal = new GUIStyleState();
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap;
        public bool richText = true;
        public TextClipping clipping;

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name;
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; clipping = other.clipping;
        }
        internal GUIStyle(string name, TextAnchor alignment, bool wordWrap)
        {
            this.name = name; this.alignment = alignment; this.wordWrap = wordWrap;
        }

        static readonly GUIStyle noneStyle = new GUIStyle("none", TextAnchor.UpperLeft, false);
        public static GUIStyle none => noneStyle;
    }

    // Unity's GUISkin is a ScriptableObject; here a plain holder of the styles the mod reads.
    public class GUISkin
    {
        public string name = "";
        public GUIStyle label = new GUIStyle("label", TextAnchor.UpperLeft, true);
        public GUIStyle button = new GUIStyle("button", TextAnchor.MiddleCenter, false);
        public GUIStyle toggle = new GUIStyle("toggle", TextAnchor.UpperLeft, false);
        public GUIStyle box = new GUIStyle("box", TextAnchor.UpperCenter, false);
        public GUIStyle textField = new GUIStyle("textfield", TextAnchor.UpperLeft, false);
        public GUIStyle window = new GUIStyle("window", TextAnchor.UpperCenter, false);
    }

    public class GUIContent
    {
        public string text = "";
        public Texture image;
        public string tooltip = "";
        public GUIContent() { }
        public GUIContent(string text) { this.text = text ?? ""; }
        public GUIContent(Texture image) { this.image = image; }
        public GUIContent(string text, Texture image) { this.text = text ?? ""; this.image = image; }
        public GUIContent(string text, string tooltip) { this.text = text ?? ""; this.tooltip = tooltip ?? ""; }
    }

    public sealed class GUILayoutOption
    {
        internal enum Kind { Width, Height, MinWidth, MinHeight, MaxWidth, MaxHeight, ExpandWidth, ExpandHeight }
        internal readonly Kind kind;
        internal readonly float value;
        internal GUILayoutOption(Kind kind, float value) { this.kind = kind; this.value = value; }
    }

    /// <summary>
    /// This stub keeps only the type, mouse position, button and click count of Unity's Event. Key
    /// codes, characters, modifiers and scroll delta are absent.
    /// </summary>
    public class Event
    {
        public EventType type = EventType.Repaint;
        public Vector2 mousePosition;
        public int button;
        public int clickCount;

        static Event cur = new Event();
        /// <summary>
        /// This stub never returns null: it starts as a Repaint event, and assigning null stores a
        /// fresh Event. Unity's Event.current, by contrast, is null outside GUI callbacks.
        /// </summary>
        public static Event current { get => cur; set => cur = value ?? new Event(); }
        public void Use() { type = EventType.Used; }
    }

    public static class GUIUtility
    {
        // 0 while no text field has the keyboard (the host's typing goes straight into the field).
        public static int keyboardControl;
    }
}
