/*
 * Drives a scripted game through Game.Run command lines and checks the language, trade,
 * settlement, theft, tunnel, recovery and story-contract results through the kerbal's inventory,
 * named state counters, the message log and the save file. Each test calls Game.Start first and
 * then runs command arrays in order, and later moves are relative to wherever earlier moves left
 * the kerbal. The three shared sequences land a scientist and walk him to the merchant, hold one
 * conversation, and fetch ore and bring it back. Pack, Num and Shown then read back the inventory,
 * a counter and the shown lines.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Daltarex.Tests
{
    // Languages, settlements, trade and story contracts (J40-J46), at Hilltown (GameData/Daltarex/Trade), far from
    // the space centre. Bob Kerman is the scientist; the town's spots lie north (+) and south (-) of its centre.
    public class TradeTests
    {
        /// <summary>
        /// Lands the pod at lat 8 lon 36, puts the scientist on foot and walks him to the
        /// merchant's spot; the second figure of each move is the north-south offset, so the
        /// merchant stands 13 m south of the landing point.
        /// </summary>
        static readonly string[] AtMerchant = { "scene FLIGHT", "vessel hillTraderPod Kerbin 8 36", "eva Bob Kerman", "wait 2", "move -2 -13", "wait 1" };
        /// <summary>
        /// The 12 s wait lets the conversation finish before any later command runs.
        /// </summary>
        static readonly string[] Converse = { "event ModuleXenoConverse Converse", "wait 12" };
        /// <summary>
        /// From the merchant (13 m south) a 37 m move reaches the ore spot 24 m north of centre,
        /// and the return move brings the kerbal back to the merchant; one Gather yields 2 ore, as
        /// the sell tests show.
        /// </summary>
        static readonly string[] DigOreAndComeBack = { "move 0 37", "wait 1", "event ModuleXenoSettlement Gather", "wait 5", "move 0 -37", "wait 1" };

        /// <summary>
        /// After "eva" the active vessel is the kerbal, so this is his personal inventory rather
        /// than the pod's.
        /// </summary>
        static ModuleInventoryPart Pack => XenoTrade.Inventory(FlightGlobals.ActiveVessel.rootPart);
        /// <summary>
        /// Counters are keyed by prefixed strings such as "sold:hillOre", "made:hillIdol" or
        /// "story:hillWords:done".
        /// </summary>
        static double Num(string key) => XenoTradeState.Instance.Get(key);
        /// <summary>
        /// Substring match over every line shown so far, so a message counts whatever surrounds it.
        /// </summary>
        static bool Shown(string text) => GameHost.Shown.Any(l => l.Contains(text));

        [Fact]
        public void ConverseReachesAStageWithScienceAndAGiftAndIsSaved()
        {
            // Game.Start runs at the top of every test, so each one begins from a fresh game.
            Game.Start();
            Game.Run(AtMerchant); Game.Run(Converse);
            var rec = XenoLinguistics.Instance.Records["hillSpeech"];
            // A single conversation gives 10 points but reaches only stage 0, and it adds one
            // primer as a gift.
            Assert.Equal(10f, rec.points);
            Assert.Equal(0, rec.stageReached);
            Assert.Equal(1, XenoTrade.Count(Pack, "hillPrimer"));
            Assert.True(ResearchAndDevelopment.Instance.Science > 0);
            Assert.True(Shown("Language breakthrough: Hill Speech"));
            // GameHost.Save writes the save named "trade" and returns its path, so the record and
            // its first speaker are checked as persisted text.
            string save = File.ReadAllText(GameHost.Save("trade"));
            Assert.Contains("id = hillSpeech", save);
            Assert.Contains("firstSpeaker = Bob Kerman", save);
        }

        [Fact]
        public void SecondSessionGetsTheMerchantsDialogueAndCoinsAndTheDailyLimitStopsAThird()
        {
            Game.Start();
            Game.Run(AtMerchant); Game.Run(Converse); Game.Run(Converse);
            // Two conversations leave 8 silver coins, which the sell and work tests below build
            // on.
            Assert.Equal(8, XenoTrade.Count(Pack, "hillSilverCoin"));
            Assert.Equal(1, Num("dlg:merchantTalk"));
            Assert.True(Shown("[Message] The merchant's welcome"));
            // A third conversation on the same day is refused, and the refusal message states the
            // limit of 2.
            Game.Run("event ModuleXenoConverse Converse");
            Assert.True(Shown("have had enough of strangers for today (2 conversations)"));
        }

        [Fact]
        public void AnUntrainedPilotLearnsNothing()
        {
            Game.Start();
            // The same walk as AtMerchant but with the pilot, who has no Scientist training.
            Game.Run("scene FLIGHT", "vessel hillTraderPod Kerbin 8 36", "eva Jebediah Kerman", "wait 2", "move -2 -13", "wait 1");
            Game.Run(Converse);
            // The language points stay at zero; only the explanatory message is shown.
            Assert.Equal(0f, XenoLinguistics.Instance.Points(XenoLanguages.All["hillSpeech"]));
            Assert.True(Shown("but only a Scientist could make sense of it"));
        }

        [Fact]
        public void TradeSellsOreForSilverAndBuysAPrimerOncePerDay()
        {
            Game.Start();
            Game.Run(AtMerchant);
            // Before any conversation the market cannot be used.
            Game.Run("event ModuleXenoSettlement Trade");
            Assert.True(Shown("you cannot follow the haggling"));
            Game.Run(Converse); Game.Run(Converse); Game.Run(DigOreAndComeBack);
            // "Sell (1)" picks the ore line and "Sell 2" sells both lumps; with 8 coins from the
            // two conversations this gives 14, so each ore fetches 3 silver.
            Game.Run("event ModuleXenoSettlement Trade", "wait 1", "click Sell (1)", "click Sell 2");
            Assert.Equal(0, XenoTrade.Count(Pack, "hillOre"));
            Assert.Equal(14, XenoTrade.Count(Pack, "hillSilverCoin"));
            Assert.Equal(2, Num("sold:hillOre"));
            // The primer costs 6 silver (14 down to 8), bringing the count to 2 with the earlier
            // gift; after one purchase the pass text reports it sold out for the day.
            Game.Run("click Buy (1)", "click Buy");
            Assert.Equal(8, XenoTrade.Count(Pack, "hillSilverCoin"));
            Assert.Equal(2, XenoTrade.Count(Pack, "hillPrimer"));
            Assert.Contains("sold out until tomorrow", UnityEngine.GUIHost.LastPassText);
        }

        [Fact]
        public void TheSaltCaravansMerchantSellsOnTheRoadAsItPasses()
        {
            Game.Start();
            // Lands on the caravan's road with 10 silver stowed in the pack instead of
            // conversations.
            Game.Run("scene FLIGHT", "vessel hillTraderPod Kerbin 3.0743 -62.9257", "eva Bob Kerman", "stow hillSilverCoin 10");
            var settlement = FlightGlobals.ActiveVessel.FindPartModuleImplementing<ModuleXenoSettlement>();
            // Polls in 3 s steps, up to 40 times, until the passing caravan turns the Trade event
            // on.
            for (int i = 0; i < 40 && !settlement.Events["Trade"].active; i++) Game.Run("wait 3");
            Game.Run("event ModuleXenoSettlement Trade", "wait 1", "click Buy");
            Assert.Equal(1, XenoTrade.Count(Pack, "hillOre"));
            // One ore bought from the caravan costs 4 silver (10 down to 6).
            Assert.Equal(6, XenoTrade.Count(Pack, "hillSilverCoin"));
        }

        [Fact]
        public void SettlementWorkDigsOreCastsAnIdolForAFeeAndStudyTeachesTheLanguage()
        {
            Game.Start();
            Game.Run(AtMerchant); Game.Run(Converse); Game.Run(Converse);
            // Two Gathers at the ore spot give 4 ore in all.
            Game.Run("move 0 37", "wait 1", "event ModuleXenoSettlement Gather", "wait 5", "event ModuleXenoSettlement Gather", "wait 5");
            Assert.Equal(4, XenoTrade.Count(Pack, "hillOre"));
            // primer, silver and ore fill the three slots: no idol, and the ore and the fee come back
            Game.Run("move 0 12", "wait 6", "event ModuleXenoSettlement Work", "wait 1");
            Assert.True(Shown("You have nowhere to put it."));
            Assert.Equal(4, XenoTrade.Count(Pack, "hillOre"));
            Assert.Equal(8, XenoTrade.Count(Pack, "hillSilverCoin"));
            // two ore sold at the market (3 silver each) leave a slot for the idol
            Game.Run("move 0 -49", "wait 1", "event ModuleXenoSettlement Trade", "wait 1", "click Sell (1)", "click Sell 1", "click Sell 1", "click Close");
            Assert.Equal(2, XenoTrade.Count(Pack, "hillOre"));
            // Back at the workshop the idol takes the last 2 ore and a 2-silver fee (14 down to
            // 12).
            Game.Run("move 0 49", "wait 6", "event ModuleXenoSettlement Work", "wait 1");
            Assert.Equal(1, XenoTrade.Count(Pack, "hillIdol"));
            Assert.Equal(0, XenoTrade.Count(Pack, "hillOre"));
            Assert.Equal(12, XenoTrade.Count(Pack, "hillSilverCoin"));
            Assert.Equal(1, Num("made:hillIdol"));
            // 24 m south of the workshop, 12 m north of centre, is the tablet; studying it raises
            // the language to stage 1.
            Game.Run("move 0 -24", "wait 1", "event ModuleXenoSettlement Study", "wait 1");
            Assert.Equal(1, Num("study:hillTown:tablet:done"));
            Assert.Equal(1, XenoLinguistics.Instance.Records["hillSpeech"].stageReached);
        }

        [Fact]
        public void TakingGoldCostsReputationRousesTheWardensAndAngersTheTown()
        {
            Game.Start();
            // The gold spot is 50 m north of the landing point.
            Game.Run("scene FLIGHT", "vessel hillTraderPod Kerbin 8 36", "eva Bob Kerman", "wait 2", "move -2 50", "wait 1");
            // Taking the gold gives 3 coins, costs 15 reputation from zero, marks the town angry
            // and provokes both wardens.
            Game.Run("event ModuleXenoSettlement Take gold coins", "wait 1");
            Assert.Equal(3, XenoTrade.Count(Pack, "hillGoldCoin"));
            Assert.Equal(-15f, Reputation.Instance.reputation);
            Assert.True(XenoTradeState.Instance.Angry("hillTown"));
            var wardens = XenoSpawner.Instance.Creatures.Where(c => c != null && c.variant == "warden").ToList();
            Assert.Equal(2, wardens.Count);
            Assert.All(wardens, c => Assert.True(c.Provoked));
            // 65 m south lands near the merchant again, where the angry town now refuses to trade.
            Game.Run("move 0 -65", "wait 2", "event ModuleXenoSettlement Trade");
            Assert.True(Shown("nobody here trades with thieves"));
        }

        [Fact]
        public void WoolGoesIntoTheSaddlebagsAndTheTunnelLeadsToItsFarMouth()
        {
            Game.Start();
            // 40 m south is the wool spot; the 3 s wait covers the longer walk.
            Game.Run("scene FLIGHT", "vessel hillTraderPod Kerbin 8 36", "eva Bob Kerman", "wait 2", "move -2 -40", "wait 3");
            // "Stow all" moves everything from the pack into the saddlebags, which are counted per
            // kerbal under "bags:<name>:<item>".
            Game.Run("event ModuleXenoSettlement Harvest", "wait 4", "event ModuleXenoSettlement Bags", "wait 1", "click Stow all");
            Assert.Equal(1, Num("bags:Bob Kerman:woolTuft"));
            Assert.Equal(0, XenoTrade.Count(Pack, "woolTuft"));
            // Jumps to the tunnel's near mouth; using the tunnel carries the kerbal east past
            // longitude 36.0055.
            Game.Run("goto 8.0015 36.0027", "wait 1", "event ModuleXenoSettlement Tunnel");
            Assert.True(FlightGlobals.ActiveVessel.longitude > 36.0055);
            Assert.True(Shown("comes out blinking at the far mouth"));
        }

        [Fact]
        public void RecoveringAnIdolPaysReputationAndScienceAndListsIt()
        {
            Game.Start();
            Game.Run(AtMerchant); Game.Run(Converse); Game.Run(Converse);
            // The same steps as the work test but with no selling: the two conversations' silver
            // and one Gather's 2 ore already fit the idol and its fee.
            Game.Run("move 0 37", "wait 1", "event ModuleXenoSettlement Gather", "wait 5", "move 0 12", "wait 6", "event ModuleXenoSettlement Work", "wait 1");
            // Science is read before recovery so that the check below needs only an increase.
            float sci = ResearchAndDevelopment.Instance.Science;
            Game.Run("recover");
            // Bob is recovered on foot: the idol he carries is paid once
            Assert.Equal(1, Num("recovered:hillIdol"));
            Assert.True(Reputation.Instance.reputation > 0);
            Assert.True(ResearchAndDevelopment.Instance.Science > sci);
            Assert.True(Shown("[Message] Alien artifacts recovered") && Shown("hill idol x1"));
        }

        [Fact]
        public void StoryContractIsAcceptedTrackedCompletedAndTheNextOneOffered()
        {
            Game.Start();
            // Accepting at the space centre starts tracking the first story contract before the
            // flight.
            Game.Run("scene SPACECENTER", "click Accept: Words with the Hill Folk");
            double funds = Funding.Instance.Funds;
            // Only one conversation here, yet the selling below still goes through.
            Game.Run(AtMerchant); Game.Run(Converse); Game.Run(DigOreAndComeBack);
            // The final "wait 1" gives the contract time to complete after the sale.
            Game.Run("event ModuleXenoSettlement Trade", "wait 1", "click Sell (1)", "click Sell 2", "wait 1");
            // Completion pays 8000 funds on top of the balance read after acceptance.
            Assert.Equal(funds + 8000, Funding.Instance.Funds);
            Assert.Equal(1, Num("story:hillWords:done"));
            Assert.True(Shown("Contract completed: Words with the Hill Folk"));
            // Completing the first story puts the next one, "hillIdols", on offer.
            Assert.Contains(Contracts.ContractSystem.Instance.Contracts, c => c is XenoStoryContract s && s.story == "hillIdols" && c.ContractState == Contracts.Contract.State.Offered);
        }

        [Fact]
        public void AStoryWaitsForTheStoryItRequires()
        {
            Game.Start();
            Game.Run("scene SPACECENTER");
            // At a fresh start only the first story is offered; the next one appears only after
            // its prerequisite is done, as the test above shows.
            var offered = Contracts.ContractSystem.Instance.Contracts.OfType<XenoStoryContract>().Select(c => c.story).ToList();
            Assert.Equal(new[] { "hillWords" }, offered);
        }
    }
}
