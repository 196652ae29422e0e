/*
 * Runs once when the game finishes loading defs. It loads the defaults library first and then
 * patches every class of this assembly marked [HarmonyPatch] one at a time, so a failing class
 * stops neither the others nor startup. Finally it logs how many classes were applied and how many
 * failed.
 */
using System;
using HarmonyLib;
using Verse;

namespace IxviVel;

// Installs every [HarmonyPatch] class of this assembly once at startup and writes the install count into
// the log.
[StaticConstructorOnStartup]
public static class IxviVelStartup
{
    /// <summary>
    /// Harmony's owner id for every patch this mod installs.
    /// </summary>
    public const string HarmonyId = "solvitro.defaults";

    // A Harmony instance of this mod alone, which keeps this mod's patches separate from those of other mods.
    public static readonly Harmony Harmony = new Harmony(HarmonyId);

    public static int PatchesApplied;
    public static int PatchesFailed;

    static IxviVelStartup()
    {
        // The defaults file is read before the patches are installed; a failure here must not cost the
        // patches.
        try
        {
            DefaultsLibrary.LoadAtStartup();
        }
        catch (Exception ex)
        {
            Log.Error("[IxviVel] Reading the defaults file failed: " + ex);
        }

        foreach (var type in typeof(IxviVelStartup).Assembly.GetTypes())
        {
            // Only classes carrying the attribute themselves count, because inherit is false.
            if (!type.IsDefined(typeof(HarmonyPatch), inherit: false)) continue;

            try
            {
                // One class processor applies all patch methods of a class, so PatchesApplied
                // counts classes, not methods.
                Harmony.CreateClassProcessor(type).Patch();
                PatchesApplied++;
            }
            catch (Exception ex)
            {
                PatchesFailed++;
                Log.Error("[IxviVel] Patch " + type.Name + " failed: " + ex);
            }
        }

        Log.Message("[IxviVel] " + PatchesApplied + " patches applied"
                    + (PatchesFailed > 0 ? ", " + PatchesFailed + " failed" : ""));
    }
}
