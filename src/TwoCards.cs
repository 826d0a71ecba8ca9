/*
 * Lets a run carry a second run-modifier card next to the one the game tracks, by changing game
 * methods through Harmony. Awake binds the config, points the state file at the config folder,
 * applies every patch and spawns a persistent HUD object. The player's first pick goes through the
 * game untouched, and its SetCurrent postfix then arms Two.AwaitingSecond so the deck box offers
 * another pick. The SetCurrent prefix intercepts that pick and stores it in Two.Second instead of
 * replacing the primary. Card checks in game code are rewritten to call Two.Pick, so a check for
 * card X passes when either card is X. Two's static fields are the state shared by all patches and
 * the HUD; they are written to a small text file on each change and read back after a save loads.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Panik;
using UnityEngine;

namespace TwoCards
{
    /// <summary>
    /// Entry point loaded by BepInEx; GUID is also the Harmony instance id, so every patch applied
    /// here has that owner.
    /// </summary>
    [BepInPlugin(GUID, NAME, VERSION)]
    public class TwoCardsPlugin : BaseUnityPlugin
    {
        public const string GUID = "cloverpit.twocards";
        public const string NAME = "TwoCards";
        public const string VERSION = "1.0.0";

        /// <summary>
        /// Static so the state and patch classes, which have no plugin instance, can log and read
        /// settings; all four are assigned in Awake before any patch is applied.
        /// </summary>
        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> ShowHud;
        internal static ConfigEntry<bool> BlockLeaderboard;

        private void Awake()
        {
            Log = Logger;
            // Enabled is read only in SetCurrent_Postfix when a primary is chosen, so switching it
            // off has no effect on a second card that is already stored.
            Enabled = Config.Bind("General", "Enabled", true,
                "Pick a second card at the start of each run. (Turning this off mid-run keeps an already-picked second card active.)");
            ShowHud = Config.Bind("Visuals", "ShowCardsOnScreen", true,
                "Show your two cards in the bottom-left corner during a run, and a 'pick your 2nd card' banner in the deck box.");
            BlockLeaderboard = Config.Bind("Leaderboard", "BlockLeaderboardUploads", true,
                "Don't upload to the leaderboard on runs where two cards are active.");

            // Must be set before any save loads, because Restore returns early with no second card
            // while StateFile is null.
            Two.StateFile = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "cloverpit.twocards.run.txt");

            // CheckRewrites is read after Apply because Checks_Transpiler increments it while each
            // target method is being patched; failed patches are logged and left out of the
            // returned count instead of throwing.
            int applied = Patches.Apply(new Harmony(GUID));
            Log.LogMessage(NAME + " v" + VERSION + " loaded (" + applied + " patches, " +
                           Patches.CheckRewrites + " card checks now look at both cards).");

            // The HUD gets its own GameObject that is kept across scene loads and hidden from the
            // hierarchy and scene saves, so it can draw in menus and during runs alike.
            var go = new GameObject("CloverPit_TwoCards");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;
            go.AddComponent<TwoCardsHud>();
        }
    }

    // ------------------------------------------------------------------
    // Shared state. The second card is kept in a small state file next to
    // the config, tied to the run's seed and primary card.
    // ------------------------------------------------------------------
    internal static class Two
    {
        /// <summary>
        /// Every reader checks Second with IsCard before using it. AwaitingSecond is armed after
        /// the first player pick and cleared by the next intercepted pick. The two win flags limit
        /// each mode's credit to once per run and are persisted so that a reload doesn't credit
        /// again.
        /// </summary>
        internal static int    Second;            // identifier value, or 0
        internal static bool   AwaitingSecond;    // mid-pick of the second card
        internal static bool   WinCredited;       // has it received its normal-mode win yet
        internal static bool   HardcoreWinCredited;
        internal static bool   CreditingNow;      // re-entrancy guard for the win patches
        internal static string StateFile;

        /// <summary>
        /// Rejects 0, meaning no card, as well as out-of-range values read from the state file or
        /// returned when Primary fails.
        /// </summary>
        internal static bool IsCard(int id)
        {
            return id > 0 && id < 27; // 1..26 are the real run modifiers
        }

        // The primary is whatever the game thinks is current.
        internal static int Primary()
        {
            // Any exception from the game getter yields 0, which IsCard rejects, so callers treat
            // it as no primary.
            try { return (int)GameplayData.RunModifier_GetCurrent(); }
            catch { return 0; }
        }

        // =========================== the engine ===========================

        // Replaces GameplayData.RunModifier_GetCurrent() in every card check.
        // Returns k if EITHER chosen card is k, otherwise the real current one.
        public static int Pick(int k)
        {
            // With primary 5 and Second 12, Pick(12) returns 12 and Pick(5) returns 5, so both
            // rewritten checks compare equal. Pick(7) returns 5, which differs from 7, so a check
            // for card 7 still fails. Returning the primary for other cards keeps every
            // non-matching check false.
            int primary = Primary();
            if (primary == k) return k;
            if (IsCard(Second) && Second == k) return k;
            return primary;
        }

        // Same check for code that reads the two cards as data.
        internal static bool Has(int k)
        {
            // Gives the same answer as comparing Pick(k) with k, but as a bool, for callers that
            // need no rewritten comparison.
            return Primary() == k || (IsCard(Second) && Second == k);
        }

        /// <summary>The run's card name, with the second card named next to it.</summary>
        public static string CombinedTitle(RunModifierScript.Identifier id)
        {
            // The second title is appended only for the primary's id, so titles of other cards
            // come back unchanged.
            string t = RunModifierScript.TitleGet(id);
            if ((int)id == Primary() && IsCard(Second))
                t += " + " + RunModifierScript.TitleGet((RunModifierScript.Identifier)Second);
            return t;
        }

        // ============================ persistence =========================

        internal static int Seed()
        {
            // Returns 0 on failure; Restore can then only match a run whose loaded seed is also 0.
            try { return GameplayData.SeedGet(); } catch { return 0; }
        }

        /// <summary>
        /// Overwrites the file with one line of key=value pairs joined by semicolons, for example
        /// seed=42;primary=5;second=12;win=0;hc=0. Errors are logged and not thrown, so a failed
        /// write only loses persistence.
        /// </summary>
        internal static void Persist()
        {
            try
            {
                System.IO.File.WriteAllText(StateFile,
                    "seed=" + Seed() + ";primary=" + Primary() + ";second=" + Second +
                    ";win=" + (WinCredited ? 1 : 0) + ";hc=" + (HardcoreWinCredited ? 1 : 0));
            }
            catch (Exception e) { TwoCardsPlugin.Log.LogWarning("Couldn't save the second card: " + e.Message); }
        }

        internal static void Restore(int loadedSeed, int loadedPrimary)
        {
            // State is cleared first, so every early return below leaves the loaded run with no
            // second card and no credited wins.
            Second = 0;
            AwaitingSecond = false;
            WinCredited = HardcoreWinCredited = false;
            try
            {
                if (StateFile == null || !System.IO.File.Exists(StateFile)) return;
                var kv = new Dictionary<string, int>();
                // Pieces without exactly one '=' or with a non-integer value are skipped; a
                // repeated key keeps its last value.
                foreach (string part in System.IO.File.ReadAllText(StateFile).Split(';'))
                {
                    string[] p = part.Split('=');
                    int v;
                    if (p.Length == 2 && int.TryParse(p[1], out v)) kv[p[0].Trim()] = v;
                }
                int seed, primary, second;
                if (!kv.TryGetValue("seed", out seed) || !kv.TryGetValue("primary", out primary) ||
                    !kv.TryGetValue("second", out second)) return;
                // Discard it unless it really belongs to the run being loaded.
                if (seed != loadedSeed || primary != loadedPrimary || !IsCard(primary) || !IsCard(second)) return;
                // Reached only when seed and primary match the loaded run and both stored ids are
                // real cards, so state left by any other run is dropped.
                Second = second;
                // The win flags are optional; a missing flag or any value other than 1 counts as
                // not yet credited.
                int win, hc;
                WinCredited         = kv.TryGetValue("win", out win) && win == 1;
                HardcoreWinCredited = kv.TryGetValue("hc", out hc) && hc == 1;
                TwoCardsPlugin.Log.LogInfo("Second card restored: " + (RunModifierScript.Identifier)second);
            }
            catch (Exception e) { TwoCardsPlugin.Log.LogWarning("Couldn't read the second card: " + e.Message); }
        }

        /// <summary>Count the second card as a legitimately-used modifier.</summary>
        internal static void ApplySecond(RunModifierScript.Identifier id)
        {
            // Nothing is counted on a custom seed.
            if (!GameplayMaster.IsCustomSeed())
            {
                // The played count rises by one. The owned count drops only when both the desired
                // and the current foil level are below 2, and it never goes below zero.
                // OnRunModifierSet still runs on a custom seed, so the card is set up either way.
                Data.GameData game = Data.game;
                game.RunModifier_PlayedTimes_Set(id, game.RunModifier_PlayedTimes_Get(id) + 1);
                if (game.DesiredFoilLevelGet(id) < 2 && game.RunModifier_FoilLevel_Get(id) < 2)
                {
                    // An unfoiled card costs one owned copy.
                    int o = game.RunModifier_OwnedCount_Get(id);
                    if (o > 0) o--;
                    game.RunModifier_OwnedCount_Set(id, o);
                }
            }

            // Let the game set up the card the same way it does for the primary.
            RunModifierScript.OnRunModifierSet(id);
        }
    }

    // ==========================================================
    // Patches
    // ==========================================================
    internal static class Patches
    {
        /// <summary>
        /// Sum of comparisons rewritten across all card-check methods; it is only ever incremented.
        /// </summary>
        internal static int CheckRewrites;

        // Every method that compares GameplayData.RunModifier_GetCurrent() to one specific card.
        //
        // The entry is the method whose instructions contain the check:
        //   plain methods use the real method;
        //   {"T","M","iterator"}  = a compiler-generated iterator class's MoveNext().
        internal static List<MethodBase> CheckMethods()
        {
            // Each entry is resolved on its own, so a renamed type or method is logged and skipped
            // without losing the rest. An entry with a third element of any value swaps the found
            // method for its iterator's MoveNext, where the comparison actually lives.
            var list   = new List<MethodBase>();
            Assembly gameAsm = typeof(GameplayData).Assembly;

            foreach (string[] t in CheckTargets)
            {
                try
                {
                    Type owner = gameAsm.GetType(t[0]);
                    MethodInfo m = owner == null ? null : AccessTools.Method(owner, t[1]);
                    if (m != null && t.Length > 2) m = AccessTools.EnumeratorMoveNext(m);
                    if (m == null)
                    {
                        TwoCardsPlugin.Log.LogWarning("Card check not found (game updated?): " + t[0] + "." + t[1]);
                        continue;
                    }
                    list.Add(m);
                }
                catch (Exception e)
                {
                    TwoCardsPlugin.Log.LogWarning("Card check lookup failed for " + t[0] + "." + t[1] + ": " + e.Message);
                }
            }
            return list;
        }

        internal static int Apply(Harmony h)
        {
            // Each patch is attempted independently, and ok counts only the ones that succeeded.
            int ok = 0;

            // 1. Card checks.
            MethodInfo checksT = typeof(Patches).GetMethod("Checks_Transpiler", BindingFlags.Static | BindingFlags.NonPublic);
            // One HarmonyMethod serves every card-check target; Harmony runs the transpiler
            // separately for each method it patches.
            var transpiler = new HarmonyMethod(checksT);
            foreach (MethodBase m in CheckMethods())
            {
                try { h.Patch(m, transpiler: transpiler); ok++; }
                catch (Exception e)
                {
                    TwoCardsPlugin.Log.LogWarning("Couldn't patch " + m.DeclaringType.Name + "." + m.Name + ": " + e.Message);
                }
            }

            // 2. While the second card is awaited, no card counts as already picked.
            ok += PatchByName(h, typeof(GameplayData), "RunModifier_AlreadyPicked", null, "AlreadyPicked_Postfix");

            // 3. SetCurrent bookkeeping: a second pick.
            ok += PatchByName(h, typeof(GameplayData), "RunModifier_SetCurrent", "SetCurrent_Prefix", "SetCurrent_Postfix");

            // 4. The deck boxes: the first card can't be picked again as the second one.
            ok += PatchByName(h, typeof(DeckBoxUI), "CanPickCard", null, "CanPickCard_Postfix");

            // 5. Card animations play for either card.
            ok += PatchByName(h, typeof(RunModifierScript), "TriggerAnimation_IfEquipped", "TriggerAnim_Prefix", null);

            // 6. Re-establish the second card after a save is loaded.
            ok += PatchByName(h, typeof(GameplayData), "Load_Format", null, "Load_Postfix");

            // 7. A win credited to the primary card is credited to the second card too.
            ok += PatchByName(h, typeof(Data.GameData), "RunModifier_WonTimes_Set", null, "WonTimes_Postfix");
            // Hardcore wins get their own postfix and their own once-per-run flag.
            ok += PatchByName(h, typeof(Data.GameData), "RunModifier_WonTimesHARDCORE_Set", null, "WonTimesHardcore_Postfix");

            // 8. Leaderboard.
            ok += PatchByName(h, typeof(GameplayData), "SeedIsVerifiable", null, "Verifiable_Postfix");

            // 9. Journal.
            MethodInfo statsT = typeof(Patches).GetMethod("StatsTitle_Transpiler", BindingFlags.Static | BindingFlags.NonPublic);
            try
            {
                // Any failure here, including a missing method, only skips the journal change and
                // leaves the other patches in place.
                h.Patch(AccessTools.Method(typeof(StatsScript), "UpdateTextString"), transpiler: new HarmonyMethod(statsT));
                ok++;
            }
            catch (Exception e) { TwoCardsPlugin.Log.LogWarning("Stats screen patch skipped: " + e.Message); }

            return ok;
        }

        /// <summary>
        /// prefix and postfix are names of private static methods on Patches, and null leaves that
        /// side out. Returns 1 or 0 so that Apply can sum the results.
        /// </summary>
        private static int PatchByName(Harmony h, Type t, string method, string prefix, string postfix)
        {
            try
            {
                MethodInfo mi = AccessTools.Method(t, method);
                if (mi == null)
                {
                    TwoCardsPlugin.Log.LogWarning("Not found (game updated?): " + t.Name + "." + method);
                    return 0;
                }
                h.Patch(mi,
                    prefix  == null ? null : new HarmonyMethod(typeof(Patches), prefix),
                    postfix == null ? null : new HarmonyMethod(typeof(Patches), postfix));
                return 1;
            }
            catch (Exception e)
            {
                TwoCardsPlugin.Log.LogWarning("Couldn't patch " + t.Name + "." + method + ": " + e.Message);
                return 0;
            }
        }

        // ------------------------------------------------------------------
        // Transpiler: rewrite every card check IN the game's own code.
        //
        // Three shapes are handled:
        //     1  local = RunModifier_GetCurrent();  ... local == X   -> Pick(X)
        //     2  this.field = RunModifier_GetCurrent(); ... this.field == X -> Pick(X)
        //     3  RunModifier_GetCurrent() == X                       -> Pick(X)
        // ------------------------------------------------------------------

        private static bool IsLdcI4(CodeInstruction ci, out int k)
        {
            // Recognises every short and long form that pushes a 32-bit integer constant. The _S
            // form's operand is a signed byte, and converting it keeps negative values intact.
            k = 0;
            OpCode op = ci.opcode;
            if (op == OpCodes.Ldc_I4_M1) { k = -1; return true; }
            if (op == OpCodes.Ldc_I4_0) { k = 0; return true; }
            if (op == OpCodes.Ldc_I4_1) { k = 1; return true; }
            if (op == OpCodes.Ldc_I4_2) { k = 2; return true; }
            if (op == OpCodes.Ldc_I4_3) { k = 3; return true; }
            if (op == OpCodes.Ldc_I4_4) { k = 4; return true; }
            if (op == OpCodes.Ldc_I4_5) { k = 5; return true; }
            if (op == OpCodes.Ldc_I4_6) { k = 6; return true; }
            if (op == OpCodes.Ldc_I4_7) { k = 7; return true; }
            if (op == OpCodes.Ldc_I4_8) { k = 8; return true; }
            if (op == OpCodes.Ldc_I4_S) { k = Convert.ToInt32(ci.operand); return true; }
            if (op == OpCodes.Ldc_I4) { k = Convert.ToInt32(ci.operand); return true; }
            return false;
        }

        private static bool IsCompare(CodeInstruction ci)
        {
            // Covers equality branches, inequality branches and ceq; other comparisons, such as
            // greater-than, are not treated as card checks.
            OpCode op = ci.opcode;
            return op == OpCodes.Beq || op == OpCodes.Beq_S
                || op == OpCodes.Bne_Un || op == OpCodes.Bne_Un_S
                || op == OpCodes.Ceq;
        }

        /// <summary>
        /// Returns the local slot written by any stloc form, or -1 for other instructions; the
        /// operand can be a local variable object or a raw index, and both are handled.
        /// </summary>
        private static int StoreIndex(CodeInstruction ci)
        {
            OpCode op = ci.opcode;
            if (op == OpCodes.Stloc_0) return 0;
            if (op == OpCodes.Stloc_1) return 1;
            if (op == OpCodes.Stloc_2) return 2;
            if (op == OpCodes.Stloc_3) return 3;
            if (op == OpCodes.Stloc_S || op == OpCodes.Stloc)
            {
                var lv = ci.operand as LocalVariableInfo;
                if (lv != null) return lv.LocalIndex;
                if (ci.operand is int) return (int)ci.operand;
                if (ci.operand is byte) return (byte)ci.operand;
            }
            return -1;
        }

        /// <summary>
        /// Counterpart of StoreIndex for loads; shape 1 pairs a load with the store by comparing
        /// these indices.
        /// </summary>
        private static int LoadIndex(CodeInstruction ci)
        {
            OpCode op = ci.opcode;
            if (op == OpCodes.Ldloc_0) return 0;
            if (op == OpCodes.Ldloc_1) return 1;
            if (op == OpCodes.Ldloc_2) return 2;
            if (op == OpCodes.Ldloc_3) return 3;
            if (op == OpCodes.Ldloc_S || op == OpCodes.Ldloc)
            {
                var lv = ci.operand as LocalVariableInfo;
                if (lv != null) return lv.LocalIndex;
                if (ci.operand is int) return (int)ci.operand;
                if (ci.operand is byte) return (byte)ci.operand;
            }
            return -1;
        }

        /// <summary>
        /// True for any instruction that is a jump target or that ends straight-line flow, which
        /// keeps the shape-3 search inside one run of straight code.
        /// </summary>
        private static bool IsBranchOrTarget(CodeInstruction ci)
        {
            return ci.labels.Count > 0 || ci.opcode.FlowControl == FlowControl.Branch
                || ci.opcode.FlowControl == FlowControl.Cond_Branch
                || ci.opcode.FlowControl == FlowControl.Return
                || ci.opcode.FlowControl == FlowControl.Throw;
        }

        /// <summary>
        /// Runs once for each target method while Harmony patches it, editing a copy of the
        /// instruction list and returning it.
        /// </summary>
        internal static IEnumerable<CodeInstruction> Checks_Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            MethodInfo getCurrent = AccessTools.Method(typeof(GameplayData), "RunModifier_GetCurrent");
            MethodInfo pick       = AccessTools.Method(typeof(Two), "Pick");

            // The bound leaves room to read the instruction after the getter call. Calls inserted
            // inside the loop grow the list, and because an inserted Pick call never equals the
            // getter, it is simply stepped over.
            for (int i = 0; i < code.Count - 1; i++)
            {
                if (code[i].opcode != OpCodes.Call) continue;
                if (!Equals(code[i].operand, getCurrent)) continue;

                CodeInstruction store = code[i + 1];

                // ---- shape 1: the value is held in a local ----
                int li = StoreIndex(store);
                // Every later load of this local that is followed by a constant and a comparison
                // gets rewritten, not just the first. For example, ldloc.s 3; ldc.i4.s 12; beq
                // becomes ldc.i4 12; call Pick; ldc.i4.s 12; beq, which tests Pick(12) == 12. The
                // store is kept, so other uses of the local still see the real primary.
                if (li >= 0)
                {
                    for (int j = i + 2; j + 2 < code.Count; j++)
                    {
                        if (LoadIndex(code[j]) != li) continue;
                        int k;
                        if (!IsLdcI4(code[j + 1], out k) || !IsCompare(code[j + 2])) continue;

                        code[j].opcode = OpCodes.Ldc_I4; code[j].operand = k;       // was Ldloc.s local
                        // The inserted call sits at j+1, so the next iteration lands on it, finds
                        // no local load and moves on.
                        code.Insert(j + 1, new CodeInstruction(OpCodes.Call, pick));
                        CheckRewrites++;
                    }
                    // The getter's result went into a local, so shapes 2 and 3 are not tried for
                    // this call.
                    continue;
                }

                // ---- shape 2: stored into a field, then `this.field == X` ----
                if (store.opcode == OpCodes.Stfld)
                {
                    // Only loads of the exact field that received the result are matched. ldarg.0
                    // and ldfld are overwritten in place with ldc.i4 k and call Pick, so the
                    // instruction count and any labels on them stay the same, while the field
                    // itself still holds the real primary.
                    var field = store.operand as FieldInfo;
                    for (int j = i + 2; j + 3 < code.Count; j++)
                    {
                        if (code[j].opcode != OpCodes.Ldarg_0) continue;
                        if (code[j + 1].opcode != OpCodes.Ldfld) continue;
                        if (!Equals(code[j + 1].operand, field)) continue;
                        int k;
                        if (!IsLdcI4(code[j + 2], out k) || !IsCompare(code[j + 3])) continue;

                        code[j].opcode = OpCodes.Ldc_I4; code[j].operand = k;       // was Ldarg.0
                        code[j + 1].opcode = OpCodes.Call; code[j + 1].operand = pick; // was Ldfld
                        CheckRewrites++;
                    }
                    continue;
                }

                // ---- shape 3: compared directly against the getter call ----
                for (int j = i + 1; j + 1 < code.Count && j < i + 40; j++)
                {
                    if (IsBranchOrTarget(code[j])) break;          // stay inside one comparison
                    int k;
                    if (!IsLdcI4(code[j], out k) || !IsCompare(code[j + 1])) continue;

                    code[i].opcode = OpCodes.Ldc_I4; code[i].operand = k;           // was Call getter
                    code.Insert(i + 1, new CodeInstruction(OpCodes.Call, pick));
                    CheckRewrites++;
                    break;
                }
            }

            return code;
        }

        // ------------------------------------------------------------------
        // Journal: where the title of the current card is read, name both cards.
        // ------------------------------------------------------------------
        static MethodInfo TitleGetMI   = AccessTools.Method(typeof(RunModifierScript), "TitleGet");
        /// <summary>
        /// These lookups resolve when Patches is first initialised, which happens before Apply
        /// hands the journal transpiler to Harmony.
        /// </summary>
        static MethodInfo CombineMI    = AccessTools.Method(typeof(Two), "CombinedTitle");
        static MethodInfo GetCurrentMI = AccessTools.Method(typeof(GameplayData), "RunModifier_GetCurrent");

        // Replaces TitleGet(RunModifier_GetCurrent()) with CombinedTitle(RunModifier_GetCurrent()).
        private static IEnumerable<CodeInstruction> StatsTitle_Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // Only a getter call directly followed by a TitleGet call is changed. CombinedTitle
            // takes and returns the same types as TitleGet, so only the call target changes and
            // the stack stays balanced.
            var code = new List<CodeInstruction>(instructions);
            for (int i = 0; i + 1 < code.Count; i++)
            {
                if (code[i].opcode == OpCodes.Call && Equals(code[i].operand, GetCurrentMI) &&
                    code[i + 1].opcode == OpCodes.Call && Equals(code[i + 1].operand, TitleGetMI))
                {
                    code[i + 1].operand = CombineMI;
                }
            }
            return code;
        }

        // ------------------------------------------------------------------
        // While the second card is being picked, report that no card has been
        // picked yet, so the deck box lets the player pick again.
        private static void AlreadyPicked_Postfix(ref bool __result)
        {
            // Only turns true into false; outside the second pick the game's answer stands.
            if (Two.AwaitingSecond) __result = false;
        }

        // ------------------------------------------------------------------
        // SetCurrent_Prefix - the player's SECOND pick.
        //
        // The game's own SetCurrent is skipped, so the primary stays as it is;
        // the picked card becomes the second card instead.
        private static bool SetCurrent_Prefix(RunModifierScript.Identifier identifier, bool setByPlayer, out bool __state)
        {
            // __state tells the postfix whether this call was the intercepted second pick, since
            // Harmony still runs postfixes when a prefix returns false.
            __state = false;
            // Calls not made by the player, or made when no second pick is pending, run the game's
            // SetCurrent as usual.
            if (!Two.AwaitingSecond || !setByPlayer) return true;
            __state = true;
            Two.AwaitingSecond = false;

            int id = (int)identifier;
            // Picking the primary again or an id outside the card range leaves no second card, but
            // the pending pick is still used up.
            if (Two.IsCard(id) && id != Two.Primary())
            {
                Two.Second = id;
                try { Two.ApplySecond(identifier); }
                catch (Exception e) { TwoCardsPlugin.Log.LogError("Applying the second card failed: " + e); }
                TwoCardsPlugin.Log.LogMessage("Second card: " + identifier);
            }
            else Two.Second = 0;
            // Saved after either outcome, so the file reflects the latest pick.
            Two.Persist();
            // Skipping the original is what keeps the primary unchanged.
            return false;
        }

        private static void SetCurrent_Postfix(RunModifierScript.Identifier identifier, bool setByPlayer, bool __state)
        {
            // An intercepted second pick was already handled by the prefix; any other call is a
            // real primary change.
            if (__state) return;
            // A primary change drops the second card.
            Two.Second = 0;
            Two.WinCredited = Two.HardcoreWinCredited = false;

            // The next pick is the second one.
            Two.AwaitingSecond = TwoCardsPlugin.Enabled.Value && setByPlayer && Two.IsCard((int)identifier);
            // The second pick is armed only when Enabled is on and the player chose a real card,
            // so primaries set by code never start a second pick. Saving here records second=0 for
            // the new primary.
            Two.Persist();
        }

        // ------------------------------------------------------------------
        // While the second card is being picked, the card the player already
        // took can't be picked again.
        // ------------------------------------------------------------------
        private static void CanPickCard_Postfix(DeckBoxUI __instance, ref bool __result)
        {
            // Only turns a yes into a no, and only during the second pick.
            if (!__result || !Two.AwaitingSecond) return;
            try
            {
                // Reads the deck box's private card list and cursor by reflection. An out-of-range
                // cursor or any reflection failure leaves the game's answer as it was.
                var list = (List<CardScript>)AccessTools.Field(typeof(DeckBoxUI), "_cardsList").GetValue(__instance);
                int idx  = (int)AccessTools.Field(typeof(DeckBoxUI), "cardNavigationIndex").GetValue(__instance);
                if (list != null && idx >= 0 && idx < list.Count && (int)list[idx].identifier == Two.Primary())
                    __result = false;
            }
            catch { /* keep the vanilla answer */ }
        }

        // ------------------------------------------------------------------
        // A card's animation plays if either chosen card is that card.
        // ------------------------------------------------------------------
        private static bool TriggerAnim_Prefix(RunModifierScript.Identifier desiredRunModifier)
        {
            // The original is always skipped, and the animation is played here whenever Has
            // reports the card as either the primary or the second one.
            if (Two.Has((int)desiredRunModifier)) RunModifierScript.TriggerAnimation(desiredRunModifier);
            return false;
        }

        // ------------------------------------------------------------------
        // After a save loads, put the second card back from the state file if it
        // belongs to the loaded run.
        // ------------------------------------------------------------------
        private static void Load_Postfix(GameplayData __instance)
        {
            // If reflection fails, zeros are passed on, and Restore then rejects primary 0 through
            // IsCard, so nothing is restored.
            int seed = 0, primary = 0;
            try
            {
                seed    = (int)AccessTools.Field(typeof(GameplayData), "seed").GetValue(__instance);
                primary = (int)(RunModifierScript.Identifier)AccessTools.Field(typeof(GameplayData), "runModifierPicked").GetValue(__instance);
            }
            catch { /* the seed check in Restore still protects us */ }
            Two.Restore(seed, primary);
        }

        // ------------------------------------------------------------------
        // When the primary card is credited with a win, credit the second card
        // once as well, through the game's own setter.
        private static void WonTimes_Postfix(Data.GameData __instance, RunModifierScript.Identifier identifier)
        {
            // CreditingNow stops the setter call below from re-entering this postfix through the
            // patched setter. WinCredited keeps the credit to one per run, even if the game sets
            // the primary's count again.
            if (Two.CreditingNow || Two.WinCredited) return;
            // Only a credit to the current primary counts, and only when a real second card is
            // held.
            if (!Two.IsCard(Two.Second) || (int)identifier != Two.Primary()) return;
            Two.CreditingNow = true;
            try
            {
                var second = (RunModifierScript.Identifier)Two.Second;
                // A second card with 3 normal wins ends up with 4.
                __instance.RunModifier_WonTimes_Set(second, __instance.RunModifier_WonTimes_Get(second) + 1);
                Two.WinCredited = true;
                Two.Persist();
            }
            finally { Two.CreditingNow = false; }
        }

        /// <summary>
        /// Same flow as WonTimes_Postfix, but with the hardcore counters and flag; both postfixes
        /// share the CreditingNow guard.
        /// </summary>
        private static void WonTimesHardcore_Postfix(Data.GameData __instance, RunModifierScript.Identifier identifier)
        {
            if (Two.CreditingNow || Two.HardcoreWinCredited) return;
            if (!Two.IsCard(Two.Second) || (int)identifier != Two.Primary()) return;
            Two.CreditingNow = true;
            try
            {
                var second = (RunModifierScript.Identifier)Two.Second;
                __instance.RunModifier_WonTimesHARDCORE_Set(second,
                    __instance.RunModifier_WonTimesHARDCORE_Get(second) + 1);
                Two.HardcoreWinCredited = true;
                Two.Persist();
            }
            finally { Two.CreditingNow = false; }
        }

        // ------------------------------------------------------------------
        // No leaderboard entry for a two-card run: the seed is reported as not verifiable.
        private static void Verifiable_Postfix(ref bool __result)
        {
            // Can only turn the result false, and only while blocking is on and a real second card
            // is held; otherwise the game's verdict stands.
            if (TwoCardsPlugin.BlockLeaderboard.Value && Two.IsCard(Two.Second)) __result = false;
        }

        /// <summary>
        /// Type and method names are looked up in the game assembly by CheckMethods; a missing name
        /// costs only that entry.
        /// </summary>
        private static readonly string[][] CheckTargets = new string[][]
        {
            new[] { "GameplayData", "InterestRateGet" },
            new[] { "GameplayData", "_GetDebtRoundDeadline_NextIncrement" },
            new[] { "GameplayData", "DebtGetExt" },
            new[] { "GameplayData", "SixSixSix_ChanceGet" },
            new[] { "GameplayData", "RedButtonActivationsMultiplierGet" },
            new[] { "GameplayData", "PhonePickMultiplierGet" },
            new[] { "GameplayData", "RunModifier_BonusPacksThisTime_Get" },
            new[] { "GameplayMaster", "CutscenePhaseBehaviour" },
            new[] { "GameplayMaster", "FCall_SlotMachineTurnOnTry" },
            new[] { "GameplayMaster", "_GotoGambling" },
            new[] { "GameplayMaster", "FCall_DebtNext" },
            new[] { "Strings", "Sanitize" },
            new[] { "AbilityScript", "CanBePicked" },
            new[] { "ATMScript", "DebtClearCoroutine", "iterator" },
            new[] { "PowerupScript", "IsBanned" },
            new[] { "RunModifierScript", "MFunc_LivingOnTheEdge_DontAllowDeposit" },
            new[] { "RunModifierScript", "MFunc_Consequences_CostGet" },
            new[] { "RunModifierScript", "MFunc_HerdMentality_CopyModChance" },
            new[] { "RunModifierScript", "MFunc_StuckInRoutine_IsActive" },
            new[] { "RunModifierScript", "MFunc_BrightOutsideDarkInside_IsActive" },
            new[] { "SlotMachineScript", "PatternsCompute_Coroutine", "iterator" },
            new[] { "StoreCapsuleScript", "PowerupDiscountGet" },
            new[] { "StoreCapsuleScript", "IsEnabled" },
            new[] { "StoreCapsuleScript", "Restock" },
            new[] { "SurgeryMachine", "SurgeryInProgress", "iterator" },
            new[] { "PhoneUiScript", "DefinePhoneStuff" },
        };
    }

    // ==========================================================
    // HUD
    // ==========================================================
    public class TwoCardsHud : MonoBehaviour
    {
        /// <summary>
        /// Strips rich-text tags, such as colour markup, from card titles before they are drawn.
        /// </summary>
        static readonly System.Text.RegularExpressions.Regex Tags =
            new System.Text.RegularExpressions.Regex("<[^>]*>");

        /// <summary>
        /// Created lazily inside OnGUI, where GUI.skin is available, and reused on every frame; _bg
        /// is a single translucent pixel stretched as the box background.
        /// </summary>
        private GUIStyle _banner, _corner;
        private Texture2D _bg;

        private static string Title(int id)
        {
            try
            {
                // A null title becomes empty, and any exception falls back to the enum name.
                return Tags.Replace(RunModifierScript.TitleGet((RunModifierScript.Identifier)id) ?? string.Empty, string.Empty).Trim();
            }
            catch { return ((RunModifierScript.Identifier)id).ToString(); }
        }

        void OnGUI()
        {
            try
            {
                if (!TwoCardsPlugin.ShowHud.Value) return;

                // The styles and the texture are built on the first frame that draws and kept
                // afterwards.
                if (_banner == null)
                {
                    _bg = new Texture2D(1, 1);
                    _bg.SetPixel(0, 0, new Color(0.07f, 0.06f, 0.09f, 0.88f));
                    _bg.Apply();
                    _bg.hideFlags = HideFlags.HideAndDontSave;

                    _banner = new GUIStyle(GUI.skin.box);
                    _banner.fontSize = 22; _banner.alignment = TextAnchor.MiddleCenter; _banner.fontStyle = FontStyle.Bold;
                    _banner.normal.background = _bg;
                    _banner.normal.textColor = new Color(0.95f, 0.76f, 0.31f);

                    _corner = new GUIStyle(GUI.skin.box);
                    _corner.fontSize = 15; _corner.alignment = TextAnchor.MiddleLeft;
                    _corner.padding = new RectOffset(10, 10, 4, 4);
                    _corner.normal.background = _bg;
                    _corner.normal.textColor = new Color(0.93f, 0.91f, 0.86f);
                }

                // Keep the UI readable at high resolutions (4K etc.).
                float s = Mathf.Clamp(Screen.height / 1080f, 0.6f, 3f);
                // At 2160 pixels of height s is 2, so w and h are halved and every rect below is
                // laid out in units of a 1080-high screen. Below 648 pixels s stays at 0.6.
                Matrix4x4 prev = GUI.matrix;
                GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(s, s, 1));
                float w = Screen.width / s, h = Screen.height / s;

                // The banner takes priority over the corner box while the second pick is pending
                // and the deck box is picking.
                if (Two.AwaitingSecond && DeckBoxUI.IsPickingCard(true))
                {
                    GUI.Box(new Rect((w - 640f) / 2f, 26f, 640f, 46f),
                        "Pick your 2nd card  (" + Title(Two.Primary()) + " is your 1st)", _banner);
                }
                else if (Two.IsCard(Two.Second))
                {
                    GameplayMaster.GamePhase gp = GameplayMaster.GetGamePhase();
                    // The corner box shows only during the intro and gameplay phases, not in
                    // menus.
                    bool inRun = gp == GameplayMaster.GamePhase.GameIntroStart || gp == GameplayMaster.GamePhase.GameIntroFinished
                              || gp == GameplayMaster.GamePhase.Game;
                    if (inRun)
                    {
                        string txt = "Cards: " + Title(Two.Primary()) + "  +  " + Title(Two.Second);
                        // The box is sized to its text and anchored 14 units from the left and
                        // bottom edges.
                        Vector2 sz = _corner.CalcSize(new GUIContent(txt));
                        GUI.Box(new Rect(14f, h - sz.y - 14f, sz.x, sz.y), txt, _corner);
                    }
                }

                // Restores the previous matrix so that later GUI drawing is not scaled.
                GUI.matrix = prev;
            }
            catch { /* never let a HUD error reach the game */ }
        }
    }
}
