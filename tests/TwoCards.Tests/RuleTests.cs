/*
 * Checks the rules under the jobs, case by case. These cover each shape of card check the rewrite
 * must handle, the picks that end the second pick with no card, the cost of the second card, which
 * state files restore it, how often wins are credited, and in which game phases the cards show.
 * Most tests loop over a table of inputs, start a fresh run through Host for each row and compare
 * one observed value with the one expected. Other (Purist) is checked by none of the five shapes,
 * so pairing it with a card isolates that card's effect.
 */
using System;
using System.Collections;
using System.IO;
using Panik;
using UnityEngine;
using Xunit;
using Identifier = RunModifierScript.Identifier;

namespace TwoCards.Tests
{
    /// <summary>The rules that the jobs rest on.</summary>
    public class RuleTests
    {
        const Identifier First = Identifier.CompoundInterest, Second = Identifier.BonusPacks, Other = Identifier.Purist;

        /// <summary>
        /// Steps the iterator to its end and returns its last yielded value, or null if it yields
        /// nothing. A coroutine's final answer can then be compared like a plain return value, for
        /// example 3 from PatternsCompute_Coroutine with WildPatterns.
        /// </summary>
        static object Last(IEnumerator steps)
        {
            object last = null;
            while (steps.MoveNext()) last = steps.Current;
            return last;
        }

        [Fact]
        public void CheckRewrite_EachShapeAnswersForTheFirstAndSecondCardNotForAThird()
        {
            // Each row gives a card, a check whose answer depends on that card, and the answer
            // given when the card counts. 200L is a long to match the return type of DebtGetExt,
            // since each row's value is held as an object.
            var shapes = new (Identifier card, Func<object> check, object cardValue)[]
            {
                (Identifier.HeavyDebt, () => GameplayData.DebtGetExt(), 200L),                                  // a local, ==
                (Identifier.WildPatterns, () => Last(SlotMachineScript.PatternsCompute_Coroutine()), 3),        // an iterator's field, ==
                (Identifier.CompoundInterest, () => GameplayData.InterestRateGet(), 0.2f),                      // direct, ==
                (Identifier.Hotline, () => GameplayData.PhonePickMultiplierGet(), 2),                           // direct, !=
                (Identifier.Surgeon, () => Last(SurgeryMachine.SurgeryInProgress()), "two surgeries"),          // direct in an iterator, !=
            };
            // Each shape must answer with the card's value whether the card is the first or the
            // second pick. It must not answer so when neither pick is the card; Bargain only
            // changes the store discount, which none of these checks reads.
            foreach (var shape in shapes)
            {
                Host.TwoCardRun(shape.card, Other);
                Assert.Equal(shape.cardValue, shape.check());
                Host.TwoCardRun(Other, shape.card);
                Assert.Equal(shape.cardValue, shape.check());
                Host.TwoCardRun(Other, Identifier.Bargain);
                Assert.NotEqual(shape.cardValue, shape.check());
            }
        }

        [Fact]
        public void SecondPick_EndsWithNoSecondCardOnTheFirstCardANonCardOrAGameSet()
        {
            // 27 is one past the last card, 26. Setting the first card again, or such a non-card,
            // as a player's pick must end the second pick with no card, and the current card stays
            // First.
            foreach (var pick in new[] { First, (Identifier)27 })
            {
                Host.NewRun();
                Host.Pick(First);
                GameplayData.RunModifier_SetCurrent(pick, true);
                Assert.Equal(0, Two.Second);
                Assert.False(Two.AwaitingSecond);
                Assert.Equal(First, GameplayData.RunModifier_GetCurrent());
            }

            Host.TwoCardRun(First, Second);
            // A card that the game sets itself (setByPlayer false) after both picks must drop the
            // second card, and the deck box must stay closed.
            GameplayData.RunModifier_SetCurrent(Identifier.Bargain, false);
            Assert.Equal(0, Two.Second);
            Assert.False(DeckBoxUI.IsPickingCard(true));
        }

        [Fact]
        public void SecondPick_NoneWithEnabledOff()
        {
            Host.NewRun();
            TwoCardsPlugin.Enabled.Value = false;
            Host.Pick(First);
            Assert.False(DeckBoxUI.IsPickingCard(true));
            Assert.False(Host.Pick(Second));
            Assert.Equal(0, Two.Second);
        }

