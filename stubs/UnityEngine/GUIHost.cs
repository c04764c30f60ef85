// Stand-in (Unity): the host side of the IMGUI stand-in. Each OnGUI pass (EngineHost: BeginPass, every OnGUI,
// EndPass) records the text it draws; the host clicks buttons/toggles and types into text fields for the next pass.
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public static class GUIHost
    {
        static readonly List<string> queuedClicks = new List<string>(), queuedTypes = new List<string>();
        static readonly List<string> armedClicks = new List<string>(), armedTypes = new List<string>();
        static List<string> lines;
        static int unlabeled;
        static readonly Regex tags = new Regex(@"</?(b|i|color|size|material|quad)(=[^>]*)?>");

        public static bool InPass => lines != null;

        // All text drawn by the last finished pass, one item a line: labels and boxes as their text (rich-text
        // tags removed), window titles as "== title ==", buttons as "[label]" (unlabeled ones "[#n]"), toggles as
        // "[label] (on)" / "[label] (off)", text fields as "{text}"; disabled controls get " (disabled)".
        public static string LastPassText { get; private set; } = "";

        // Clicks a button or toggle on the next pass: by its label (exact, or with rich-text tags removed and
        // trimmed), or "#n" = the n-th (from 1) unlabeled button/toggle of the pass. Each call clicks one control.
        public static void Click(string labelOrHashN) { if (labelOrHashN != null) queuedClicks.Add(labelOrHashN); }

        // The next text field drawn in the next pass takes this text (replacing its value); several calls fill
        // successive fields.
        public static void Type(string text) { queuedTypes.Add(text ?? ""); }

        public static void BeginPass()
        {
            lines = new List<string>();
            unlabeled = 0;
            armedClicks.Clear(); armedClicks.AddRange(queuedClicks); queuedClicks.Clear();
            armedTypes.Clear(); armedTypes.AddRange(queuedTypes); queuedTypes.Clear();
            GUI.ResetState();
            GUILayoutUtility.Reset();
            var e = new Event { type = EventType.Repaint };
            var m = Input.mousePosition;
            e.mousePosition = new Vector2(m.x, Screen.height - m.y);
            Event.current = e;
        }

        public static void EndPass()
        {
            if (lines == null) return;
            foreach (var c in armedClicks) lines.Add("! click \"" + c + "\" found no enabled button");
            foreach (var t in armedTypes) lines.Add("! typed \"" + t + "\" found no text field");
            armedClicks.Clear(); armedTypes.Clear();
            var sb = new StringBuilder();
            foreach (var l in lines) sb.Append(l).Append('\n');
            LastPassText = sb.ToString();
            lines = null;
        }

        internal static string Plain(string s) => s == null ? "" : tags.Replace(s, "").Replace("\r", "").Replace('\n', ' ').Trim();

        internal static void Text(string s)
        {
            if (lines == null) return;
            s = Plain(s);
            if (s.Length > 0) lines.Add(s);
        }

        internal static void Line(string s) { if (lines != null) lines.Add(s); }

        // A button or toggle: records it and says whether the host clicked it in this pass.
        internal static bool Control(string label, bool toggle, bool on)
        {
            if (lines == null) return false;
            string plain = Plain(label);
            string id = plain.Length > 0 ? plain : "#" + (++unlabeled);
            bool enabled = GUI.enabled;
            lines.Add("[" + id + "]" + (toggle ? (on ? " (on)" : " (off)") : "") + (enabled ? "" : " (disabled)"));
            if (!enabled) return false;
            for (int i = 0; i < armedClicks.Count; i++)
            {
                string c = armedClicks[i];
                if (c == id || c == label || Plain(c) == plain && plain.Length > 0)
                {
                    armedClicks.RemoveAt(i);
                    Event.current.clickCount = 1;
                    GUI.changed = true;
                    return true;
                }
            }
            return false;
        }

        internal static string Field(string text)
        {
            if (lines == null) return text;
            if (GUI.enabled && armedTypes.Count > 0)
            {
                text = armedTypes[0];
                armedTypes.RemoveAt(0);
                GUI.changed = true;
            }
            lines.Add("{" + text + "}" + (GUI.enabled ? "" : " (disabled)"));
            return text;
        }
    }
}
