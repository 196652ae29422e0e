using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;

namespace IxviVel;

public static class StorageDefaultsMenu
{
    // Which default kinds an inspected parent can use. A building pile is its
    // own kind; a stockpile zone is every stockpile kind at once. Empty when
    // the parent is not something we handle.
    public static List<StorageKind> KindsFor(IStoreSettingsParent parent)
    {
        var kinds = new List<StorageKind>();
        if (parent == null) return kinds;

        // A zone is checked before the group and def paths, and it yields every stockpile type in
        // catalog order, vanilla stockpile first.
        if (parent is Zone_Stockpile)
        {
            foreach (var type in StorageKinds.StockpileTypes)
                kinds.Add(StorageKinds.ForStockpile(type));
            return kinds;
        }

        // A storage group is one kind, taken from its first member.
        var def = parent is StorageGroup group
            ? DefOf(group.members?.FirstOrDefault())
            : DefOf(parent);
        // A group whose members list is null or empty gives a null def, so the group gets no kinds
        // and no button.
        if (def != null && StorageKinds.IsCovered(def))
            kinds.Add(StorageKinds.ForDef(def));
        return kinds;
    }

    // The def a parent stands for: the Blueprint_Build's BuildDef (so a
    // waiting blueprint counts), the Frame's BuildDef, and for a placed
    // building or container the Thing's def.
    public static ThingDef DefOf(object parentOrMember) => parentOrMember switch
    {
        Blueprint_Build blueprint => blueprint.BuildDef,
        Frame frame => frame.BuildDef,
        Thing thing => thing.def,
        ThingComp comp => comp.parent?.def,
        _ => null,
    };

    // The settings the button edits: the parent's own.
    public static StorageSettings SettingsOf(IStoreSettingsParent parent)
        => parent?.GetStoreSettings();

    /// <summary>
    /// Both checks are needed: a covered kind whose parent has no settings would otherwise open a
    /// menu with nothing to edit.
    /// </summary>
    public static bool HasButton(IStoreSettingsParent parent)
        => SettingsOf(parent) != null && KindsFor(parent).Count > 0;

    public static readonly StorageMenuEntry[] Entries =
    {
        StorageMenuEntry.MakeDefault,
        StorageMenuEntry.LoadDefault,
        StorageMenuEntry.LoadGameDefault,
        StorageMenuEntry.Forget,
    };

    // The options belong to the inspected parent and are recomputed every
    // time the menu opens. A building gets one row per entry; a free
    // stockpile gets one row per entry, each opening a per-type submenu.
    public static List<FloatMenuOption> OptionsFor(IStoreSettingsParent parent)
    {
        var options = new List<FloatMenuOption>();
        var kinds = KindsFor(parent);
        // An empty list means the caller opens no menu at all.
        if (kinds.Count == 0 || SettingsOf(parent) == null) return options;

        // Kinds are never mixed: a stockpile parent yields only stockpile kinds, so checking the
        // first kind decides the layout.
        if (kinds[0].IsStockpile)
        {
            foreach (var entry in Entries)
                options.Add(SubmenuOption(parent, entry, kinds));
            return options;
        }

        foreach (var entry in Entries)
            options.Add(EntryOption(parent, entry, kinds[0], EntryLabel(entry, kinds[0])));
        return options;
    }

    // A row with a child list. Greyed when no kind has a saved default to act
    // on, so the arrow never opens an all-inert submenu.
    private static FloatMenuOption SubmenuOption(
        IStoreSettingsParent parent, StorageMenuEntry entry, List<StorageKind> kinds)
    {
        // Making a default or loading the game's default always has something to act on; only
        // loading and forgetting need at least one saved kind.
        bool enabled = !NeedsSaved(entry) || kinds.Any(k => k.Saved != null);
        var option = new FloatMenuOption(StockpileEntryLabel(entry),
            enabled ? () => Find.WindowStack.Add(new FloatMenu(Submenu(parent, entry))) : null);
        if (!enabled)
            option.tooltip = new TipSignal("IxviVel_TabNoStockpileDefault".Translate());
        return option;
    }

    // One row acting on one kind, with a tooltip explaining it. Rows that
    // need a saved default are greyed when there is none.
    private static FloatMenuOption EntryOption(
        IStoreSettingsParent parent, StorageMenuEntry entry, StorageKind kind, string label)
    {
        bool hasSaved = kind.Saved != null;
        string plural = kind.LabelPlural;
        // A null action greys the row out; MakeDefault and LoadGameDefault always get one.
        System.Action action = null;
        string tip;
        switch (entry)
        {
            case StorageMenuEntry.MakeDefault:
                action = () => DoMakeDefault(parent, kind);
                tip = "IxviVel_TabMakeDefaultTip".Translate(plural);
                break;
            case StorageMenuEntry.LoadDefault:
                if (hasSaved)
                    action = () => LoadDefault(kind, SettingsOf(parent));
                tip = hasSaved
                    ? "IxviVel_TabLoadDefaultTip".Translate(plural)
                    : "IxviVel_TabNoDefault".Translate(plural);
                break;
            case StorageMenuEntry.LoadGameDefault:
                action = () => LoadGameDefault(kind, SettingsOf(parent));
                tip = "IxviVel_TabLoadGameDefaultTip".Translate(plural);
                break;
            // Forget is the only entry left, and from the menu it always asks for confirmation
            // first.
            default:
                if (hasSaved)
                    action = () => Forget(kind, true);
                tip = hasSaved
                    ? "IxviVel_TabForgetTip".Translate(plural)
                    : "IxviVel_TabNoDefault".Translate(plural);
                break;
        }
        return new FloatMenuOption(label, action) { tooltip = new TipSignal(tip) };
    }

