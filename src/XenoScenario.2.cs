/*
 * Keeps the career's record of sighted species, studied fossils, lairs, study sites and
 * deep-analysis keys, and writes them to and reads them from the scenario's save node. From that
 * evidence it derives a reveal state and score for every clade and panspermia entry. Each
 * recording method updates the raw collections, then calls Recompute, which rebuilds the derived
 * dictionaries from XenoDatabase, MicrobeBridge evidence and fossil evidence, announces each new
 * reveal once, and raises OnKnowledgeChanged. Update polls MicrobeBridge every two seconds. OnLoad
 * and DebugReset recompute silently, so entries already revealed are marked as announced rather
 * than announced.
 */
using System;
using System.Collections.Generic;
using KSP.UI.Screens;
using UnityEngine;

namespace Daltarex
{
    /// <summary>
    /// Persistent knowledge state for the player's career. Discovery here is what unlocks the
    /// spoiler-free Field Guide - first sighting of a species, first study of a fossil.
    /// </summary>
    [KSPScenario(ScenarioCreationOptions.AddToAllGames,
        GameScenes.SPACECENTER, GameScenes.FLIGHT, GameScenes.TRACKSTATION, GameScenes.EDITOR)]
    public class XenoScenario : ScenarioModule
    {
        /// <summary>
        /// Set in OnAwake to the latest awakened scenario and cleared in OnDestroy, so callers
        /// should null-check it.
        /// </summary>
        public static XenoScenario Instance { get; private set; }

        /// <summary>
        /// Keyed by lifeform name; the presence of a key is what IsDiscovered tests and what adds
        /// one point to each clade whose species list contains it.
        /// </summary>
        public readonly Dictionary<string, SpeciesRecord> Species = new Dictionary<string, SpeciesRecord>();
        /// <summary>
        /// Keyed by fossil name; only fossils present here contribute to FossilEvidenceFor.
        /// </summary>
        public readonly Dictionary<string, FossilRecord> Fossils = new Dictionary<string, FossilRecord>();
        /// <summary>
        /// Site identifiers collected by RecordFossil, written to the save as repeated 'site'
        /// values.
        /// </summary>
        public readonly HashSet<string> StudiedSites = new HashSet<string>();
        /// <summary>
        /// The deep scientific studies - anatomy and neural survey for macro fauna, sequencing
        /// and metabolic profile for microbes, CT scan and full taphonomic description for fossils.
        /// These are the authoritative evidence both for clade reveals AND for the per-species /
        /// per-fossil detail pages; a shallow catalogue entry or a first sighting shows up in the
        /// totals but on its own does not fill in the 'Scientific observation' section.
        /// </summary>
        public readonly HashSet<string> Analysed = new HashSet<string>();
        /// <summary>
        /// Lair records are loaded, saved and cleared here; a missing surveyedBy reads back as an
        /// empty string.
        /// </summary>
        public readonly Dictionary<string, LairRecord> Lairs = new Dictionary<string, LairRecord>();

        /// <summary>
        /// Keys of the form 'clade:name' or 'pan:name' already announced; persisted so a reveal is
        /// announced once per career, and emptied only by OnLoad and DebugReset.
        /// </summary>
        readonly HashSet<string> announced = new HashSet<string>();
        /// <summary>
        /// Derived state from here down to panScore is wiped and rebuilt by every completed
        /// Recompute and is never saved.
        /// </summary>
        readonly Dictionary<string, RevealState> cladeState = new Dictionary<string, RevealState>();
        readonly Dictionary<string, int> cladeScore = new Dictionary<string, int>();
        readonly Dictionary<string, RevealState> panState = new Dictionary<string, RevealState>();
        readonly Dictionary<string, int> panScore = new Dictionary<string, int>();
        /// <summary>
        /// Seconds left until the next MicrobeBridge poll; starting at zero makes the first Update
        /// poll at once.
        /// </summary>
        float microbeTimer;
        /// <summary>
        /// Last seen MicrobeBridge.Stamp; -1 marks that no poll has happened yet, so the first
        /// stamp is taken silently.
        /// </summary>
        int microbeStamp = -1;

