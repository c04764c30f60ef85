/*
 * Keeps per-language learning progress in a scenario module that exists in every game, with one
 * record per language name. The static Instance gives other code access while the scenario is
 * alive. Records are saved as LANGUAGE nodes and rebuilt from them on load.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Daltarex
{
    public class LanguageRecord
    {
        public string id;
        /// <summary>Comprehension points gathered so far.</summary>
        public float points;
        public int sessionsToday;
        public int sessions;
        public int stageReached = -1;
        public double day = -1;
        public string firstSpeaker = "";
        /// <summary>
        /// Kept in memory only: OnSave does not write it, so it starts empty after each load.
        /// </summary>
        public readonly HashSet<int> spokeToday = new HashSet<int>();
    }

    [KSPScenario(ScenarioCreationOptions.AddToAllGames,
        GameScenes.SPACECENTER, GameScenes.FLIGHT, GameScenes.TRACKSTATION, GameScenes.EDITOR)]
    public class XenoLinguistics : ScenarioModule
    {
        public readonly Dictionary<string, LanguageRecord> Records = new Dictionary<string, LanguageRecord>();

        public static XenoLinguistics Instance { get; private set; }

        public override void OnAwake()
        {
            base.OnAwake();
            Instance = this;
        }

        private void OnDestroy()
        {
            // The reference is cleared only if it still points to this object, so a newer instance
            // that has already replaced it stays in place.
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Creates and stores an empty record on first use, so the caller always receives a record
        /// it can change.
        /// </summary>
        public LanguageRecord Rec(LanguageDef d)
        {
            if (!Records.TryGetValue(d.name, out var rec))
            {
                rec = new LanguageRecord { id = d.name };
                Records[d.name] = rec;
            }
            return rec;
        }

        /// <summary>
        /// Unlike Rec, this reads without adding a record; an unknown language has 0 points.
        /// </summary>
        public float Points(LanguageDef d) => Records.TryGetValue(d.name, out var rec) ? rec.points : 0;

        /// <summary>
        /// Clears all records first, so only saved languages remain. Nodes without an id are
        /// skipped, and when two nodes share an id, the later one wins.
        /// </summary>
        public override void OnLoad(ConfigNode node)
        {
            Records.Clear();
            foreach (var n in node.GetNodes("LANGUAGE"))
            {
                var rec = new LanguageRecord { id = n.GetValue("id") };
                if (string.IsNullOrEmpty(rec.id)) continue;
                n.TryGetValue("points", ref rec.points);
                n.TryGetValue("stageReached", ref rec.stageReached);
                n.TryGetValue("day", ref rec.day);
                n.TryGetValue("sessionsToday", ref rec.sessionsToday);
                n.TryGetValue("sessions", ref rec.sessions);
                rec.firstSpeaker = n.GetValue("firstSpeaker") ?? "";
                Records[rec.id] = rec;
            }
        }

        public override void OnSave(ConfigNode node)
        {
            foreach (var rec in Records.Values)
            {
                var n = node.AddNode("LANGUAGE");
                n.AddValue("id", rec.id);
                n.AddValue("points", rec.points);
                n.AddValue("stageReached", rec.stageReached);
                n.AddValue("day", rec.day);
                n.AddValue("sessionsToday", rec.sessionsToday);
                n.AddValue("sessions", rec.sessions);
                n.AddValue("firstSpeaker", rec.firstSpeaker);
            }
        }
    }
}
