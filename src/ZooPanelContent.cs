using System.Collections.Generic;
using UnityEngine;

namespace Daltarex {
// What a panel actually renders, as data the window can cache. Caching this instead of the facts string is
// what makes the UI cheap: the facts string embeds live numbers (timers) and shifts frame to frame, so it could
// never be compared.
public class ZooPanelContent
{
    public string kicker = "", title = "", subtitle = "", notes = "", notesLabel = "", badge = "";
    public Texture2D portrait;
    public Color accent = new Color(0.25f, 0.5f, 0.38f), badgeColor = new Color(0.75f, 0.15f, 0.1f);
    public readonly List<KeyValuePair<string, string>> facts = new List<KeyValuePair<string, string>>();
    public int pips = -1, pipMax = 3;
    public string pipLabel = "";
    public bool bigQuestion, greyed;
    public string footer = "";

    /// <summary>
    /// Two panels with equal keys render identically as far as the fields included here go; reuse
    /// the cached panel while the key is unchanged.
    /// </summary>
    public string Key()
    {
        var s = new System.Text.StringBuilder();
        s.Append(kicker).Append('|').Append(title).Append('|').Append(subtitle).Append('|')
         .Append(notes).Append('|').Append(badge).Append('|').Append(pips).Append(pipLabel).Append('|')
         .Append(portrait != null ? portrait.GetInstanceID() : 0).Append(greyed).Append(accent).Append(footer);
        // Facts are appended in order, so reordering facts changes the key even with the same
        // pairs.
        foreach (var f in facts) s.Append('|').Append(f.Key).Append('=').Append(f.Value);
        return s.ToString();
    }
}
} // namespace Daltarex
