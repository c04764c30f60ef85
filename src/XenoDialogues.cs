/*
 * Drives conversations between crew and creatures. For picks the first dialogue definition whose
 * variant, language and lair filters fit the creature, and OnSession uses it to deliver one entry
 * per call. Progress lives in XenoTradeState under keys built from the dialogue name, so the
 * greeting is shown once and the entry counter survives between sessions. Each delivered entry is
 * mailed, may store science and may hand over a gift, and OnSession returns a float that grows
 * with the entry's points.
 */
using System;
using KSP.UI.Screens;
using UnityEngine;

namespace Daltarex
{
    public static class XenoDialogues
    {
        private static void Mail(string title, string body, MessageSystemButton.MessageButtonColor col)
        {
            if (MessageSystem.Instance != null)
                MessageSystem.Instance.AddMessage(new MessageSystem.Message(title, body, col, MessageSystemButton.ButtonIcons.MESSAGE), true);
        }

        /// <summary>Which conversation, if any, this creature can have in this language at this moment. Pure.</summary>
        public static DialogueDef For(CreatureController c, LanguageDef d)
        {
            if (c == null || d == null || string.IsNullOrEmpty(c.variant)) return null;

            // The home lair takes precedence over the current lair; with neither, only dialogues
            // without a lair filter can match.
            string lair = c.homeLair != null ? c.homeLair.def.name : (c.lair != null ? c.lair.def.name : null);
            foreach (var x in XenoTrade.Dialogues)
            {
                if (!string.Equals(x.variant, c.variant, StringComparison.OrdinalIgnoreCase)) continue;
                // An empty language or lair on a definition matches anything, and the first match
                // in list order wins.
                if (!string.IsNullOrEmpty(x.language) && x.language != d.name) continue;
                if (!string.IsNullOrEmpty(x.lair) && x.lair != lair) continue;
                return x;
            }
            return null;
        }

        /// <summary>Advance the conversation by one entry.</summary>
        public static float OnSession(PartModule pm, CreatureController c, LanguageDef d, string who)
        {
            var dlg = For(c, d);
            var s = XenoTradeState.Instance;
            if (dlg == null || s == null) return 0f;

            var col = MessageSystemButton.MessageButtonColor.BLUE;
            if (!XenoTrade.StageReached(d, dlg.minStage))
            {
                if (!string.IsNullOrEmpty(dlg.before))
                    ScreenMessages.PostScreenMessage("<color=#E8D8A0>" + dlg.before + "</color>", 8f, ScreenMessageStyle.UPPER_LEFT);
                return 0f;
            }

            string k = "dlg:" + dlg.name;
            // The greeting flag is set before posting, so the greeting fires only on the first
            // session that passes the stage check.
            if (s.Get(k + ":greeted", 0d) <= 0d && !string.IsNullOrEmpty(dlg.greeting))
            {
                s.Set(k + ":greeted", 1d);
                ScreenMessages.PostScreenMessage("<color=#E8D8A0>" + dlg.greeting + "</color>", 10f, ScreenMessageStyle.UPPER_LEFT);
                Mail(c.def.displayName + " " + c.variant, dlg.greeting, col);
            }

            int n = (int)s.Get(k, 0d);
            // Once every entry is spent, sessions still return 0.25 without touching the counter.
            if (n >= dlg.entries.Count)
            {
                ScreenMessages.PostScreenMessage("<color=#C8C8C8>" + who + " and the " + c.variant
                    + " talk for a long time. There is always more to say.</color>", 5f, ScreenMessageStyle.UPPER_LEFT);
                return 0.25f;
            }

            var e = dlg.entries[n];
            // A gated entry blocks all later entries too, because the counter is left unchanged.
            if (!XenoTrade.StageReached(d, e.minStage))
            {
                ScreenMessages.PostScreenMessage("<color=#C8C8C8>The " + c.variant + " is trying to tell you something important, but it is beyond your "
                    + d.displayName + " for now.</color>", 6f, ScreenMessageStyle.UPPER_LEFT);
                return 0.25f;
            }

            s.Set(k, n + 1);
            Mail(e.title, e.text, col);
            ScreenMessages.PostScreenMessage("<color=#E8D8A0>" + e.title + "</color>  <color=#A0A0A0>(see Messages)</color>", 6f, ScreenMessageStyle.UPPER_LEFT);

            var v = pm.vessel;
            if (e.science > 0f)
                XenoScience.Collect(pm, "xenoDialogue", dlg.name + "_" + n, e.title, e.science, Geo.Biome(v.mainBody, v.latitude, v.longitude), e.text, "Conversation notes stored");

            if (!string.IsNullOrEmpty(e.gift))
            {
                // A gift count of zero or less still gives one item; zero added means the
                // inventory had no room.
                int added = XenoTrade.Add(XenoTrade.Inventory(pm.part), e.gift, Math.Max(1, e.giftCount));
                var g = XenoTrade.Good(e.gift);
                if (added > 0)
                {
                    ScreenMessages.PostScreenMessage(string.Format("<color=#FFD070>The {0} gives {1} {2}.</color>", c.variant, who, g != null ? g.displayName : e.gift), 7f, ScreenMessageStyle.UPPER_LEFT);
                    XenoTrade.OnAcquired(g, v, who);
                }
                else ScreenMessages.PostScreenMessage("The " + c.variant + " wants to give you something, but your hands are full.", 5f, ScreenMessageStyle.UPPER_LEFT);
            }

            // For example, an entry with 5 points returns 0.5 + 0.5 = 1.0.
            return 0.5f + e.points / 10f;
        }
    }
}
