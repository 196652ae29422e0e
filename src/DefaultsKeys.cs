/*
 * Builds and classifies the string keys under which defaults are stored. Each key is a group
 * prefix ending in a colon followed by a name, and the Is* tests compare prefixes ordinally, so
 * case matters and null is never in a group.
 */
using System;
using Verse;

namespace IxviVel;

// Keys of the defaults library. A key is a group prefix followed by a name.
public static class DefaultsKeys
{
    public const string StockpilePrefix =   "stockpile:";
    public const string StoragePrefix =     "storage:";
    public const string BillPrefix =        "bill:";
    public const string ForbidPrefix =      "forbid:";

    /// <summary>
    /// These keys are written out whole, but both start with ForbidPrefix, so IsForbid matches
    /// them.
    /// </summary>
    public const string ForbidColony =   "forbid:colony";
    public const string ForbidEnemies =  "forbid:enemies";
    public const string Stockpile =      StockpilePrefix + "Stockpile";
    public const string Dumping =        StockpilePrefix + "Dumping";
    /// <summary>
    /// NameOf gives "*" for this key. Nothing here treats it as a pattern.
    /// </summary>
    public const string EveryBill =      BillPrefix + "*";

    public static string ForStorage(ThingDef def)
    {
        return StoragePrefix + def.defName;
    }

    public static string ForStorage(string defName)
    {
        return StoragePrefix + defName;
    }

    // stockpile designator: StockpilePrefix + designator type name
    public static string ForStockpileDesignator(Type designatorType)
    {
        // Only the short type name is used, without a namespace, so two designator types with the
        // same name in different namespaces share one key.
        return StockpilePrefix + designatorType.Name;
    }

    public static bool IsStockpile(string key)
    {
        return key != null && key.StartsWith(StockpilePrefix, StringComparison.Ordinal);
    }

    public static bool IsStorage(string key)
    {
        return key != null && key.StartsWith(StoragePrefix, StringComparison.Ordinal);
    }

    public static bool IsBill(string key)
    {
        return key != null && key.StartsWith(BillPrefix, StringComparison.Ordinal);
    }

    public static bool IsForbid(string key)
    {
        return key != null && key.StartsWith(ForbidPrefix, StringComparison.Ordinal);
    }

    // Part after the first colon; a key without a colon is returned as it is.
    public static string NameOf(string key)
    {
        // "stockpile:Dumping" gives "Dumping". "storage:a:b" gives "a:b", because only the first
        // colon splits. Null gives null.
        int colon = key?.IndexOf(':') ?? -1;
        return colon < 0 ? key : key.Substring(colon + 1);
    }
}
