using System;
using System.IO;
using BepInEx;
using TwoCards;
using UnityEngine;
using Xunit;
using Identifier = RunModifierScript.Identifier;

// Harmony patches are process-wide and the plugin is loaded once, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TwoCards.Tests
{
    /// <summary>Loads the plugin once, as the loader does, and plays the game stand-in as the game does.</summary>
    internal static class Host
    {
        internal static readonly string ConfigFile = Path.Combine(Paths.ConfigPath, TwoCardsPlugin.GUID + ".cfg");
        internal static readonly string LoadLog;
        internal static readonly bool BlockLeaderboardAtLoad;

        static Host()
        {
            // A player's edit made before the game starts.
            File.WriteAllText(ConfigFile, "[Leaderboard]\nBlockLeaderboardUploads = false\n");
            LoadLog = Capture(() => new GameObject("BepInEx_Manager").AddComponent<TwoCardsPlugin>());
            BlockLeaderboardAtLoad = TwoCardsPlugin.BlockLeaderboard.Value;
        }

        internal static string Capture(Action action)
        {
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try { action(); }
            finally { Console.SetOut(console); }
            return output.ToString();
        }

        /// <summary>A new run with every setting on, a fresh save and no state file.</summary>
        internal static void NewRun(int seed = 100, bool custom = false)
        {
            TwoCardsPlugin.Enabled.Value = TwoCardsPlugin.ShowHud.Value = TwoCardsPlugin.BlockLeaderboard.Value = true;
            File.Delete(Two.StateFile);
            Panik.Data.game = new Panik.Data.GameData();
            GameplayMaster.StartRun(seed, custom);
        }

        /// <summary>The player takes a card in the deck box, if it can be taken.</summary>
        internal static bool Pick(Identifier card)
        {
            return DeckBoxUI.instance.Pick(card);
        }

        /// <summary>A new run with both cards picked.</summary>
        internal static void TwoCardRun(Identifier first, Identifier second, int seed = 100)
        {
            NewRun(seed);
            Pick(first);
            Pick(second);
        }
    }
}