        /// <summary>Fires whenever knowledge state changes - Field Guide pages listen to this.</summary>
        public static event Action OnKnowledgeChanged;

        public override void OnAwake()
        {
            base.OnAwake();
            Instance = this;
        }

        void OnDestroy()
        {
            // Guard so a stale instance destroyed after a newer one has awoken does not clear the
            // newer reference.
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Poll KMBC's evidence, but NOT every frame - the reader walks KMBC's whole species list
        /// with a fair amount of reflection behind it. Two seconds is more than fast enough: major
        /// reveals are dramatic, slow, narrative moments, not per-frame state.
        /// </summary>
        void Update()
        {
            // Unscaled time keeps the two-second cadence independent of time warp and pause.
            microbeTimer -= Time.unscaledDeltaTime;
            if (microbeTimer > 0f) return;
            microbeTimer = 2f;
            // The timer is reset before this check, so while the bridge or database is missing the
            // check repeats only every two seconds.
            if (!MicrobeBridge.Installed || !XenoDatabase.Loaded) return;
            MicrobeBridge.Poll();
            int stamp = MicrobeBridge.Stamp;
            if (stamp != microbeStamp)
            {
                bool first = microbeStamp < 0;
                microbeStamp = stamp;
                // Recompute every time KMBC's data changes (a genome sequenced) so groups that
                // mix macrofauna with microbes actually receive the microbial part of their score.
                // The first poll only registers the current state without announcing it.
                Recompute(!first);
            }
        }


        // -----------------------------------------------------------------
        // Persistence
        // -----------------------------------------------------------------

        public override void OnLoad(ConfigNode node)
        {
            // Start from empty so records from a previous save never linger; clade and panspermia
            // state is rebuilt by the Recompute at the end.
            Species.Clear();
            Fossils.Clear();
            StudiedSites.Clear();
            announced.Clear();
            Lairs.Clear();
            Analysed.Clear();

            foreach (ConfigNode n in node.GetNodes("SPECIES"))
            {
                var r = new SpeciesRecord { id = n.GetValue("id") };
                // Entries without an id are dropped; a repeated id overwrites the earlier entry.
                if (string.IsNullOrEmpty(r.id)) continue;
                n.TryGetValue("firstSeenUT", ref r.firstSeenUT);
                n.TryGetValue("observations", ref r.observations);
                // Null-coalescing keeps the string fields non-null, matching what
                // RecordObservation stores.
                r.discoveredBy = n.GetValue("discoveredBy") ?? string.Empty;
                r.firstBiome = n.GetValue("firstBiome") ?? string.Empty;
                Species[r.id] = r;
            }

            foreach (ConfigNode n in node.GetNodes("FOSSIL"))
            {
                var r = new FossilRecord { id = n.GetValue("id") };
                if (string.IsNullOrEmpty(r.id)) continue;
                n.TryGetValue("firstStudiedUT", ref r.firstStudiedUT);
                n.TryGetValue("studies", ref r.studies);
                r.studiedBy = n.GetValue("studiedBy") ?? string.Empty;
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
                r.surveyedBy = n.GetValue("surveyedBy") ?? string.Empty;
                Lairs[r.id] = r;
            }

            // Plain repeated values rather than child nodes; announced is restored before
            // Recompute so the silent pass only adds to it.
            foreach (string v in node.GetValues("site")) StudiedSites.Add(v);
            foreach (string v in node.GetValues("announced")) announced.Add(v);
            foreach (string v in node.GetValues("analysed")) Analysed.Add(v);
            // Silent pass: rebuilds scores and marks everything already revealed as announced, so
            // loading a save raises no popups.
            Recompute(announceNew: false);
        }

        public override void OnSave(ConfigNode node)
        {
            // One child node per record, using the same value names OnLoad reads back.
            foreach (var r in Species.Values)
            {
                ConfigNode n = node.AddNode("SPECIES");
                n.AddValue("id", r.id);
                n.AddValue("firstSeenUT", r.firstSeenUT);
                n.AddValue("observations", r.observations);
                n.AddValue("discoveredBy", r.discoveredBy);
                n.AddValue("firstBiome", r.firstBiome);
            }
            foreach (var r in Fossils.Values)
            {
                ConfigNode n = node.AddNode("FOSSIL");
                n.AddValue("id", r.id);
                n.AddValue("firstStudiedUT", r.firstStudiedUT);
                n.AddValue("studies", r.studies);
                n.AddValue("studiedBy", r.studiedBy);
            }
            foreach (var r in Lairs.Values)
            {
                ConfigNode n = node.AddNode("LAIR");
                n.AddValue("id", r.id);
                n.AddValue("lat", r.lat);
                n.AddValue("lon", r.lon);
                n.AddValue("heading", r.heading);
                n.AddValue("discovered", r.discovered);
                // Omitted when empty; OnLoad turns the missing value back into an empty string.
                if (!string.IsNullOrEmpty(r.surveyedBy))
                    n.AddValue("surveyedBy", r.surveyedBy);
            }
            foreach (string s in StudiedSites) node.AddValue("site", s);
            foreach (string s in announced) node.AddValue("announced", s);
            foreach (string s in Analysed) node.AddValue("analysed", s);
        }

        // -----------------------------------------------------------------
        // Queries
        // -----------------------------------------------------------------

        public bool IsDiscovered(LifeformDef l) => l != null && Species.ContainsKey(l.name);
        /// <summary>
        /// Discovery and study are presence checks on the dictionaries; a null def answers false.
        /// </summary>
        public bool IsStudied(FossilDef f) => f != null && Fossils.ContainsKey(f.name);

        /// <summary>
        /// True once the species' full scientific write-up has been run (anatomy, neural
        /// survey). A first sighting and a shallow observe pass do NOT count.
        /// </summary>
        public bool IsAnalysed(LifeformDef l) =>
            l != null && Analysed.Contains("species:" + l.name);

        /// <summary>
        /// Analysis keys share one set, so the 'species:' and 'fossil:' prefixes keep a species and
        /// a fossil with the same name apart.
        /// </summary>
        public bool IsAnalysed(FossilDef f) =>
            f != null && Analysed.Contains("fossil:" + f.name);

        /// <summary>Add a deep-analysis key; true if it was newly recorded (triggers recompute).</summary>
        public bool RecordAnalysis(string key)
        {
            // HashSet.Add returns false for a duplicate, so repeating an analysis neither
            // recomputes nor returns true.
            if (string.IsNullOrEmpty(key) || !Analysed.Add(key)) return false;
            Recompute(announceNew: true);
            return true;
        }

        /// <summary>Record a sighting. Returns true if this was a first discovery of the species.</summary>
        public bool RecordObservation(LifeformDef l, string observer, string biome)
        {
            SpeciesRecord rec;
            bool first = false;
            // Only the first call for a name builds the record and announces; later calls just
            // count.
            if (!Species.TryGetValue(l.name, out rec))
            {
                rec = new SpeciesRecord
                {
                    id = l.name,
                    firstSeenUT = Planetarium.GetUniversalTime(),
                    discoveredBy = observer ?? string.Empty,
                    firstBiome = biome ?? string.Empty,
                };
                Species[l.name] = rec;
                first = true;
                Announce("New species discovered: " + l.displayName,
                    "<b>" + l.displayName + "</b>" +
                    (string.IsNullOrEmpty(l.scientificName) ? string.Empty
                        : " (<i>" + l.scientificName + "</i>)") +
                    "\nFirst observed by " + observer + " on " + l.body +
                    (string.IsNullOrEmpty(biome) ? string.Empty : " (" + biome + ")") +
                    ".\n\n" + l.description);
            }
            // Counted on every call, so a first sighting leaves observations at 1.
            rec.observations++;
            // Recomputes on repeat sightings too, which also raises OnKnowledgeChanged each time.
            Recompute(announceNew: true);
            return first;
        }

        public bool RecordFossil(FossilDef f, string siteId, string scientist)
        {
            // The site is recorded whether or not this fossil was studied before.
            if (!string.IsNullOrEmpty(siteId)) StudiedSites.Add(siteId);
            FossilRecord rec;
            bool first = false;
            if (!Fossils.TryGetValue(f.name, out rec))
            {
                rec = new FossilRecord
                {
                    id = f.name,
                    firstStudiedUT = Planetarium.GetUniversalTime(),
                    studiedBy = scientist ?? string.Empty,
                };
                Fossils[f.name] = rec;
                first = true;
                Announce("Fossil catalogued: " + f.displayName,
                    "<b>" + f.displayName + "</b>" +
                    (string.IsNullOrEmpty(f.ageText) ? string.Empty : " — " + f.ageText) +
                    "\nStudied by " + scientist + " on " + f.body + ".\n\n" + f.description);
            }
            // Counted on every call, so a first study leaves studies at 1.
            rec.studies++;
            Recompute(announceNew: true);
            return first;
        }

        /// <summary>
        /// A null or unknown clade reads as Hidden, matching what Recompute writes for a zero sum.
        /// </summary>
        public RevealState CladeState(CladeDef c)
        {
            RevealState s;
            return c != null && cladeState.TryGetValue(c.name, out s) ? s : RevealState.Hidden;
        }

        /// <summary>
        /// A null or unknown clade scores 0.
        /// </summary>
        public int CladeScore(CladeDef c)
        {
            int s;
            return c != null && cladeScore.TryGetValue(c.name, out s) ? s : 0;
        }

        /// <summary>
        /// Same lookup pattern as the clade getters, over the panspermia dictionaries.
        /// </summary>
        public RevealState PanspermiaState(PanspermiaDef p)
        {
            RevealState s;
            return p != null && panState.TryGetValue(p.name, out s) ? s : RevealState.Hidden;
        }

        public int PanspermiaScore(PanspermiaDef p)
        {
            int s;
            return p != null && panScore.TryGetValue(p.name, out s) ? s : 0;
        }

        /// <summary>
        /// The biosphere as a whole is known once ANY evidence for it exists - so Field Guide
        /// browsing widens to the full tree of every body the player has any sighting for.
        /// </summary>
        public bool BiosphereKnown(BiosphereDef b)
        {
            // Returns at the first piece of evidence; a species counts when its parent clade names
            // this biosphere.
            foreach (string id in Species.Keys)
            {
                LifeformDef l;
                if (XenoDatabase.Lifeforms.TryGetValue(id, out l) && l.parentClade != null
                    && l.parentClade.biosphere == b.name) return true;
            }
            // Fossils match on body rather than on biosphere name.
            foreach (string id in Fossils.Keys)
            {
                FossilDef f;
                if (XenoDatabase.Fossils.TryGetValue(id, out f) && f.body == b.body) return true;
            }
            // Microbes are checked from the database side because their discovery is answered by
            // MicrobeBridge, not by this scenario's records.
            foreach (MicrobeDef m in XenoDatabase.Microbes.Values)
            {
                if (m.parentClade != null && m.parentClade.biosphere == b.name
                    && MicrobeBridge.IsDiscovered(m)) return true;
            }
            return false;
        }

        /// <summary>
        /// Sums evidence from studied fossils whose evidenceFor lists target; a fossil with
        /// evidence 2 gives 2, or 3 once 'fossil:id' is in Analysed. Studied ids missing from the
        /// database are skipped.
        /// </summary>
        int FossilEvidenceFor(string target)
        {
            int sum = 0;
            foreach (string fid in Fossils.Keys)
            {
                FossilDef f;
                // A studied-and-analysed fossil carries its deep-analysis giveaway as well.
                if (XenoDatabase.Fossils.TryGetValue(fid, out f) && System.Linq.Enumerable.Contains(f.evidenceFor, target))
                    sum += f.evidence + (Analysed.Contains("fossil:" + fid) ? 1 : 0);
            }
            return sum;
        }

        public void Recompute(bool announceNew)
        {
            // Without the database there is nothing to score; the previous derived state stays and
            // no event fires.
            if (!XenoDatabase.Loaded) return;

            // Clearing first means any entry whose evidence has gone falls back to Hidden by
            // absence.
            cladeState.Clear();
            cladeScore.Clear();
            panState.Clear();
            panScore.Clear();

            // One point per discovered species, one more per analysed species, plus microbe
            // evidence and fossil evidence. Example: threshold 3, one species seen and analysed
            // (2) plus an unanalysed fossil with evidence 2 (2) gives 4, Revealed; a sum of 1
            // would be Partial.
            foreach (CladeDef c in XenoDatabase.Clades.Values)
            {
                int sum = 0;
                foreach (LifeformDef l in XenoDatabase.AllSpeciesUnder(c))
                {
                    if (Species.ContainsKey(l.name)) sum++;
                    if (Analysed.Contains("species:" + l.name)) sum++;
                }
                foreach (MicrobeDef m in XenoDatabase.AllMicrobesUnder(c))
                    sum += MicrobeBridge.Evidence(m);
                // A fossil for a subgroup is counted again for every ancestor clade, so one
                // deep-clade fossil can lift a whole chain of ranks.
                sum += FossilEvidenceFor(c.name);
                // Studying a fossil whose morphology matches a SUBgroup also moves the parent ranks.
                foreach (CladeDef d in Descendants(c))
                    sum += FossilEvidenceFor(d.name);
                cladeScore[c.name] = sum;
                // Math.Max makes a threshold of zero or less act as 1, so any positive score
                // reveals; a sum of zero or less is Hidden.
                RevealState st = sum <= 0 ? RevealState.Hidden
                    : sum >= Math.Max(1, c.revealThreshold) ? RevealState.Revealed
                    : RevealState.Partial;
                cladeState[c.name] = st;
            }

            // Runs after all clades so CladeState here reads this pass's fresh values. Example:
            // fossil evidence 1, revealed source 1, revealed target clade 1 and one discovered
            // listed microbe 1 give 4.
            foreach (PanspermiaDef p in XenoDatabase.Panspermia.Values)
            {
                int sum = FossilEvidenceFor(p.name);
                if (CladeState(p.source) == RevealState.Revealed) sum += 1;
                if (p.targetCladeDef != null && CladeState(p.targetCladeDef) == RevealState.Revealed) sum += 1;
                foreach (string ev in p.microbeEvidence)
                    if (MicrobeBridge.IsDiscovered(ev)) sum += 1;
                panScore[p.name] = sum;
                panState[p.name] = sum <= 0 ? RevealState.Hidden
                    : sum >= Math.Max(1, p.revealThreshold) ? RevealState.Revealed
                    : RevealState.Partial;
            }

            // announced.Add doubles as the test, so each reveal is shown once across repeated
            // recomputes and saves.
            if (announceNew)
            {
                foreach (CladeDef c in XenoDatabase.Clades.Values)
                {
                    if (cladeState[c.name] == RevealState.Revealed && announced.Add("clade:" + c.name))
                    {
                        Announce("Lineage resolved: " + c.displayName,
                            "Comparative study has resolved a branch of the " +
                            XenoDatabase.Biospheres[c.biosphere].displayName + " tree of life.\n\n" +
                            "<b>" + c.rank + " " + c.displayName + "</b>" +
                            (string.IsNullOrEmpty(c.era) ? string.Empty : " (" + c.era + ")") +
                            "\n" + c.description);
                    }
                }
                foreach (PanspermiaDef p in XenoDatabase.Panspermia.Values)
                {
                    if (panState[p.name] == RevealState.Revealed && announced.Add("pan:" + p.name))
                    {
                        // The text names the target clade only when it differs from the target's
                        // root clade; otherwise it speaks of all life on the body.
                        Announce("Panspermia event confirmed!",
                            "<b>" + p.displayName + "</b>\n" + p.mechanism +
                            (string.IsNullOrEmpty(p.ageText) ? string.Empty : ", " + p.ageText) + "\n\n" +
                            (p.targetCladeDef != null && p.targetCladeDef.name != p.target.rootClade
                                ? "The " + p.targetCladeDef.displayName + " of " + p.target.body + " descend"
                                : "Life on " + p.target.body + " descends") +
                            " from the " + p.source.displayName + " lineage of " +
                            XenoDatabase.Biospheres[p.source.biosphere].body + ".\n\n" + p.description);
                    }
                }
            }
            else
            {
                // Silent (load) pass: register whatever is already revealed so nothing announces later.
                foreach (KeyValuePair<string, RevealState> kv in cladeState)
                    if (kv.Value == RevealState.Revealed) announced.Add("clade:" + kv.Key);
                foreach (KeyValuePair<string, RevealState> kv in panState)
                    if (kv.Value == RevealState.Revealed) announced.Add("pan:" + kv.Key);
            }

            // Raised after every completed pass, silent or not, so listeners refresh on load too.
            if (OnKnowledgeChanged != null) OnKnowledgeChanged();
        }

        /// <summary>
        /// Depth-first, pre-order: each child is yielded before its own subtree, recursing through
        /// childClades.
        /// </summary>
        static IEnumerable<CladeDef> Descendants(CladeDef c)
        {
            foreach (CladeDef ch in c.childClades)
            {
                yield return ch;
                foreach (CladeDef d in Descendants(ch)) yield return d;
            }
        }

        static void Announce(string title, string body)
        {
            // Short title on screen for six seconds; the full body goes to the message list when
            // that system exists in the current scene.
            ScreenMessages.PostScreenMessage("<color=#7CFC9A>" + title + "</color>",
                6f, ScreenMessageStyle.UPPER_CENTER);
            if (MessageSystem.Instance != null)
            {
                MessageSystem.Instance.AddMessage(new MessageSystem.Message(
                    title, body,
                    MessageSystemButton.MessageButtonColor.GREEN,
                    MessageSystemButton.ButtonIcons.SCIENCE), true);
            }
            // Every announcement is also logged by title.
            XenoLog.Info(title);
        }

        // DEBUG helpers for the debug menu.
        public void DebugDiscoverAll()
        {
            // Adds only missing records and leaves Analysed untouched, so clades that need
            // deep-analysis points may not reach their threshold; reveals that do happen are
            // announced.
            foreach (LifeformDef l in XenoDatabase.Lifeforms.Values)
                if (!Species.ContainsKey(l.name))
                    Species[l.name] = new SpeciesRecord { id = l.name, firstSeenUT = Planetarium.GetUniversalTime(), discoveredBy = "Debug", observations = 1 };
            foreach (FossilDef f in XenoDatabase.Fossils.Values)
                if (!Fossils.ContainsKey(f.name))
                    Fossils[f.name] = new FossilRecord { id = f.name, firstStudiedUT = Planetarium.GetUniversalTime(), studiedBy = "Debug", studies = 1 };
            Recompute(announceNew: true);
        }

        public void DebugReset()
        {
            // Wipes all career knowledge, then recomputes silently; microbe evidence from
            // MicrobeBridge still counts, so a clade can stay revealed and is marked announced
            // without a popup.
            Species.Clear();
            Fossils.Clear();
            StudiedSites.Clear();
            announced.Clear();
            Lairs.Clear();
            Analysed.Clear();
            Recompute(announceNew: false);
        }
    }
}
