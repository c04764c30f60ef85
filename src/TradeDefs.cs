using System.Collections.Generic;
using UnityEngine;

namespace Daltarex
{
    // An article of trade - a specimen, or a recovered artifact - as data.
    public class GoodDef
    {
        public string part;      // part name; empty for a species sale
        public string displayName;
        public string body;      // which world it is found on, for the market table
        public string specimen;  // lifeform name when the good is tissue, for the ledger
        public string description = "", utility = "";
        public float currency;   // above zero, the good is coin
        public float reputation, science;
        public float scienceCap;
        public float labScience;
        public float primerBonus = 0.5f;
        public CelestialBody celestialBody;
        public string[] evidenceFor = new string[0];  // clues this item settles
        public int evidence = 1;

        /// <summary>
        /// Strictly above zero: a zero or negative currency is not coin.
        /// </summary>
        public bool IsCoin { get { return currency > 0f; } }
        /// <summary>
        /// Specimen takes priority over part: specimen "x" gives "species:x", and otherwise the key
        /// is "artifact:" followed by the part name.
        /// </summary>
        public string Key { get { return !string.IsNullOrEmpty(specimen) ? "species:" + specimen : "artifact:" + part; } }
    }

    // One line of a market's sell list: the good, its price, and how many
    // the shop holds at a time.
    public class MarketOffer
    {
        public string good;
        public GoodDef def;
        public float price;
        public int stock = 3;
    }

    // One line of a market's buy list: the part, its price, and how many
    // it takes a day.
    public class MarketBuy
    {
        public string part;
        public string displayName;
        public float price;
        public int perDay = 3;
    }

    // A market: its language, the stage needed, and what it sells and buys.
    public class MarketDef
    {
        public string name, displayName, language, minStage;
        public string greeting = "";
        public readonly List<MarketOffer> sells = new List<MarketOffer>();
        public readonly List<MarketBuy> buys = new List<MarketBuy>();
    }

    // A guarded vault near its lair: where it is, who guards it, how near
    // counts, how long the guard stays angry, what anger costs, and what
    // the vault holds.
    public class VaultDef
    {
        public string at = "vault";
        public string guardVariant = "warden";
        public float radius = 5f, warnRadius = 12f, angerDays = 4f, reputationPenalty = 20f;
        public float aggroTime = 60f;   // length of the hostile window
        public int gold = 40, silver = 160;
        public int takeGold = 5, takeSilver = 10;
    }

    // A piece of work an NPC does for a fee: the player brings the input,
    // the NPC makes the output.
    public class WorkDef
    {
        public string name, displayName, at, input, output;
        public string language, minStage;
        public float fee;
        public string workerVariant = "smith";   // the NPC variant that does the work
        public string verb = "Work";
        public string text = ""; // one line of the worker's lore for this work
        public float radius = 8f;  // how close (metres) the player must be
        public int inputCount = 1, outputCount = 1;
        public int perDay = 4;
    }

    // A lair's study and what doing it pays: once per save, or up to
    // perDay times a day.
    public class StudyDef
    {
        public string name, displayName, at, language, minStage;
        public float science;
        public bool once;
        public string kind = "lore", text = "", requiredTrait = "";
        public float radius = 10f, points = 5f;   // how near, and how many points
        public int perDay = 2;
    }

    // A thing to pick up at a lair.
    public class GatherDef
    {
        public string name, displayName, at, good, language, minStage;
        public string verb = "Gather", text = "";
        public float radius = 6f;   // how near the site to get it
        public float seconds = 6f;  // how long the player holds at it first
        public int perDay = 6;
        public int count = 1;         // units granted per visit
    }

    // One lair's economy and practice: who trades, who teaches.
    public class SettlementDef
    {
        public string lair;
        public string merchantVariant = "merchant";
        public string market;
        public readonly List<StudyDef> studies = new List<StudyDef>();
        public readonly List<GatherDef> gathers = new List<GatherDef>();
        public readonly List<WorkDef> works = new List<WorkDef>();
        public VaultDef vault;   // at most one
    }

    // One topic at a dialogue: what the player may say, what hearing it
    // costs (nothing, a gift, or science), and what comes back.
    public class DialogueEntry
    {
        public string title, gift, minStage;
        public float science, points;
        public string text = "";
        public int giftCount = 1;
    }

    // An encounter dialogue: who speaks, where, and what they say.
    public class DialogueDef
    {
        public string name, language, variant, lair, minStage;
        public string greeting = "";
        public string before = "";
        public readonly List<DialogueEntry> entries = new List<DialogueEntry>();
    }
}
