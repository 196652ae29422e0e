using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;

namespace IxviVel;

// Which defs need a DLC, and whether that DLC is active.
public static class DlcSupport
{
    public const string Royalty = "ludeon.rimworld.royalty";
    public const string Ideology = "ludeon.rimworld.ideology";
    public const string Biotech = "ludeon.rimworld.biotech";
    public const string Anomaly = "ludeon.rimworld.anomaly";
    public const string Odyssey = "ludeon.rimworld.odyssey";

    // (def type, field name) -> lower-cased mod id, from the [MayRequire] on DefOf fields.
    static Dictionary<(Type, string), string> mayRequire;

    // The mod id a def's [MayRequire] names, looked up for its type and its base def types.
    public static string RequiredDlc(Type defType, string defName)
    {
        // Empty names never need a DLC.
        if (defName.NullOrEmpty()) return null;
        // The scan runs once on first use.
        mayRequire ??= Scan();
        // Also walks base def types up to Def, so a subclass finds a requirement declared on its
        // base type.
        for (var type = defType; type != null && typeof(Def).IsAssignableFrom(type);
             type = type.BaseType)
            if (mayRequire.TryGetValue((type, defName), out var dlc)) return dlc;
        return null;
    }

    public static string RequiredDlcOfThing(string defName)
    {
        return RequiredDlc(typeof(ThingDef), defName);
    }

    public static bool IsActive(string dlcPackageId)
    {
        // The second argument restricts the lookup to active mods.
        return ModLister.GetActiveModWithIdentifier(dlcPackageId, true) != null;
    }

    // The package id of a DLC this defName needs and the game does not have now, or null.
    public static string MissingDlcOfThing(string defName)
    {
        var dlc = RequiredDlcOfThing(defName);
        return dlc != null && !IsActive(dlc) ? dlc : null;
    }

    public static string DlcName(string dlcPackageId)
    {
        // Compared lower-cased; unknown ids are shown as given.
        return dlcPackageId?.ToLowerInvariant() switch
        {
            Royalty => "Royalty",
            Ideology => "Ideology",
            Biotech => "Biotech",
            Anomaly => "Anomaly",
            Odyssey => "Odyssey",
            _ => dlcPackageId,
        };
    }

    public static string NeedsLabel(string dlcPackageId)
    {
        return "IxviVel_NeedsDlc".Translate(DlcName(dlcPackageId));
    }

    static Dictionary<(Type, string), string> Scan()
    {
        // Every DefOf class in the game's own assembly.
        var map = new Dictionary<(Type, string), string>();
        foreach (var type in typeof(ThingDefOf).Assembly.GetTypes())
        {
            // Only DefOf classes declare [MayRequire] on their def fields.
            if (!type.IsDefined(typeof(DefOf), false)) continue;
            foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                if (!typeof(Def).IsAssignableFrom(field.FieldType)) continue;
                var need = field.GetCustomAttribute<MayRequireAttribute>(true);
                if (need?.modId != null)
                    map[(field.FieldType, field.Name)] = need.modId.ToLowerInvariant();
            }
        }
        return map;
    }
}
