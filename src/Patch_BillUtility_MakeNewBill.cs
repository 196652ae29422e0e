using HarmonyLib;
using RimWorld;

namespace IxviVel;

// A new production bill gets the catch-all bill default while the mod and its Bills switch are on.
[HarmonyPatch(typeof(BillUtility), nameof(BillUtility.MakeNewBill))]
public static class Patch_BillUtility_MakeNewBill
{
    public static void Postfix(Bill __result)
    {
        // A failure is reported instead of thrown, so the bill is still made with the game's values.
        try
        {
            if (IxviVelMod.BillsOn && __result is Bill_Production bill)
                DefaultsLibrary.Get<BillTemplate>(DefaultsKeys.EveryBill)?.ApplyTo(bill);
        }
        catch (System.Exception e) { HookGuard.Report("BillUtility.MakeNewBill", e); }
    }
}
