// The program's start. It does the host's part: it loads the TwoCards plugin as the mod loader does,
// then plays the game stand-in of stubs/ from typed commands, one a line, until the input ends.
using System;
using Panik;
using TwoCards;
using UnityEngine;
using Identifier = RunModifierScript.Identifier;

const string Usage = "Commands: run [SEED], pick N, own N K, stats N, checks, anim N, win, hardcore, leaderboard, journal, load SEED N, frame";

// Attaching the plugin component comes before the command loop, so the plugin is loaded before any
// game method below runs.
new GameObject("BepInEx_Manager").AddComponent<TwoCardsPlugin>();
Console.WriteLine(Usage);

string line;
while ((line = Console.ReadLine()) != null)
{
    // Splitting drops repeated spaces, so "pick   5" gives two words, and a blank line gives none
    // and is skipped.
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    // n[0] stays 0 and n[i] holds the i-th argument. A failed TryParse leaves 0 in its slot and
    // clears numbers, and &= still parses every argument.
    var n = new int[words.Length];
    bool numbers = true;
    for (int i = 1; i < words.Length; i++) numbers &= int.TryParse(words[i], out n[i]);
    int count = words.Length - 1;
    // This is the first argument cast to Identifier, or n[0], which is 0 (undefined), when there
    // are no arguments. The cast checks no range.
    Identifier card = (Identifier)n[Math.Min(1, count)];
    Data.GameData game = Data.game;

    // The key joins the command word and the argument count, so "own 12 3" gives "own/2" with card
    // 12 and n[2] = 3. Any argument that is not a number gives the empty key, which falls to the
    // usage text. Words are matched case-sensitively.
    switch (numbers ? words[0] + "/" + count : "")
    {
        case "run/0":
        case "run/1":
            int seed = count == 1 ? n[1] : new System.Random().Next(1, 1000000);
            GameplayMaster.StartRun(seed, count == 1);
            Console.WriteLine("New run, seed " + seed + (count == 1 ? " (custom)" : "") + ". The deck box opens with 26 cards.");
            break;
        case "pick/1":
            DeckBoxUI box = DeckBoxUI.instance;
            if (box == null) { Console.WriteLine("No deck box is open: start a run first."); break; }
            // Pick refuses whenever CanPickCard says no. After a successful pick, IsPickingCard
            // tells whether the box still waits for a pick.
            if (!box.Pick(card)) { Console.WriteLine(card + " can't be taken."); break; }
            Console.WriteLine("Took " + card + ". Current card: " + GameplayData.RunModifier_GetCurrent() +
                              (DeckBoxUI.IsPickingCard(true) ? ". The deck box stays open." : ". The deck box closes."));
            break;
        case "own/2":
            // This overwrites the save's count of copies instead of adding to it, so a later pick
            // starts from exactly this number.
            game.RunModifier_OwnedCount_Set(card, n[2]);
            Console.WriteLine("The save holds " + n[2] + " copies of " + card + ".");
            break;
        case "stats/1":
            Console.WriteLine(card + ": played " + game.RunModifier_PlayedTimes_Get(card) + ", owned " + game.RunModifier_OwnedCount_Get(card) +
                              ", won " + game.RunModifier_WonTimes_Get(card) + ", hardcore won " + game.RunModifier_WonTimesHARDCORE_Get(card));
            break;
        case "checks/0":
            Console.WriteLine("interest rate " + GameplayData.InterestRateGet() + ", deadline increment " + GameplayData._GetDebtRoundDeadline_NextIncrement() +
                              ", debt " + GameplayData.DebtGetExt() + ", 666 chance " + GameplayData.SixSixSix_ChanceGet() +
                              ", red button x" + GameplayData.RedButtonActivationsMultiplierGet() + ", phone picks x" + GameplayData.PhonePickMultiplierGet() +
                              ", bonus packs " + GameplayData.RunModifier_BonusPacksThisTime_Get());
            break;
        case "anim/1":
            Console.WriteLine("The game asks for " + card + "'s animation.");
            RunModifierScript.TriggerAnimation_IfEquipped(card);
            break;
        case "win/0":
        case "hardcore/0":
            Identifier current = GameplayData.RunModifier_GetCurrent();
            // A win is counted by reading the current card's counter and writing it back one
            // higher through its Set method. The tests use the same Get/Set pair to stand for a
            // won run.
            if (words[0] == "win") game.RunModifier_WonTimes_Set(current, game.RunModifier_WonTimes_Get(current) + 1);
            else game.RunModifier_WonTimesHARDCORE_Set(current, game.RunModifier_WonTimesHARDCORE_Get(current) + 1);
            Console.WriteLine((words[0] == "win" ? "A win" : "A hardcore win") + " is credited to " + current + ".");
            break;
        case "leaderboard/0":
            Console.WriteLine(GameplayData.SeedIsVerifiable() ? "The run would be uploaded to the leaderboard." : "The run would not be uploaded.");
            break;
        case "journal/0":
            var stats = new StatsScript();
            stats.UpdateTextString();
            Console.WriteLine(stats.text);
            break;
        case "load/2":
            // Load_Format makes the new GameplayData the current instance and replaces the running
            // one. The phase is set to Game as StartRun does, because without a prior run it would
            // still be Menu, the enum's default.
            new GameplayData().Load_Format(n[1], (Identifier)n[2]);
            GameplayMaster.gamePhase = GameplayMaster.GamePhase.Game;
            Console.WriteLine("Loaded the saved run of seed " + n[1] + " with " + (Identifier)n[2] + ".");
            break;
        case "frame/0":
            Console.WriteLine("-- frame --");
            // The tests capture the output of this same call to read the plugin's on-screen text.
            MonoBehaviour.DrawFrame();
            break;
        default:
            Console.WriteLine(Usage);
            break;
    }
}
