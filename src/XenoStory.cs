/*
 * Story contracts are read from XENO_STORY nodes into a name-keyed table, checked with warnings,
 * and offered one at a time through a single contract class. XenoStory.Load fills All and then
 * runs Check on each story, which only logs unknown references. Next picks a story whose
 * requirements are done, that is neither done nor on offer, and whose planet has been reached.
 * XenoStoryContract.Generate turns it into a contract with one XenoStoryParameter per condition,
 * and each parameter polls StoryCondition.Progress against the trade state, scenario and
 * linguistics singletons. Completion sets a story:<name>:done counter, which Done reads along with
 * finished contracts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Contracts;
using KSP.Localization;
using UnityEngine;

namespace Daltarex
{
    // ---- Save-data shapes, shared by every story directory -------------

    // <CONDITION> block. `type` picks which <type>:progress counter it
    // watches; the rest are that counter's key (language = linguistics.cfg
    // language id, lifeform = lifeforms.cfg name, part = part name, lair =
    // lair name).
    public class StoryCondition
    {
        /// <summary>
        /// From trims and lowercases only `type`, so the Progress switch matches it in any case;
        /// every other key is kept as written.
        /// </summary>
        public string type = "", lair = "", language = "", stage = "";
        // `parts` is a comma or semicolon separated list; progress on any
        // of them counts towards `count`.
        public string study = "", dialogue = "", lifeform = "", label = "";
        public string[] parts = new string[0];
        /// <summary>
        /// Progress is capped at count and a parameter completes once progress reaches it, so a
        /// count of zero or less completes on the first check.
        /// </summary>
        public int count = 1;
        public string body = "", kind = "";
        public string[] enclosures = new string[0];
        public int tier = 1;

        /// <summary>
        /// Missing string values become empty strings and a missing label falls back to the type;
        /// count and tier keep their default of 1 when the key is absent.
        /// </summary>
        public static StoryCondition From(ConfigNode n)
        {
            var c = new StoryCondition();
            c.type = (n.GetValue("type") ?? "").Trim().ToLowerInvariant();
            c.lair = n.GetValue("lair") ?? "";
            c.language = n.GetValue("language") ?? "";
            c.stage = n.GetValue("stage") ?? "";
            c.study = n.GetValue("study") ?? "";
            c.dialogue = n.GetValue("dialogue") ?? "";
            c.lifeform = n.GetValue("lifeform") ?? "";
            c.label = n.GetValue("label") ?? c.type;
            // Both separators are accepted, so "a, b;c" gives the three trimmed names a, b and c.
            c.parts = (n.GetValue("parts") ?? "").Split(new[] { ',', ';' },
                StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToArray();
            n.TryGetValue("count", ref c.count);
            // Zoo tracks (zoo.cfg) read these from the same nodes.
            c.body = n.GetValue("body") ?? "";
            c.kind = n.GetValue("kind") ?? "";
            c.enclosures = (n.GetValue("enclosures") ?? "").Split(new[] { ',', ';' },
                StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToArray();
            n.TryGetValue("tier", ref c.tier);
            return c;
        }

        /// <summary>
        /// Every field is written, empty ones included, so From on this node rebuilds the same
        /// condition, with the label preserved rather than re-derived.
        /// </summary>
        public ConfigNode ToNode()
        {
            var n = new ConfigNode("CONDITION");
            n.AddValue("type", type);
            n.AddValue("lair", lair);
            n.AddValue("language", language);
            n.AddValue("stage", stage);
            n.AddValue("study", study);
            n.AddValue("dialogue", dialogue);
            n.AddValue("lifeform", lifeform);
            n.AddValue("label", label);
            n.AddValue("parts", string.Join(",", parts));
            n.AddValue("count", count);
            n.AddValue("body", body);
            n.AddValue("kind", kind);
            n.AddValue("enclosures", string.Join(",", enclosures));
            n.AddValue("tier", tier);
            return n;
        }

        // How far the player has got, capped at count. A condition of an
        // unknown type never makes progress.
        public int Progress()
        {
            // Any of these singletons may be null; each branch that needs one returns 0 without
            // it.
            var st = XenoTradeState.Instance;
            var sc = XenoScenario.Instance;
            var lings = XenoLinguistics.Instance;
            // Zoo types are handed to ZooStory before the switch and capped at count here.
            if (type.StartsWith("zoo_")) return Math.Min(count, ZooStory.Progress(this));
            switch (type)
            {
                case "surveyed":
                    // lair = "*": any lair speaking the named language.
                    if (sc == null) return 0;
                    // A named lair is all or nothing: the full count as soon as its record has a
                    // non-empty surveyedBy.
                    if (lair != "*")
                    {
                        LairRecord r;
                        return sc.Lairs.TryGetValue(lair, out r) && !string.IsNullOrEmpty(r.surveyedBy) ? count : 0;
                    }
                    // With lair "*" an unknown or empty language leaves lang null, and then every
                    // lair matches; with count 3 and five matching surveyed lairs the result is 3.
                    LanguageDef lang;
                    XenoLanguages.All.TryGetValue(language, out lang);
                    int found = 0;
                    foreach (var l in XenoDatabase.Lairs.Values)
                    {
                        bool matches = lang == null || lang.SpokenBy(l.residentDef) || lang.SpokenBy(l.flockDef)
                            || l.flocks.Any(f => lang.SpokenBy(f.def));
                        LairRecord r;
                        if (matches && sc.Lairs.TryGetValue(l.name, out r) && !string.IsNullOrEmpty(r.surveyedBy)) found++;
                    }
                    return Math.Min(found, count);
                case "stage":
                    // `stage` is linguistics.cfg data (STAGE name); the
                    // condition is met once the language reaches it.
                    LanguageDef l2;
                    if (lings == null || !XenoLanguages.All.TryGetValue(language, out l2)) return 0;
                    // Stages are matched by name ignoring case; with stages a, b, c and stage "b"
                    // the index is 1, met once StageAt of the language's points is 1 or more,
                    // while an unknown stage name gives -1 and never counts.
                    int idx = l2.stages.FindIndex(s => string.Equals(s.name, stage, StringComparison.OrdinalIgnoreCase));
                    return idx >= 0 && l2.StageAt(lings.Points(l2)) >= idx ? count : 0;
                case "study":
                    // The flag is stored under "study:<lair>:<study>:done"; any value above zero
                    // gives the full count.
                    return st != null && st.Get("study:" + lair + ":" + study + ":done", 0) > 0 ? count : 0;
                case "dialogue":
                    return st != null ? Math.Min(count, (int)st.Get("dlg:" + dialogue)) : 0;
                case "recovered":
                    // Counters of all listed parts are summed: parts A and B at 2 and 1 with count
                    // 5 give 3, and an empty list gives 0.
                    return st != null ? Math.Min(count, (int)parts.Sum(p => st.Get("recovered:" + p))) : 0;
                case "sold":
                    return st != null ? Math.Min(count, (int)parts.Sum(p => st.Get("sold:" + p))) : 0;
                case "made":
                    return st != null ? Math.Min(count, (int)parts.Sum(p => st.Get("made:" + p))) : 0;
                case "gathered":
                    return st != null ? Math.Min(count, (int)parts.Sum(p => st.Get("gathered:" + p))) : 0;
                case "earned":
                    return st != null ? Math.Min(count, (int)st.Get("earned")) : 0;
                case "discovered":
                    LifeformDef lf;
                    // A lifeform name missing from the database counts as undiscovered.
                    return sc != null && XenoDatabase.Lifeforms.TryGetValue(lifeform, out lf) && sc.IsDiscovered(lf) ? count : 0;
            }
            // Unrecognised types reach here and never progress; Check warns about them at load.
            return 0;
        }
    }

    // A story contract as data: its texts, its rewards, the stories it
    // requires, and the conditions the player must meet.
    public class StoryDef
    {
        public string name;
        public string body;          // name of the commissioning planet
        public string title;         // what the player reads
        public string synopsis = "", description = "", completed = "";
        public string[] requires = new string[0];
        public float fundsAdvance, funds, reputation, science;
        public Contract.ContractPrestige prestige = Contract.ContractPrestige.Significant;
        public readonly List<StoryCondition> conditions = new List<StoryCondition>();

        /// <summary>
        /// Looked up by name on each call; null when no body has that name, which BodyReached
        /// treats as reached.
        /// </summary>
        public CelestialBody Body => FlightGlobals.Bodies?.FirstOrDefault(b => b.name == body);
    }

    // Story contracts, loaded from the XENO_STORY nodes in the game
    // database. The arcs are data, so new ones need no code.
    public static class XenoStory
    {
        /// <summary>
        /// Keyed by story name, so a later node with the same name replaces an earlier one.
        /// </summary>
        public static readonly Dictionary<string, StoryDef> All = new Dictionary<string, StoryDef>();

        public static void Load()
        {
            All.Clear();
            foreach (var n in GameDatabase.Instance.GetConfigNodes("XENO_STORY"))
            {
                var d = new StoryDef
                {
                    name = n.GetValue("name"), body = n.GetValue("body") ?? "",
                    title = n.GetValue("title") ?? n.GetValue("name"),
                };
                // Nodes without a name are skipped; the title defaults to the name.
                if (string.IsNullOrEmpty(d.name)) continue;
                d.synopsis = n.GetValue("synopsis") ?? "";
                d.description = n.GetValue("description") ?? "";
                d.completed = n.GetValue("completed") ?? "";
                d.requires = (n.GetValue("requires") ?? "").Split(new[] { ',', ';' },
                    StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToArray();
                n.TryGetValue("fundsAdvance", ref d.fundsAdvance);
                n.TryGetValue("funds", ref d.funds);
                n.TryGetValue("reputation", ref d.reputation);
                n.TryGetValue("science", ref d.science);
                var prestige = n.GetValue("prestige");
                // Parsed ignoring case; a value that fails to parse leaves the Significant
                // default.
                if (!string.IsNullOrEmpty(prestige))
                    try { d.prestige = (Contract.ContractPrestige)Enum.Parse(typeof(Contract.ContractPrestige), prestige, true); }
                    catch { }
                foreach (var c in n.GetNodes("CONDITION")) d.conditions.Add(StoryCondition.From(c));
                // A story with any zoo condition is skipped in a game
                // without Xenozoo.
                if (!XenoSettings.XenozooEnabled && d.conditions.Any(c => c.type.StartsWith("zoo_"))) continue;
                All[d.name] = d;
            }
            // Checked only after every node is loaded, so a story may require one that appears
            // later; problems are logged, nothing is removed.
            foreach (var d in All.Values) Check(d);
            if (All.Count > 0) XenoLog.Info("Story contracts: " + All.Count);
        }

        static void Check(StoryDef d)
        {
            Action<string> bad = m => XenoLog.Warn("Story " + d.name + ": " + m);
            foreach (var r in d.requires) if (!All.ContainsKey(r)) bad("requires unknown story '" + r + "'");
            foreach (var c in d.conditions)
            {
                if (!string.IsNullOrEmpty(c.lair) && c.lair != "*" && !XenoDatabase.Lairs.ContainsKey(c.lair))
                    bad("unknown lair '" + c.lair + "'");
                LanguageDef lang = null;
                // lang is filled only for a known language, so the stage check below runs only
                // then.
                if (!string.IsNullOrEmpty(c.language) && !XenoLanguages.All.TryGetValue(c.language, out lang))
                    bad("unknown language '" + c.language + "'");
                if (c.type == "stage" && lang != null && !lang.stages.Any(s => string.Equals(s.name, c.stage, StringComparison.OrdinalIgnoreCase)))
                    bad("unknown stage '" + c.stage + "'");
                if (c.type == "study")
                {
                    SettlementDef s;
                    if (!XenoTrade.Settlements.TryGetValue(c.lair, out s) || !s.studies.Any(x => x.name == c.study))
                        bad("unknown study '" + c.lair + "/" + c.study + "'");
                }
                if (c.type == "dialogue" && !XenoTrade.Dialogues.Any(x => x.name == c.dialogue))
                    bad("unknown dialogue '" + c.dialogue + "'");
                foreach (var p in c.parts) if (PartLoader.getPartInfoByName(p) == null) bad("unknown part '" + p + "'");
                if (c.type == "discovered" && !XenoDatabase.Lifeforms.ContainsKey(c.lifeform))
                    bad("unknown lifeform '" + c.lifeform + "'");
                // Zoo conditions are checked by ZooStory.
                if (c.type.StartsWith("zoo_"))
                {
                    var why = ZooStory.Check(c);
                    if (why != null) bad(why);
                    // Zoo conditions skip the type list below, which must name the same types as
                    // the Progress switch.
                    continue;
                }
                if (new[] { "surveyed", "stage", "study", "dialogue", "recovered", "sold", "made", "gathered",
                    "earned", "discovered" }.Contains(c.type) == false)
                    bad("unknown condition type '" + c.type + "'");
            }
        }

        /// <summary>
        /// Two sources count: the trade-state flag set by OnCompleted, or a finished contract for
        /// this story in the Completed state.
        /// </summary>
        public static bool Done(string name)
        {
            var st = XenoTradeState.Instance;
            if (st != null && st.Get("story:" + name + ":done") > 0) return true;
            if (Contracts.ContractSystem.Instance != null)
                foreach (var c in Contracts.ContractSystem.Instance.ContractsFinished)
                    if (c is XenoStoryContract && ((XenoStoryContract)c).story == name && c.ContractState == Contract.State.Completed)
                        return true;
            return false;
        }

        /// <summary>
        /// Offered as well as active contracts count, so Next does not offer a story twice.
        /// </summary>
        public static bool Live(string name)
        {
            if (Contracts.ContractSystem.Instance == null) return false;
            foreach (var c in Contracts.ContractSystem.Instance.Contracts)
                if (c is XenoStoryContract && ((XenoStoryContract)c).story == name
                    && (c.ContractState == Contract.State.Offered || c.ContractState == Contract.State.Active))
                    return true;
            return false;
        }

        /// <summary>Whether the player has reached the body; a missing body
        /// or missing progress data counts as reached.</summary>
        static bool BodyReached(CelestialBody b)
        {
            // A missing body, a missing progress tree or an exception all count as reached, so
            // such a story is not held back.
            if (b == null) return true;
            try { var n = ProgressTracking.Instance != null ? ProgressTracking.Instance.GetBodyTree(b) : null; return n == null || n.IsReached; }
            catch { return true; }
        }

        /// <summary>The next story the directory wants: requirements met,
        /// not done, not already on offer, and a commissioning planet the
        /// player has reached.</summary>
        public static StoryDef Next()
        {
            // The first eligible story in the dictionary's enumeration order wins.
            foreach (var d in All.Values)
            {
                if (Done(d.name) || Live(d.name)) continue;
                // Every required story must be done; one unknown name keeps this story waiting,
                // since Done is never true for it.
                if (d.requires.Any(r => !Done(r))) continue;
                // Wait until the commissioning planet has been reached.
                if (!BodyReached(d.Body)) continue;
                return d;
            }
            return null;
        }
    }

    // Every story arc is this one class; completion is recorded in the
    // trade state so each story pays out once per save.
    public class XenoStoryContract : Contract
    {
        public string story = "";

        /// <summary>
        /// Looked up on each use; when the name is no longer in the table the texts fall back to
        /// the story name or empty strings.
        /// </summary>
        StoryDef Def => XenoStory.All.TryGetValue(story, out var d) ? d : null;

        protected override bool Generate()
        {
            // Returning false means no contract is made, which happens with no stories loaded or
            // none eligible.
            if (XenoStory.All.Count == 0) return false;
            var d = XenoStory.Next();
            if (d == null) return false;
            story = d.name;
            prestige = d.prestige;
            var body = d.Body;
            // Each parameter holds the StoryCondition object from the table itself.
            foreach (var c in d.conditions) AddParameter(new XenoStoryParameter(c));
            SetExpiry();
            // Advance and completion funds come from the story; the failure penalty is zero.
            SetFunds(d.fundsAdvance, d.funds, 0f, body);
            SetReputation(d.reputation, 0f, body);
            if (d.science > 0) SetScience(d.science, body);
            return true;
        }

        /// <summary>
        /// Only a non-empty table is required; the real eligibility test is in Generate.
        /// </summary>
        public override bool MeetRequirements() => XenoStory.All.Count > 0;
        public override bool CanBeCancelled() => true;
        public override bool CanBeDeclined() => true;

        /// <summary>
        /// The hash is built from the story name alone.
        /// </summary>
        protected override string GetHashString() => "xenostory:" + story;
        protected override string GetTitle() { var d = Def; return d != null ? d.title : story; }
        protected override string GetDescription() { var d = Def; return d != null ? d.description : ""; }
        protected override string GetSynopsys() { var d = Def; return d != null ? d.synopsis : ""; }
        protected override string MessageCompleted() { var d = Def; return d != null ? d.completed : ""; }

        protected override void OnCompleted()
        {
            var st = XenoTradeState.Instance;
            // This counter is the first thing Done checks, so a story stays done even after its
            // contract leaves the finished list.
            if (st != null) st.Set("story:" + story + ":done", 1);
            XenoLog.Info("Story contract completed: " + story);
        }

        protected override void OnSave(ConfigNode node)
        {
            // Only the name is saved; texts and rewards come from the loaded table through Def.
            node.AddValue("story", story);
        }

        protected override void OnLoad(ConfigNode node)
        {
            story = node.GetValue("story") ?? "";
        }
    }

    // The checklist row a player reads: the condition's label, with a
    // count when more than one is needed, rechecked twice a second.
    public class XenoStoryParameter : ContractParameter
    {
        /// <summary>
        /// The parameterless constructor used when loading leaves this empty condition until OnLoad
        /// replaces it.
        /// </summary>
        StoryCondition cond = new StoryCondition();
        float timer;
        /// <summary>
        /// Starting at -1 makes the first poll differ, so a change event fires; the title shows it
        /// as 0.
        /// </summary>
        int shown = -1;

        public XenoStoryParameter() { }
        public XenoStoryParameter(StoryCondition c) { cond = c; }

        protected override string GetTitle()
        {
            // A label "Sell pelts" with count 5 and 2 done reads "Sell pelts (2/5)".
            return cond.count <= 1
                ? cond.label
                : string.Format("{0} ({1}/{2})", cond.label,
                    Math.Max(0, shown), cond.count);
        }

        /// <summary>
        /// Two conditions of the same type and label give the same hash.
        /// </summary>
        protected override string GetHashString() => "xenostorycond:" + cond.type + ":" + cond.label;
        protected override void OnSave(ConfigNode node) => node.AddNode(cond.ToNode());
        protected override void OnLoad(ConfigNode node)
        {
            // Without a CONDITION node the empty default stays, whose empty type never progresses.
            var n = node.GetNode("CONDITION");
            if (n != null) cond = StoryCondition.From(n);
        }

        protected override void OnUpdate()
        {
            // Unscaled time keeps polling at about twice per real second whatever the game's time
            // scale.
            timer -= Time.unscaledDeltaTime;
            if (timer > 0) return;
            timer = 0.5f;
            // The timer is reset first, so even an inactive contract is checked only every half
            // second.
            if (Root == null || Root.ContractState != Contract.State.Active) return;
            int got = cond.Progress();
            // The change event fires only when the number moves, which lets the title refresh its
            // count.
            if (got != shown)
            {
                shown = got;
                GameEvents.Contract.onParameterChange.Fire(Root, this);
            }
            // A drop below count sets the parameter incomplete again.
            if (got >= cond.count)
            {
                if (State != ParameterState.Complete) SetComplete();
            }
            else if (State == ParameterState.Complete) SetIncomplete();
        }
    }
}
