/*
 * Draws the Xenozoo research notes under a species' catalogue entry using immediate-mode GUILayout
 * calls, so it must run inside an OnGUI pass. Draw resolves the adult form, gathers the residents
 * of every life stage, and stops early with a hint if the species was never kept. Otherwise it
 * shows exhibit status and the study cooldown, then adds husbandry, behaviour and life-history
 * blocks as the keeping tier reaches 1, 2 and 3. NameOrHint, DietFull and Traits turn defs and
 * diet keys into display text.
 */
using System.Collections.Generic;
using System.Linq;
using Object = UnityEngine.Object;
using UnityEngine;

namespace Daltarex
{
    /// <summary>
    /// "Life notes" — the Xenozoo's own notes, appended beneath a species' entry in the Life Catalogue (XenoGuide's
    /// BeforeTrait seam). Before a kind is ever kept there, nothing is known beyond the wild facts; as it's kept and
    /// studied the notes reveal more. Only filled in for species this install actually knows.
    /// </summary>
    public static class ZooFieldGuide
    {
        public static void Draw(LifeformDef l, XenoScenario scen, GUIStyle wrap, GUIStyle small, GUIStyle header)
        {
            ZooScenario S = ZooScenario.Instance;
            // Draws nothing at all when there is no zoo scenario or no species def.
            if (S == null || l == null) return;
            // A def with no adultDef is treated as its own adult, so every section below reads
            // adult data even when a juvenile entry is open.
            LifeformDef adult = l.adultDef ?? l;
            // The denizens entry (XenoRealm) covers an exhibit's EVERY part — an infant or a larval stage in a
            // pool is the same exhibit as the adult, so its notes, keeping tier, residents and observations all
            // count, at whatever stage the entry is opened to.
            int tier = ZooScenario.Tier(l);
            // Matches the opened def, the adult itself, and any stage whose adultDef is that
            // adult, so a larva and its adult share one resident list.
            var residents = S.Residents.Where(r => r.Def != null &&
                (r.Def == l || r.Def.adultDef == adult || r.Def == adult)).ToList();
            // A species also counts as known when either its own name or its adult's name is in
            // Exhibited, so an exhibit that is now empty still shows its notes as formerly kept.
            bool known = residents.Count > 0 || S.Exhibited.Contains(l.name) || S.Exhibited.Contains(adult.name);
            var info = ZooDefs.Info(adult);

            GUILayout.Space(6);
            // At tier 2, for example, the header reads the tier-2 name followed by "(2/3)".
            GUILayout.Label("<color=#A8D8A8>Xenozoo research</color>  <size=10>" + ZooScenario.TierNames[tier] + " (" + tier + "/" + 3 + ")</size>", header);
            if (!known)
            {
                GUILayout.Label("<color=#A0A0A0>Bring a live specimen to the Xenozoo and study it there to learn more about how it lives.</color>", small);
                return;
            }

            if (residents.Count > 0)
            {
                // Collects the enclosure names of residents outside quarantine, dropping any
                // enclosure that no longer resolves and removing duplicates.
                string[] keptHere = residents.Where(r => !r.InQuarantine)
                    .Select(r => ZooDefs.Facility.Enclosure(r.enclosure)).Where(e => e != null).Select(e => e.displayName).Distinct().ToArray();
                // Three residents with two in one enclosure named Pond give "3 animals in the
                // Pond". If no enclosure name is found, the text reads "(quarantine)".
                GUILayout.Label($"<b>On exhibit:</b> {residents.Count} {(residents.Count == 1 ? "animal" : "animals")}{(keptHere.Length > 0 ? " in the " + string.Join(", ", keptHere) : " (quarantine)")}", small);
                // Picks the non-quarantined resident studied longest ago. The -1e12 default for
                // lastStudyUT puts never-studied animals first, with a cooldown long expired.
                var any = residents.Where(r => !r.InQuarantine).OrderBy(r => r.lastStudyUT).FirstOrDefault();
                if (any != null && tier < 3)
                {
                    // With lastStudyUT 1000, a 21600 s cooldown and the time now at 5000, cd is
                    // 17600 s, so the countdown is shown. At tier 3 this study line is hidden.
                    double cd = any.lastStudyUT + S.StudyCooldown - Planetarium.GetUniversalTime();
                    GUILayout.Label(cd <= 0 ? "<color=#9FE07F>A behaviour study can be run now (Xenozoo window).</color>"
                                            : "<color=#A0A0A0>Next study possible in " + KSPUtil.PrintTimeCompact(cd, false) + ".</color>", small);
                }
            }
            else GUILayout.Label("<color=#A0A0A0>Formerly kept at the Xenozoo.</color>", small);

            if (tier >= 1)     // Husbandry: general care, the kind of thing a caretaker's logbook would say
            {
                GUILayout.Label("<b>Husbandry</b>", small);
                var notes = new List<string>();
                // minGroup 2 and maxGroup 5 give "Lives in groups of 2–5". A maxGroup of 1 or less
                // reads as solitary.
                notes.Add(adult.maxGroup > 1 ? $"Lives in groups of {adult.minGroup}–{adult.maxGroup}" : "Solitary");
                notes.Add($"ambles at {adult.speed:0.#} m/s, flees at {adult.fleeSpeed:0.#} m/s");
                notes.Add($"wary within {adult.alertDistance:0} m, bolts within {adult.fleeDistance:0} m");
                if (adult.sleep != null) notes.Add(adult.sleep.sleepsAt == ActivityTime.Any ? "takes naps at any hour" : "sleeps by " + (adult.sleep.sleepsAt == ActivityTime.Night ? "night" : "day"));
                // The phrases are joined with semicolons and end with one full stop.
                GUILayout.Label(string.Join("; ", notes.ToArray()) + ".", small);
                if (adult.diet.Length > 0)
                    GUILayout.Label("<b>Full diet:</b> " + string.Join(", ", adult.diet.Select(d => DietFull(d, scen)).Distinct().ToArray()), small);
                if (!string.IsNullOrEmpty(info.husbandry)) GUILayout.Label("<i>" + info.husbandry + "</i>", small);
            }
            if (tier >= 2)     // Behaviour: what it hunts, what hunts it, its traits, its flight
            {
                GUILayout.Label("<b>Behaviour</b>", small);
                // Scans every lifeform that is not itself a life stage and keeps those that
                // ZooDefs.Preys pairs with this adult. Undiscovered ones are still listed, with a
                // hint.
                var hunted = XenoDatabase.Lifeforms.Values.Where(p => p.lifeStageOf == null && ZooDefs.Preys(p, adult))
                    .Select(p => NameOrHint(p, scen)).Distinct().ToArray();
                GUILayout.Label("<b>Preyed on by:</b> " + (hunted.Length > 0 ? string.Join(", ", hunted) : "nothing known"), small);
                var traits = Traits(adult);
                if (traits.Count > 0) GUILayout.Label("<b>Observed:</b> " + string.Join("; ", traits.ToArray()) + ".", small);
                if (adult.flight != null)
                    GUILayout.Label($"<b>Flight:</b> cruises at {adult.flight.cruiseSpeed:0} m/s, {adult.flight.minSpeed:0}–{adult.flight.maxSpeed:0} m/s range, climbs {adult.flight.climbRate:0.#} m/s", small);
                if (!string.IsNullOrEmpty(info.behaviour)) GUILayout.Label("<i>" + info.behaviour + "</i>", small);
            }
            if (tier >= 3)     // Life history: life stages, reproduction, longevity
            {
                GUILayout.Label("<b>Life history</b>", small);
                var stages = new List<string>();
                // Juveniles are listed in their stored order, and the adult is appended last. A
                // juvenile with no lifeStage label is called "Juvenile".
                foreach (var j in adult.juveniles)
                    stages.Add((string.IsNullOrEmpty(j.lifeStage) ? "Juvenile" : j.lifeStage) + ": " + j.displayName + (scen.IsDiscovered(j) ? "" : " (not yet seen in the wild)"));
                stages.Add("Adult: " + adult.displayName);
                GUILayout.Label(string.Join("  →  ", stages.ToArray()), small);
                foreach (var j in adult.juveniles)
                    if (j.metamorph != null) GUILayout.Label("The " + j.displayName + " undergoes metamorphosis" + (j.metamorph.intoDef != null ? " into the " + j.metamorph.intoDef.displayName : "") + ".", small);
                if (adult.colony != null && adult.colony.def != null)
                    GUILayout.Label($"Carries a colony of {adult.colony.min}–{adult.colony.max} {NameOrHint(adult.colony.def, scen)}.", small);
                // When the species has no entry in Born, born stays 0 because TryGetValue writes
                // the default value.
                int born; S.Born.TryGetValue(adult.name, out born);
                // Species marked unique never count as breeding, whatever the info flag says.
                bool breeds = ZooDefs.Info(adult).breeds && !adult.unique;
                // A breeding species shows its birth count if any births exist, and otherwise
                // shows the condition under which it breeds.
                GUILayout.Label(!breeds ? "Has never bred in captivity." : born > 0 ? born + " born at the Xenozoo." : "Breeds in captivity when a happy pair shares an enclosure.", small);
                if (!string.IsNullOrEmpty(info.lifeHistory)) GUILayout.Label("<i>" + info.lifeHistory + "</i>", small);
            }
        }

