// Stand-in (Unity): IMGUI (GUI, GUILayout, GUILayoutUtility). Nothing is drawn: every control records its text
// with GUIHost, buttons/toggles/text fields answer the host's clicks and typing. Windows call their function at
// once; groups, scroll views and horizontal/vertical blocks pass through.
namespace UnityEngine
{
    public static class GUI
    {
        public delegate void WindowFunction(int id);

        static GUISkin defaultSkin, current;
        public static GUISkin skin
        {
            get => current ?? (current = defaultSkin ?? (defaultSkin = new GUISkin { name = "default" }));
            set => current = value;
        }
        public static Color color = new Color(1f, 1f, 1f, 1f);
        public static bool enabled = true;
        public static bool changed;

        internal static void ResetState()
        {
            current = null;
            color = new Color(1f, 1f, 1f, 1f);
            enabled = true;
            changed = false;
        }

        public static void Label(Rect position, string text) { GUIHost.Text(text); }
        public static void Label(Rect position, string text, GUIStyle style) { GUIHost.Text(text); }
        public static void Box(Rect position, string text) { GUIHost.Text(text); }
        public static void Box(Rect position, string text, GUIStyle style) { GUIHost.Text(text); }
        public static bool Button(Rect position, string text) => GUIHost.Control(text, false, false);
        public static bool Button(Rect position, string text, GUIStyle style) => GUIHost.Control(text, false, false);

        /// <summary>
        /// Nothing is drawn here, while Unity renders the texture into the rect.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }

        /// <summary>
        /// Dragging does nothing here, while Unity moves the window as the user drags it.
        /// </summary>
        public static void DragWindow() { }
        public static void DragWindow(Rect position) { }
        public static void BeginGroup(Rect position) { }
        public static void EndGroup() { }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption(GUILayoutOption.Kind.Width, width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption(GUILayoutOption.Kind.Height, height);
        public static GUILayoutOption MinHeight(float minHeight) => new GUILayoutOption(GUILayoutOption.Kind.MinHeight, minHeight);
        /// <summary>
        /// Place and Window read only Width, Height and MinHeight, so ExpandWidth has no effect
        /// here, unlike Unity's layout.
        /// </summary>
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption(GUILayoutOption.Kind.ExpandWidth, expand ? 1 : 0);

        // Calls the window function during the pass (so its content is recorded) and returns the rect,
        // sized by Width/Height options when given.
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options)
        {
            foreach (var o in options ?? new GUILayoutOption[0])
            {
                if (o.kind == GUILayoutOption.Kind.Width) screenRect.width = o.value;
                else if (o.kind == GUILayoutOption.Kind.Height) screenRect.height = o.value;
            }
            GUIHost.Line("== " + GUIHost.Plain(text) + " ==");
            bool wasEnabled = GUI.enabled;
            func?.Invoke(id);
            GUI.enabled = wasEnabled;
            return screenRect;
        }

        public static void Label(string text, params GUILayoutOption[] options) { GUIHost.Text(text); GUILayoutUtility.Place(options); }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { GUIHost.Text(text); GUILayoutUtility.Place(options); }
        public static void Label(Texture image, params GUILayoutOption[] options) { GUILayoutUtility.Place(options); }
        public static void Box(string text, params GUILayoutOption[] options) { GUIHost.Text(text); GUILayoutUtility.Place(options); }
        public static void Box(Texture image, params GUILayoutOption[] options) { GUILayoutUtility.Place(options); }

        public static bool Button(string text, params GUILayoutOption[] options)
        { GUILayoutUtility.Place(options); return GUIHost.Control(text, false, false); }
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        { GUILayoutUtility.Place(options); return GUIHost.Control(text, false, false); }

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        { GUILayoutUtility.Place(options); return GUIHost.Control(text, true, value) ? !value : value; }
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options)
        { GUILayoutUtility.Place(options); return GUIHost.Control(text, true, value) ? !value : value; }

        public static string TextField(string text, params GUILayoutOption[] options)
        { GUILayoutUtility.Place(options); return GUIHost.Field(text); }

        /// <summary>
        /// No gap is added, because this stub has no layout positions to shift.
        /// </summary>
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        /// <summary>
        /// The given position comes back unchanged, while Unity returns the position after the user
        /// scrolls.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
    }

    public static class GUILayoutUtility
    {
        // No real layout: every control gets a rect of its asked size (default 100 x 20) at the origin.
        static Rect last;

        internal static void Reset() { last = new Rect(0f, 0f, 0f, 0f); }

        internal static Rect Place(GUILayoutOption[] options, float width = 100f, float height = 20f)
        {
            foreach (var o in options ?? new GUILayoutOption[0])
            {
                if (o.kind == GUILayoutOption.Kind.Width) width = o.value;
                else if (o.kind == GUILayoutOption.Kind.Height) height = o.value;
                else if (o.kind == GUILayoutOption.Kind.MinHeight && height < o.value) height = o.value;
            }
            return last = new Rect(0f, 0f, width, height);
        }

        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => Place(options, width, height);
        public static Rect GetLastRect() => last;
    }
}