    // One submenu's rows: one per kind the parent covers.
    public static List<FloatMenuOption> Submenu(IStoreSettingsParent parent, StorageMenuEntry entry)
    {
        var options = new List<FloatMenuOption>();
        // A parent that lost its settings after the menu opened gets an empty submenu.
        if (SettingsOf(parent) == null) return options;

        foreach (var kind in KindsFor(parent))
            options.Add(EntryOption(parent, entry, kind, kind.Label.CapitalizeFirst()));
        return options;
    }

    // "Use hoppers as default" / "Load your default" /
    // "Load game default" / "Forget hopper defaults".
    public static string EntryLabel(StorageMenuEntry entry, StorageKind kind) => entry switch
    {
        StorageMenuEntry.MakeDefault => "IxviVel_TabMakeDefault".Translate(kind.LabelPlural),
        StorageMenuEntry.LoadDefault => "IxviVel_TabLoadDefault".Translate(),
        StorageMenuEntry.LoadGameDefault => "IxviVel_TabLoadGameDefault".Translate(),
        _ => "IxviVel_TabForget".Translate(kind.LabelPlural),
    };

    // The per-type rows: "Make current priorities, filters, and limits the
    // default" / "Load your default" / "Load RimWorld's default" / "Forget your default".
    public static string StockpileEntryLabel(StorageMenuEntry entry) => entry switch
    {
        StorageMenuEntry.MakeDefault => "IxviVel_TabMakeDefaultType".Translate(),
        StorageMenuEntry.LoadDefault => "IxviVel_TabLoadDefault".Translate(),
        StorageMenuEntry.LoadGameDefault => "IxviVel_TabLoadGameDefault".Translate(),
        _ => "IxviVel_TabForgetType".Translate(),
    };

    // Tells the owner about every type at a glance: when any type has a
    // default, the tooltip lists the types that have one.
    public static string Tooltip(IStoreSettingsParent parent)
    {
        var kinds = KindsFor(parent);
        if (kinds.Count == 0) return null;
        if (kinds[0].IsStockpile)
        {
            // A disabled stockpile option is reported before any saved defaults are listed, since
            // those defaults would not be applied.
            if (!IxviVelMod.StockpilesOn) return "IxviVel_TabTipStockpilesOff".Translate();
            var saved = kinds.Where(k => k.Saved != null).ToList();
            if (saved.Count == 0) return "IxviVel_TabTipStockpilesNone".Translate();
            var text = new StringBuilder("IxviVel_TabTipStockpilesSome".Translate().Resolve());
            foreach (var savedKind in saved)
                text.Append("\n- ").Append(savedKind.Label.CapitalizeFirst());
            // The closing line is added only when some types still use the game's default.
            if (saved.Count < kinds.Count)
                text.Append("\n\n").Append("IxviVel_TabTipStockpilesRest".Translate().Resolve());
            return text.ToString();
        }
        var kind = kinds[0];
        if (!IxviVelMod.StorageOn)
            return "IxviVel_TabTipStorageOff".Translate(kind.LabelPlural);
        return (kind.Saved != null ? "IxviVel_TabTipYours" : "IxviVel_TabTipGame")
            .Translate(kind.LabelPlural);
    }

    public static void MakeDefault(StorageKind kind, StorageSettings settings)
    {
        if (kind == null || settings == null) return;
        var template = kind.Capture(settings);
        // Keep the old default's unresolved entries, so saving never erases
        // what could not be checked this run.
        template.KeepUnresolvedFrom(kind.Saved);
        DefaultsLibrary.Set(template);
    }

    public static void LoadDefault(StorageKind kind, StorageSettings settings)
    {
        if (kind == null || settings == null) return;
        kind.LoadDefault(settings, kind.Saved);
    }

    public static void LoadGameDefault(StorageKind kind, StorageSettings settings)
    {
        if (kind == null || settings == null) return;
        kind.LoadGameDefault(settings);
    }

    public static void Forget(StorageKind kind, bool confirm)
    {
        if (kind == null) return;
        if (!confirm)
        {
            // This path drops the default at once with no dialog and no message.
            DefaultsLibrary.Forget(kind.Key);
            return;
        }
        Find.WindowStack.Add(Dialog_MessageBox.CreateConfirmation(
            "IxviVel_TabForgetConfirm".Translate(kind.LabelPlural),
            delegate
            {
                // The message appears only when something was actually removed, so forgetting
                // twice stays silent.
                if (DefaultsLibrary.Forget(kind.Key))
                    Messages.Message("IxviVel_TabForgotten".Translate(kind.LabelPlural),
                        MessageTypeDefOf.NeutralEvent, historical: false);
            },
            destructive: true));
    }

    private static bool NeedsSaved(StorageMenuEntry entry)
        => entry == StorageMenuEntry.LoadDefault || entry == StorageMenuEntry.Forget;

    private static void DoMakeDefault(IStoreSettingsParent parent, StorageKind kind)
    {
        var settings = SettingsOf(parent);
        if (settings == null) return;
        MakeDefault(kind, settings);
        // The write result is read right after MakeDefault, so the message reflects this save and
        // not an older one.
        if (DefaultsLibrary.LastWriteOk)
            Messages.Message("IxviVel_TabMadeDefault".Translate(kind.LabelPlural),
                MessageTypeDefOf.NeutralEvent, historical: false);
        else
            Messages.Message("IxviVel_TabWriteFailed".Translate(),
                MessageTypeDefOf.RejectInput, historical: false);
    }
}
