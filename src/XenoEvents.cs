using System;
using System.Collections.Generic;

namespace Daltarex
{
    /// <summary>An achievement passed to listeners of <see cref="XenoEvents.OnAchievement"/>.</summary>
    public class XenoAchievementEvent
    {
        public XenoAchievement kind;
        public bool firstEver;
        public bool newToSave;
        public string subject = "";
        public string body = "";
        public readonly List<ProtoCrewMember> crew = new List<ProtoCrewMember>();

        public override string ToString()
        {
            List<string> names = new List<string>();
            // Null crew entries are skipped; an empty list prints "nobody".
            foreach (ProtoCrewMember pcm in crew)
                if (pcm != null)
                    names.Add(pcm.name);
            return kind + " '" + subject + "' on " + body + (firstEver ? " [world first]" : "") + (newToSave ? " [new]" : "") + " by " + (names.Count == 0 ? "nobody" : string.Join(", ", names.ToArray()));
        }
    }

    /// <summary>
    /// Achievements for other mods (and anything else) to listen to. Each listener is called in turn; one that
    /// throws is logged and the remaining listeners still run.
    /// </summary>
    public static class XenoEvents
    {
        public static event Action<XenoAchievementEvent> OnAchievement;

        internal static void Fire(XenoAchievementEvent e)
        {
            // Logged even when nobody listens.
            XenoLog.Dbg("Achievement: " + e);
            if (OnAchievement == null)
                return;
            // Each listener is called on its own, because invoking the combined delegate would
            // stop at the first exception.
            foreach (Action<XenoAchievementEvent> a in OnAchievement.GetInvocationList())
            {
                try
                {
                    a(e);
                }
                catch (Exception ex)
                {
                    XenoLog.Error("Achievement listener failed: " + ex);
                }
            }
        }
    }
}