        [Fact]
        public void SecondCardCost_OneUnfoiledCopyNeverBelowZeroNoneFoiledNothingOnACustomSeed()
        {
            // In the rows, no copies are owned, so one play is counted and ownership stays at 0
            // rather than going negative. A foiled or desired-foil copy is not spent. A custom
            // seed counts no play and spends nothing.
            var cases = new (int owned, int foil, int desiredFoil, bool custom, int played, int ownedAfter)[]
            {
                (0, 0, 0, false, 1, 0),
                (3, 2, 0, false, 1, 3),
                (3, 0, 2, false, 1, 3),
                (3, 0, 0, true, 0, 3),
            };
            foreach (var c in cases)
            {
                Host.NewRun(custom: c.custom);
                Data.game.RunModifier_OwnedCount_Set(Second, c.owned);
                // The foil arrays are written directly because GameData has no setter for them.
                Data.game.foilLevel[(int)Second] = c.foil;
                Data.game.desiredFoilLevel[(int)Second] = c.desiredFoil;
                Host.Pick(First);
                Host.Pick(Second);
                Assert.Equal(c.played, Data.game.RunModifier_PlayedTimes_Get(Second));
                Assert.Equal(c.ownedAfter, Data.game.RunModifier_OwnedCount_Get(Second));
            }
        }

        [Fact]
        public void StateFile_OfAnotherRunMissingOrMalformedRestoresNothing()
        {
            // Only the first file matches the run: seed 42, primary 5 (CompoundInterest) and
            // second 12 (BonusPacks). The others change the seed or the primary, are missing, hold
            // a word for the number, or carry an extra "=" in a field.
            foreach (var file in new[] { "seed=42;primary=5;second=12", "seed=41;primary=5;second=12", "seed=42;primary=6;second=12",
                                         null, "seed=42;primary=5;second=twelve", "seed=42=5;primary=5;second=12" })
            {
                Host.TwoCardRun(First, Second, seed: 42);
                // The file written by the run is replaced or deleted before the load reads it.
                if (file == null) File.Delete(Two.StateFile); else File.WriteAllText(Two.StateFile, file);
                new GameplayData().Load_Format(42, First);
                // Only the matching file restores 12. Every other file must leave no second card
                // rather than fail.
                Assert.Equal(file == "seed=42;primary=5;second=12" ? 12 : 0, Two.Second);
            }
        }

        [Fact]
        public void Wins_EachKindOncePerRunAndOnlyForTheFirstCard()
        {
            // Two rounds check that the once-per-run limit starts over with each new run. The zero
            // asserted for Second at the start of each round shows that the round begins with no
            // credit.
            foreach (int run in new[] { 1, 2 })
            {
                Host.TwoCardRun(First, Second);
                var game = Data.game;
                // A win recorded for a card that is not the first pick must credit nothing to the
                // second card.
                game.RunModifier_WonTimes_Set(Identifier.Bargain, 1);
                Assert.Equal(0, game.RunModifier_WonTimes_Get(Second));
                for (int win = 0; win < 2; win++)
                {
                    // Two wins of each kind on the first card must still leave 1 of each on the
                    // second card.
                    game.RunModifier_WonTimes_Set(First, game.RunModifier_WonTimes_Get(First) + 1);
                    game.RunModifier_WonTimesHARDCORE_Set(First, game.RunModifier_WonTimesHARDCORE_Get(First) + 1);
                }
                Assert.Equal(1, game.RunModifier_WonTimes_Get(Second));
                Assert.Equal(1, game.RunModifier_WonTimesHARDCORE_Get(Second));
            }
        }

        [Fact]
        public void OnScreen_TheCardsShowOnlyInTheRunPhases()
        {
            Host.TwoCardRun(First, Second);
            // Only GameIntroStart, GameIntroFinished and Game count as run phases, so Menu and
            // GameOver must draw no "Cards: " line.
            foreach (GameplayMaster.GamePhase phase in Enum.GetValues(typeof(GameplayMaster.GamePhase)))
            {
                GameplayMaster.gamePhase = phase;
                bool inRun = phase == GameplayMaster.GamePhase.GameIntroStart || phase == GameplayMaster.GamePhase.GameIntroFinished
                          || phase == GameplayMaster.GamePhase.Game;
                Assert.Equal(inRun, Host.Capture(MonoBehaviour.DrawFrame).Contains("Cards: "));
            }
        }
    }
}
