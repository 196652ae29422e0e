/*
 * Holds the package ids of cooperating mods and checks whether one of them is active by asking the
 * mod lister for an active mod with that id.
 */
using Verse;

namespace IxviVel;

// Package ids of the other mods IxviVel cooperates with.
public static class Compat
{
    public const string SolvitroCastes  = "solvitro.castes";
    public const string SolvitroSlaves  = "solvitro.slaves";
    public const string SolvitroZones   = "solvitro.zones";
    public const string RimFridge   = "rimfridge.kv.rw";
    public const string WeaponRacks = "Aelanna.WeaponRacks";
    public const string ReplaceStuff = "Memegoddess.ReplaceStuff";
    public const string Rimefeller  = "Dubwise.Rimefeller";
    public const string VfeSecurity = "VanillaExpanded.VFESecurity";

    /// <summary>
    /// An id counts as active only when the mod lister returns a mod; the second argument is passed
    /// as true for every id.
    /// </summary>
    public static bool IsActive(string packageId) => ModLister.GetActiveModWithIdentifier(packageId, true) != null;
}
