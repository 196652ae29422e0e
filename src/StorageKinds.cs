using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using RimWorld;
using Verse;

namespace IxviVel;

// A kind of free stockpile: the vanilla stockpile, the dumping stockpile
// (a preset on the same designator class), or a zone designator another
// mod adds, each with its own default.
public sealed class StockpileType
{
    public readonly string Key;
    public readonly StorageSettingsPreset Preset;
    // null for the two vanilla designators, a Type for modded zone designators.
    public readonly Type DesignatorType;
    private readonly string moddedLabel;

    public StockpileType(string key, StorageSettingsPreset preset, Type designatorType, string moddedLabel)
    {
        Key = key;
        Preset = preset;
        DesignatorType = designatorType;
        this.moddedLabel = moddedLabel;
    }

    public bool IsVanilla => DesignatorType == null;

    // The zone designator's own name for the zone ("Stockpile", "Shed", ...),
    // when the mod's designator gives one; otherwise the type's name.
    public string Label
    {
        get
        {
            if (Key == StorageKinds.VanillaStockpile.Key) return "IxviVel_KindStockpile".Translate();
            if (Key == StorageKinds.VanillaDumping.Key) return "IxviVel_KindDumping".Translate();
            // A modded type always has a DesignatorType, so the type name is there to fall back
            // on.
            return moddedLabel.NullOrEmpty() ? DesignatorType.Name : moddedLabel;
        }
    }

    // The label of many zones together, for "Make stockpiles' priorities,
    // filters, and limits the default".
    public string LabelPlural
    {
        get
        {
            if (Key == StorageKinds.VanillaStockpile.Key) return "IxviVel_KindStockpilePlural".Translate();
            if (Key == StorageKinds.VanillaDumping.Key) return "IxviVel_KindDumpingPlural".Translate();
            return StorageKinds.PluralOf(Label);
        }
    }

    public override string ToString() => Key;
}

// What the button's defaults apply to: one storage building or container
// (per def), a free stockpile type, or a forbid rule.
public sealed class StorageKind
{
    public readonly string Key;
    public readonly ThingDef Def;
    public readonly StockpileType Stockpile;
    public readonly ForbidRule Forbid;

    /// <summary>
    /// Each constructor sets exactly one of Def, Stockpile and Forbid, and the Label, ParentFilter
    /// and GameDefault branches rely on that.
    /// </summary>
    public StorageKind(ThingDef def) { Def = def; Key = DefaultsKeys.ForStorage(def); }
    public StorageKind(StockpileType stockpile) { Stockpile = stockpile; Key = stockpile.Key; }
    public StorageKind(ForbidRule rule) { Forbid = rule; Key = rule.Key; }

    public bool IsStockpile => Stockpile != null;
    public bool IsForbid => Forbid != null;

    public string Label
    {
        get
        {
            if (Def != null) return Def.label;
            return Forbid != null
                ? Forbid.Label
                : Stockpile.Label;
        }
    }

    public string LabelPlural
    {
        get
        {
            if (Forbid != null) return Forbid.Label;
            if (Def == null) return Stockpile.LabelPlural;
            var key = "IxviVel_Plural_" + Def.defName;
            // A translator can set an explicit plural per def; the generated plural is only a
            // fallback.
            return key.CanTranslate() ? key.Translate().Resolve() : StorageKinds.PluralOf(Def.label);
        }
    }

    // The fixed list that narrows this kind's own filter: a building's own,
    // a forbid rule's from ForbidRules, or everything storable for a stockpile.
    public ThingFilter ParentFilter
    {
        get
        {
            if (Def != null) return StorageKinds.ParentFilterFor(Def);
            return Forbid != null
                ? ForbidRules.ParentFilter
                : StorageKinds.StockpileParentFilter;
        }
    }

    /// <summary>
    /// The lookup runs on every read, so a default saved or forgotten elsewhere shows up at once.
    /// </summary>
    public StorageTemplate Saved
        => DefaultsLibrary.Get<StorageTemplate>(Key);

    public StorageSettings GameDefault()
    {
        if (Def != null) return StorageKinds.GameDefaultFor(Def);
        return Forbid != null
            ? ForbidRules.BaseSettings()
            : StorageKinds.GameDefaultFor(Stockpile);
    }

    public void LoadGameDefault(StorageSettings target) => target.CopyFrom(GameDefault());

    // The game's default with the given template applied over it, or the
    // game's own when there is no template.
    public void LoadDefault(StorageSettings target, StorageTemplate template)
    {
        // The game's default is built fresh on each load, so applying the template never changes
        // the game's own settings.
        var settings = GameDefault();
        template?.ApplyTo(settings, ParentFilter);
        // The template fills in only what it holds; anything it does not set comes from the game's
        // default.
        target.CopyFrom(settings);
    }

