using HarmonyLib;
using RimWorld;
using Verse;

namespace IxviVel
{
    /// The logic behind the stockpile patch, kept apart from the patch class so it
    /// can be reviewed on its own.
    public static class StockpileHooks
    {
        /// Called after Designator_ZoneAddStockpile.MakeNewZone returned.
        public static void OnNewZone(Designator_ZoneAddStockpile designator, Zone zone)
        {
            // Respects the settings toggle; with stockpile defaults off new zones keep the game's
            // own settings.
            if (!IxviVelMod.StockpilesOn)
                return;
            if (!(zone is Zone_Stockpile stockpile))
                return;
            // Designators not tied to a stockpile type get nothing applied.
            StockpileType type = StorageKinds.StockpileTypeOf(designator);
            if (type == null)
                return;
            ApplyDefault(stockpile, type);
        }

        /// Applies the stockpile's recorded default to the zone's priority and filters.
        /// Returns false (nothing applied) when the zone has no settings or nothing is
        /// recorded for the type.
        public static bool ApplyDefault(Zone_Stockpile zone, StockpileType type)
        {
            if (zone?.settings == null || type == null)
                return false;

            StorageTemplate template = DefaultsLibrary.Get<StorageTemplate>(type.Key);
            if (template == null)
                return false;

            // The stockpile parent filter bounds which things the template may allow in the zone.
            template.ApplyTo(zone.settings, StorageKinds.StockpileParentFilter);
            return true;
        }
    }

    [HarmonyPatch(typeof(Designator_ZoneAddStockpile), "MakeNewZone")]
    public static class Patch_Designator_ZoneAddStockpile_MakeNewZone
    {
        public static void Postfix(Designator_ZoneAddStockpile __instance, Zone __result)
        {
            // A failure is reported instead of thrown so the zone is still created when applying
            // the default fails.
            try { StockpileHooks.OnNewZone(__instance, __result); }
            catch (System.Exception e) { HookGuard.Report("Designator_ZoneAddStockpile.MakeNewZone", e); }
        }
    }
}
