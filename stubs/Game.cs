// A plain stand-in for the game's own assembly: only the members the TwoCards plugin calls or
// patches, and one card check in each method that the plugin's Patches.CheckTargets names, so the
// plugin can be loaded and played here. The cards' names and effects are this stand-in's own.
// Not the game.
using System;
using System.Collections;
using System.Collections.Generic;
using Identifier = RunModifierScript.Identifier;

public class RunModifierScript
{
    /// <summary>0 is no card; 1..26 are the run cards.</summary>
    public enum Identifier
    {
        undefined, LivingOnTheEdge, Consequences, HerdMentality, StuckInRoutine, CompoundInterest,
        TightDeadline, HeavyDebt, DevilsLuck, RedAlert, Hotline, BrightOutsideDarkInside, BonusPacks,
        LongIntro, ColdStart, HighRoller, DebtCollector, Censored, NoAbilities, SlowATM, Purist,
        WildPatterns, Bargain, ClosedStore, EmptyShelves, Surgeon, WrongNumber,
    }

    /// <summary>A title carries a rich-text tag, as the game's texts do.</summary>
    public static string TitleGet(Identifier id) { return "<b>" + id + "</b>"; }

    public static void OnRunModifierSet(Identifier id) { Console.WriteLine("[Game] " + id + " is set up"); }

    public static void TriggerAnimation_IfEquipped(Identifier desiredRunModifier)
    {
        if (GameplayData.RunModifier_GetCurrent() == desiredRunModifier) TriggerAnimation(desiredRunModifier);
    }

    public static void TriggerAnimation(Identifier id) { Console.WriteLine("[Game] " + id + " animation plays"); }

    public static bool MFunc_LivingOnTheEdge_DontAllowDeposit() { return GameplayData.RunModifier_GetCurrent() == Identifier.LivingOnTheEdge; }
    public static int MFunc_Consequences_CostGet() { return GameplayData.RunModifier_GetCurrent() == Identifier.Consequences ? 2 : 1; }
    public static float MFunc_HerdMentality_CopyModChance() { return GameplayData.RunModifier_GetCurrent() != Identifier.HerdMentality ? 0f : 0.25f; }
    public static bool MFunc_StuckInRoutine_IsActive() { return GameplayData.RunModifier_GetCurrent() == Identifier.StuckInRoutine; }
    public static bool MFunc_BrightOutsideDarkInside_IsActive() { return GameplayData.RunModifier_GetCurrent() == Identifier.BrightOutsideDarkInside; }
}

public class GameplayData
{
    public static GameplayData Instance = new GameplayData();

    public int seed;
    public Identifier runModifierPicked;

    public static Identifier RunModifier_GetCurrent() { return Instance.runModifierPicked; }
    public static int SeedGet() { return Instance.seed; }
    public static bool RunModifier_AlreadyPicked() { return Instance.runModifierPicked != Identifier.undefined; }

    public static void RunModifier_SetCurrent(Identifier identifier, bool setByPlayer)
    {
        Instance.runModifierPicked = identifier;
        if (identifier != Identifier.undefined) RunModifierScript.OnRunModifierSet(identifier);
    }

    public static bool SeedIsVerifiable() { return !GameplayMaster.IsCustomSeed(); }

    /// <summary>A saved run loads and becomes the current run.</summary>
    public void Load_Format(int savedSeed, Identifier savedCard)
    {
        seed = savedSeed;
        runModifierPicked = savedCard;
        Instance = this;
    }

    public static float InterestRateGet() { return RunModifier_GetCurrent() == Identifier.CompoundInterest ? 0.2f : 0.1f; }
    public static int _GetDebtRoundDeadline_NextIncrement() { return RunModifier_GetCurrent() != Identifier.TightDeadline ? 3 : 2; }

    public static long DebtGetExt()
    {
        Identifier card = RunModifier_GetCurrent();
        long debt = 100;
        if (card == Identifier.HeavyDebt) debt *= 2;
        return debt;
    }

    public static float SixSixSix_ChanceGet() { return RunModifier_GetCurrent() == Identifier.DevilsLuck ? 0.03f : 0.015f; }
    public static int RedButtonActivationsMultiplierGet() { return RunModifier_GetCurrent() == Identifier.RedAlert ? 2 : 1; }
    public static int PhonePickMultiplierGet() { return RunModifier_GetCurrent() != Identifier.Hotline ? 1 : 2; }
    public static int RunModifier_BonusPacksThisTime_Get() { return RunModifier_GetCurrent() == Identifier.BonusPacks ? 2 : 0; }
}

public class GameplayMaster
{
    public enum GamePhase { Menu, GameIntroStart, GameIntroFinished, Game, GameOver }

    public static GamePhase gamePhase;
    public static bool customSeed;

    public static bool IsCustomSeed() { return customSeed; }
    public static GamePhase GetGamePhase() { return gamePhase; }

    /// <summary>A new run: its seed, no card yet, and the deck box open.</summary>
    public static void StartRun(int seed, bool custom)
    {
        GameplayData.Instance = new GameplayData { seed = seed };
        GameplayData.RunModifier_SetCurrent(Identifier.undefined, false);
        customSeed = custom;
        DeckBoxUI.instance = new DeckBoxUI();
        gamePhase = GamePhase.Game;
    }