        // Species not yet discovered are still named, but marked as not yet seen in the wild.
        private static string NameOrHint(LifeformDef p, XenoScenario scen)
        {
            return scen.IsDiscovered(p) ? p.displayName : p.displayName + " (not yet seen in the wild)";
        }

        private static string DietFull(string d, XenoScenario scen)
        {
            // The key is looked up as a lifeform first, then as a microbe by name, and is finally
            // shown as the raw key itself.
            LifeformDef lf; if (XenoDatabase.Lifeforms.TryGetValue(d, out lf)) return NameOrHint(lf, scen);
            MicrobeDef m; if (XenoDatabase.Microbes.TryGetValue(d, out m)) return m.name;
            return d;
        }

        private static List<string> Traits(LifeformDef d)
        {
            // Adds one phrase for each behaviour component present, in this fixed order. An empty
            // result makes Draw skip the Observed line.
            var t = new List<string>();
            if (d.burrow != null) t.Add("digs in and tunnels away when frightened");
            if (d.attack != null) t.Add(d.attack.onlyWhenProvoked ? "fights back when cornered" : "attacks anything that comes too close");
            if (d.aggro != null) t.Add("charges vessels that land nearby");
            if (d.roar != null) t.Add("bellows a warning at intruders");
            if (d.throwing != null) t.Add("hurls objects at intruders");
            if (d.flyby != null) t.Add("dives screeching at intruders");
            if (d.leap != null) t.Add("leaps clear of the water");
            if (d.light != null) t.Add("is drawn by lights");
            if (d.spores != null) t.Add("launches spore pods at aircraft");
            if (d.grab != null) t.Add("seizes prey and vessels in its claws");
            if (d.stomp != null) t.Add("its footfalls shake the ground");
            if (d.burst != null) t.Add("bursts when touched");
            // A mount needing a sleeping animal gets the more guarded phrase instead of plain "can
            // be ridden".
            if (d.mount != null) t.Add(d.mount.requireAsleep ? "tolerates a rider if approached while asleep" : "can be ridden");
            if (d.harvest != null) t.Add("can be harvested (" + d.harvest.verb.ToLowerInvariant() + ")");
            if (d.hunt != null) t.Add("hunts actively");
            if (d.walkOnWater) t.Add("runs across water");
            if (d.amphibious) t.Add("walks into the sea and along the seabed");
            if (d.swims) t.Add("swims at the surface");
            if (d.sounds != null) t.Add("has a varied vocal repertoire");
            return t;
        }
    }
}
