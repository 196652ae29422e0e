using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RimWorld;
using UnityEngine;
using Verse;

namespace IxviVel;

/// <summary>
/// One of the mods this one overlaps with, named the way its own page names it, with what
/// it covers that this mod covers too. The <see cref="PackageId"/> is the stable key: the
/// overlap dialog's "don't remind me again" stores it.
/// </summary>
public sealed class OverlapMod(string packageId, string name, string whatKey)
{
    /// <summary>The package id that <see cref="OverlapWarnings.IsActive"/> matches against the loaded mods.</summary>
    public readonly string PackageId = packageId;
    /// <summary>
    /// Display name, shown as given and never translated.
    /// </summary>
    public readonly string Name = name;
    /// <summary>
    /// Translation key for what the mod covers; several mods may share a key.
    /// </summary>
    public readonly string WhatKey = whatKey;

    /// <summary>What the mod governs, translated in the current language.</summary>
    public string What => WhatKey.Translate();

    /// <summary>
    /// Returns the id, so logs and debugger views show the stable key.
    /// </summary>
    public override string ToString() => PackageId;
}

/// <summary>
/// Reporting where a loaded mod already governs something this library covers, for the two
/// places it has: the mod settings page and the once-per-session notice. It never changes
/// anything about a loaded mod.
/// </summary>
public static class OverlapWarnings
{
    /// <summary>
    /// The mods this one overlaps with, with no version bounds. The package ids are stable
    /// and <see cref="Compat.IsActive">turn one entry into its mod</see>.
    /// </summary>
    public static readonly OverlapMod[] Mods =
    [
        new(Defaults1trickPwnyta, "tinkerwren's Defaults", "IxviVel_OverlapWhatDefaults"),
        new(SetMyDefaults, "Set my Defaults", "IxviVel_OverlapWhatDefaults"),
        new(FsfNoDefaultShelfStorage, "[FSF] No Default Shelf Storage", "IxviVel_OverlapWhatFsfShelves"),
        new(FsfTweaks, "[FSF] WinterOwl Tweaks", "IxviVel_OverlapWhatFsfTweaks"),
        new(BetterWorkbenchManagement, "Better Workbench Management", "IxviVel_OverlapWhatStoreMode"),
        new(DefaultIngredientRadius, "Default Ingredient Radius", "IxviVel_OverlapWhatRadius"),
        new(DefaultBillIngredientRadius, "Default Bill Ingredient Radius", "IxviVel_OverlapWhatRadius"),
        new(KilledEnemyAutoAllowed, "KilledEnemyAutoAllowed (Continued)", "IxviVel_OverlapWhatForbid"),
        new(AllowEverything, "Allow Everything", "IxviVel_OverlapWhatAllowEverything"),
        new(NonUnoPinata, "Non uno Pinata", "IxviVel_OverlapWhatPinata"),
        new(AllowDeadAnimals, "Allow Dead Animals", "IxviVel_OverlapWhatDeadAnimals"),
    ];

    /// <summary>
    /// Package ids are matched case-insensitively in dismissals and simulated ids, so the casing
    /// here need not follow the mod's own.
    /// </summary>
    public const string Defaults1trickPwnyta = "defaults.tinkerwren";
    public const string SetMyDefaults = "harmonsmith.workbenchbilldefaults";
    public const string FsfNoDefaultShelfStorage = "WinterOwl.NoDefaultShelfStorage";
    public const string FsfTweaks = "WinterOwl.WinterOwlTweaks";
    public const string BetterWorkbenchManagement = "brightkettle.BWM";
    public const string DefaultIngredientRadius = "Norvik.DefaultIngredientRadius";
    public const string DefaultBillIngredientRadius = "lumenpad.defaultbillingredientradius";
    public const string KilledEnemyAutoAllowed = "Norvik.KilledEnemyAutoAllowed";
    public const string AllowEverything = "SamOakfield.AllowEverything";
    public const string NonUnoPinata = "copperlane.NonUnoPinata";
    public const string AllowDeadAnimals = "SamOakfield.AllowDeadAnimals";

    /// <summary>
    /// Extra active ids for the tests, since the real mod list is not available under the
    /// stubbed game. Matched the way the mods' own ids are.
    /// </summary>
    public static readonly HashSet<string> SimulatedActive = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Null until first asked; the real mod list is only scanned once per session.
    /// </summary>
    private static List<OverlapMod> detected;
    /// <summary>
    /// Set before any check, so a throw or a disabled warning still counts as this session's one
    /// showing.
    /// </summary>
    private static bool shownThisSession;