    public static string CutscenePhaseBehaviour() { return GameplayData.RunModifier_GetCurrent() == Identifier.LongIntro ? "long intro" : "intro"; }
    public static bool FCall_SlotMachineTurnOnTry() { return GameplayData.RunModifier_GetCurrent() != Identifier.ColdStart; }
    public static int _GotoGambling() { return GameplayData.RunModifier_GetCurrent() == Identifier.HighRoller ? 10 : 5; }
    public static int FCall_DebtNext() { return GameplayData.RunModifier_GetCurrent() == Identifier.DebtCollector ? 2 : 1; }
}

public static class Strings
{
    public static string Sanitize(string text) { return GameplayData.RunModifier_GetCurrent() == Identifier.Censored ? "***" : text; }
}

public class AbilityScript
{
    public static bool CanBePicked() { return GameplayData.RunModifier_GetCurrent() != Identifier.NoAbilities; }
}

public class ATMScript
{
    /// <summary>Yields the seconds each step of clearing the debt takes.</summary>
    public static IEnumerator DebtClearCoroutine()
    {
        yield return 1;
        yield return GameplayData.RunModifier_GetCurrent() == Identifier.SlowATM ? 3 : 1;
    }
}

public class PowerupScript
{
    public static bool IsBanned() { return GameplayData.RunModifier_GetCurrent() == Identifier.Purist; }
}

public class SlotMachineScript
{
    /// <summary>Yields the number of patterns; the card is read before the first yield and kept.</summary>
    public static IEnumerator PatternsCompute_Coroutine()
    {
        Identifier card = GameplayData.RunModifier_GetCurrent();
        yield return null;
        yield return card == Identifier.WildPatterns ? 3 : 1;
    }
}

public class StoreCapsuleScript
{
    public static float PowerupDiscountGet() { return GameplayData.RunModifier_GetCurrent() == Identifier.Bargain ? 0.5f : 0f; }
    public static bool IsEnabled() { return GameplayData.RunModifier_GetCurrent() != Identifier.ClosedStore; }
    public static int Restock() { return GameplayData.RunModifier_GetCurrent() == Identifier.EmptyShelves ? 0 : 3; }
}

public class SurgeryMachine
{
    public static IEnumerator SurgeryInProgress()
    {
        yield return GameplayData.RunModifier_GetCurrent() != Identifier.Surgeon ? "one surgery" : "two surgeries";
    }
}

public class PhoneUiScript
{
    public static string DefinePhoneStuff() { return GameplayData.RunModifier_GetCurrent() == Identifier.WrongNumber ? "wrong number" : "phone"; }
}

public class CardScript
{
    public Identifier identifier;
}

public class DeckBoxUI
{
    public static DeckBoxUI instance;

    private List<CardScript> _cardsList = new List<CardScript>();
    private int cardNavigationIndex;

    /// <summary>The deck box of a run holds the 26 cards.</summary>
    public DeckBoxUI()
    {
        for (int i = 1; i <= 26; i++) _cardsList.Add(new CardScript { identifier = (Identifier)i });
    }

    /// <summary>The player moves the selection onto a card and takes it, if it can be taken.</summary>
    public bool Pick(Identifier card)
    {
        cardNavigationIndex = _cardsList.FindIndex(c => c.identifier == card);
        if (!CanPickCard()) return false;
        GameplayData.RunModifier_SetCurrent(card, true);
        return true;
    }

    public bool CanPickCard() { return !GameplayData.RunModifier_AlreadyPicked(); }

    /// <summary>The deck box is open and no card is picked yet.</summary>
    public static bool IsPickingCard(bool includeOpening) { return instance != null && !GameplayData.RunModifier_AlreadyPicked(); }
}

public class StatsScript
{
    public string text;

    /// <summary>Builds the journal's text.</summary>
    public void UpdateTextString()
    {
        text = "Card: " + RunModifierScript.TitleGet(GameplayData.RunModifier_GetCurrent()) + "\nSeed: " + GameplayData.SeedGet();
    }
}

namespace Panik
{
    public static class Data
    {
        public static GameData game = new GameData();

        /// <summary>The save's counters, per card.</summary>
        public class GameData
        {
            public readonly int[] playedTimes = new int[27], ownedCount = new int[27], foilLevel = new int[27],
                                  desiredFoilLevel = new int[27], wonTimes = new int[27], wonTimesHardcore = new int[27];

            public int RunModifier_PlayedTimes_Get(Identifier identifier) { return playedTimes[(int)identifier]; }
            public void RunModifier_PlayedTimes_Set(Identifier identifier, int n) { playedTimes[(int)identifier] = n; }
            public int RunModifier_OwnedCount_Get(Identifier identifier) { return ownedCount[(int)identifier]; }
            public void RunModifier_OwnedCount_Set(Identifier identifier, int n) { ownedCount[(int)identifier] = n; }
            public int RunModifier_FoilLevel_Get(Identifier identifier) { return foilLevel[(int)identifier]; }
            public int DesiredFoilLevelGet(Identifier identifier) { return desiredFoilLevel[(int)identifier]; }
            public int RunModifier_WonTimes_Get(Identifier identifier) { return wonTimes[(int)identifier]; }
            public void RunModifier_WonTimes_Set(Identifier identifier, int n) { wonTimes[(int)identifier] = n; }
            public int RunModifier_WonTimesHARDCORE_Get(Identifier identifier) { return wonTimesHardcore[(int)identifier]; }
            public void RunModifier_WonTimesHARDCORE_Set(Identifier identifier, int n) { wonTimesHardcore[(int)identifier] = n; }
        }
    }
}
