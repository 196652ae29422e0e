using System;
using HarmonyLib;
using Verse;

namespace IxviVel;

/// <summary>
/// Shows the overlap notice once per session. Postfix on Game.FinalizeInit: the notice itself
/// opens the dialog through LongEventHandler.ExecuteWhenFinished rather than directly.
/// </summary>
[HarmonyPatch(typeof(Game), nameof(Game.FinalizeInit))]
public static class Patch_Game_FinalizeInit
{
    /// <summary>
    /// Caught here because a throw from a postfix would reach FinalizeInit's caller.
    /// </summary>
    public static void Postfix()
    {
        try
        {
            OverlapWarnings.ShowOncePerSession();
        }
        catch (Exception e)
        {
            HookGuard.Report("Game.FinalizeInit", e);
        }
    }
}
