using System.IO;
using HarmonyLib;
using Panik;
using UnityEngine;
using Xunit;
using Identifier = RunModifierScript.Identifier;

namespace TwoCards.Tests
{
    /// <summary>One test for each job of shared/JOBS.md.</summary>
    public class JobTests
    {
        /// <summary>
        /// CompoundInterest is 5 and BonusPacks is 12 in the enum. Third is a card that neither
        /// pick takes, so its checks must keep their no-card value.
        /// </summary>
        const Identifier First = Identifier.CompoundInterest, Second = Identifier.BonusPacks, Third = Identifier.HeavyDebt;

        [Fact]
        public void Load_PatchesTheGameWithoutWarningAndKeepsThePlayersSettings()
        {
            // The load line counts 35 patches, 26 of which are card checks. CardChecks below
            // confirms the 26 through Patches.CheckRewrites.
            Assert.Contains("TwoCards v1.0.0 loaded (35 patches, 26 card checks now look at both cards).", Host.LoadLog);
            Assert.DoesNotContain("Warning", Host.LoadLog);
            string config = File.ReadAllText(Host.ConfigFile);
            Assert.Contains("Enabled = true", config);
            Assert.Contains("ShowCardsOnScreen = true", config);
            Assert.Contains("BlockLeaderboardUploads = false", config);
            // The value read at load must match the config default written above.
            Assert.False(Host.BlockLeaderboardAtLoad);
        }

        [Fact]
        public void SecondPick_KeepsTheFirstCardAndCountsSetsUpAndSavesTheSecond()
        {
            Host.NewRun();
            // Two owned copies go in, and one copy is expected after the second pick, so the pick
            // spends exactly one copy.
            Data.game.RunModifier_OwnedCount_Set(Second, 2);
            Host.Pick(First);
            Assert.True(DeckBoxUI.IsPickingCard(true));
            string log = Host.Capture(() => Host.Pick(Second));

            // The game's current card stays the first pick, and the second card is held apart in
            // Two.Second as its enum number, 12.
            Assert.Equal(First, GameplayData.RunModifier_GetCurrent());
            Assert.Equal((int)Second, Two.Second);
            Assert.False(DeckBoxUI.IsPickingCard(true));
            Assert.Equal(1, Data.game.RunModifier_PlayedTimes_Get(Second));
            Assert.Equal(1, Data.game.RunModifier_OwnedCount_Get(Second));
            Assert.Contains("BonusPacks is set up", log);
            Assert.Contains("second=12", File.ReadAllText(Two.StateFile));
        }

        [Fact]
        public void DeckBox_TheFirstCardCantBePickedAgain()
        {
            Host.NewRun();
            Host.Pick(First);
            // The first card is refused for the second pick, while a different card is still
            // accepted.
            Assert.False(Host.Pick(First));
            Assert.True(Host.Pick(Second));
        }

        [Fact]
        public void CardChecks_EveryListedCheckIsRewrittenAndAnswersForBothCards()
        {
            // Every check method listed by Patches must carry exactly one transpiler.
            foreach (var method in Patches.CheckMethods())
                Assert.Single(Harmony.GetPatchInfo(method).Transpilers);
            Assert.Equal(26, Patches.CheckRewrites);

            Host.TwoCardRun(First, Second);
            // With both cards, each card's own check answers: an interest rate of 0.2 instead of
            // 0.1, and 2 bonus packs instead of 0. The debt stays 100 because HeavyDebt (Third)
            // would have doubled it to 200.
            Assert.Equal(0.2f, GameplayData.InterestRateGet());
            Assert.Equal(2, GameplayData.RunModifier_BonusPacksThisTime_Get());
            Assert.Equal(100, GameplayData.DebtGetExt());
        }

        [Fact]
        public void Animations_PlayForEitherCard()
        {
            Host.TwoCardRun(First, Second);
            Assert.Contains("BonusPacks animation plays", Host.Capture(() => RunModifierScript.TriggerAnimation_IfEquipped(Second)));
            Assert.Contains("CompoundInterest animation plays", Host.Capture(() => RunModifierScript.TriggerAnimation_IfEquipped(First)));
            // Third is picked by neither card, so its animation call prints nothing.
            Assert.Equal("", Host.Capture(() => RunModifierScript.TriggerAnimation_IfEquipped(Third)));
        }

        [Fact]
        public void SaveAndLoad_TheSameRunGetsItsSecondCardAndWinBack()
        {
            Host.TwoCardRun(First, Second, seed: 42);
            // A won count set on the first card lets the test see that the earlier win credit
            // survives the load as WinCredited.
            Data.game.RunModifier_WonTimes_Set(First, 1);

            new GameplayData().Load_Format(42, First);
            Assert.Equal((int)Second, Two.Second);
            Assert.True(Two.WinCredited);
            // The same first card under seed 43 restores no second card, so the saved state
            // matches by seed.
            new GameplayData().Load_Format(43, First);
            Assert.Equal(0, Two.Second);
        }

        [Fact]
        public void Wins_AreCreditedOnceToTheSecondCard()
        {
            Host.TwoCardRun(First, Second);
            var game = Data.game;
            // The run counts two normal wins and one hardcore win for the first card, but the
            // second card must get each kind only once.
            game.RunModifier_WonTimes_Set(First, game.RunModifier_WonTimes_Get(First) + 1);
            game.RunModifier_WonTimesHARDCORE_Set(First, game.RunModifier_WonTimesHARDCORE_Get(First) + 1);
            game.RunModifier_WonTimes_Set(First, game.RunModifier_WonTimes_Get(First) + 1);

            Assert.Equal(2, game.RunModifier_WonTimes_Get(First));
            Assert.Equal(1, game.RunModifier_WonTimes_Get(Second));
            Assert.Equal(1, game.RunModifier_WonTimesHARDCORE_Get(Second));
        }

        [Fact]
        public void Leaderboard_TwoCardRunsAreNotUploadedWhileBlocked()
        {
            Host.NewRun();
            Host.Pick(First);
            Assert.True(GameplayData.SeedIsVerifiable());
            Host.Pick(Second);
            // With the upload block on, a run with two cards is not verifiable even on a random
            // seed. Turning the setting off at runtime makes the same run verifiable again,
            // without starting a new run.
            Assert.False(GameplayData.SeedIsVerifiable());
            TwoCardsPlugin.BlockLeaderboard.Value = false;
            Assert.True(GameplayData.SeedIsVerifiable());
        }

        [Fact]
        public void Journal_NamesBothCards()
        {
            Host.TwoCardRun(First, Second);
            var stats = new StatsScript();
            stats.UpdateTextString();
            // Both titles keep the rich-text tags that TitleGet puts around each card name, and
            // they are joined by " + ".
            Assert.StartsWith("Card: <b>CompoundInterest</b> + <b>BonusPacks</b>", stats.text);
        }

        [Fact]
        public void OnScreen_BannerDuringTheSecondPickThenTheCardsUnlessHidden()
        {
            Host.NewRun();
            Host.Pick(First);
            // While the second pick is pending, the frame shows a banner naming the first card.
            // After the pick it shows both cards, and with ShowHud off it draws nothing.
            Assert.Contains("Pick your 2nd card  (CompoundInterest is your 1st)", Host.Capture(MonoBehaviour.DrawFrame));
            Host.Pick(Second);
            Assert.Contains("Cards: CompoundInterest  +  BonusPacks", Host.Capture(MonoBehaviour.DrawFrame));
            TwoCardsPlugin.ShowHud.Value = false;
            Assert.Equal("", Host.Capture(MonoBehaviour.DrawFrame));
        }
    }
}