    // The current settings as a template, bounded by the parent filter.
    public StorageTemplate Capture(StorageSettings settings)
        => StorageTemplate.Capture(Key, settings, ParentFilter);

    public override string ToString() => Key;
}

// The kinds the button can be used on: building storage, the two vanilla
// stockpiles, and any modded zone designator.
public static class StorageKinds
{
    // The vanilla stockpile and the dumping stockpile (a preset on the same
    // designator); the zone designators other mods add come after them.
    public static readonly StockpileType VanillaStockpile =
        new StockpileType(DefaultsKeys.Stockpile, StorageSettingsPreset.DefaultStockpile, null, null);

    public static readonly StockpileType VanillaDumping =
        new StockpileType(DefaultsKeys.Dumping, StorageSettingsPreset.DumpingStockpile, null, null);

    // Accessor for a zone designator's preset field, built once.
    public static readonly AccessTools.FieldRef<Designator_ZoneAddStockpile, StorageSettingsPreset> PresetRef =
        AccessTools.FieldRefAccess<Designator_ZoneAddStockpile, StorageSettingsPreset>("preset");

    /// <summary>
    /// The getter is bound once at type load; calling it costs a delegate call, not reflection.
    /// </summary>
    private static readonly Func<Designator_ZoneAdd, string> NewZoneLabelGetter =
        AccessTools.MethodDelegate<Func<Designator_ZoneAdd, string>>(
            AccessTools.PropertyGetter(typeof(Designator_ZoneAdd), "NewZoneLabel"));

    private static List<ThingDef> everStorable;
    private static List<StockpileType> stockpileTypes;

    public static List<ThingDef> EverStorableDefs
        => everStorable ?? (everStorable = DefDatabase<ThingDef>.AllDefsListForReading
            .Where(d => d.EverStorable(willMinifyIfPossible: true))
            .ToList());

    public static IEnumerable<ThingDef> StorableDefs(ThingFilter parentFilter)
    {
        foreach (var def in EverStorableDefs)
            if (parentFilter == null || parentFilter.Allows(def)) yield return def;
    }

    // RimWorld's fixed filter of everything ever storable.
    public static ThingFilter StockpileParentFilter
        => StorageSettings.EverStorableFixedSettings().filter;

    // The free-pile types that exist: the vanilla pair plus one per distinct
    // modded Designator_ZoneAddStockpile type in
    // DesignationCategoryDef.AllResolvedDesignators.
    public static List<StockpileType> StockpileTypes
        => stockpileTypes ?? (stockpileTypes = BuildStockpileTypes());

    // The stockpile type a zone designator designates: the vanilla
    // designators map by their preset; a modded one to its own. Null when
    // there is no designator.
    public static StockpileType StockpileTypeOf(Designator_ZoneAddStockpile designator)
    {
        if (designator == null) return null;
        var type = designator.GetType();
        if (IsVanillaStockpileDesignator(type))
            return PresetRef(designator) == StorageSettingsPreset.DumpingStockpile ? VanillaDumping : VanillaStockpile;
        var key = DefaultsKeys.ForStockpileDesignator(type);
        return StockpileTypes.FirstOrDefault(s => s.Key == key)
               ?? new StockpileType(key, PresetRef(designator), type, SafeNewZoneLabel(designator));
    }

    // The known type with a key, if any.
    public static StockpileType StockpileTypeForKey(string key)
        => StockpileTypes.FirstOrDefault(s => s.Key == key);

    public static bool IsVanillaStockpileDesignator(Type t)
        => t == typeof(Designator_ZoneAddStockpile_Resources)
           || t == typeof(Designator_ZoneAddStockpile_Expand)
           || t == typeof(Designator_ZoneAddStockpile_Dumping);

    // Buildings whose blueprint is a Blueprint_Storage, so it carries
    // storage settings the button covers.
    public static bool HasStorageBlueprint(ThingDef def)
        => def?.building?.blueprintClass != null
           && typeof(Blueprint_Storage).IsAssignableFrom(def.building.blueprintClass);

    public static bool IsCovered(ThingDef def) => HasStorageBlueprint(def);

    public static IEnumerable<ThingDef> CoveredDefs()
        => DefDatabase<ThingDef>.AllDefsListForReading.Where(IsCovered);

    // The list a pile of this kind can never exceed: its fixed storage
    // filter, or the fixed storable set when it declares none.
    public static ThingFilter ParentFilterFor(ThingDef def)
        => def?.building?.fixedStorageSettings?.filter
           ?? StockpileParentFilter;

