/*
 * Keeps the per-save xenobiology state of a Kerbal Space Program game: discovered species, studied
 * fossils and sites, lairs, analyses, extinctions, kills, hive damage and per-kerbal service
 * records, all read from and written to the scenario's ConfigNode. The Record* methods change
 * these collections, credit the crew that ResolveCrew finds, and queue or fire achievement events.
 * Most of them then call Recompute. Recompute rebuilds clade and panspermia scores from the
 * database and other evidence sources, announces newly revealed states, raises OnKnowledgeChanged
 * and flushes the queued events. The saved announced set keeps each reveal from being announced
 * more than once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Daltarex
{
    /// <summary>
    /// Per-save state.  Stores only what the player has actually discovered or studied;
    /// everything else about a world's life is resolved lazily from the database, so
    /// the save stays tiny no matter how much content is installed.
    /// </summary>
    [KSPScenario(ScenarioCreationOptions.AddToAllGames, GameScenes.FLIGHT, GameScenes.SPACECENTER, GameScenes.TRACKSTATION, GameScenes.EDITOR)]
    public class XenoScenario : ScenarioModule
    {
        /// <summary>
        /// Set in OnAwake and cleared in OnDestroy. While it is null, the static helpers return
        /// false or 0 instead of touching any state.
        /// </summary>
        public static XenoScenario Instance { get; private set; }

        /// <summary>
        /// Keyed by lifeform name, and a key being present means the species is discovered. Each
        /// value holds the first sighting time, the observer, the biome and the observation count.
        /// </summary>
        public readonly Dictionary<string, SpeciesRecord> Species = new Dictionary<string, SpeciesRecord>();
        /// <summary>
        /// Keyed by fossil name, and a key being present means the fossil has been studied at least
        /// once. FossilEvidenceFor only counts fossils that appear here.
        /// </summary>
        public readonly Dictionary<string, FossilRecord> Fossils = new Dictionary<string, FossilRecord>();
        /// <summary>
        /// Site ids come from RecordFossil and are saved as plain "site" values.
        /// </summary>
        public readonly HashSet<string> StudiedSites = new HashSet<string>();
        /// <summary>
        /// Keyed by lair id. BackfillRecords reads surveyedBy from here to credit kerbals when
        /// rebuilding records.
        /// </summary>
        public readonly Dictionary<string, LairRecord> Lairs = new Dictionary<string, LairRecord>();
        /// <summary>Why each id is extinct, keyed by species id.</summary>
        public readonly Dictionary<string, ExtinctionRecord> Extinct = new Dictionary<string, ExtinctionRecord>();
        /// <summary>Recorded kills per target id (plus "hive:&lt;name&gt;" entries).</summary>
        public readonly Dictionary<string, int> Kills = new Dictionary<string, int>();
        /// <summary>Hives destroyed in the field.</summary>
        public readonly HashSet<string> DestroyedHives = new HashSet<string>();
        /// <summary>Damaged-but-alive travelling hives: last known HP keyed by hive id, so damage
        /// persists across visits. Destroyed hives live in DestroyedHives instead.</summary>
        public readonly Dictionary<string, float> DamagedHives = new Dictionary<string, float>();
        /// <summary>The hive's stored HP capped at <i>full</i>, or <i>full</i> if it has taken no damage.</summary>
        public float HiveHp(string id, float full) { float hp; return DamagedHives.TryGetValue(id, out hp) ? Mathf.Min(hp, full) : full; }
        /// <summary>
        /// HP of zero or below removes the entry, so HiveHp then reports full HP again. Example:
        /// SetHiveHp("h1", 40) makes HiveHp("h1", 100) return 40 and HiveHp("h1", 30) return 30.
        /// </summary>
        public void SetHiveHp(string id, float hp) { if (hp > 0f) DamagedHives[id] = hp; else DamagedHives.Remove(id); }

        /// <summary>
        /// Static, so callers need no instance. Outside a loaded game nothing counts as extinct,
        /// and a null id is never extinct.
        /// </summary>
        public static bool IsExtinct(string species)
        {
            return Instance != null && species != null && Instance.Extinct.ContainsKey(species);
        }

        /// <summary>Extinct in the wild with no survivor left in the Xenozoo.</summary>
        public static bool ExtinctEverywhere(string species)
        {
            // ZooScenario.LivingCount supplies the captive count. One living captive is enough to
            // make this false while IsExtinct stays true.
            return IsExtinct(species) && ZooScenario.LivingCount(species) == 0;
        }

        /// <summary>
        /// Kills also holds "hive:" keys written by HiveDestroyed. Returns 0 when no scenario is
        /// loaded or the id has never been killed.
        /// </summary>
        public static int KillCount(string species)
        {
            int k;
            return Instance != null && Instance.Kills.TryGetValue(species, out k) ? k : 0;
        }

        /// <summary>
        /// Marks the given species extinct, announces it and recomputes the reveal states.
        /// </summary>
        public void MarkExtinct(IEnumerable<string> species, string by, string message)
        {
            // any records whether at least one id was newly marked. Empty ids and ids that are
            // already extinct are skipped, so a repeat call neither re-stamps the time nor raises
            // OnExtinction again.
            bool any = false;
            foreach (string id in species)
            {
                if (string.IsNullOrEmpty(id) || Extinct.ContainsKey(id)) continue;
                // by is stored as "" rather than null so SaveCombat always has a value to write.
                // ut is the universal time of marking.
                Extinct[id] = new ExtinctionRecord { id = id, by = by ?? "", ut = Planetarium.GetUniversalTime() };
                any = true;
                XenoLog.Info("Extinct: " + id);
                // The delegate is copied to a local before the null check, so a handler list that
                // changes between the check and the call cannot cause a null invocation.
                var ev = OnExtinction;
                if (ev != null) ev(id);
            }
            // When nothing new was marked there is no message, no popup and no Recompute.
            if (!any) return;
            // Survivors in the Xenozoo mean the species is extinct in the wild but not gone yet.
            int kept = 0; foreach (string id in species) kept += ZooScenario.LivingCount(id);
            // kept sums LivingCount over every id passed in. Example: an empty message with 2
            // survivors becomes "The species is extinct in the wild." followed by "2 survivors
            // live on in captivity at the Xenozoo. The species is not yet lost."
            if (kept > 0) message = (string.IsNullOrEmpty(message) ? "The species is extinct in the wild." : message)
                + "\n\n" + (kept == 1 ? "One survivor lives on in captivity at the Xenozoo." : kept + " survivors live on in captivity at the Xenozoo.")
                + " The species is not yet lost.";
            // With no survivors and an empty message, nothing is shown, but Recompute still runs.
            if (!string.IsNullOrEmpty(message))
            {
                // A 12-second upper-left toast is shown together with a modal popup carrying the
                // same text.
                ScreenMessages.PostScreenMessage("<color=#E0C090>" + message + "</color>", 12f, ScreenMessageStyle.UPPER_LEFT);
                PopupDialog.SpawnPopupDialog(new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), "xenoExtinction", "Extinction",
                    message, "Close", false, HighLogic.UISkin);
            }
            // Raises OnKnowledgeChanged, announces any state that now reaches Revealed, and
            // flushes any queued events.
            Recompute(true);
        }

        // ---- combat state persistence ----

        private void LoadCombat(ConfigNode node)
        {
            // All four combat collections are cleared first, so loading another save keeps nothing
            // from the previous one.
            Extinct.Clear(); Kills.Clear(); DestroyedHives.Clear(); DamagedHives.Clear();
            foreach (string id in node.GetValues("hiveDead")) DestroyedHives.Add(id);
            foreach (string s in node.GetValues("hiveHp"))
            {
                // Entries have the form "hiveId|hp". LastIndexOf lets the id itself contain '|'.
                // bar > 0 rejects entries with no bar or an empty id, and entries whose HP does
                // not parse are skipped. Example: "north|35" gives DamagedHives["north"] = 35.
                int bar = s.LastIndexOf('|'); float hp;
                // Invariant culture matches the format SaveCombat writes, so the decimal separator
                // does not depend on the player's locale.
                if (bar > 0 && float.TryParse(s.Substring(bar + 1), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out hp)) DamagedHives[s.Substring(0, bar)] = hp;
            }
            foreach (ConfigNode n in node.GetNodes("EXTINCT"))
            {
                var rec = new ExtinctionRecord { id = n.GetValue("id") };
                // An EXTINCT node without an id is dropped.
                if (string.IsNullOrEmpty(rec.id)) continue;
                rec.by = n.GetValue("by") ?? "";
                // A missing ut leaves the field at its default value.
                n.TryGetValue("ut", ref rec.ut);
                Extinct[rec.id] = rec;
            }
            foreach (ConfigNode n in node.GetNodes("KILLS"))
            {
                string id = n.GetValue("id"); int k = 0;
                // A KILLS node without an id or a count is dropped rather than stored as 0.
                if (!string.IsNullOrEmpty(id) && n.TryGetValue("count", ref k)) Kills[id] = k;
            }
        }

        private void SaveCombat(ConfigNode node)
        {
            // Hive ids are written as plain values and reloaded into the set in any order.
            foreach (string id in DestroyedHives) node.AddValue("hiveDead", id);
            foreach (var kv in DamagedHives)
                node.AddValue("hiveHp", kv.Key + "|" + kv.Value.ToString("F0", System.Globalization.CultureInfo.InvariantCulture));
            foreach (var rec in Extinct.Values)
            {
                // One child node per record, with the same field names LoadCombat reads back.
                var n = node.AddNode("EXTINCT");
                n.AddValue("id", rec.id);
                n.AddValue("by", rec.by);
                n.AddValue("ut", rec.ut);
            }
            foreach (var kv in Kills)
            {
                var n = node.AddNode("KILLS");
                n.AddValue("id", kv.Key);
                n.AddValue("count", kv.Value);
            }
        }

        /// <summary>
        /// Records a kill. The first kill of each species pays out its killScience.
        /// </summary>
        public static void RecordKill(LifeformDef def, Vessel killer, HealthInfo info)
        {
            // Does nothing when no scenario is loaded or the def is null.
            if (Instance == null || def == null) return;
            // prior stays 0 when the species has no entry yet, because TryGetValue sets its out
            // value to default.
            int prior; Instance.Kills.TryGetValue(def.name, out prior);
            Instance.Kills[def.name] = prior + 1;
            // Only the kill that moves the count from 0 to 1 pays science, and only when a
            // research instance exists and killScience is positive.
            if (prior == 0 && info != null && info.killScience > 0f && ResearchAndDevelopment.Instance != null)
            {
                ResearchAndDevelopment.Instance.AddScience(info.killScience, TransactionReasons.ScienceTransmission);
                ScreenMessages.PostScreenMessage(string.Format(
                    "<color=#9FE07F>First {0} killed: +{1:F0} science</color>", def.displayName, info.killScience), 5f, ScreenMessageStyle.UPPER_LEFT);
            }
            // A null killer is logged as "unknown".
            XenoLog.Info(string.Format("Kill: {0} (#{1}) by {2}", def.name, prior + 1,
                killer != null ? killer.vesselName : "unknown"));
        }

        /// <summary>Hive destroyed in the field; pays out its destroy science.</summary>
        public void HiveDestroyed(HiveSite h, Vessel killer)
        {
            // Removing the entry from DamagedHives as well means HiveHp can never return stale HP
            // for a dead hive.
            DestroyedHives.Add(h.id);
            DamagedHives.Remove(h.id);
            // Hive kills share the Kills dictionary under "hive:" plus the definition name, so
            // they are counted per hive type, not per hive id. Example: destroying two hives of
            // one def gives a count of 2 under that key.
            int prior; Kills.TryGetValue("hive:" + h.def.name, out prior);
            Kills["hive:" + h.def.name] = prior + 1;
            // Unlike RecordKill, this pays out on every destroyed hive, not just the first of each
            // type.
            if (h.def.destroyScience > 0f && ResearchAndDevelopment.Instance != null)
            {
                ResearchAndDevelopment.Instance.AddScience(h.def.destroyScience, TransactionReasons.ScienceTransmission);
                ScreenMessages.PostScreenMessage(string.Format(
                    "<color=#9FE07F>+{0:F0} science (hive destroyed)</color>", h.def.destroyScience), 4f, ScreenMessageStyle.UPPER_LEFT);
            }
            // The conditional uses Unity's Object-to-bool conversion, which is false for a null or
            // destroyed vessel.
            XenoLog.Info("Hive destroyed: " + h.id + " by " + (killer ? killer.vesselName : "unknown"));
        }

        /// <summary>
        /// Keys are "species:&lt;name&gt;" or "fossil:&lt;name&gt;", added by RecordAnalysis.
        /// Recompute, FossilEvidenceFor, the IsAnalysed overloads and BackfillRecords read them
        /// with the same prefixes.
        /// </summary>
        public readonly HashSet<string> Analysed = new HashSet<string>();
        /// <summary>Per-kerbal service records, keyed by kerbal name.</summary>
        public readonly Dictionary<string, KerbalXenoRecord> Records = new Dictionary<string, KerbalXenoRecord>();
        /// <summary>Achievement kinds that have already been reached for the first time in this save.</summary>
        private readonly HashSet<string> worldFirsts = new HashSet<string>();

        /// <summary>The crew behind the most recent event, or empty.</summary>
        private readonly List<ProtoCrewMember> lastActors = new List<ProtoCrewMember>();
        /// <summary>Events awaiting broadcast.</summary>
        private readonly List<XenoAchievementEvent> pendingEvents = new List<XenoAchievementEvent>();

        /// <summary>The service record for a kerbal, created on first use; null for an empty name.</summary>
        public KerbalXenoRecord RecordFor(string kerbal)
        {
            // Any lookup of a new name creates a record and keeps it, so that record is saved from
            // then on.
            if (string.IsNullOrEmpty(kerbal)) return null;
            KerbalXenoRecord rec;
            if (!Records.TryGetValue(kerbal, out rec))
                Records[kerbal] = rec = new KerbalXenoRecord { name = kerbal };
            return rec;
        }

        public bool WorldFirstDone(XenoAchievement kind)
        {
            // worldFirsts holds enum names as strings, because that is the form SaveRecords
            // persists under "first".
            return worldFirsts.Contains(kind.ToString());
        }

        /// <summary>Looks up a kerbal in the current game's roster by name, or null.</summary>
        private static ProtoCrewMember Roster(string name)
        {
            if (string.IsNullOrEmpty(name) || HighLogic.CurrentGame == null || HighLogic.CurrentGame.CrewRoster == null) return null;
            // Any exception from the roster lookup becomes null, so an unknown name simply credits
            // nobody.
            try { return HighLogic.CurrentGame.CrewRoster[name]; } catch { return null; }
        }

        /// <summary>The kerbals behind a finding: the crew given, else the kerbal named,
        /// else the crew of the active vessel in flight. Empty when none of these exist.</summary>
        private static List<ProtoCrewMember> ResolveCrew(string observer, IEnumerable<ProtoCrewMember> crew)
        {
            var crews = new List<ProtoCrewMember>();
            // Nulls and duplicates are dropped, so a kerbal listed twice is credited once.
            if (crew != null) foreach (var c in crew) if (c != null && !crews.Contains(c)) crews.Add(c);
            if (crews.Count > 0) return crews;

            // The named kerbal is only used when no crew was given, and only if that kerbal is in
            // the roster.
            var m = Roster(observer);
            if (m != null) { crews.Add(m); return crews; }

            // The active-vessel fallback applies only in flight. Elsewhere the list stays empty,
            // nobody is credited, and the event carries no crew.
            if (HighLogic.LoadedSceneIsFlight && FlightGlobals.ActiveVessel != null)
                foreach (var c in FlightGlobals.ActiveVessel.GetVesselCrew()) if (c != null) crews.Add(c);

            return crews;
        }

        private void SetActors(List<ProtoCrewMember> crew)
        {
            // The crew is copied rather than aliased, so later changes to the caller's list do not
            // alter lastActors.
            lastActors.Clear();
            lastActors.AddRange(crew);
        }

        private XenoAchievementEvent NewEvent(XenoAchievement kind, string subject, string body, List<ProtoCrewMember> crew)
        {
            var ev = new XenoAchievementEvent { kind = kind, subject = subject ?? "", body = body ?? "" };
            ev.crew.AddRange(crew);
            // Because && short-circuits, an event that credits nobody does not use up the world
            // first. Example: an uncredited Discover leaves worldFirsts unchanged, and the next
            // credited Discover gets firstEver = true.
            ev.firstEver = crew.Count > 0 && worldFirsts.Add(kind.ToString());
            return ev;
        }

        private void OnObserved(LifeformDef l, bool isNew, string observer, IEnumerable<ProtoCrewMember> crewIn)
        {
            var crew = ResolveCrew(observer, crewIn);
            SetActors(crew);
            // changed becomes true when the species is new to the save, or new to at least one
            // credited kerbal's record.
            bool changed = isNew;
            foreach (var m in crew) if (RecordFor(m.name).species.Add(l.name)) changed = true;
            // The discovery itself is medalled; seeing the same animal again only adds to
            // whoever had not counted it yet.
            if (!changed) return;
            var ev = NewEvent(XenoAchievement.Discover, l.name, l.body, crew);
            ev.newToSave = isNew;
            // The event is queued, not fired. The Recompute in RecordObservation flushes it after
            // any reveal events are queued.
            pendingEvents.Add(ev);
        }

        /// <summary>Credits a capture to the kerbals behind it. It is new to the save if no
        /// kerbal had captured that species before.</summary>
        public void RecordCapture(LifeformDef l, string catcher)
        {
            if (l == null) return;
            var crew = ResolveCrew(catcher, null);
            // Worked out before crediting, so this capture's own additions do not make it look
            // old. The per-kerbal captures count grows on every call, whether the species is new
            // or not.
            bool isNew = !Records.Values.Any(r => r.captured.Contains(l.name));
            foreach (var m in crew)
            {
                var rec = RecordFor(m.name);
                rec.captures++;
                rec.captured.Add(l.name);
            }
            var ev = NewEvent(XenoAchievement.Capture, l.name, l.body, crew);
            ev.newToSave = isNew;
            // Fired at once, because no Recompute follows that would flush a queue.
            XenoEvents.Fire(ev);
        }

        private void OnFossilStudied(FossilDef f, bool isNew, string scientist)
        {
            // Every study queues an event, including repeat studies of a known fossil, unlike
            // repeat observations.
            var crew = ResolveCrew(scientist, null);
            SetActors(crew);
            // fossils counts studies, not distinct fossils, so studying one fossil twice adds 2.
            foreach (var m in crew) RecordFor(m.name).fossils++;
            var ev = NewEvent(XenoAchievement.Fossil, f.name, f.body, crew);
            ev.newToSave = isNew;
            pendingEvents.Add(ev);
        }

        private void OnAnalysed(string key, IEnumerable<ProtoCrewMember> scientists)
        {
            var crew = ResolveCrew(null, scientists);
            SetActors(crew);
            foreach (var m in crew) RecordFor(m.name).analyses++;
            string body = "";
            // Substring(8) and Substring(7) strip "species:" and "fossil:". A key with neither
            // prefix, or with an unknown name, leaves the body empty.
            if (key.StartsWith("species:")) { LifeformDef l; if (XenoDatabase.Lifeforms.TryGetValue(key.Substring(8), out l)) body = l.body; }
            else { FossilDef fossil; if (key.StartsWith("fossil:") && XenoDatabase.Fossils.TryGetValue(key.Substring(7), out fossil)) body = fossil.body; }
            var ev = NewEvent(XenoAchievement.Analyse, key, body, crew);
            // Always new, because RecordAnalysis only calls this after the key was newly added to
            // Analysed.
            ev.newToSave = true;
            pendingEvents.Add(ev);
        }

        /// <summary>
        /// A stretch of service at the Xenozoo. Only a longer stretch than the one already
        /// recorded is announced, so the same service is not cheered twice.
        /// </summary>
        public void RecordZooService(ProtoCrewMember k, int days)
        {
            if (k == null) return;
            var t = RecordFor(k.name);
            // Example: with zooDays at 10, a stretch of 8 or 10 is ignored, while 12 is stored and
            // announced.
            if (days <= t.zooDays) return;
            t.zooDays = days;

            // Only k is credited, not a resolved crew. The subject is fixed and the body is the
            // home body's name.
            var ev = NewEvent(XenoAchievement.ZooKeeping, "Xenozoo", FlightGlobals.GetHomeBodyName(),
                new List<ProtoCrewMember> { k });
            ev.newToSave = true;
            XenoEvents.Fire(ev);
        }

        /// <summary>Credits a lair survey to the kerbals behind it and announces it.</summary>
        public void RecordLairSurvey(LairDef d, string who)
        {
            if (d == null) return;
            var crew = ResolveCrew(who, null);
            // lairs is a set, so surveying the same lair again adds nothing to a record, but an
            // event is still fired on every call.
            foreach (var m in crew) RecordFor(m.name).lairs.Add(d.name);
            var ev = NewEvent(XenoAchievement.LairSurvey, d.name, d.body, crew);
            ev.newToSave = true;
            XenoEvents.Fire(ev);
        }

        // Credits a clade or panspermia reveal to the crew behind the most recent event.
        private void OnRevealed(XenoAchievement kind, string subject, string body)
        {
            // lastActors holds the crew of the call that started this Recompute. It is empty when
            // the Recompute came from Update, MarkExtinct or a debug call, and then the reveal
            // credits nobody and firstEver stays false.
            foreach (var m in lastActors)
            {
                var rec = RecordFor(m.name);
                // Any kind other than Clade is counted as a panspermia reveal.
                if (kind == XenoAchievement.Clade) rec.clades++; else rec.panspermia++;
            }
            var ev = NewEvent(kind, subject, body, lastActors);
            ev.newToSave = true;
            pendingEvents.Add(ev);
        }

        /// <summary>Broadcast what just happened, once the recompute has finished.</summary>
        private void FlushEvents()
        {
            // Cleared even when nothing is queued, so actors never carry over to a later,
            // unrelated reveal.
            lastActors.Clear();
            if (pendingEvents.Count == 0) return;
            // The queue is copied and cleared before firing. A handler that records something and
            // triggers another Recompute then starts from an empty queue, and the loop never sees
            // the list change under it.
            var batch = pendingEvents.ToArray();
            pendingEvents.Clear();
            foreach (var ev in batch) XenoEvents.Fire(ev);
        }

        // ---- service records ----------------------------------------------------

        private void LoadRecords(ConfigNode node)
        {
            // Everything is cleared first, so a save without XENO_RECORDS starts empty before the
            // backfill.
            Records.Clear(); worldFirsts.Clear();
            lastActors.Clear(); pendingEvents.Clear();
            var n = node.GetNode("XENO_RECORDS");
            // A save with no XENO_RECORDS node has its records rebuilt from the discovery data
            // already loaded by OnLoad.
            if (n == null) { BackfillRecords(); return; }

            foreach (string id in n.GetValues("first")) worldFirsts.Add(id);
            foreach (var kn in n.GetNodes("KERBAL"))
            {
                string name = kn.GetValue("name");
                // A KERBAL node without a name is skipped.
                if (string.IsNullOrEmpty(name)) continue;
                RecordFor(name).Load(kn);
            }
        }

        private void SaveRecords(ConfigNode node)
        {
            // The node is always written, even when empty, so the next load of this save never
            // backfills again.
            var n = node.AddNode("XENO_RECORDS");
            foreach (string id in worldFirsts) n.AddValue("first", id);
            foreach (var rec in Records.Values) rec.Save(n.AddNode("KERBAL"));
        }

        /// <summary>First load of this feature against an existing save: rebuilds the
        /// service records of rostered kerbals from the discovery log.</summary>
        private void BackfillRecords()
        {
            // Only discoverers who are still in the roster are credited.
            foreach (var r in Species.Values)
                if (Roster(r.discoveredBy) != null) RecordFor(r.discoveredBy).species.Add(r.id);
            foreach (var r in Fossils.Values)
                if (Roster(r.studiedBy) != null) RecordFor(r.studiedBy).fossils += Math.Max(1, r.studies);
            foreach (var l in Lairs.Values) if (Roster(l.surveyedBy) != null) RecordFor(l.surveyedBy).lairs.Add(l.id);

            // A save that had already progressed past one of these has had its world first.
            if (Species.Count > 0) worldFirsts.Add(XenoAchievement.Discover.ToString());
            if (Fossils.Count > 0) worldFirsts.Add(XenoAchievement.Fossil.ToString());
            if (Analysed.Count > 0) worldFirsts.Add(XenoAchievement.Analyse.ToString());
            // The Capture world first is inferred from any species analysis having been recorded.
            if (Analysed.Any(a => a.StartsWith("species:"))) worldFirsts.Add(XenoAchievement.Capture.ToString());
            if (Lairs.Values.Any(l => !string.IsNullOrEmpty(l.surveyedBy))) worldFirsts.Add(XenoAchievement.LairSurvey.ToString());
            // This depends on announced already holding the reveals marked by the silent Recompute
            // in OnLoad.
            if (announced.Any(a => a.StartsWith("clade:"))) worldFirsts.Add(XenoAchievement.Clade.ToString());
            if (announced.Any(a => a.StartsWith("pan:"))) worldFirsts.Add(XenoAchievement.Panspermia.ToString());

            if (Records.Count > 0)
                XenoLog.Info("Rebuilt daltarex service records for " + Records.Count + " kerbal(s) from the discovery log");
        }

        /// <summary>
        /// Raised near the end of every Recompute that gets past the database check.
        /// </summary>
        public static event Action OnKnowledgeChanged;
        /// <summary>Fired with a species id when that species is marked extinct.</summary>
        public static event Action<string> OnExtinction;

        /// <summary>
        /// Counts down in unscaled seconds, so the polling rate does not change with
        /// Time.timeScale.
        /// </summary>
        private float microbeTimer;
        /// <summary>
        /// -1 means no stamp has been seen yet in this scenario's life.
        /// </summary>
        private int microbeStamp = -1;

        public override void OnAwake()
        {
            base.OnAwake();
            // Each new scenario instance replaces the static reference.
            Instance = this;
        }

        private void OnDestroy()
        {
            // Only clears the reference if it still points here, so a newer instance that woke
            // before this one is destroyed is not undone.
            if (Instance == this) Instance = null;
        }

        // Microbe discovery is detected by polling every couple of seconds.
        private void Update()
        {
            microbeTimer -= Time.unscaledDeltaTime;
            // Example: with the timer at 0.5 and a 0.6 s frame, it reaches -0.1, so the bridge is
            // polled and the timer resets to 2.
            if (microbeTimer > 0f) return;
            microbeTimer = 2f;
            // The timer is reset before this check, so a missing bridge or an unloaded database is
            // retried only every 2 seconds.
            if (!MicrobeBridge.Installed || !XenoDatabase.Loaded) return;
            MicrobeBridge.Poll(false);
            int stamp = MicrobeBridge.Stamp;
            if (stamp != microbeStamp)
            {
                // The first stamp seen gets a silent Recompute, so microbes found before this
                // point do not set off announcements.
                bool first = microbeStamp < 0;
                microbeStamp = stamp;
                Recompute(!first);
            }
        }

        public override void OnLoad(ConfigNode node)
        {
            // Extinct, kills and hive state are cleared in LoadCombat, and records in LoadRecords.
            Species.Clear();
            Fossils.Clear();
            StudiedSites.Clear();
            announced.Clear();
            Lairs.Clear();
            Analysed.Clear();

            // Each node without an id is skipped. Missing numeric fields keep their defaults, and
            // missing strings become "".
            foreach (ConfigNode n in node.GetNodes("SPECIES"))
            {
                var r = new SpeciesRecord { id = n.GetValue("id") };
                if (string.IsNullOrEmpty(r.id)) continue;
                n.TryGetValue("firstSeenUT", ref r.firstSeenUT);
                n.TryGetValue("observations", ref r.observations);
                r.discoveredBy = n.GetValue("discoveredBy") ?? "";
                r.firstBiome = n.GetValue("firstBiome") ?? "";
                Species[r.id] = r;
            }
            foreach (ConfigNode n in node.GetNodes("FOSSIL"))
            {
                var r = new FossilRecord { id = n.GetValue("id") };
                if (string.IsNullOrEmpty(r.id)) continue;
                n.TryGetValue("firstStudiedUT", ref r.firstStudiedUT);
                n.TryGetValue("studies", ref r.studies);
                r.studiedBy = n.GetValue("studiedBy") ?? "";
                Fossils[r.id] = r;
            }
            foreach (ConfigNode n in node.GetNodes("LAIR"))
            {
                var r = new LairRecord { id = n.GetValue("id") };
                if (string.IsNullOrEmpty(r.id)) continue;
                n.TryGetValue("lat", ref r.lat);
                n.TryGetValue("lon", ref r.lon);
                n.TryGetValue("heading", ref r.heading);
                n.TryGetValue("discovered", ref r.discovered);
                r.surveyedBy = n.GetValue("surveyedBy") ?? "";
                n.TryGetValue("goldTaken", ref r.goldTaken);
                n.TryGetValue("silverTaken", ref r.silverTaken);
                n.TryGetValue("lastLootUT", ref r.lastLootUT);
                Lairs[r.id] = r;
            }
            foreach (string s in node.GetValues("site")) StudiedSites.Add(s);
            foreach (string s in node.GetValues("announced")) announced.Add(s);
            foreach (string s in node.GetValues("analysed")) Analysed.Add(s);
            // The order matters. The silent Recompute marks already-revealed states in announced,
            // and LoadRecords may backfill from announced, Species, Fossils, Lairs and Analysed.
            LoadCombat(node);
            Recompute(false);
            LoadRecords(node);
        }

        public override void OnSave(ConfigNode node)
        {
            // Node and value names must match the ones OnLoad reads.
            foreach (var r in Species.Values)
            {
                var n = node.AddNode("SPECIES");
                n.AddValue("id", r.id);
                n.AddValue("firstSeenUT", r.firstSeenUT);
                n.AddValue("observations", r.observations);
                n.AddValue("discoveredBy", r.discoveredBy);
                n.AddValue("firstBiome", r.firstBiome);
            }
            foreach (var r in Fossils.Values)
            {
                var n = node.AddNode("FOSSIL");
                n.AddValue("id", r.id);
                n.AddValue("firstStudiedUT", r.firstStudiedUT);
                n.AddValue("studies", r.studies);
                n.AddValue("studiedBy", r.studiedBy);
            }
            foreach (var r in Lairs.Values)
            {
                var n = node.AddNode("LAIR");
                n.AddValue("id", r.id);
                n.AddValue("lat", r.lat);
                n.AddValue("lon", r.lon);
                n.AddValue("heading", r.heading);
                n.AddValue("discovered", r.discovered);
                // surveyedBy is left out when empty, and OnLoad turns a missing value back into
                // "".
                if (!string.IsNullOrEmpty(r.surveyedBy)) n.AddValue("surveyedBy", r.surveyedBy);
                // Loot values are only written when something was taken. On load, missing values
                // keep their defaults.
                if (r.goldTaken > 0 || r.silverTaken > 0)
                {
                    n.AddValue("goldTaken", r.goldTaken);
                    n.AddValue("silverTaken", r.silverTaken);
                    n.AddValue("lastLootUT", r.lastLootUT);
                }
            }
            // announced is persisted so a reveal that was announced once never repeats after a
            // reload.
            foreach (string s in StudiedSites) node.AddValue("site", s);
            foreach (string s in announced) node.AddValue("announced", s);
            foreach (string s in Analysed) node.AddValue("analysed", s);
            SaveCombat(node);
            SaveRecords(node);
        }

        // ---- queries ----

        public bool IsDiscovered(LifeformDef l) { return l != null && Species.ContainsKey(l.name); }
        public bool IsStudied(FossilDef f) { return f != null && Fossils.ContainsKey(f.name); }
        /// <summary>
        /// These key formats must match the ones RecordAnalysis callers pass and the ones Recompute
        /// looks up.
        /// </summary>
        public bool IsAnalysed(LifeformDef l) { return l != null && Analysed.Contains("species:" + l.name); }
        public bool IsAnalysed(FossilDef f) { return f != null && Analysed.Contains("fossil:" + f.name); }

        /// <summary>Record a completed analysis. Returns true if it was new.</summary>
        public bool RecordAnalysis(string key, IEnumerable<ProtoCrewMember> scientists = null)
        {
            // An empty or already-recorded key returns false, with no event and no Recompute.
            if (string.IsNullOrEmpty(key) || !Analysed.Add(key)) return false;
            OnAnalysed(key, scientists);
            // OnAnalysed runs first so lastActors is set. Any reveal this analysis causes then
            // credits the same scientists before the events flush.
            Recompute(true);
            return true;
        }

        /// <summary>Record an observation. Returns true if it was the first time this species was seen.</summary>
        public bool RecordObservation(LifeformDef l, string observer, string biome, IEnumerable<ProtoCrewMember> crew = null)
        {
            SpeciesRecord r;
            bool isNew = false;
            if (!Species.TryGetValue(l.name, out r))
            {
                r = new SpeciesRecord
                {
                    id = l.name,
                    firstSeenUT = Planetarium.GetUniversalTime(),
                    discoveredBy = observer ?? "",
                    firstBiome = biome ?? ""
                };
                Species[l.name] = r;
                isNew = true;
                // A null observer is concatenated as empty text in the message.
                Announce("New species discovered: " + l.displayName,
                    "<b>" + l.displayName + "</b>" + (string.IsNullOrEmpty(l.scientificName) ? "" : " (<i>" + l.scientificName + "</i>)")
                    + "\nFirst observed by " + observer + " on " + l.body + (string.IsNullOrEmpty(biome) ? "" : " (" + biome + ")") + ".\n\n" + l.description);
            }
            // Counted on every sighting, so a species seen for the first time ends with 1.
            r.observations++;
            // Runs before Recompute so that any reveal triggered by this sighting credits the same
            // crew.
            OnObserved(l, isNew, observer, crew);
            Recompute(true);
            return isNew;
        }

        /// <summary>Record a fossil study. Returns true if this is the first study of that fossil.</summary>
        public bool RecordFossil(FossilDef f, string siteId, string scientist)
        {
            // The site is recorded even when the fossil is already known, so one fossil can be
            // studied at several sites.
            if (!string.IsNullOrEmpty(siteId)) StudiedSites.Add(siteId);
            FossilRecord r;
            bool isNew = false;
            if (!Fossils.TryGetValue(f.name, out r))
            {
                r = new FossilRecord { id = f.name, firstStudiedUT = Planetarium.GetUniversalTime(), studiedBy = scientist ?? "" };
                Fossils[f.name] = r;
                isNew = true;
                Announce("Fossil catalogued: " + f.displayName,
                    "<b>" + f.displayName + "</b>" + (string.IsNullOrEmpty(f.ageText) ? "" : " — " + f.ageText)
                    + "\nStudied by " + scientist + " on " + f.body + ".\n\n" + f.description);
            }
            // Counted on every call, new or repeat.
            r.studies++;
            OnFossilStudied(f, isNew, scientist);
            Recompute(true);
            return isNew;
        }

        /// <summary>
        /// Holds "clade:&lt;name&gt;" and "pan:&lt;name&gt;" for every reveal already announced. It
        /// is saved, and it is only emptied by OnLoad and DebugReset.
        /// </summary>
        private readonly HashSet<string> announced = new HashSet<string>();
        /// <summary>
        /// These four dictionaries are rebuilt from scratch on every Recompute and are not saved.
        /// </summary>
        private readonly Dictionary<string, RevealState> cladeState = new Dictionary<string, RevealState>();
        private readonly Dictionary<string, int> cladeScore = new Dictionary<string, int>();
        private readonly Dictionary<string, RevealState> panState = new Dictionary<string, RevealState>();
        private readonly Dictionary<string, int> panScore = new Dictionary<string, int>();

        /// <summary>
        /// Returns Hidden or 0 for a null def, or for a name that no Recompute has filled in yet.
        /// </summary>
        public RevealState CladeState(CladeDef c) { RevealState s; return c != null && cladeState.TryGetValue(c.name, out s) ? s : RevealState.Hidden; }
        public int CladeScore(CladeDef c) { int s; return c != null && cladeScore.TryGetValue(c.name, out s) ? s : 0; }
        public RevealState PanspermiaState(PanspermiaDef p) { RevealState s; return p != null && panState.TryGetValue(p.name, out s) ? s : RevealState.Hidden; }
        public int PanspermiaScore(PanspermiaDef p) { int s; return p != null && panScore.TryGetValue(p.name, out s) ? s : 0; }

        public bool BiosphereKnown(BiosphereDef b)
        {
            // A biosphere is known when a discovered species sits under one of its clades, a
            // studied fossil lies on its body, or a discovered microbe belongs to it. Fossils are
            // matched by body, not by biosphere name.
            bool any = Species.Keys.Any(id => { LifeformDef l; return XenoDatabase.Lifeforms.TryGetValue(id, out l) && l.parentClade != null && l.parentClade.biosphere == b.name; });
            if (any) return true;
            any = Fossils.Keys.Any(id => { FossilDef f; return XenoDatabase.Fossils.TryGetValue(id, out f) && f.body == b.body; });
            if (any) return true;
            return XenoDatabase.Microbes.Values.Any(m => m.parentClade != null && m.parentClade.biosphere == b.name && MicrobeBridge.IsDiscovered(m));
        }

        /// <summary>
        /// Total evidence weight contributed by studied fossils for the given clade or panspermia name.
        /// </summary>
        private int FossilEvidenceFor(string target)
        {
            int s = 0;
            foreach (string id in Fossils.Keys)
            {
                FossilDef f;
                // Each studied fossil that lists the target adds its evidence weight, plus 1 if it
                // has been analysed. Example: a fossil with evidence 2 that is also analysed adds
                // 3.
                if (XenoDatabase.Fossils.TryGetValue(id, out f) && f.evidenceFor.Contains(target)) s += f.evidence + (Analysed.Contains("fossil:" + id) ? 1 : 0);
            }
            return s;
        }

        /// <summary>
        /// Recompute clade and panspermia reveal states from current discoveries and fossil evidence.
        /// When announceNew is true, fire one-time discovery notifications for any state that just crossed to Revealed.
        /// </summary>
        public void Recompute(bool announceNew)
        {
            // Before the database loads this returns at once. Queued events then stay queued and
            // OnKnowledgeChanged is not raised.
            if (!XenoDatabase.Loaded) return;
            // States are rebuilt from current evidence on every call, so losing evidence can lower
            // a state. The announced set still remembers earlier reveals.
            cladeState.Clear();
            cladeScore.Clear();
            panState.Clear();
            panScore.Clear();

            foreach (CladeDef c in XenoDatabase.Clades.Values)
            {
                int score = 0;
                // For each species under the clade: 1 point if discovered, 1 if analysed, plus its
                // zoo evidence. Example: two discovered species, one of them analysed, give 3
                // before the other sources are added.
                foreach (LifeformDef l in XenoDatabase.AllSpeciesUnder(c))
                {
                    if (Species.ContainsKey(l.name)) score++;
                    if (Analysed.Contains("species:" + l.name)) score++;
                    score += ZooScenario.Evidence(l.name);
                }
                // Microbe, fossil, language and trade evidence are added on top of the species
                // points.
                foreach (MicrobeDef m in XenoDatabase.AllMicrobesUnder(c)) score += MicrobeBridge.Evidence(m);
                score += FossilEvidenceFor(c.name);
                // Fossils of descendant clades count toward this one too.
                foreach (CladeDef d in Descendants(c)) score += FossilEvidenceFor(d.name);
                score += XenoLanguages.EvidenceFor(c.name);
                score += XenoTrade.EvidenceFor(c.name);
                cladeScore[c.name] = score;
                // A score of 0 or less is Hidden, reaching the threshold is Revealed, and anything
                // between is Hinted. A threshold of 0 or below is treated as 1. With a threshold
                // of 5, a score of 3 is Hinted and 5 or more is Revealed.
                RevealState s = score <= 0 ? RevealState.Hidden : score >= Math.Max(1, c.revealThreshold) ? RevealState.Revealed : RevealState.Hinted;
                cladeState[c.name] = s;
            }

            foreach (PanspermiaDef p in XenoDatabase.Panspermia.Values)
            {
                // Must run after the clade loop, because it reads cladeState. Example with a
                // threshold of 3: a revealed source clade plus two discovered listed microbes
                // gives 3, which is Revealed.
                int score = FossilEvidenceFor(p.name) + XenoLanguages.EvidenceFor(p.name) + XenoTrade.EvidenceFor(p.name);
                if (CladeState(p.source) == RevealState.Revealed) score++;
                if (p.targetCladeDef != null && CladeState(p.targetCladeDef) == RevealState.Revealed) score++;
                foreach (string mid in p.microbeEvidence) if (MicrobeBridge.IsDiscovered(mid)) score++;
                panScore[p.name] = score;
                // Uses the same Hidden, Hinted and Revealed mapping as clades.
                panState[p.name] = score <= 0 ? RevealState.Hidden : score >= Math.Max(1, p.revealThreshold) ? RevealState.Revealed : RevealState.Hinted;
            }

            if (announceNew)
            {
                foreach (CladeDef c in XenoDatabase.Clades.Values)
                {
                    // announced.Add returns false for a reveal already announced, which limits
                    // each reveal to one announcement per save.
                    if (cladeState[c.name] == RevealState.Revealed && announced.Add("clade:" + c.name))
                    {
                        // The reveal event is queued before the message is posted, and it fires in
                        // FlushEvents at the end of this call.
                        OnRevealed(XenoAchievement.Clade, c.name, XenoDatabase.Biospheres[c.biosphere].body);
                        Announce("Lineage resolved: " + c.displayName,
                            "Comparative study has resolved a branch of the " + XenoDatabase.Biospheres[c.biosphere].displayName + " tree of life."
                            + "\n\n<b>" + c.rank + " " + c.displayName + "</b>" + (string.IsNullOrEmpty(c.era) ? "" : " (" + c.era + ")")
                            + "\n" + c.description);
                    }
                }
                foreach (PanspermiaDef p in XenoDatabase.Panspermia.Values)
                {
                    if (panState[p.name] == RevealState.Revealed && announced.Add("pan:" + p.name))
                    {
                        OnRevealed(XenoAchievement.Panspermia, p.name, p.target.body);
                        Announce("Panspermia event confirmed!",
                            "<b>" + p.displayName + "</b>\n" + p.mechanism + (string.IsNullOrEmpty(p.ageText) ? "" : ", " + p.ageText)
                            + "\n\n" + (p.targetCladeDef != null && p.targetCladeDef.name != p.target.rootClade ? "The " + p.targetCladeDef.displayName + " of " + p.target.body + " descend" : "Life on " + p.target.body + " descends") + " from the " + p.source.displayName + " lineage of " + XenoDatabase.Biospheres[p.source.biosphere].body + ".\n\n" + p.description);
                    }
                }
            }
            else
            {
                // Silent sync: mark already-revealed states so they never announce later.
                foreach (var kv in cladeState) if (kv.Value == RevealState.Revealed) announced.Add("clade:" + kv.Key);
                foreach (var kv in panState) if (kv.Value == RevealState.Revealed) announced.Add("pan:" + kv.Key);
            }
            // Raised before FlushEvents, so listeners see the updated states before any
            // achievement events fire.
            if (OnKnowledgeChanged != null) OnKnowledgeChanged();
            // Fires the events queued by the record call that led here, together with any reveal
            // events from above.
            FlushEvents();
        }

        private static IEnumerable<CladeDef> Descendants(CladeDef c)
        {
            // Depth-first pre-order. Example: for A with child B and grandchild C, this yields B,
            // then C.
            foreach (CladeDef ch in c.childClades)
            {
                yield return ch;
                foreach (CladeDef d in Descendants(ch)) yield return d;
            }
        }

        private static void Announce(string title, string body)
        {
            // A 6-second toast carries the title only. The full text goes to the message system
            // when it exists, and the title is always logged.
            ScreenMessages.PostScreenMessage("<color=#7CFC9A>" + title + "</color>", 6f, ScreenMessageStyle.UPPER_LEFT);
            if (KSP.UI.Screens.MessageSystem.Instance != null)
                KSP.UI.Screens.MessageSystem.Instance.AddMessage(new KSP.UI.Screens.MessageSystem.Message(
                    title, body, KSP.UI.Screens.MessageSystemButton.MessageButtonColor.GREEN, KSP.UI.Screens.MessageSystemButton.ButtonIcons.MESSAGE));
            XenoLog.Info(title);
        }

        // ---- debug ----
        public void DebugDiscoverAll()
        {
            // Bypasses RecordObservation and RecordFossil: there are no discovery messages, no
            // crew credit and no events. The Recompute(true) that follows still announces any
            // reveals.
            foreach (var l in XenoDatabase.Lifeforms.Values) if (!Species.ContainsKey(l.name)) Species[l.name] = new SpeciesRecord { id = l.name, firstSeenUT = Planetarium.GetUniversalTime(), discoveredBy = "Debug", observations = 1 };
            foreach (var f in XenoDatabase.Fossils.Values) if (!Fossils.ContainsKey(f.name)) Fossils[f.name] = new FossilRecord { id = f.name, firstStudiedUT = Planetarium.GetUniversalTime(), studiedBy = "Debug", studies = 1 };
            Recompute(true);
        }

        public void DebugReset()
        {
            // Knowledge, lairs and records are cleared, but Extinct, Kills and hive state are
            // kept. The silent Recompute rebuilds the states and re-marks any reveals that are
            // still revealed.
            Species.Clear();
            Fossils.Clear();
            StudiedSites.Clear();
            announced.Clear();
            Lairs.Clear();
            Analysed.Clear();
            Records.Clear();
            worldFirsts.Clear();
            Recompute(false);
        }
    }
}
