/*
 * Lets a vessel loot gold and silver from a dragon lair's hoard. Chest positions are found once
 * per lair by transform name, and Near reports a lair whose chest lies within the hoard's range of
 * the vessel. Take works out what remains from the lair record and rolls an amount within the
 * hoard's grab ranges. It puts the coin parts chosen by Coin into the kerbal's inventory and
 * records what was actually added, then provokes the lair's dragon resident.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Daltarex
{
    // Dragon gold and jewels: chests placed by the lair model (transform name "hoard_*") that a
    // vessel within reach can loot into its crew inventories; the amount taken is persisted in
    // the lair record. Taking something picks a fight with the resident dragon.
    public static class DragonHoard
    {
        // Chest transforms per lair, found once and cached.
        static readonly Dictionary<LairInstance, List<Transform>> spots = new Dictionary<LairInstance, List<Transform>>();

        static List<Transform> Spots(LairInstance l)
        {
            List<Transform> spot;
            if (spots.TryGetValue(l, out spot) && spot != null) return spot;
            spot = new List<Transform>();
            // Inactive children are included, so chests hidden at load time are still found.
            foreach (Transform t in l.GetComponentsInChildren<Transform>(true))
                if (t.name.StartsWith("hoard_", System.StringComparison.OrdinalIgnoreCase)) spot.Add(t);
            spots[l] = spot;
            return spot;
        }

        // The lair whose chest the vessel is standing at, or null.
        public static LairInstance Near(Vessel v)
        {
            LairManager lm = LairManager.Instance;
            if (lm == null || v == null) return null;
            // Only the nearest loaded lair within 900 is checked; a second lair farther off is
            // never considered.
            var l = lm.NearestLoaded(v, 900d);
            if (l == null || l.def.hoard == null) return null;
            Vector3 vp = v.GetWorldPos3D();
            foreach (var t in Spots(l))
            {
                if (t == null) continue;
                if ((t.position - vp).magnitude < l.def.hoard.range) return l;
            }
            return null;
        }

        /// <summary>
        /// Uses the hoard's configured part when set. Otherwise it chooses among coin goods that
        /// belong to this body or to no body. For gold it takes the one with the highest currency
        /// value, for silver the lowest.
        /// </summary>
        static string Coin(LairInstance l, bool gold)
        {
            HoardInfo h = l.def.hoard;
            string want = gold ? h.goldPart : h.silverPart;
            if (!string.IsNullOrEmpty(want)) return want;
            GoodDef best = null;
            foreach (GoodDef g in XenoTrade.Goods.Values)
            {
                if (!g.IsCoin || (!string.IsNullOrEmpty(g.body) && g.body != l.body.name)) continue;
                if (best == null || (gold ? g.currency > best.currency : g.currency < best.currency)) best = g;
            }
            return best != null ? best.part : null;
        }

        public static void Take(LairInstance l, Vessel v, Part kerbal)
        {
            HoardInfo h = l.def.hoard;
            LairRecord rec = LairManager.Site(l.def);
            // Without a lair record nothing counts as taken, so the full hoard always appears to
            // be left.
            int leftG = h.gold - (rec != null ? rec.goldTaken : 0);
            int leftS = h.silver - (rec != null ? rec.silverTaken : 0);
            if (leftG <= 0 && leftS <= 0)
            {
                ScreenMessages.PostScreenMessage("Nothing is left here but scorched stone.", 4f, ScreenMessageStyle.UPPER_CENTER);
                return;
            }
            ModuleInventoryPart inv = XenoTrade.Inventory(kerbal);
            if (inv == null)
            {
                ScreenMessages.PostScreenMessage("Nowhere to put it - this kerbal has no inventory.", 3f, ScreenMessageStyle.UPPER_CENTER);
                return;
            }

            System.Random rng = new System.Random(System.Environment.TickCount);
            // Random.Next has an exclusive upper bound, so the +1 makes the grab range inclusive.
            // A grab of 2..5 with 3 left yields 2 or 3.
            int g = System.Math.Min(leftG, rng.Next(h.grabGold0, h.grabGold1 + 1));
            int s = System.Math.Min(leftS, rng.Next(h.grabSilver0, h.grabSilver1 + 1));
            string coinG = Coin(l, true), coinS = Coin(l, false);
            int gotG = g > 0 && coinG != null ? XenoTrade.Add(inv, coinG, g) : 0;
            // If both kinds resolve to the same part, silver is skipped so the same coin isn't
            // added twice.
            int gotS = s > 0 && coinS != null && coinS != coinG ? XenoTrade.Add(inv, coinS, s) : 0;
            // The got counts are what the inventory accepted, so zero means nothing fit and
            // nothing is recorded or provoked.
            if (gotG + gotS == 0)
            {
                ScreenMessages.PostScreenMessage("Your pockets are full.", 3f, ScreenMessageStyle.UPPER_CENTER);
                return;
            }
            if (rec != null)
            {
                // The special hoard message shows only on the first successful loot of this lair.
                bool first = rec.goldTaken + rec.silverTaken == 0;
                rec.goldTaken += gotG;
                rec.silverTaken += gotS;
                rec.lastLootUT = Planetarium.GetUniversalTime();
                if (first && !string.IsNullOrEmpty(h.message))
                    ScreenMessages.PostScreenMessage("<color=#FFD27F>" + h.message + "</color>", 7f, ScreenMessageStyle.UPPER_CENTER);
            }
            ScreenMessages.PostScreenMessage(string.Format("<color=#FFD27F>{0} scoops up {1} gold and {2} silver.</color>",
                v.vesselName, gotG, gotS), 4f, ScreenMessageStyle.UPPER_LEFT);

            // The resident takes exception.
            CreatureController res = l.resident;
            // Looting provokes only a resident that is a dragon; other residents ignore it.
            if (res != null && res.def.dragon != null) res.DragonProvoke(v, true);
            XenoLog.Info(string.Format("Hoard {0}: {1} took {2} gold, {3} silver ({4}/{5} gold, {6}/{7} silver gone)",
                l.def.name, v.vesselName, gotG, gotS, rec != null ? rec.goldTaken : 0, h.gold,
                rec != null ? rec.silverTaken : 0, h.silver));
        }
    }
}
