/*
 * Keeps one kerbal's achievement progress as sets of named subjects plus plain counters, answers
 * per-kind queries, and round-trips all of it through a ConfigNode. Count turns an achievement
 * kind into a number: Discover and LairSurvey come from set sizes, the other listed kinds from
 * counters. Has answers membership only for the three set-backed kinds. Load merges into whatever
 * the record already holds, and Save writes every set and counter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Contracts;
using UnityEngine;

namespace Daltarex
{
    /// <summary>One kerbal's daltarex record.</summary>
    public class KerbalXenoRecord
    {
        public string name;
        public readonly HashSet<string> species = new HashSet<string>();
        public readonly HashSet<string> captured = new HashSet<string>();
        public readonly HashSet<string> lairs = new HashSet<string>();
        /// <summary>
        /// Plain tallies; only lairs and species have set-derived counts in Count, so captured is
        /// used just for Has.
        /// </summary>
        public int captures, analyses, fossils, clades, panspermia, zooDays;

        public int Count(XenoAchievement kind, string body)
        {
            switch (kind)
            {
                case XenoAchievement.Discover:
                    // A null or empty body counts every species; otherwise only species whose
                    // database entry names that body, ignoring case, are counted.
                    return string.IsNullOrEmpty(body) ? species.Count
                        : species.Count(s => OnBody(s, body));
                case XenoAchievement.Capture: return captures;
                case XenoAchievement.Analyse: return analyses;
                case XenoAchievement.Fossil: return fossils;
                case XenoAchievement.Clade: return clades;
                case XenoAchievement.Panspermia: return panspermia;
                case XenoAchievement.LairSurvey: return lairs.Count;
                case XenoAchievement.ZooKeeping: return zooDays;
            }
            // Any kind not listed above yields 0.
            return 0;
        }

        public bool Has(XenoAchievement kind, string subject)
        {
            switch (kind)
            {
                case XenoAchievement.Discover: return species.Contains(subject);
                case XenoAchievement.Capture: return captured.Contains(subject);
                case XenoAchievement.LairSurvey: return lairs.Contains(subject);
            }
            // Kinds without a subject set always report false.
            return false;
        }

        static bool OnBody(string species, string body)
        {
            // Species absent from XenoDatabase.Lifeforms never match a body.
            LifeformDef l;
            return XenoDatabase.Lifeforms.TryGetValue(species, out l)
                   && string.Equals(l.body, body, StringComparison.OrdinalIgnoreCase);
        }

        public void Load(ConfigNode n)
        {
            // Values are added to the existing sets rather than replacing them, and repeated
            // values collapse.
            foreach (var v in n.GetValues("species")) species.Add(v);
            foreach (var v in n.GetValues("captured")) captured.Add(v);
            foreach (var v in n.GetValues("lair")) lairs.Add(v);
            // A missing key leaves the counter at its current value.
            n.TryGetValue("captures", ref captures);
            n.TryGetValue("analyses", ref analyses);
            n.TryGetValue("fossils", ref fossils);
            n.TryGetValue("clades", ref clades);
            n.TryGetValue("panspermia", ref panspermia);
            n.TryGetValue("zooDays", ref zooDays);
        }

        public void Save(ConfigNode n)
        {
            n.AddValue("name", name);
            foreach (var v in species) n.AddValue("species", v);
            foreach (var v in captured) n.AddValue("captured", v);
            foreach (var v in lairs) n.AddValue("lair", v);
            n.AddValue("captures", captures);
            n.AddValue("analyses", analyses);
            n.AddValue("fossils", fossils);
            n.AddValue("clades", clades);
            n.AddValue("panspermia", panspermia);
            // Omitted when zero; on Load the field then keeps its current value, 0 for a new
            // record.
            if (zooDays > 0) n.AddValue("zooDays", zooDays);
        }
    }
}
