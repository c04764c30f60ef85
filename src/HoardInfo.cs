/*
 * Holds a hoard's settings and reads them from a config node. Missing numeric keys keep their
 * defaults, and the grab ranges come from "min,max" strings.
 */
using System;
using UnityEngine;

namespace Daltarex
{
    // Config for a gold/silver hoard a creature may be nesting on.
    public class HoardInfo
    {
        /// <summary>
        /// Left null when the key is absent, unlike message, which becomes an empty string.
        /// </summary>
        public string goldPart, silverPart; // part names for the hoard's pieces
        public int gold = 400, silver = 1500;
        /// <summary>
        /// Inclusive-looking lower and upper grab amounts, set in pairs by IPair.
        /// </summary>
        public int grabGold0 = 6, grabGold1 = 14, grabSilver0 = 15, grabSilver1 = 40;
        public float range = 9f;
        public float wakeChance = 0.5f;
        public string message = "";

        public static HoardInfo Parse(ConfigNode n)
        {
            if (n == null) return null;
            HoardInfo h = new HoardInfo();
            n.TryGetValue("gold", ref h.gold);
            n.TryGetValue("silver", ref h.silver);
            IPair(n, "grabGold", ref h.grabGold0, ref h.grabGold1);
            IPair(n, "grabSilver", ref h.grabSilver0, ref h.grabSilver1);
            n.TryGetValue("range", ref h.range);
            n.TryGetValue("wakeChance", ref h.wakeChance);
            h.goldPart = n.GetValue("goldPart");
            h.silverPart = n.GetValue("silverPart");
            h.message = n.GetValue("message") ?? "";
            return h;
        }

        /// <summary>
        /// Integer version of DragonInfo's Pair. For example, "6,14" gives 6 and 14, "10" gives 10
        /// and 10, and "20,5" gives 20 and 20.
        /// </summary>
        private static void IPair(ConfigNode n, string key, ref int a, ref int b)
        {
            string s = n.GetValue(key);
            if (string.IsNullOrEmpty(s)) return;
            string[] x = s.Split(',');
            int v;
            if (x.Length > 0 && int.TryParse(x[0].Trim(), out v)) a = b = v;
            if (x.Length > 1 && int.TryParse(x[1].Trim(), out v)) b = Math.Max(a, v);
        }
    }
}