    /// <summary>Whether this package id belongs to a loaded mod.</summary>
    public static bool IsActive(string packageId) =>
        !packageId.NullOrEmpty() && (SimulatedActive.Contains(packageId) || Compat.IsActive(packageId));

    /// <summary>Whether the player said to stop telling them about this one's mod.</summary>
    public static bool IsDismissed(string packageId)
    {
        List<string> dismissed = IxviVelMod.Settings?.dismissedOverlaps;
        // Case-insensitive, so an id saved in different casing still counts as dismissed.
        return dismissed != null && dismissed.Any(id => string.Equals(id, packageId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// With no settings loaded, warnings default to on.
    /// </summary>
    private static bool WarningsOn => IxviVelMod.Settings == null || IxviVelMod.Settings.warnOverlaps;

    /// <summary>The settings page's block: one line per loaded mod above, in fixed list order.</summary>
    public static string SettingsText()
    {
        // Null means the settings page shows no block, either because warnings are off or because
        // no listed mod is loaded.
        if (!WarningsOn)
        {
            return null;
        }
        List<OverlapMod> loaded = Active();
        if (loaded.Count == 0)
        {
            return null;
        }
        StringBuilder b = new();
        b.Append("IxviVel_OverlapSettingsIntro".Translate());
        foreach (OverlapMod mod in loaded)
        {
            // Named arguments, so translations may put MOD and WHAT in any order.
            b.Append("\n- " + "IxviVel_OverlapLine".Translate(mod.Name.Named("MOD"), mod.What.Named("WHAT")));
        }
        b.Append("\n" + "IxviVel_OverlapAdvice".Translate());
        return b.ToString();
    }

    /// <summary>The notice's first paragraph, naming every mod it offers the same choice for.</summary>
    public static string MessageText(List<OverlapMod> mods)
    {
        // Null for nothing to name, and the dialog turns that into an empty heading.
        if (mods == null || mods.Count == 0)
        {
            return null;
        }
        return "IxviVel_OverlapMessage".Translate(mods.Select(m => m.Name).ToCommaList(true).Named("MODS"));
    }

    /// <summary>The settings page's warning toggle, followed by the block of loaded mods.</summary>
    public static void DrawSettings(Listing_Standard l)
    {
        IxviVelSettings settings = IxviVelMod.Settings;
        if (settings == null)
        {
            return;
        }
        l.CheckboxLabeled("IxviVel_WarnOverlaps".Translate(), ref settings.warnOverlaps, "IxviVel_WarnOverlapsTip".Translate());

        string text = SettingsText();
        if (text != null)
        {
            l.Label(text);
        }
    }

    /// <summary>
    /// Once per session: opens the notice for the loaded mods that have not been dismissed
    /// and returns them. An empty list means nothing to ask about. Runs once either way, so
    /// nobody sits through the prompt again this session.
    /// </summary>
    public static List<OverlapMod> ShowOncePerSession()
    {
        List<OverlapMod> pending = [];
        if (shownThisSession)
        {
            return pending;
        }
        // Marked before the warnings check, so turning warnings on mid-session does not bring up
        // the notice.
        shownThisSession = true;
        if (!WarningsOn)
        {
            return pending;
        }
        // Dismissed mods still count in the settings text; only the notice skips them.
        foreach (OverlapMod mod in Active())
        {
            if (!IsDismissed(mod.PackageId))
            {
                pending.Add(mod);
            }
        }
        if (pending.Count == 0)
        {
            return pending;
        }
        // Deferred until the current long event has finished, so the window is added once
        // the screen it belongs on exists.
        List<OverlapMod> remaining = new(pending);
        // The null check covers the window stack not existing yet when the deferred action runs.
        LongEventHandler.ExecuteWhenFinished(() => Find.WindowStack?.Add(new Dialog_OverlapWarnings(remaining)));
        return pending;
    }

    /// <summary>Stops telling about one mod again and persists it. Idempotent.</summary>
    public static void Dismiss(string packageId)
    {
        IxviVelSettings settings = IxviVelMod.Settings;
        if (settings == null || packageId.NullOrEmpty())
        {
            return;
        }
        // Older saved settings may hold no list at all.
        settings.dismissedOverlaps ??= [];
        // Keeps one entry per id even when the button is clicked again.
        if (!IsDismissed(packageId))
        {
            settings.dismissedOverlaps.Add(packageId);
        }
        // A failed write keeps the dismissal in memory for this session and only logs a warning,
        // so the button never throws out of the dialog.
        try
        {
            settings.Write();
        }
        catch (Exception e)
        {
            Log.Warning("[IxviVel] Writing the mod settings failed: " + e.Message);
        }
    }

    /// <summary>Tests only: clears the remembered once-per-session state.</summary>
    public static void ResetSessionForTests() => shownThisSession = false;

    /// <summary>
    /// The loaded mods from the list, in list order. The real detection is done once and
    /// cached; the simulated ids are added on every call.
    /// </summary>
    public static List<OverlapMod> Active()
    {
        // Caches the real matches once; they cannot change while the game runs.
        detected ??= Mods.Where(m => Compat.IsActive(m.PackageId)).ToList();
        // Rebuilt from Mods so simulated ids keep the fixed list order; both branches return a new
        // list, so callers never change the cache.
        return SimulatedActive.Count == 0
            ? [.. detected]
            : Mods.Where(m => detected.Contains(m) || SimulatedActive.Contains(m.PackageId)).ToList();
    }
}

/// <summary>
/// The once-per-session overlap notice: a pausing dialog closed with its close button.
/// Every mod it names has its own button, which remembers that choice for every later
/// session.
/// </summary>
public class Dialog_OverlapWarnings : Window
{
    private const int WindowMaxHeight = 680;
    private const int TextMargin = 16;
    private const int RowHeight = 56;
    private const int ButtonWidth = 150;

    /// <summary>
    /// Only this window's clicks, so a dismissed row shows its label instead of the button until
    /// the window closes.
    /// </summary>
    private readonly HashSet<string> dismissedHere = new(StringComparer.OrdinalIgnoreCase);
    private Vector2 scroll;

    public Dialog_OverlapWarnings(List<OverlapMod> mods)
    {
        // A null list becomes empty, so sizing and drawing need no null checks.
        Mods = mods ?? [];
        doCloseX = true;
        doCloseButton = true;
        forcePause = true;
        absorbInputAroundWindow = true;
    }

    public readonly List<OverlapMod> Mods;

    /// <summary>
    /// 230 covers title, heading and close button, plus 56 per row, capped at 680: four mods give
    /// 454, nine or more scroll.
    /// </summary>
    public override Vector2 InitialSize => new(560, Mathf.Min(WindowMaxHeight, 230f + Mods.Count * RowHeight));

    public override void DoWindowContents(Rect inRect)
    {
        float y = inRect.y;

        Text.Font = GameFont.Medium;
        // 30 narrower than the window so the title stays clear of the close X.
        Widgets.Label(new(inRect.x, y, inRect.width - 30f, 35f), "IxviVel_OverlapTitle".Translate());
        y += 40f;

        Text.Font = GameFont.Small;
        string head = OverlapWarnings.MessageText(Mods) ?? "";
        float headHeight = Text.CalcHeight(head, inRect.width);
        Widgets.Label(new(inRect.x, y, inRect.width, headHeight), head);
        y += headHeight + 10f;

        // Whatever is left above the close button becomes the scroll area.
        Rect list = new(inRect.x, y, inRect.width, inRect.yMax - y - Window.CloseButSize.y - 10f);
        // Narrower by the margin to leave room for the scroll bar.
        Rect full = new(0f, 0f, list.width - TextMargin, Mods.Count * RowHeight);
        Widgets.BeginScrollView(list, ref scroll, full);
        for (int i = 0; i < Mods.Count; i++)
        {
            // Rows are 6 shorter than their slot, leaving a gap between them.
            DrawRow(new(0f, i * RowHeight, full.width, RowHeight - 6f), Mods[i]);
        }
        Widgets.EndScrollView();
    }

    private void DrawRow(Rect row, OverlapMod mod)
    {
        Widgets.Label(new(row.x, row.y, row.width - ButtonWidth - 10f, row.height),
            mod.Name + "\n" + mod.What.Colorize(ColoredText.SubtleGrayColor));
        Rect button = new(row.xMax - ButtonWidth, row.y + (row.height - 30f) / 2f, ButtonWidth, 30f);
        if (dismissedHere.Contains(mod.PackageId))
        {
            // The anchor goes back to UpperLeft straight away, since Text.Anchor is shared and
            // would otherwise shift later labels.
            Text.Anchor = TextAnchor.MiddleCenter;
            Widgets.Label(button, "IxviVel_OverlapDismissed".Translate());
            Text.Anchor = TextAnchor.UpperLeft;
            return;
        }
        if (Widgets.ButtonText(button, "IxviVel_OverlapDontRemind".Translate()))
        {
            OverlapWarnings.Dismiss(mod.PackageId);
            dismissedHere.Add(mod.PackageId);
        }
    }
}
