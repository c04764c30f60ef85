/*
 * Keeps the state of a zoo of captured lifeforms in the game's scenario system and runs its
 * simulation from the universal-time clock. Animals arrive through Deposit (catches and recovered
 * vessels), AddDirect or AutoFill, are placed by WhyNotHere and FindEnclosureFor, and live in the
 * Residents list that every other method reads. Update turns elapsed game time into days and calls
 * Tick, which moves wellbeing, kills or matures animals, then runs breeding, the visitor economy
 * and keeper service in that order. Listeners learn of changes through the static OnChanged event,
 * raised by Changed. OnLoad and OnSave persist everything to a ConfigNode, and when the zoo is
 * disabled the loaded node is carried through untouched.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using KSP.UI.Screens;
using UnityEngine;

namespace Daltarex
{
    // The Xenozoo's state and its attendance engine, ticked from the game clock.
    // Attendance sums what every species on show draws, so a wider collection pulls more than any
    // single exhibit. A new exhibit buys a spell of headlines on top of that.
    [KSPScenario(
        ScenarioCreationOptions.AddToAllGames,
        GameScenes.SPACECENTER, GameScenes.EDITOR, GameScenes.FLIGHT, GameScenes.TRACKSTATION)]
    public class ZooScenario : ScenarioModule
    {
        /// <summary>
        /// The single live instance, set in OnAwake only when the zoo is enabled and cleared in
        /// OnDestroy; static helpers such as LivingCount and Tier return 0 while it is null.
        /// </summary>
        public static ZooScenario Instance { get; private set; }
        /// <summary>
        /// Raised through Changed after changes to residents or the facility.
        /// </summary>
        public static event Action OnChanged;

        /// <summary>
        /// The stored facility level; read it through Level, which clamps it and overrides it in
        /// sandbox.
        /// </summary>
        public int level = 1;
        public bool upkeepEnabled = true;
        public bool visitorsEnabled = true;
        /// <summary>
        /// Every animal the zoo holds, on show or in quarantine; the enclosure id on each resident
        /// is what ties it to an enclosure definition.
        /// </summary>
        public readonly List<ZooResident> Residents = new List<ZooResident>();
        /// <summary>
        /// Crew names, not crew objects; KeeperCrew resolves them against the roster each time it
        /// is enumerated.
        /// </summary>
        public readonly List<string> Keepers = new List<string>();
        /// <summary>
        /// Accumulated service days per keeper name, fed by KeeperService and compared against
        /// TierDays.
        /// </summary>
        public readonly Dictionary<string, double> KeeperDays = new Dictionary<string, double>();
        /// <summary>
        /// Research tier per adult species name (see ResearchKey), from 0 to MaxTier.
        /// </summary>
        public readonly Dictionary<string, int> Research = new Dictionary<string, int>();
        /// <summary>
        /// Births tallied per adult species name; saved alongside Research in the same RESEARCH
        /// nodes.
        /// </summary>
        public readonly Dictionary<string, int> Born = new Dictionary<string, int>();

        /// <summary>
        /// Highest research tier; TierNames has one entry for each tier from 0 up to this value.
        /// </summary>
        public const int MaxTier = 3;
        /// <summary>
        /// Flight number stamped on the keeper career-log entries that GrantTier writes.
        /// </summary>
        private const int ZooFlight = 9900;
        /// <summary>
        /// Static, so the keeper experience types are registered at most once per game session
        /// rather than once per scenario instance.
        /// </summary>
        private static bool xpRegistered;

        /// <summary>
        /// Service thresholds in days, paired index by index with TierXP and with the experience
        /// types named by TierType; five tiers, indices 0 to 4.
        /// </summary>
        public static readonly double[] TierDays = { 15d, 40d, 80d, 150d, 250d };
        public static readonly float[] TierXP = { 1f, 2f, 4f, 6f, 8f };
        public static readonly string[] TierNames = { "Not yet studied", "Husbandry", "Behaviour", "Life history" };
        /// <summary>
        /// One shared random source for AutoFill's shuffle and the breeding rolls.
        /// </summary>
        private static readonly System.Random rng = new System.Random();

        /// <summary>
        /// Both this and Career are false with no game loaded, and both are false in science mode,
        /// which CanUpgrade treats as its own case.
        /// </summary>
        public static bool Sandbox => HighLogic.CurrentGame != null && HighLogic.CurrentGame.Mode == Game.Modes.SANDBOX;
        public static bool Career => HighLogic.CurrentGame != null && HighLogic.CurrentGame.Mode == Game.Modes.CAREER;
        /// <summary>
        /// Example: a stored level of 0 outside sandbox reads as 1; in sandbox it is always the
        /// facility's maximum whatever is stored.
        /// </summary>
        public int Level => Sandbox ? ZooDefs.Facility.MaxLevel : Mathf.Clamp(level, 1, ZooDefs.Facility.MaxLevel);
        /// <summary>
        /// Lazy query over Residents; callers that also modify Residents take ToList first.
        /// </summary>
        public IEnumerable<ZooResident> In(string enclosureId) => Residents.Where(r => r.enclosure == enclosureId);
        public IEnumerable<ZooResident> Quarantine => Residents.Where(r => r.InQuarantine);

        /// <summary>
        /// Invokes the OnChanged subscribers; an exception from one is logged instead of escaping
        /// into the tick or load that raised it. As with any multicast delegate, handlers after the
        /// one that threw are not called that time.
        /// </summary>
        public static void Changed()
        {
            if (OnChanged == null) return;
            try { OnChanged(); }
            catch (Exception ex) { XenoLog.Error("Zoo OnChanged: " + ex); }
        }

        /// <summary>
        /// A sea pen needs the facility at the tunnel level as well as its own level and, once a
        /// site has been recorded, a pen latitude that is a real number rather than NaN.
        /// </summary>
        public bool Unlocked(ZooEnclosureDef e)
            => e.level <= Level
            && (e.kind != ZooKind.SeaPen || (Level >= ZooDefs.Facility.tunnelLevel && (!siteKnown || !double.IsNaN(penLat))));

        /// <summary>
        /// Counts residents of exactly this species name, quarantine included; juveniles count
        /// under their own name.
        /// </summary>
        public static int LivingCount(string species)
            => Instance == null ? 0 : Instance.Residents.Count(r => r.species == species);

        /// <summary>
        /// Distinct species names on show; quarantine is excluded and a juvenile form counts
        /// separately from its adult.
        /// </summary>
        public int SpeciesCount => Residents.Where(r => !r.InQuarantine).Select(r => r.species).Distinct().Count();

        /// <summary>
        /// The first resident found is enough, because WhyNotHere keeps each enclosure to one adult
        /// species.
        /// </summary>
        public LifeformDef SpeciesIn(string enclosureId)
        {
            var r = Residents.FirstOrDefault(x => x.enclosure == enclosureId);
            return r == null ? null : r.Def;
        }

        // Null when the species can go in `e`, otherwise the one capitalised reason it cannot.
        public string WhyNotHere(LifeformDef d, ZooEnclosureDef e)
        {
            // A locked sea pen reports the higher of its own level and the tunnel level; any other
            // enclosure reports its own level, never below 1.
            if (!Unlocked(e)) return "Opens at facility level " + Math.Max(e.level, e.kind == ZooKind.SeaPen ? ZooDefs.Facility.tunnelLevel : 1) + ".";
            // ZooDefs.WhyNot's verdict comes before occupancy, so its reason wins even when the
            // enclosure is also taken or full.
            var why = ZooDefs.WhyNot(d, e);
            if (why != null) return why;
            var here = In(e.id).ToList();
            var occupant = here.Count > 0 ? here[0].Def : null;
            // Occupants are compared by adult form, so a juvenile can join its adults and the
            // reverse, while any other species is refused by name.
            if (occupant != null && (occupant.adultDef ?? occupant) != (d.adultDef ?? d)) return "Already houses the " + occupant.displayName + ".";
            // Covers residents whose Def does not resolve: they still block every other species
            // name.
            if (occupant == null && here.Count > 0 && here[0].species != d.name) return "Occupied.";
            // Capacity counts every resident already in the enclosure, juveniles included.
            if (here.Count >= e.capacity) return "Full.";
            return null;
        }

        // Where the zoo would put it: the enclosure it is most at home in that is open, fits, and is
        // empty or holds its own kind. Null means quarantine.
        public ZooEnclosureDef FindEnclosureFor(LifeformDef d)
        {
            // Lower scores win; because the comparison is strict, the first enclosure in list
            // order keeps a tie.
            ZooEnclosureDef best = null;
            int score = int.MaxValue;
            foreach (var e in ZooDefs.Facility.enclosures)
            {
                if (WhyNotHere(d, e) != null) continue;
                // Occupied enclosures get 50 taken off, and after WhyNotHere those can only hold
                // the same kind. Example: a preference of 40 in an occupied pen scores -10 and
                // beats a preference of 10 in an empty one.
                int s = ZooDefs.Preference(d, e) + (In(e.id).Any() ? -50 : 0);
                if (s < score) { score = s; best = e; }
            }
            return best;
        }

        // An animal that arrived. The public-facing path for catches and recoveries: the zoo is
        // never a dead end, and where it goes is the debrief line, the log line and the screen
        // message, all from one string.
        public ZooResident Deposit(LifeformDef d, string origin, string caughtBy, out string message, bool silent = false)
        {
            message = null;
            // A null definition creates nothing and leaves the message null.
            if (d == null) return null;
            var home = FindEnclosureFor(d);
            // No enclosure and no free quarantine slot is the only refusal: nothing is kept, and
            // the message gives the first enclosure's reason, since every enclosure refused.
            if (home == null && Quarantine.Count() >= ZooDefs.Facility.quarantineSlots)
            {
                var blocker = ZooDefs.Facility.enclosures.Select(x => WhyNotHere(d, x)).FirstOrDefault(w => w != null);
                message = $"No room at the Xenozoo for the {d.displayName} ({blocker ?? "no enclosure"}), and quarantine is full.";
                return null;
            }
            // Ten hex characters of a new Guid serve as the resident id; deposited animals start
            // at wellbeing 70, below the 85 to 90 that born and sandbox animals get.
            var r = new ZooResident
            {
                id = Guid.NewGuid().ToString("N").Substring(0, 10),
                species = d.name,
                enclosure = home != null ? home.id : "",
                origin = origin ?? "",
                caughtBy = caughtBy ?? "",
                arrivedUT = Planetarium.GetUniversalTime(),
                wellbeing = 70f,
            };
            Residents.Add(r);
            // Discovery is recorded whether the animal goes on show or into quarantine.
            EnsureDiscovered(d, caughtBy);
            if (home != null)
            {
                message = $"The {d.displayName} moves into the {home.displayName}.";
                // Only a placement on show counts as an exhibit; a quarantined arrival gets its
                // first-exhibit reward later, when Move or Upgrade places it.
                FirstExhibit(d, silent);
            }
            else
            {
                // Same reason lookup as the refusal above, used here to tell the player why it
                // went to quarantine.
                var blocker = ZooDefs.Facility.enclosures.Select(x => WhyNotHere(d, x)).FirstOrDefault(w => w != null);
                message = $"The {d.displayName} is held in quarantine: no suitable enclosure yet ({blocker ?? "upgrade the zoo"}).";
            }
            XenoLog.Info("Xenozoo: " + message);
            // Silent deposits, as from vessel recovery, still log and still return the message for
            // the caller to present.
            if (!silent) ScreenMessages.PostScreenMessage("<color=#9FE07F>" + message + "</color>", 6f, ScreenMessageStyle.UPPER_LEFT);
            Changed();
            return r;
        }

        // And the paper on it: an animal handed to the zoo counts as a discovered lifeform, so the
        // scenario that owns discovery does the recording rather than this file guessing.
        private static void EnsureDiscovered(LifeformDef d, string by)
        {
            // Does nothing without the discovery scenario or when the species is already known; a
            // failing record is logged as a warning and the deposit goes on.
            var sc = XenoScenario.Instance;
            if (sc == null || d == null || sc.IsDiscovered(d)) return;
            // An empty catcher name is credited to the keepers.
            try { sc.RecordObservation(d, string.IsNullOrEmpty(by) ? "Xenozoo keepers" : by, "Xenozoo", null); }
            catch (Exception ex) { XenoLog.Warn("Zoo discovery record failed: " + ex.Message); }
        }

        /// <summary>
        /// Species names that have had their first-exhibit moment; AutoFill and AddDirect add to it
        /// too, so those species never earn the reward later.
        /// </summary>
        public readonly HashSet<string> Exhibited = new HashSet<string>();

        // A first exhibit is an event, once per species: it drops science in and, in career,
        // reputation as well.
        private void FirstExhibit(LifeformDef d, bool silent)
        {
            // HashSet.Add returns false for a name already present, making the reward one-time per
            // species name; a juvenile and its adult have separate names here.
            if (!Exhibited.Add(d.name)) return;
            Arrival(d, silent);
            // Example: scienceValue 20 and size 2 give 30 science and, in career, 5 reputation.
            float science = d.scienceValue * 1.5f;
            float rep = 3f + d.size;
            string bits = "First " + d.displayName + " on exhibit";
            // Science is paid in every mode but sandbox, reputation only in career, and each
            // appears in the message only when it was actually paid.
            if (ResearchAndDevelopment.Instance != null && !Sandbox) { ResearchAndDevelopment.Instance.AddScience(science, TransactionReasons.ScienceTransmission); bits += $": +{science:F0} science"; }
            if (Career && Reputation.Instance != null) { Reputation.Instance.AddReputation(rep, TransactionReasons.Progression); bits += $", +{rep:F0} reputation"; }
            if (!silent) ScreenMessages.PostScreenMessage("<color=#C8E08A>" + bits + "</color>", 6f, ScreenMessageStyle.UPPER_LEFT);
        }

        /// <summary>
        /// A resident not in the list is ignored and no change event is raised.
        /// </summary>
        public void Remove(ZooResident r, string why)
        {
            if (r == null || !Residents.Remove(r)) return;
            XenoLog.Info("Xenozoo: " + r.species + " removed (" + why + ")");
            // The last trapped member of a species that nothing else exists of. Said once, loudly,
            // because this is not an animal anyone will ever see again.
            if (XenoScenario.IsExtinct(r.species) && LivingCount(r.species) == 0)
            {
                // Reached only when the species is marked extinct and no resident of that exact
                // name remains; falls back to the raw species name when the definition is gone.
                var d = r.Def;
                string name = d != null ? d.displayName : r.species;
                string msg = "The last " + name + " has died in captivity. Nothing of the species remains anywhere.";
                ScreenMessages.PostScreenMessage("<color=#E0C090>" + msg + "</color>", 10f, ScreenMessageStyle.UPPER_LEFT);
                // The centred popup comes on top of the screen message, with a single Close
                // button.
                PopupDialog.SpawnPopupDialog(new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                    "xenoZooLast", "Extinct", msg, "Close", false, HighLogic.UISkin, true, "");
            }
            Changed();
        }

        // Move an animal between enclosures, re-checking everything the way a fresh placement does.
        // Quarantine releases it through this, so the release uses the enclosure the player picked.
        public bool Move(ZooResident r, ZooEnclosureDef e, out string why)
        {
            // The full placement check runs on every move, capacity included, which counts the
            // animal itself if it is already in e.
            why = WhyNotHere(r.Def, e);
            if (why != null) return false;
            r.enclosure = e.id;
            // Releasing from quarantine through here is what pays a quarantined species its
            // first-exhibit reward; for a species already exhibited this does nothing.
            FirstExhibit(r.Def, false);
            Changed();
            return true;
        }

        public ZooResident TakeFeeder(LifeformDef predator, string predatorEnclosure)
        {
            // Candidates are prey of this predator, on show, and outside the predator's own
            // enclosure.
            var pool = Residents.Where(r => r.enclosure != predatorEnclosure && !r.InQuarantine && ZooDefs.Preys(predator, r.Def)).ToList();
            // Only a member a herd can spare: put one in and a pair has to still be there.
            var r0 = pool.Where(r => pool.Count(x => x.species == r.species) >= 2).OrderBy(r => r.wellbeing).FirstOrDefault();
            // Only species with at least two candidates across all enclosures qualify, and the
            // weakest of those is taken. Example: grazers at wellbeing 80, 60 and 90 give up the
            // one at 60; a lone grazer is never taken.
            if (r0 == null) return null;
            // The feeder leaves the list directly, bypassing Remove, so no extinction notice is
            // raised.
            Residents.Remove(r0);
            Changed();
            return r0;
        }

        // The prey a predator could be fed from right now, each kind once; a species with a single
        // animal on show is not offered.
        public IEnumerable<LifeformDef> PreyAvailable(LifeformDef predator, string predatorEnclosure)
        {
            // Same rule as TakeFeeder, so any species listed here can actually be taken.
            var pool = Residents.Where(r => r.enclosure != predatorEnclosure && !r.InQuarantine && ZooDefs.Preys(predator, r.Def)).ToList();
            return pool.Where(r => pool.Count(x => x.species == r.species) >= 2).Select(r => r.Def).Distinct();
        }

        /// <summary>
        /// Raises every animal in the enclosure by boost, capped at 100.
        /// </summary>
        public void Fed(string enclosureId, float boost)
        {
            foreach (var r in In(enclosureId)) r.wellbeing = Mathf.Min(100f, r.wellbeing + boost);
        }

        // -------------------------------------------------------- study

        public double StudyCooldown => DaySeconds * 10d;

        /// <summary>
        /// Quarantined animals cannot be studied; the cooldown runs from this animal's lastStudyUT,
        /// which Study sets for its whole species.
        /// </summary>
        public bool CanStudy(ZooResident r)
            => Planetarium.GetUniversalTime() - r.lastStudyUT >= StudyCooldown && !r.InQuarantine;

        // A behaviour study: science scaled by the best keeper and the animal's wellbeing, and one
        // step up the species' research tiers. The whole species goes on cooldown.
        public float Study(ZooResident r)
        {
            var d = r.Def;
            if (d == null || !CanStudy(r)) return 0f;
            // Every resident with the same species name goes on cooldown, so studying a second
            // animal of the kind gains nothing for ten days.
            foreach (var same in Residents.Where(x => x.species == r.species)) same.lastStudyUT = Planetarium.GetUniversalTime();
            // Best experience level among living keepers, or 0 with none.
            int best = KeeperCrew().Select(c => c.experienceLevel).DefaultIfEmpty(0).Max();
            // Example: scienceValue 20, best keeper level 2, wellbeing 60 gives 20 × 0.25 × 1.4 ×
            // 0.8 = 5.6 science; Lerp clamps, so the last factor runs from 0.5 to 1.
            float science = d.scienceValue * 0.25f * (1f + 0.2f * best) * Mathf.Lerp(0.5f, 1f, r.wellbeing / 100f);
            if (ResearchAndDevelopment.Instance != null && !Sandbox) ResearchAndDevelopment.Instance.AddScience(science, TransactionReasons.ScienceTransmission);
            SpeciesRecord rec;
            // Adds an observation to the discovery record, if the species has one.
            if (XenoScenario.Instance != null && XenoScenario.Instance.Species.TryGetValue(d.name, out rec)) rec.observations++;
            string gain = Sandbox || ResearchAndDevelopment.Instance == null ? "" : $" (+{science:F1} science)";
            ScreenMessages.PostScreenMessage($"<color=#9FE07F>Behaviour study: {d.displayName}{gain}</color>", 5f, ScreenMessageStyle.UPPER_LEFT);
            // Research advances even in sandbox, where no science is paid.
            AdvanceResearch(d);
            return science;
        }

        /// <summary>
        /// Keys research by adult form so juveniles and adults share one tier.
        /// </summary>
        public static string ResearchKey(LifeformDef d) => d == null ? null : (d.adultDef ?? d).name;

        public static int Tier(LifeformDef d)
        {
            int t;
            // 0 with no instance, a null definition, or no research yet.
            return Instance != null && d != null && Instance.Research.TryGetValue(ResearchKey(d), out t) ? t : 0;
        }

        public static int Evidence(string species)
        {
            LifeformDef d;
            // Unknown species and juvenile forms give no evidence.
            if (!XenoDatabase.Lifeforms.TryGetValue(species, out d) || d.adultDef != null) return 0;
            int t = Tier(d);
            // Tier 0 gives 0, tiers 1 and 2 give 1, tier 3 gives 2.
            return t >= 3 ? 2 : t >= 1 ? 1 : 0;
        }

        private int AdvanceResearch(LifeformDef d)
        {
            string key = ResearchKey(d);
            int tier;
            // A missing key leaves tier at 0.
            Research.TryGetValue(key, out tier);
            // At MaxTier nothing changes and no message is posted.
            if (tier >= MaxTier) return tier;
            // The new tier is 1 to MaxTier, so indexing TierNames with it stays in range.
            Research[key] = tier = tier + 1;
            var adult = d.adultDef ?? d;
            string body = TierBody(adult, tier);
            ScreenMessages.PostScreenMessage("<color=#7CFC9A>Xenozoo research: " + adult.displayName + " — " + TierNames[tier] + " (" + tier + "/" + MaxTier + ")</color>", 6f, ScreenMessageStyle.UPPER_LEFT);
            if (MessageSystem.Instance != null)
                MessageSystem.Instance.AddMessage(new MessageSystem.Message("Zoo research: " + adult.displayName,
                    "<b>" + TierNames[tier] + "</b>\n" + body + "\n\nThe Field Guide entry has been updated.",
                    MessageSystemButton.MessageButtonColor.BLUE, MessageSystemButton.ButtonIcons.ACHIEVE), true);
            // Tiers 1 and 3 are exactly where Evidence changes value, so only those steps ask the
            // discovery scenario to recompute.
            if ((tier == 1 || tier == 3) && XenoScenario.Instance != null) XenoScenario.Instance.Recompute(true);
            return tier;
        }

        /// <summary>
        /// Text depends on the tier alone; the definition is not read, and any tier outside 1 to 3
        /// gives an empty body.
        /// </summary>
        private static string TierBody(LifeformDef d, int t)
        {
            switch (t)
            {
                case 1: return "Keepers have learned how it lives day to day: how it groups, how fast and far it moves, when it sleeps, and everything it eats.";
                case 2: return "Months of observation show what it fears, how it defends itself, and what it can do that no field team has seen.";
                case 3: return "The zoo has documented its whole life cycle, from the young to the adult form.";
            }
            return "";
        }

        // -------------------------------------------------------- keepers

        public int KeeperSlots => ZooDefs.Facility.Level(Level)?.keeperSlots ?? 2;

        public IEnumerable<ProtoCrewMember> KeeperCrew()
        {
            // Yields nothing when no game is loaded.
            var roster = HighLogic.CurrentGame?.CrewRoster;
            if (roster == null) yield break;
            foreach (var n in Keepers)
            {
                // Names gone from the roster, and dead or missing crew, are skipped without being
                // dropped from Keepers.
                var c = roster[n];
                if (c != null && c.rosterStatus != ProtoCrewMember.RosterStatus.Dead && c.rosterStatus != ProtoCrewMember.RosterStatus.Missing) yield return c;
            }
        }

        // Available scientists not already posted as keepers.
        public IEnumerable<ProtoCrewMember> HireableKeepers()
        {
            var roster = HighLogic.CurrentGame?.CrewRoster;
            if (roster == null) yield break;
            // Only Available scientists qualify, so crew on a mission or already posted are not
            // offered.
            foreach (ProtoCrewMember c in roster.Crew)
                if (c.rosterStatus == ProtoCrewMember.RosterStatus.Available && c.experienceTrait != null
                    && c.experienceTrait.TypeName == "Scientist" && !Keepers.Contains(c.name))
                    yield return c;
        }

        // Each keeper looks after three enclosures; in sandbox everything is covered.
        public int CoveredEnclosures => Sandbox ? 999 : KeeperCrew().Count() * 3;

        /// <summary>
        /// Experience type names run from XenoZookeeper1 for tier index 0 to XenoZookeeper5.
        /// </summary>
        public static string TierType(int i) => "XenoZookeeper" + (i + 1);

        private static void RegisterExperience()
        {
            // The flag is set before the attempt, so a failed registration is logged once and not
            // retried this session.
            if (xpRegistered) return;
            xpRegistered = true;
            try
            {
                // An experience calculation over an empty log list runs before the types are
                // added; its result is discarded.
                KerbalRoster.CalculateExperience(new FlightLog[0]);
                // Each tier's type awards TierXP[i] for both amounts the call takes, with
                // TierDays[i] in its description.
                for (int i = 0; i < TierDays.Length; i++)
                    KerbalRoster.AddExperienceType(TierType(i), "Kept the Xenozoo for " + TierDays[i] + " days", TierXP[i], TierXP[i]);
            }
            catch (Exception ex) { XenoLog.Warn("Xenozoo: could not register keeper experience: " + ex.Message); }
        }

        /// <summary>
        /// Returns the highest tier index whose threshold is met, or -1 below the first. Example:
        /// 45 days passes 15 and 40 but not 80, giving 1.
        /// </summary>
        public static int TierFor(double days)
        {
            int tier = -1;
            for (int i = 0; i < TierDays.Length; i++)
                if (days >= TierDays[i]) tier = i;
            return tier;
        }

        // Days of service for the keepers on duty; each service tier reached is logged as career
        // experience.
        private void KeeperService(float days)
        {
            // Keepers earn no service in sandbox, where CoveredEnclosures already treats every
            // enclosure as covered.
            if (Sandbox || HighLogic.CurrentGame == null) return;
            RegisterExperience();
            foreach (var c in KeeperCrew().ToList())
            {
                // Only Available keepers accrue days; one away on a mission keeps its total but
                // adds nothing.
                if (c.rosterStatus != ProtoCrewMember.RosterStatus.Available) continue;
                double before;
                KeeperDays.TryGetValue(c.name, out before);
                // Example: 38 days plus a 3-day tick gives 41, TierFor moves from 0 to 1 and
                // GrantTier(c, 1) runs. A long tick that jumps several tiers grants only the
                // highest, and GrantTier fills in the lower log entries.
                double after = before + days;
                KeeperDays[c.name] = after;
                int was = TierFor(before);
                int now = TierFor(after);
                if (now > was) GrantTier(c, now);
                // The whole-day total goes to the discovery scenario on every tick, not only when
                // a tier changes.
                if (XenoScenario.Instance != null) XenoScenario.Instance.RecordZooService(c, (int)Math.Floor(after));
            }
        }

        private void GrantTier(ProtoCrewMember c, int tier)
        {
            try
            {
                string home = FlightGlobals.GetHomeBodyName();
                // Writes a log entry for each tier up to this one that is missing, so the career
                // log holds every tier even when several were passed at once.
                for (int i = 0; i <= tier; i++)
                    if (!c.careerLog.HasEntry(TierType(i)))
                        c.careerLog.AddEntry(new FlightLog.Entry(ZooFlight, TierType(i), home));
                int before = c.experienceLevel;
                // Experience is recomputed from the full career log rather than incremented, then
                // turned into a level.
                float xp = KerbalRoster.CalculateExperience(new[] { c.careerLog });
                c.experience = xp;
                c.experienceLevel = KerbalRoster.CalculateExperienceLevel(xp);
                string msg = $"Xenozoo: {c.name} has kept the zoo for {TierDays[tier]} days.";
                // The promotion note appears only when the recomputed level is higher than before.
                if (c.experienceLevel > before) msg += " Promoted to level " + c.experienceLevel + "!";
                ScreenMessages.PostScreenMessage("<color=#C8E08A>" + msg + "</color>", 6f, ScreenMessageStyle.UPPER_LEFT);
            }
            catch (Exception ex) { XenoLog.Warn("Xenozoo: keeper experience for " + c.name + " failed: " + ex.Message); }
        }

        public bool CanUpgrade(out string cost, out string why)
        {
            cost = ""; why = null;
            // A level past the last defined one gives null, which is the fully-upgraded case.
            ZooLevelDef next = ZooDefs.Facility.Level(Level + 1);
            if (next == null) { why = "Fully upgraded."; return false; }
            // Sandbox already opens every level through Level.
            if (Sandbox) { why = "Sandbox: every level is open."; return false; }
            // Career pays in funds; any other non-sandbox mode falls through to pay in science.
            if (Career)
            {
                cost = next.funds.ToString("N0") + " funds";
                if (Funding.Instance == null || Funding.Instance.Funds < next.funds) { why = "Not enough funds."; return false; }
                return true;
            }
            // cost is filled before the affordability check, so the price can be shown even when
            // the answer is no.
            cost = next.science.ToString("F0") + " science";
            if (ResearchAndDevelopment.Instance == null || ResearchAndDevelopment.Instance.Science < next.science) { why = "Not enough science."; return false; }
            return true;
        }

        public void Upgrade()
        {
            string c, w;
            // Re-checks affordability, so calling this while CanUpgrade is false changes nothing.
            if (!CanUpgrade(out c, out w)) return;
            var next = ZooDefs.Facility.Level(Level + 1);
            // Pays in the same currency CanUpgrade checked.
            if (Career) Funding.Instance.AddFunds(-next.funds, TransactionReasons.StructureConstruction);
            else ResearchAndDevelopment.Instance.AddScience(-next.science, TransactionReasons.StructureConstruction);
            // Takes the level from the definition rather than adding one.
            level = next.level;
            ScreenMessages.PostScreenMessage("<color=#9FE07F>" + ZooDefs.Facility.title + " upgraded: " + next.name + "</color>", 6f, ScreenMessageStyle.UPPER_LEFT);
            // A level can open new ground, so the quarantined may now have somewhere to go.
            foreach (var q in Quarantine.ToList())
            {
                // Each quarantined animal goes through the normal placement search; one that still
                // fits nowhere stays put. The ToList copy is needed because the loop writes to
                // residents the query reads.
                var e = q.Def != null ? FindEnclosureFor(q.Def) : null;
                if (e != null) { q.enclosure = e.id; FirstExhibit(q.Def, false); }
            }
            Changed();
        }

        // ------------------------------------------------------------- clock

        // Attendance keeps its own state: when each species first went on show, and the draws of
        // the last count. The day figures below are the read-outs Economy sets.
        public readonly Dictionary<string, double> Novelty = new Dictionary<string, double>();
        /// <summary>
        /// Display-name and draw pairs from the last Attendance call, highest first.
        /// </summary>
        public readonly List<KeyValuePair<string, double>> TopDraws = new List<KeyValuePair<string, double>>();
        // Real time of the last daily report, so it is not repeated every few seconds.
        private double lastReportReal = -999d;

        /// <summary>
        /// Below zero means no baseline yet; Update then only records the time.
        /// </summary>
        public double lastTickUT = -1;
        /// <summary>
        /// Per-day rates from the last Economy call and running totals; the day-prefixed fields
        /// accumulate toward the next DailyReport.
        /// </summary>
        public double visitorsPerDay, ticketsToday, spendToday, visitorsTotal, ticketsTotal;
        public double dayVisitors, dayTickets, dayUpkeep, dayClock;
        public double visitorsToday, upkeepToday, incomeTotal, upkeepTotal;
        public double buzz;           // attendance boost from feedings, halving each day
        public int feedingShows;
        /// <summary>
        /// While set, the site and pen coordinates are saved and loaded; otherwise they are left as
        /// they are.
        /// </summary>
        public bool siteKnown;
        public double siteLat, siteLon, siteHeading, siteAlt;
        /// <summary>
        /// penLat is tested for NaN in Unlocked once a site is known.
        /// </summary>
        public double penLat, penLon;
        /// <summary>
        /// The novelty boost is an extra 150% at arrival, 75% after 8 days and 37.5% after 16.
        /// </summary>
        private const double NoveltyHalfLifeDays = 8d;

        /// <summary>
        /// Length of a game day in seconds from the game's date formatter, falling back to six
        /// hours if reading it throws.
        /// </summary>
        public static double DaySeconds
        {
            get { try { return KSPUtil.dateTimeFormatter.Day; } catch { return 6 * 3600d; } }
        }

        /// <summary>
        /// Caps the days one Tick simulates; time beyond it is dropped, because Update moves
        /// lastTickUT to now regardless.
        /// </summary>
        private const int MaxDaysPerTick = 120;   // warp sweep cap

        /// <summary>
        /// Set when the zoo is disabled in settings; the hooks then return early and OnSave writes
        /// back dormantData.
        /// </summary>
        private bool dormant;
        private ConfigNode dormantData;

        public override void OnAwake()
        {
            base.OnAwake();
            // Registration comes before the enabled check, so outside sandbox it runs even with
            // the zoo disabled.
            if (HighLogic.CurrentGame != null && HighLogic.CurrentGame.Mode != Game.Modes.SANDBOX)
                RegisterExperience();
            if (!XenoSettings.XenozooEnabled)
            {
                dormant = true;
                return;
            }
            // Instance stays unset while dormant, so the static helpers see no zoo.
            Instance = this;
            ZooDefs.Ensure();
            // Recovered containers hand the specimens that lived to the zoo.
            GameEvents.onVesselRecovered.Add(OnVesselRecovered);
        }

        private void OnDestroy()
        {
            // A dormant instance never subscribed, so there is nothing to remove.
            if (dormant) return;
            GameEvents.onVesselRecovered.Remove(OnVesselRecovered);
            // Another instance may already have taken over; only clear Instance if it is still
            // this one.
            if (Instance == this) Instance = null;
        }

        private void Update()
        {
            if (dormant) return;
            // Time is simulated only in flight, at the space centre and in the tracking station;
            // elsewhere lastTickUT is left alone, so the gap is caught up on return.
            if (!HighLogic.LoadedSceneIsFlight && HighLogic.LoadedScene != GameScenes.SPACECENTER && HighLogic.LoadedScene != GameScenes.TRACKSTATION) return;
            // Nothing is simulated until the lifeform database has loaded; elapsed time is kept
            // for later.
            if (!XenoDatabase.Loaded) return;
            double now = Planetarium.GetUniversalTime();
            if (lastTickUT < 0d) { lastTickUT = now; return; }
            double day = DaySeconds;
            // Ticks at most every twentieth of a day. Example: a six-hour day of 21600 seconds
            // ticks once 1080 game seconds have passed.
            if (now - lastTickUT < day * 0.05) return;
            double days = (now - lastTickUT) / day;
            lastTickUT = now;
            // After a long warp or absence, at most 120 days are simulated in one tick.
            if (days > MaxDaysPerTick) days = MaxDaysPerTick;
            Tick((float)days);
        }

        // A recovered vessel's containment modules are read here: the specimens that survived go
        // through Deposit, and the player gets one message listing what came back.
        private void OnVesselRecovered(ProtoVessel pv, bool quick)
        {
            if (pv == null) return;
            var lines = new List<string>();
            try
            {
                foreach (var part in pv.protoPartSnapshots)
                    foreach (var mod in part.modules)
                    {
                        // Only containment modules with saved values are read; other modules in
                        // the part are skipped.
                        if (mod.moduleName != "ModuleXenoContainment" || mod.moduleValues == null) continue;
                        // Defaults when the part's prefab cannot be found or read: not cryogenic,
                        // 10 reserve days.
                        bool cryo = false; float reserve = 10f;
                        try { var info = PartLoader.getPartInfoByName(part.partName); var pm = info != null && info.partPrefab != null ? info.partPrefab.FindModuleImplementing<ModuleXenoContainment>() : null;
                              if (pm != null) { cryo = pm.cryo; reserve = pm.reserveDays; } } catch { }
                        // Survival of the whole container is decided from its saved values; a dead
                        // container still has its specimens walked, but none are deposited.
                        bool alive = ModuleXenoContainment.SurvivedUnloaded(mod.moduleValues, cryo, reserve);
                        if (!alive) lines.Add($"The specimens in the {part.partName} did not survive the long trip unattended.");
                        foreach (var n in mod.moduleValues.GetNodes("SPECIMEN"))
                        {
                            // A specimen is deposited only if both it and its container are alive;
                            // with no saved alive value it takes the container's result.
                            bool a = alive; n.TryGetValue("alive", ref a); a &= alive;
                            LifeformDef d;
                            string sp = n.GetValue("species");
                            // Missing or unknown species are skipped without a message.
                            if (!a || sp == null || !XenoDatabase.Lifeforms.TryGetValue(sp, out d)) continue;
                            // Origin reads as the body, then a comma and the biome when one was
                            // saved; the localized body name is used when the definition has a
                            // celestial body, the raw body string otherwise.
                            string origin = ((d.celestialBody != null ? d.celestialBody.displayName.LocalizeRemoveGender() : d.body)) + (string.IsNullOrEmpty(n.GetValue("biome")) ? "" : ", " + n.GetValue("biome"));
                            // Deposits silently; its message, whether placement or refusal, goes
                            // into the combined report.
                            string msg; Deposit(d, origin, n.GetValue("catcher"), out msg, true);
                            lines.Add(msg);
                        }
                    }
            }
            catch (Exception ex) { XenoLog.Warn("Zoo recovery scan failed: " + ex.Message); }
            // Lines gathered before any exception are still reported; nothing is sent when nothing
            // came back.
            if (lines.Count == 0) return;
            var deliver = new MessageSystem.Message("Live specimens delivered to the Xenozoo",
                string.Join("\n", lines.ToArray()) + "\n\n(Recovery science is paid as usual.)",
                MessageSystemButton.MessageButtonColor.GREEN, MessageSystemButton.ButtonIcons.MESSAGE);
            if (MessageSystem.Instance != null)
                MessageSystem.Instance.AddMessage(deliver, true);
        }

        // -------------------------------------------------------- animals, science, money

        // Fill every empty open enclosure with what will take it. Undiscovered species are off
        // by default (part of the fun is the science), the home body comes first so sandbox does not
        // immediately ship Eve to Laythe.
        public int AutoFill(bool includeUndiscovered, bool kerbinFirst)
        {
            // Counts animals added, not enclosures filled.
            int n = 0;
            // Species already in the zoo, quarantined ones included.
            var used = new HashSet<string>(Residents.Select(r => r.species));
            var scen = XenoScenario.Instance;
            // Unused species go first, then ones already on show.
            var all = XenoDatabase.Lifeforms.Values.Where(l => l.lifeStageOf == null && (includeUndiscovered || scen == null || scen.IsDiscovered(l)))
                .OrderBy(l => used.Contains(l.name) ? 1 : 0)
                .ThenBy(l => kerbinFirst && l.celestialBody != FlightGlobals.GetHomeBody() ? 1 : 0)
                .ThenBy(l => rng.Next()).ToList();
            // Candidates are base forms only (no life stages), limited to discovered species
            // unless asked otherwise, and ordered unused first, then home-body first when
            // requested, shuffled randomly within each band.
            foreach (var e in ZooDefs.Facility.enclosures)
            {
                // Locked and occupied enclosures are skipped, so a partly filled enclosure is
                // never topped up.
                if (!Unlocked(e) || In(e.id).Any()) continue;
                // Prefers a species not yet used anywhere; failing that, any fitting species is
                // repeated in another enclosure.
                var pick = all.FirstOrDefault(l => !used.Contains(l.name) && ZooDefs.WhyNot(l, e) == null)
                    ?? all.FirstOrDefault(l => ZooDefs.WhyNot(l, e) == null);
                if (pick == null) continue;
                // Hunters and singletons come in ones; animals that belong together arrive together.
                int want = ZooDefs.Social(pick) ? Mathf.Clamp(pick.maxGroup, 2, e.capacity) : 1;
                // Social species arrive as maxGroup clamped between 2 and capacity: maxGroup 5 in
                // a capacity-4 pen gives 4, maxGroup 1 gives 2. Other species arrive singly.
                for (int i = 0; i < want; i++)
                    Residents.Add(new ZooResident { id = Guid.NewGuid().ToString("N").Substring(0, 10),
                        species = pick.name, enclosure = e.id, origin = "Sandbox", arrivedUT = Planetarium.GetUniversalTime(), wellbeing = 90f });
                used.Add(pick.name);
                n += want;
                // Marks the species exhibited without the first-exhibit reward, and no novelty
                // starts, since Arrival is not called.
                Exhibited.Add(pick.name);
                EnsureDiscovered(pick, "Sandbox");
            }
            if (n > 0) Changed();
            return n;
        }

        // Straight onto exhibit, without the first-exhibit rewards.
        public bool AddDirect(LifeformDef d, ZooEnclosureDef e, out string why)
        {
            // Same placement checks as a normal arrival.
            why = WhyNotHere(d, e);
            if (why != null) return false;
            Residents.Add(new ZooResident { id = Guid.NewGuid().ToString("N").Substring(0, 10),
                species = d.name, enclosure = e.id, origin = "Sandbox", arrivedUT = Planetarium.GetUniversalTime(), wellbeing = 90f });
            // Exhibited is set directly, so FirstExhibit's science and reputation are never paid
            // for this species; Arrival still starts its novelty.
            Exhibited.Add(d.name);
            Arrival(d, false);
            EnsureDiscovered(d, "Sandbox");
            Changed();
            return true;
        }

        /// <summary>
        /// Clears residents only; research, births, novelty and exhibited species are kept.
        /// </summary>
        public void ClearAll() { Residents.Clear(); Changed(); }

        // -------- attendance

        public void Fees(out double ticket, out double spend, out double cap)
        {
            // Level-definition values win when positive; otherwise fallbacks scale with the level.
            // Example: level 2 with no definition gives ticket 6, spend 3 and a cap of 4000.
            var l = ZooDefs.Facility.Level(Level);
            ticket = l != null && l.ticket > 0d ? l.ticket : 4d + Level;
            spend = l != null && l.spendPerVisitor > 0d ? l.spendPerVisitor : 1d + Level;
            // The fallback cap index is clamped to 0..3, so any level past 4 reuses 15000.
            cap = l != null && l.visitorCap > 0d ? l.visitorCap : new[] { 1500d, 4000d, 9000d, 15000d }[Mathf.Clamp(Level - 1, 0, 3)];
        }

        // What one species on show pulls: bigger, dangerous, off-world, young and well-researched
        // animals draw more, a bigger group more still, and a new arrival is headline news that
        // halves every NoveltyHalfLifeDays.
        public double Draw(LifeformDef d, List<ZooResident> here)
        {
            // A null definition or an empty group draws nothing.
            if (d == null || here.Count == 0) return 0d;
            // Scored on the adult form, so a group of young is judged as its adult.
            var adult = d.adultDef ?? d;
            // Size enters as a square root, floored at 0.1.
            double draw = 40d + 12d * Math.Sqrt(Math.Max(0.1, adult.size));
            if (ZooDefs.Dangerous(adult)) draw += 30d;
            if (adult.unique || adult.size >= 6f) draw += 120d;
            var home = FlightGlobals.GetHomeBody();
            if (adult.celestialBody != null && home != null && adult.celestialBody != home) draw += 60d;
            // Any young animal in the group adds 35.
            if (here.Any(r => r.matureUT > 0d)) draw += 35d;
            // Each animal past the first adds 15%, up to six extra animals (×1.9).
            draw *= 1d + 0.15 * Math.Min(here.Count - 1, 6);
            // Each research tier adds 8%.
            draw *= 1d + 0.08 * Tier(adult);
            // Average wellbeing scales the draw from 50% at 0 to 100% at 100.
            draw *= 0.5 + 0.5 * here.Average(r => r.wellbeing) / 100d;
            double since;
            if (Novelty.TryGetValue(adult.name, out since))
            {
                double age = (Planetarium.GetUniversalTime() - since) / DaySeconds;
                // Example: size 4, off-world, three animals, tier 1, average wellbeing 80, eight
                // days on show: (40 + 24 + 60) × 1.3 × 1.08 × 0.9 × 1.75 ≈ 274. After 60 days, or
                // for an arrival time in the future, the boost is ignored.
                if (age >= 0d && age < 60d) draw *= 1d + 1.5 * Math.Pow(0.5, age / NoveltyHalfLifeDays);
            }
            return draw;
        }

        // Visitors a day: every species' draw summed, lifted by the variety of enclosures, feeding
        // buzz and reputation, and eased toward the level's cap.
        public double Attendance()
        {
            // Cleared first, so a count that returns 0 leaves no stale entries.
            TopDraws.Clear();
            double total = 0d;
            // Grouped by adult species name, so adults and their young on show form one exhibit
            // even across enclosures; a resident whose definition does not resolve groups under
            // its raw species name.
            foreach (var g in Residents.Where(r => !r.InQuarantine).GroupBy(r => { var k = r.Def; return k != null ? (k.adultDef ?? k).name : r.species; }))
            {
                var group = g.ToList();
                var d = group[0].Def;
                double draw = Draw(d, group);
                total += draw;
                // Groups without a definition are left out of TopDraws; Draw gives them 0 anyway.
                if (d != null) TopDraws.Add(new KeyValuePair<string, double>((d.adultDef ?? d).displayName, draw));
            }
            TopDraws.Sort((x, y) => y.Value.CompareTo(x.Value));
            if (total <= 0d) return 0d;
            // Variety counts distinct enclosure kind-and-style combinations holding animals on
            // show, each adding 3%.
            int variety = Residents.Where(r => !r.InQuarantine).Select(r => ZooDefs.Facility.Enclosure(r.enclosure))
                .Where(e => e != null).Select(e => string.Concat(e.kind, e.style)).Distinct().Count();
            total *= 1d + 0.03 * variety;
            // buzz is a fraction, so at its 0.5 maximum it adds half again.
            total *= 1d + buzz;
            // Career reputation scales attendance from 0.85 at zero to 1.15 at 1000 or more.
            if (Career && Reputation.Instance != null) total *= 0.85 + 0.3 * Mathf.Clamp01(Reputation.CurrentRep / 1000f);
            double ticket, spend, cap;
            Fees(out ticket, out spend, out cap);
            // Eases toward the cap: with cap 4000, a raw 2000 gives about 1574 visitors and a raw
            // 8000 about 3459; the result never reaches the cap.
            return cap * (1d - Math.Exp(-total / cap));
        }

        // A species' first day on show starts its novelty, once ever.
        private void Arrival(LifeformDef d, bool silent)
        {
            if (d == null) return;
            var adult = d.adultDef ?? d;
            // Keyed by adult name, so a species' novelty starts once ever; later arrivals, births
            // and moves do not renew it.
            if (Novelty.ContainsKey(adult.name)) return;
            Novelty[adult.name] = Planetarium.GetUniversalTime();
            if (!silent && visitorsEnabled)
                ScreenMessages.PostScreenMessage("<color=#FFD878>Xenozoo: the papers are full of the new " + adult.displayName + ". Expect crowds!</color>", 6f, ScreenMessageStyle.UPPER_LEFT);
        }

        public void FeedingBuzz()
        {
            // Each show adds 0.08, up to 0.5; Economy halves it every game day.
            buzz = Math.Min(0.5, buzz + 0.08);
        }

        private void Economy(float days)
        {
            // Decay is applied before attendance is counted, so a tick of d days sees buzz ×
            // 0.5^d.
            buzz *= Math.Pow(0.5, days);
            visitorsPerDay = visitorsEnabled ? Attendance() : 0d;
            double ticket, spend, cap;
            Fees(out ticket, out spend, out cap);
            ticketsToday = visitorsPerDay * ticket;
            spendToday = visitorsPerDay * spend;
            var l = ZooDefs.Facility.Level(Level);
            // Upkeep applies only in career with upkeep on: the level's daily figure (1000 without
            // a definition) plus a charge per resident, quarantined ones included.
            double upkeep = Career && upkeepEnabled ? (l != null ? l.upkeepPerDay : 1000d) + ZooDefs.Facility.upkeepPerResident * Residents.Count : 0d;
            double income = Career ? ticketsToday + spendToday : 0d;
            // visitorsToday holds the day's income, not a head count; the head count is
            // visitorsPerDay.
            visitorsToday = income;
            upkeepToday = upkeep;
            // Rates are per day, so each accumulator grows by rate × days for this tick.
            double visitors = visitorsPerDay * days;
            visitorsTotal += visitors;
            dayVisitors += visitors;
            dayTickets += income * days;
            dayUpkeep += upkeep * days;
            dayClock += days;
            if (Career)
            {
                if (Funding.Instance != null)
                {
                    // Funds move only above a hundredth, so very short ticks post no transactions.
                    if (income * days > 0.01) Funding.Instance.AddFunds(income * days, TransactionReasons.Progression);
                    if (upkeep * days > 0.01) Funding.Instance.AddFunds(-upkeep * days, TransactionReasons.StructureRepair);
                }
                // Star species are unique or of size 6 or more on show; each adds 0.5 reputation a
                // day on top of 0.15 per species on show, and none is paid with visitors off.
                int stars = Residents.Where(r => !r.InQuarantine).Select(r => r.Def).Where(d => d != null && (d.unique || d.size >= 6f)).Distinct().Count();
                double rep = visitorsEnabled ? 0.15 * SpeciesCount + 0.5 * stars : 0d;
                if (Reputation.Instance != null && rep > 0d) Reputation.Instance.AddReputation((float)(rep * days), TransactionReasons.Progression);
                incomeTotal += income * days;
                upkeepTotal += upkeep * days;
                // ticketsTotal gathers the same income as incomeTotal, both only in career.
                ticketsTotal += income * days;
            }
            // The report fires once at least a game day has gathered, however many ticks that
            // took.
            if (dayClock >= 1d) DailyReport();
        }

        private void DailyReport()
        {
            // Averages per day over the gathered span, dividing by at least one day.
            double visitors = dayVisitors / Math.Max(1d, dayClock);
            double tickets = dayTickets / Math.Max(1d, dayClock);
            double upkeep = dayUpkeep / Math.Max(1d, dayClock);
            // The accumulators reset whether or not the report is shown, so a suppressed day is
            // dropped, not carried over.
            dayVisitors = dayTickets = dayUpkeep = 0d;
            dayClock = 0d;
            bool shown = HighLogic.LoadedScene == GameScenes.SPACECENTER || HighLogic.LoadedSceneIsFlight;
            // Shown only at the space centre or in flight, with at least one visitor, 20 real
            // seconds since the last report and warp at 50× or below.
            if (!shown || visitors < 1d || Time.realtimeSinceStartup - lastReportReal < 20d || TimeWarp.CurrentRate > 50f) return;
            lastReportReal = Time.realtimeSinceStartup;
            string msg = string.Format("Xenozoo: {0:N0} visitors yesterday", visitors);
            if (Career)
                msg += string.Format(" - tickets and kiosks +{0:N0}, upkeep -{1:N0} (net {2}{3:N0} funds)", tickets, upkeep, tickets - upkeep >= 0d ? "+" : "", tickets - upkeep);
            ScreenMessages.PostScreenMessage("<color=#C8E08A>" + msg + "</color>", 6f, ScreenMessageStyle.UPPER_CENTER);
        }

        public void Tick(float days)
        {
            // Zero or negative time does nothing.
            if (days <= 0f) return;
            // Records whether any resident died, matured or was born, so Changed fires once at the
            // end.
            bool topology = false;
            int covered = CoveredEnclosures;

            // Enclosures are ordered by the first resident in the list that occupies them.
            var enclosureIds = Residents.Where(r => !r.InQuarantine).Select(r => r.enclosure).Distinct().ToList();
            // An undersized keeper staff can only look after so many enclosures; the surplus get less care.
            var uncovered = new HashSet<string>(enclosureIds.Skip(covered));

            // Example: two keepers cover six enclosures, so the seventh and later in that order
            // are uncovered. The loop runs over a copy because Remove edits Residents inside it.
            foreach (var r in Residents.ToList())
            {
                LifeformDef d = r.Def;
                // Residents whose species no longer resolves are left unchanged.
                if (d == null) continue;

                float target = TargetWellbeing(r, d, uncovered.Contains(r.enclosure));
                float rate = 12f * days;   // points per in-game day
                // Wellbeing moves toward the target by at most 12 a day, without overshooting.
                r.wellbeing = Mathf.MoveTowards(r.wellbeing, target, rate);

                // Days below 15 accumulate; days at or above 15 pay them back one for one, down to
                // zero.
                if (r.wellbeing < 15f) r.lowDays += days; else r.lowDays = Mathf.Max(0f, r.lowDays - days);
                // More than six net days below 15 kill the animal outside sandbox; in sandbox the
                // count still grows but nothing dies.
                if (r.lowDays > 6f && !Sandbox)
                {
                    ScreenMessages.PostScreenMessage("<color=#FF8060>Xenozoo: the " + d.displayName + " has died.</color>", 8f, ScreenMessageStyle.UPPER_LEFT);
                    Remove(r, "poor wellbeing");
                    topology = true;
                    continue;
                }

                // Maturity: a juvenile grows into the adult species.
                if (r.matureUT > 0 && Planetarium.GetUniversalTime() >= r.matureUT && d.adultDef != null)
                {
                    // Maturing renames the resident to the adult species in place; matureUT -1
                    // keeps it from maturing again and admits it to breeding.
                    r.species = d.adultDef.name;
                    r.matureUT = -1;
                    topology = true;
                    ScreenMessages.PostScreenMessage("<color=#C8E08A>Xenozoo: a young " + d.displayName + " has grown into a " + d.adultDef.displayName + ".</color>", 6f, ScreenMessageStyle.UPPER_LEFT);
                }
            }

            // Breeding runs after wellbeing, so it sees this tick's values; Economy then counts
            // any newborns, and KeeperService runs last.
            topology |= Breed(days);
            Economy(days);
            KeeperService(days);
            if (topology) Changed();
        }

        // ------------------------------------------------------------- modifiers

        private float TargetWellbeing(ZooResident r, LifeformDef d, bool uncovered)
        {
            // Quarantine has a fixed target of 35, whatever else applies.
            if (r.InQuarantine) return 35f;
            float t = 92f;

            var here = Residents.Where(x => x.enclosure == r.enclosure).ToList();
            // Counts everyone in the enclosure, so a social animal kept with its own young is not
            // treated as alone.
            if (ZooDefs.Social(d) && here.Count < 2) t -= 22f;
            if (uncovered) t -= 18f;

            var e = ZooDefs.Facility.Enclosure(r.enclosure);
            if (e != null)
            {
                // Only the first nearby enclosure holding a predator of this animal counts; more
                // predators lower it no further.
                foreach (var o in ZooDefs.Facility.enclosures)
                {
                    if (o.id == r.enclosure) continue;
                    var occ = SpeciesIn(o.id);
                    if (occ == null || !ZooDefs.Preys(occ, d)) continue;
                    float ddx = o.x - e.x, ddz = o.z - e.z;
                    // Distance uses the enclosure definitions' x and z, compared squared against
                    // 75.
                    if (ddx * ddx + ddz * ddz < 75f * 75f) { t -= 15f; break; }
                }
            }
            // Predators lose a little in any enclosure.
            if (ZooDefs.IsPredator(d)) t -= 6f;

            // Nocturnal species lose 8 unless their enclosure kind is nocturnal, dome, tank or
            // vivarium.
            if (e != null && ZooDefs.Nocturnal(d) && e.kind != ZooKind.Nocturnal && e.kind != ZooKind.Dome && e.kind != ZooKind.Tank && e.kind != ZooKind.Vivarium)
                t -= 8f;

            // Example: a social animal alone in an uncovered enclosure near a predator gets 92 −
            // 22 − 18 − 15 = 37. The clamp keeps the target within 5 to 100.
            return Mathf.Clamp(t, 5f, 100f);
        }

        // ------------------------------------------------------------- breeding

        private bool Breed(float days)
        {
            bool changed = false;
            // Groups by enclosure and species, adults only (matureUT below zero); ToList is taken
            // because births add to Residents inside the loop.
            foreach (var g in Residents.Where(r => !r.InQuarantine && r.matureUT < 0).GroupBy(r => r.enclosure + "|" + r.species).ToList())
            {
                var ens = g.ToList();
                var d = ens[0].Def;
                // Unique species never breed.
                if (d == null || d.unique) continue;
                if (!ZooDefs.Info(d).breeds) continue;
                var e = ZooDefs.Facility.Enclosure(ens[0].enclosure);
                if (e == null) continue;
                // Needs two or more adults and a free place counting everyone in the enclosure; at
                // most one birth per group per tick.
                if (ens.Count < 2 || In(e.id).Count() >= e.capacity) continue;
                // At least two of the group must be above 70 wellbeing.
                if (ens.Count(r => r.wellbeing > 70f) < 2) continue;
                // About a three percent chance a day for a fertile group.
                double perDay = 1d - Math.Pow(0.97, days);
                // Example: a one-day tick gives 3%; a ten-day tick gives 1 − 0.97^10 ≈ 26%.
                if (rng.NextDouble() > perDay) continue;
                // The first listed juvenile form is born if the species has one; otherwise an
                // adult, which never has to mature.
                var baby = d.juveniles.Count > 0 ? d.juveniles[0] : d;
                var nr = new ZooResident
                {
                    id = Guid.NewGuid().ToString("N").Substring(0, 10),
                    species = baby.name,
                    enclosure = e.id,
                    origin = "Born at the Xenozoo",
                    arrivedUT = Planetarium.GetUniversalTime(),
                    bornUT = Planetarium.GetUniversalTime(),
                    wellbeing = 85f,
                };
                // A juvenile matures after the species' matureDays in game days.
                if (baby != d) nr.matureUT = nr.bornUT + ZooDefs.Info(d).matureDays * DaySeconds;
                Residents.Add(nr);
                changed = true;
                // Births are tallied per adult species.
                int existing;
                // Keyed by adult name like ResearchKey, so births and research share one RESEARCH
                // node.
                Born.TryGetValue(d.adultDef != null ? d.adultDef.name : d.name, out existing);
                Born[d.adultDef != null ? d.adultDef.name : d.name] = existing + 1;
                // The juvenile form is discovered too, credited to the keepers.
                EnsureDiscovered(baby, "Xenozoo keepers");
                ScreenMessages.PostScreenMessage("<color=#C8E08A>Xenozoo: a " + baby.displayName + " has been born in the " + e.displayName + "!</color>", 6f, ScreenMessageStyle.UPPER_LEFT);
            }
            return changed;
        }

        // ------------------------------------------------------------- persistence

        public override void OnLoad(ConfigNode node)
        {
            // While dormant, a copy of the node is kept for OnSave to write back unchanged.
            if (dormant)
            {
                dormantData = node.CreateCopy();
                return;
            }
            // Definitions are loaded before residents are checked against enclosures below.
            ZooDefs.Ensure();
            Residents.Clear();
            Keepers.Clear();
            Exhibited.Clear();
            // Each value is read only if present, so an older or empty node leaves the field at
            // its current value.
            node.TryGetValue("level", ref level);
            node.TryGetValue("lastTickUT", ref lastTickUT);
            LoadAttendance(node);
            LoadKeeping(node);
            node.TryGetValue("upkeepEnabled", ref upkeepEnabled);
            node.TryGetValue("visitorsEnabled", ref visitorsEnabled);
            node.TryGetValue("incomeTotal", ref incomeTotal);
            node.TryGetValue("upkeepTotal", ref upkeepTotal);
            node.TryGetValue("feedingShows", ref feedingShows);
            node.TryGetValue("siteKnown", ref siteKnown);
            // Site coordinates are read only when the node says a site is known.
            if (siteKnown)
            {
                node.TryGetValue("siteLat", ref siteLat);
                node.TryGetValue("siteLon", ref siteLon);
                node.TryGetValue("siteHeading", ref siteHeading);
                node.TryGetValue("siteAlt", ref siteAlt);
                node.TryGetValue("penLat", ref penLat);
                node.TryGetValue("penLon", ref penLon);
            }
            foreach (var k in node.GetValues("keeper")) Keepers.Add(k);
            foreach (var s in node.GetValues("exhibited")) Exhibited.Add(s);
            LoadResearch(node);
            foreach (var rn in node.GetNodes("RESIDENT"))
            {
                // A missing enclosure reads as empty.
                var r = new ZooResident { id = rn.GetValue("id"), species = rn.GetValue("species"), enclosure = rn.GetValue("enclosure") ?? "" };
                // Residents without a species are dropped.
                if (string.IsNullOrEmpty(r.species)) continue;
                // A missing id gets a fresh one of the same ten-character form.
                if (string.IsNullOrEmpty(r.id)) r.id = Guid.NewGuid().ToString("N").Substring(0, 10);
                r.origin = rn.GetValue("origin") ?? "";
                r.caughtBy = rn.GetValue("caughtBy") ?? "";
                rn.TryGetValue("arrivedUT", ref r.arrivedUT);
                rn.TryGetValue("lastStudyUT", ref r.lastStudyUT);
                rn.TryGetValue("bornUT", ref r.bornUT);
                rn.TryGetValue("matureUT", ref r.matureUT);
                rn.TryGetValue("wellbeing", ref r.wellbeing);
                rn.TryGetValue("lowDays", ref r.lowDays);
                // An enclosure id the current definitions lack is cleared to an empty string.
                if (ZooDefs.Facility.Enclosure(r.enclosure) == null) r.enclosure = "";
                Residents.Add(r);
            }
            // Raised after loading so listeners rebuild from the loaded state.
            Changed();
        }

        public override void OnSave(ConfigNode node)
        {
            if (dormant)
            {
                // Hand back what was loaded untouched, so turning the zoo off loses nothing.
                if (dormantData != null)
                {
                    // Copies every value except name and scene, then every child node.
                    foreach (ConfigNode.Value v in dormantData.values)
                        if (v.name != "name" && v.name != "scene") node.AddValue(v.name, v.value);
                    foreach (ConfigNode n in dormantData.nodes) node.AddNode(n.CreateCopy());
                }
                return;
            }
            node.AddValue("level", level);
            node.AddValue("lastTickUT", lastTickUT);
            node.AddValue("upkeepEnabled", upkeepEnabled);
            node.AddValue("visitorsEnabled", visitorsEnabled);
            node.AddValue("incomeTotal", incomeTotal);
            node.AddValue("upkeepTotal", upkeepTotal);
            node.AddValue("siteKnown", siteKnown);
            node.AddValue("feedingShows", feedingShows);
            SaveAttendance(node);
            SaveKeeping(node);
            if (siteKnown)
            {
                // Coordinates are written with the round-trip format and invariant culture, so
                // they reload exactly whatever the system locale.
                node.AddValue("siteLat", siteLat.ToString("R", CultureInfo.InvariantCulture));
                node.AddValue("siteLon", siteLon.ToString("R", CultureInfo.InvariantCulture));
                node.AddValue("siteHeading", siteHeading);
                node.AddValue("siteAlt", siteAlt);
                node.AddValue("penLat", penLat.ToString("R", CultureInfo.InvariantCulture));
                node.AddValue("penLon", penLon.ToString("R", CultureInfo.InvariantCulture));
            }
            // One repeated value per keeper and per exhibited species; OnLoad gathers them with
            // GetValues.
            foreach (var k in Keepers) node.AddValue("keeper", k);
            foreach (var s in Exhibited) node.AddValue("exhibited", s);
            SaveResearch(node);
            // Every resident is written, quarantined ones included.
            foreach (var r in Residents)
            {
                var rn = node.AddNode("RESIDENT");
                rn.AddValue("id", r.id);
                rn.AddValue("species", r.species);
                rn.AddValue("enclosure", r.enclosure);
                rn.AddValue("origin", r.origin);
                rn.AddValue("caughtBy", r.caughtBy);
                rn.AddValue("arrivedUT", r.arrivedUT);
                rn.AddValue("lastStudyUT", r.lastStudyUT);
                rn.AddValue("bornUT", r.bornUT);
                rn.AddValue("matureUT", r.matureUT);
                rn.AddValue("wellbeing", r.wellbeing);
                rn.AddValue("lowDays", r.lowDays);
            }
        }

        private void SaveAttendance(ConfigNode node)
        {
            node.AddValue("visitorsTotal", visitorsTotal);
            node.AddValue("ticketsTotal", ticketsTotal);
            node.AddValue("buzz", buzz);
            var nov = node.AddNode("NOVELTY");
            // One value per species: adult name as key, first time on show as value.
            foreach (var kv in Novelty) nov.AddValue(kv.Key, kv.Value);
        }

        private void LoadAttendance(ConfigNode node)
        {
            Novelty.Clear();
            node.TryGetValue("visitorsTotal", ref visitorsTotal);
            node.TryGetValue("ticketsTotal", ref ticketsTotal);
            node.TryGetValue("buzz", ref buzz);
            var nov = node.GetNode("NOVELTY");
            if (nov == null) return;
            foreach (ConfigNode.Value v in nov.values)
            {
                double ut;
                // Entries that do not parse as numbers are skipped.
                if (double.TryParse(v.value, NumberStyles.Float, CultureInfo.InvariantCulture, out ut)) Novelty[v.name] = ut;
            }
        }

        private void SaveKeeping(ConfigNode node)
        {
            var ks = node.AddNode("KEEPER_SERVICE");
            // Spaces in crew names become underscores in the keys; LoadKeeping turns every
            // underscore back into a space.
            foreach (var kv in KeeperDays)
                ks.AddValue(kv.Key.Replace(' ', '_'), kv.Value.ToString("R", CultureInfo.InvariantCulture));
        }

        private void LoadKeeping(ConfigNode node)
        {
            KeeperDays.Clear();
            var ks = node.GetNode("KEEPER_SERVICE");
            if (ks == null) return;
            foreach (ConfigNode.Value v in ks.values)
            {
                double days;
                if (double.TryParse(v.value, NumberStyles.Float, CultureInfo.InvariantCulture, out days)) KeeperDays[v.name.Replace('_', ' ')] = days;
            }
        }

        private void LoadResearch(ConfigNode node)
        {
            Research.Clear();
            Born.Clear();
            foreach (var rn in node.GetNodes("RESEARCH"))
            {
                string id = rn.GetValue("id");
                int tier = 0, born = 0;
                if (string.IsNullOrEmpty(id)) continue;
                // Stored tiers are clamped to 0..MaxTier; a node without a tier leaves Research
                // without that key.
                if (rn.TryGetValue("tier", ref tier)) Research[id] = Mathf.Clamp(tier, 0, MaxTier);
                // Only positive birth counts are kept.
                if (rn.TryGetValue("born", ref born) && born > 0) Born[id] = born;
            }
        }

        private void SaveResearch(ConfigNode node)
        {
            // One node per species with research, births or both; a births-only species is written
            // with tier 0.
            foreach (var id in Research.Keys.Union(Born.Keys))
            {
                var rn = node.AddNode("RESEARCH");
                rn.AddValue("id", id);
                int tier;
                Research.TryGetValue(id, out tier);
                rn.AddValue("tier", tier);
                int born;
                if (Born.TryGetValue(id, out born)) rn.AddValue("born", born);
            }
        }
    }
}
