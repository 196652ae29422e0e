using UnityEngine;
using Verse;

namespace IxviVel;

// The Mod class the game constructs with this mod's content pack: reads the settings and draws the
// settings page.
public class IxviVelMod : Mod
{
    public static IxviVelSettings Settings;

    public IxviVelMod(ModContentPack content) : base(content)
    {
        Settings = GetSettings<IxviVelSettings>();
    }

    public static bool Enabled => Settings != null && Settings.enabled;

    // A section's switch counts only while the mod is enabled.
    public static bool StockpilesOn => Enabled && Settings.stockpileDefaults;
    public static bool StorageOn => Enabled && Settings.storageDefaults;
    public static bool BillsOn => Enabled && Settings.billDefaults;
    public static bool ForbidOn => Enabled && Settings.forbidRules;

    public override string SettingsCategory() => "IxviVel";

    public override void DoSettingsWindowContents(Rect inRect) => SettingsPage.Draw(inRect);
}