    // RimWorld's own setup for this kind: its default storage settings, or
    // else the fixed settings' priority, Normal when it declares none.
    public static StorageSettings GameDefaultFor(ThingDef def)
    {
        var settings = new StorageSettings();
        if (def?.building?.defaultStorageSettings != null)
            settings.CopyFrom(def.building.defaultStorageSettings);
        else
        {
            // For example, a def with no default settings and fixed settings at Important starts
            // at Important; with neither, it starts at Normal.
            settings.Priority = def?.building?.fixedStorageSettings?.Priority
                                ?? StoragePriority.Normal;
        }
        return settings;
    }

    // The setup a zone of this type starts from: its preset plus RimWorld's
    // usual Normal priority.
    public static StorageSettings GameDefaultFor(StockpileType type)
    {
        var settings = new StorageSettings();
        // A null type takes preset zero instead of throwing.
        settings.SetFromPreset(type?.Preset ?? 0);
        settings.Priority = StoragePriority.Normal;
        return settings;
    }

    // English pluralization that keeps a trailing "(...)" qualifier in place
    // and turns a final "shelf" into "shelves", so "... cabinet (Contained)"
    // reads "... cabinets (Contained)". Other languages use their own worker.
    public static string PluralOf(string label)
    {
        if (label.NullOrEmpty()) return label;
        if (!(Find.ActiveLanguageWorker is LanguageWorker_English))
            return Find.ActiveLanguageWorker?.Pluralize(label) ?? label;
        var body = label;
        var qualifier = "";
        // The "open > 0" check means a label that begins with " (" keeps its qualifier inside the
        // body.
        var open = label.LastIndexOf(" (", StringComparison.Ordinal);
        if (open > 0 && label.EndsWith(")", StringComparison.Ordinal))
        {
            body = label[..open];
            qualifier = label[open..];
        }
        // A body ending in a digit or symbol is returned unchanged rather than pluralized.
        if (body.Length == 0 || !char.IsLetter(body[^1])) return label;
        if (body.EndsWith("shelf", StringComparison.OrdinalIgnoreCase))
            return body[..^1] + (char.IsUpper(body[^1]) ? "VES" : "ves") + qualifier;
        return Find.ActiveLanguageWorker.Pluralize(body) + qualifier;
    }

    public static StorageKind ForDef(ThingDef def)
        => def != null ? new StorageKind(def) : null;

    public static StorageKind ForStockpile(StockpileType type)
        => type != null ? new StorageKind(type) : null;

    public static StorageKind ForForbid(ForbidRule rule)
        => rule != null ? new StorageKind(rule) : null;

    // The kind for a key, current run (def kinds resolve by name; stockpile
    // kinds by the catalog of known types).
    public static StorageKind ForKey(string key)
    {
        // A def missing from the current run gives a null kind, not an error.
        if (DefaultsKeys.IsStorage(key))
            return ForDef(DefDatabase<ThingDef>.GetNamedSilentFail(DefaultsKeys.NameOf(key)));
        if (DefaultsKeys.IsStockpile(key))
            return ForStockpile(StockpileTypeForKey(key));
        return DefaultsKeys.IsForbid(key)
            ? ForForbid(ForbidRules.ForKey(key))
            : null;
    }

    private static List<StockpileType> BuildStockpileTypes()
    {
        var list = new List<StockpileType> { VanillaStockpile, VanillaDumping };
        var seen = new HashSet<Type>();
        foreach (var category in DefDatabase<DesignationCategoryDef>.AllDefsListForReading)
        {
            // Designators are collected from every category, so a modded zone designator is found
            // wherever it is placed.
            if (category.AllResolvedDesignators == null) continue;
            foreach (var designator in category.AllResolvedDesignators)
            {
                if (designator is not Designator_ZoneAddStockpile zone) continue;
                var type = designator.GetType();
                // The vanilla classes are already covered by the two presets, and seen keeps one
                // type per class even when a class appears in several categories.
                if (IsVanillaStockpileDesignator(type) || !seen.Add(type)) continue;
                list.Add(new StockpileType(DefaultsKeys.ForStockpileDesignator(type),
                    PresetRef(zone), type, SafeNewZoneLabel(zone)));
            }
        }
        return list;
    }

    // A modded NewZoneLabel may throw; guard so one bad mod does not take the
    // whole catalog with it.
    private static string SafeNewZoneLabel(Designator_ZoneAdd d)
    {
        // A throwing getter gives null, and Label then falls back to the designator's type name.
        try { return NewZoneLabelGetter(d); }
        catch { return null; }
    }
}
