using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Daltarex
{
    /// <summary>One stage of a language: a range of comprehension in which the kerbal can understand a
    /// little more of what the natives say, and what that unlocks.</summary>
    public class LanguageStage
    {
        public string name, displayName;
        /// <summary>Comprehension threshold: the stage opens once the player has this many points.</summary>
        public float at;
        /// <summary>One-off science the first time this stage is reached.</summary>
        public float science;
        /// <summary>Minimum experience level needed for this stage.</summary>
        public int minLevel;
        /// <summary>Needs a settlement of the speakers to have been surveyed.</summary>
        public bool requiresSurvey;
        /// <summary>Evidence this stage adds for each of its evidenceFor targets once reached.</summary>
        public int evidence = 1;
        /// <summary>Conclusions this stage counts as evidence for.</summary>
        public string[] evidenceFor = new string[0];

        /// <summary>Good given when the stage is reached, `giftCount` of them.</summary>
        public string gift;
        public int giftCount = 1;

        public string text = "";

        /// <summary>Native/English pairs understood from this stage on.</summary>
        public readonly List<KeyValuePair<string, string>> phrases = new List<KeyValuePair<string, string>>();
    }

    /// <summary>A native language as the player learns it. The speakers are lifeforms: the language exists
    /// where those lifeforms live, and each stage hands over a little more of it.</summary>
    public class LanguageDef
    {
        /// <summary>
        /// `body` is matched against both name and bodyName. If nothing matches, Load falls back to
        /// the first speaker's body.
        /// </summary>
        public string name, displayName, body;
        public CelestialBody celestialBody;
        public string description = "";
        /// <summary>Names of the lifeforms that speak the language.</summary>
        public string[] speakers = new string[0];
        public readonly List<LifeformDef> speakerDefs = new List<LifeformDef>();

        /// <summary>Trait of a trained linguist, "Scientist" by default.</summary>
        public string requiredTrait = "Scientist";
        /// <summary>Seconds of sustained conversation per session.</summary>
        public float sessionTime = 45f;
        /// <summary>Comprehension one session is worth.</summary>
        public float pointsPerSession = 2.5f;
        /// <summary>How close a kerbal must be to a speaker (m).</summary>
        public float range = 12f;
        /// <summary>How close holding one of a speaking lifeform counts as having it in conversation (m).</summary>
        public float holdRange = 18f;
        /// <summary>Falloff for repeated sessions.</summary>
        public float repeatFactor = 0.5f;
        /// <summary>Sessions allowed per local day.</summary>
        public int sessionsPerDay = 3;

        public readonly List<LanguageStage> stages = new List<LanguageStage>();

        public bool SpokenBy(LifeformDef l) => l != null && speakerDefs.Contains(l);

        /// <summary>The highest stage whose threshold `points` has reached, or -1.</summary>
        public int StageAt(float points)
        {
            // This relies on stages being sorted by ascending `at`, which Load does. The 0.001
            // tolerance lets 9.9995 points reach a stage at 10. Below the first threshold the
            // result is -1.
            int n = -1;
            for (int i = 0; i < stages.Count; i++)
                if (points >= stages[i].at - 0.001f) n = i;
            return n;
        }

        /// <summary>The local day index (for the per-day session cap), using a 6-hour day when the body
        /// gives none.</summary>
        public double DayIndex(double ut)
        {
            // With no usable body day, 6 h (21600 s) applies, so ut 50000 falls on day 2.
            double len = celestialBody != null && celestialBody.solarDayLength > 1 ? celestialBody.solarDayLength : 21600;
            return Math.Floor(ut / len);
        }
    }

    /// <summary>Languages from the XENO_LANGUAGE configs.</summary>
    public static class XenoLanguages
    {
        public static readonly Dictionary<string, LanguageDef> All = new Dictionary<string, LanguageDef>();

        /// <summary>The language the natives of this lifeform speak, if any.</summary>
        public static LanguageDef For(LifeformDef l)
        {
            // Only the first language found that lists the lifeform is returned.
            if (l == null) return null;
            foreach (var d in All.Values)
                if (d.SpokenBy(l)) return d;
            return null;
        }

        /// <summary>
        /// Speakers are resolved against XenoDatabase.Lifeforms, so those must already be loaded.
        /// Languages with no loaded speakers or no stages are dropped. A later config with the same
        /// name replaces an earlier one.
        /// </summary>
        public static void Load()
        {
            All.Clear();
            if (GameDatabase.Instance == null) return;

            foreach (var cfg in GameDatabase.Instance.GetConfigs("XENO_LANGUAGE"))
            {
                var node = cfg.config;
                var d = new LanguageDef
                {
                    name = node.GetValue("name"),
                    body = node.GetValue("body"),
                };
                if (string.IsNullOrEmpty(d.name))
                {
                    XenoLog.Warn("XENO_LANGUAGE without a name in " + cfg.url);
                    continue;
                }
                d.displayName = node.GetValue("displayName") ?? d.name;
                d.description = node.GetValue("description") ?? "";
                // Speakers are separated by commas or semicolons, and blanks around names are
                // trimmed.
                d.speakers = (node.GetValue("speakers") ?? "").Split(new[] { ',', ';' },
                    StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToArray();
                d.requiredTrait = node.GetValue("requiredTrait") ?? d.requiredTrait;
                // TryGetValue leaves the field's default when the key is absent or unparsable.
                node.TryGetValue("sessionTime", ref d.sessionTime);
                node.TryGetValue("pointsPerSession", ref d.pointsPerSession);
                node.TryGetValue("sessionsPerDay", ref d.sessionsPerDay);
                node.TryGetValue("range", ref d.range);
                node.TryGetValue("holdRange", ref d.holdRange);
                node.TryGetValue("repeatFactor", ref d.repeatFactor);

                foreach (var sn in node.GetNodes("STAGE"))
                {
                    var s = new LanguageStage { name = sn.GetValue("name") };
                    s.displayName = sn.GetValue("displayName") ?? s.name;
                    s.text = sn.GetValue("text") ?? "";
                    sn.TryGetValue("at", ref s.at);
                    sn.TryGetValue("science", ref s.science);
                    sn.TryGetValue("minLevel", ref s.minLevel);
                    sn.TryGetValue("requiresSurvey", ref s.requiresSurvey);
                    sn.TryGetValue("evidence", ref s.evidence);
                    s.gift = sn.GetValue("gift");
                    sn.TryGetValue("giftCount", ref s.giftCount);
                    string ev = sn.GetValue("evidenceFor");
                    if (!string.IsNullOrEmpty(ev))
                        s.evidenceFor = ev.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                            .Select(x => x.Trim()).ToArray();
                    foreach (string p in sn.GetValues("phrase"))
                    {
                        // A phrase reads "native|English", split at the first bar. Without a bar
                        // the English side is empty.
                        int bar = p.IndexOf('|');
                        if (bar < 0) s.phrases.Add(new KeyValuePair<string, string>(p.Trim(), ""));
                        else s.phrases.Add(new KeyValuePair<string, string>(p.Substring(0, bar).Trim(),
                            p.Substring(bar + 1).Trim()));
                    }
                    d.stages.Add(s);
                }
                // StageAt depends on this ascending order. Stages with equal thresholds may end up
                // in either order.
                d.stages.Sort((a, b) => a.at.CompareTo(b.at));

                foreach (string sp in d.speakers)
                {
                    if (XenoDatabase.Lifeforms.TryGetValue(sp, out var lf)) d.speakerDefs.Add(lf);
                    else XenoLog.Info("Language " + d.name + ": speaker '" + sp + "' not loaded");
                }
                if (d.speakerDefs.Count == 0)
                {
                    XenoLog.Info("Language " + d.name + " skipped: no speakers loaded");
                    continue;
                }
                if (d.stages.Count == 0)
                {
                    XenoLog.Warn("Language " + d.name + " has no STAGEs");
                    continue;
                }
                d.celestialBody = FlightGlobals.Bodies != null
                    ? FlightGlobals.Bodies.FirstOrDefault(b => b.name == d.body || b.bodyName == d.body) : null;
                if (d.celestialBody == null) d.celestialBody = d.speakerDefs[0].celestialBody;

                All[d.name] = d;
            }
            if (All.Count > 0) XenoLog.Info("Languages: " + string.Join(", ", All.Keys.ToArray()));
        }

        /// <summary>Evidence the mission has accumulated toward a conclusion: its language progress,
        /// stage by stage, counting the stages it has passed into.</summary>
        public static int EvidenceFor(string target)
        {
            // Evidence is derived from current points rather than stageReached. If points reach
            // stage 2 and stages 0 and 2 list the target with evidence 1 and 2, the total is 3.
            var rec = XenoLinguistics.Instance;
            if (rec == null || string.IsNullOrEmpty(target)) return 0;
            int total = 0;
            foreach (var d in All.Values)
            {
                int top = d.StageAt(rec.Points(d));
                for (int i = 0; i <= top; i++)
                    if (Array.IndexOf(d.stages[i].evidenceFor, target) >= 0) total += d.stages[i].evidence;
            }
            return total;
        }

        /// <summary>True once a lair whose residents or flocks speak this language has been surveyed.</summary>
        public static bool SettlementSurveyed(LanguageDef d)
        {
            var scen = XenoScenario.Instance;
            if (scen == null) return false;
            foreach (var lair in XenoDatabase.Lairs.Values)
            {
                bool with = d.SpokenBy(lair.residentDef) || d.SpokenBy(lair.flockDef)
                    || lair.flocks.Any(f => d.SpokenBy(f.def));
                if (!with) continue;
                // A lair counts as surveyed once its saved record names a surveyor.
                if (scen.Lairs.TryGetValue(lair.name, out var rec) && !string.IsNullOrEmpty(rec.surveyedBy))
                    return true;
            }
            return false;
        }
    }
}
