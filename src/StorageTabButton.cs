using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;

namespace IxviVel;

// A button in the storage tab that opens the defaults menu: save the
// current filter, priority, and limits as the default for future ones,
// load that default, load the game's default, or forget it.
public static class StorageTabButton
{
    // Getters for ITab_Storage's non-public properties, built once.
    public static readonly System.Func<ITab_Storage, IStoreSettingsParent> SelStoreSettingsParent =
        AccessTools.MethodDelegate<System.Func<ITab_Storage, IStoreSettingsParent>>(
            AccessTools.PropertyGetter(typeof(ITab_Storage), "SelStoreSettingsParent"));
    public static readonly System.Func<ITab_Storage, bool> IsPrioritySettingVisible =
        AccessTools.MethodDelegate<System.Func<ITab_Storage, bool>>(
            AccessTools.PropertyGetter(typeof(ITab_Storage), "IsPrioritySettingVisible"));

    public static readonly Rect ButtonRect = new Rect(180f, 10f, 94f, 29f);
    // The icon-only button, used when the priority setting is hidden.
    public static readonly Rect IconRect = new Rect(254f, 10f, 20f, 20f);
    /// <summary>
    /// A fixed id keeps the tooltip stable from frame to frame, although its text is rebuilt each
    /// time it shows.
    /// </summary>
    private const int TooltipId = 1121155585;

    public static void Draw(ITab_Storage tab)
    {
        var parent = SelStoreSettingsParent(tab);
        if (!StorageDefaultsMenu.HasButton(parent)) return;

        // With the priority bar hidden, the smaller icon button sits where the text button would
        // otherwise go.
        var withBar = IsPrioritySettingVisible(tab);
        var rect = withBar ? ButtonRect : IconRect;
        var old = Text.Font;
        var oldAnchor = Text.Anchor;
        bool clicked;
        try
        {
            Text.Font = GameFont.Small;
            clicked = withBar
                ? Widgets.ButtonText(rect, "IxviVel_TabButton".Translate())
                : Widgets.ButtonImage(rect, TexUI.MakeDefault);
        }
        finally
        {
            Text.Font = old;
            Text.Anchor = oldAnchor;
        }
        TooltipHandler.TipRegion(rect,
            () => StorageDefaultsMenu.Tooltip(parent) ?? "", TooltipId);
        if (clicked)
        {
            var options = StorageDefaultsMenu.OptionsFor(parent);
            // An empty menu is never opened.
            if (options.Count > 0)
                Find.WindowStack.Add(new FloatMenu(options));
        }
    }

    // An 18px square, 4px in from the tab's right and top edges.
    public static Rect CloseXRect(float tabWidth)
        => new Rect(tabWidth - 18f - 4f, 4f, 18f, 18f);
}

[HarmonyPatch(typeof(ITab_Storage), "FillTab")]
public static class Patch_ITab_Storage_FillTab
{
    public static void Postfix(ITab_Storage __instance)
    {
        // Exceptions are reported and swallowed, so the rest of the storage tab still draws.
        try { if (IxviVelMod.Enabled) StorageTabButton.Draw(__instance); }
        catch (System.Exception e) { HookGuard.Report("ITab_Storage.FillTab", e); }
    }
}
