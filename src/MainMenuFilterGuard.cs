using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using RimWorld;
using Verse;

namespace IxviVel;

// Stands in for the game calls in the storage filter tree that need a current game, so
// the filter can be drawn from the main menu.
public static class MainMenuFilterGuard
{
    // How many calls were replaced, by method.
    public static readonly Dictionary<string, (int hiddenItems, int matches)> Replaced = new();

    internal static readonly System.Reflection.MethodInfo HiddenItemsGetter =
        AccessTools.PropertyGetter(typeof(Find), "HiddenItemsManager");
    /// <summary>
    /// The parameter array picks the ThingDef overload, so calls to other Matches overloads are
    /// left alone.
    /// </summary>
    internal static readonly System.Reflection.MethodInfo MatchesThingDef =
        AccessTools.Method(typeof(QuickSearchFilter), nameof(QuickSearchFilter.Matches),
            new[] { typeof(ThingDef) });

    /// <summary>
    /// Created on first use and then shared by every call made without a game.
    /// </summary>
    static HiddenItemsManager nothingHidden;

    // Both kinds of call have been replaced somewhere.
    public static bool Ready => Replaced.Values.Sum(r => r.hiddenItems) > 0
        && Replaced.Values.Sum(r => r.matches) > 0;

    public static HiddenItemsManager NothingHidden
    {
        get
        {
            if (nothingHidden == null)
            {
                var manager = new HiddenItemsManager();
                // ClearHiddenDefs runs on the new manager before it is cached, so every caller
                // gets it in that state.
                manager.ClearHiddenDefs();
                nothingHidden = manager;
            }
            return nothingHidden;
        }
    }

    public static HiddenItemsManager HiddenItems()
    {
        var game = Current.Game;
        return game == null ? NothingHidden : game.hiddenItemsManager;
    }

    public static bool Matches(QuickSearchFilter filter, ThingDef td)
    {
        // Without a game the test falls back to the def's label; the parameter order matches the
        // instance call, with the filter where its receiver would be.
        return Current.Game != null ? filter.Matches(td) : filter.Matches(td.label);
    }
}

[HarmonyPatch]
public static class Patch_Listing_TreeThingFilter_MainMenu
{
    // Every method of the tree that calls either of the guarded members.
    public static IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        var found = new List<System.Reflection.MethodBase>();
        foreach (var method in AccessTools.GetDeclaredMethods(typeof(Listing_TreeThingFilter)))
        {
            // Methods whose IL cannot be read are skipped instead of stopping the scan.
            if (method.IsAbstract || method.ContainsGenericParameters
                || method.GetMethodBody() == null) continue;
            List<CodeInstruction> original;
            try { original = PatchProcessor.GetOriginalInstructions(method); }
            catch { continue; }
            foreach (var instruction in original)
                if (instruction.Calls(MainMenuFilterGuard.HiddenItemsGetter)
                    || instruction.Calls(MainMenuFilterGuard.MatchesThingDef))
                {
                    found.Add(method);
                    // One matching call is enough; the break keeps each method in the list once.
                    break;
                }
        }
        return found;
    }

    public static IEnumerable<CodeInstruction> Transpiler(
        IEnumerable<CodeInstruction> instructions, System.Reflection.MethodBase original)
    {
        var hiddenItems = AccessTools.Method(typeof(MainMenuFilterGuard),
            nameof(MainMenuFilterGuard.HiddenItems));
        var matches = AccessTools.Method(typeof(MainMenuFilterGuard),
            nameof(MainMenuFilterGuard.Matches));
        int hiddenReplaced = 0, matchesReplaced = 0;
        var rewritten = new List<CodeInstruction>();
        foreach (var instruction in instructions)
        {
            if (instruction.Calls(MainMenuFilterGuard.HiddenItemsGetter))
            {
                // A static call with the receiver as first argument takes the same stack as the
                // replaced call, so nothing around it has to change.
                instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                instruction.operand = hiddenItems;
                hiddenReplaced++;
            }
            else if (instruction.Calls(MainMenuFilterGuard.MatchesThingDef))
            {
                instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                instruction.operand = matches;
                matchesReplaced++;
            }
            rewritten.Add(instruction);
        }
        // The counts are stored under the method's name, and "?" is used when no original method
        // is passed in.
        MainMenuFilterGuard.Replaced[original?.Name ?? "?"] = (hiddenReplaced, matchesReplaced);
        return rewritten;
    }
}
