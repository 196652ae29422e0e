using HarmonyLib;
using RimWorld;

namespace IxviVel;

// Hook called by Patch_Blueprint_Storage_PostMake.
public static class StorageBuildingHooks
{
    // Called when someone designates a storage building for construction.
    // Blueprint_Storage.PostMake runs when the blueprint is created, so the
    // new pile already has our template. settings stays null for ordinary blueprints.
    public static void OnBlueprintMade(Blueprint_Storage blueprint)
    {
        // A null blueprint or null settings ends the hook quietly, and so does a disabled storage
        // option, so the blueprint keeps the game's own settings.
        if (!IxviVelMod.StorageOn || blueprint?.settings == null) return;
        var def = blueprint.BuildDef;
        if (def == null || !StorageKinds.IsCovered(def)) return;

        var template = DefaultsLibrary.Get<StorageTemplate>(DefaultsKeys.ForStorage(def));
        if (template == null) return;
        // The template is bounded by the building's fixed filter, so a default saved elsewhere can
        // never allow items this building refuses.
        template.ApplyTo(blueprint.settings, StorageKinds.ParentFilterFor(def));
    }
}

[HarmonyPatch(typeof(Blueprint_Storage), nameof(Blueprint_Storage.PostMake))]
public static class Patch_Blueprint_Storage_PostMake
{
    public static void Postfix(Blueprint_Storage __instance)
    {
        // Any exception is caught and reported, so a failing hook never stops the game from making
        // the blueprint.
        try { StorageBuildingHooks.OnBlueprintMade(__instance); }
        catch (System.Exception e) { HookGuard.Report("Blueprint_Storage.PostMake", e); }
    }
}
