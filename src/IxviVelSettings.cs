/*
 * Holds the mod's options and saves them through the game's mod settings. Reset copies every value
 * from a freshly built instance, so the field initializers decide what reset means. ExposeData
 * passes the same defaults as the initializers, so an option missing from the settings file loads
 * as a new instance would have it.
 */
using System.Collections.Generic;
using Verse;

namespace IxviVel;

public class IxviVelSettings : ModSettings
{
    public bool enabled = true;
    public bool stockpileDefaults = true;
    public bool storageDefaults = true;
    public bool billDefaults = true;
    public bool forbidRules = true;

    /// <summary>
    /// The rule and corpse flags start false and their Look calls give no default, which is also
    /// false.
    /// </summary>
    public bool colonyGearRule;
    public bool colonyGearAnywhere = true;
    public bool enemyGearRule;
    public bool enemyGearAnywhere = true;
    public bool colonyStripRule;
    public bool enemyStripRule;
    public bool animalCorpsesAllowed;
    public bool enemyCorpsesAllowed;
    public bool otherCorpsesAllowed;

    public bool warnOverlaps = true;
    /// <summary>
    /// This list is saved, and Reset empties it, but it is never read in the code shown here.
    /// </summary>
    public List<string> dismissedOverlaps = new List<string>();

    public void Reset()
    {
        var fresh = new IxviVelSettings();
        enabled = fresh.enabled;
        stockpileDefaults = fresh.stockpileDefaults;
        storageDefaults = fresh.storageDefaults;
        billDefaults = fresh.billDefaults;
        forbidRules = fresh.forbidRules;
        colonyGearRule = fresh.colonyGearRule;
        colonyGearAnywhere = fresh.colonyGearAnywhere;
        enemyGearRule = fresh.enemyGearRule;
        enemyGearAnywhere = fresh.enemyGearAnywhere;
        colonyStripRule = fresh.colonyStripRule;
        enemyStripRule = fresh.enemyStripRule;
        animalCorpsesAllowed = fresh.animalCorpsesAllowed;
        enemyCorpsesAllowed = fresh.enemyCorpsesAllowed;
        otherCorpsesAllowed = fresh.otherCorpsesAllowed;
        warnOverlaps = fresh.warnOverlaps;
        // A new list is made rather than clearing the old one, so a reference to the old list held
        // elsewhere keeps its contents.
        dismissedOverlaps = new List<string>();
    }

    public override void ExposeData()
    {
        base.ExposeData();

        // Scribe skips writing a value equal to its default, so an option at its default is absent
        // from the file and reads back as that default.
        Scribe_Values.Look(ref enabled, "enabled", true);
        Scribe_Values.Look(ref stockpileDefaults, "stockpileDefaults", true);
        Scribe_Values.Look(ref storageDefaults, "storageDefaults", true);
        Scribe_Values.Look(ref billDefaults, "billDefaults", true);
        Scribe_Values.Look(ref forbidRules, "forbidRules", true);

        Scribe_Values.Look(ref colonyGearRule, "colonyGearRule");
        Scribe_Values.Look(ref colonyGearAnywhere, "colonyGearAnywhere", true);
        Scribe_Values.Look(ref enemyGearRule, "enemyGearRule");
        Scribe_Values.Look(ref enemyGearAnywhere, "enemyGearAnywhere", true);
        Scribe_Values.Look(ref colonyStripRule, "colonyStripRule");
        Scribe_Values.Look(ref enemyStripRule, "enemyStripRule");
        Scribe_Values.Look(ref animalCorpsesAllowed, "animalCorpsesAllowed");
        Scribe_Values.Look(ref enemyCorpsesAllowed, "enemyCorpsesAllowed");
        Scribe_Values.Look(ref otherCorpsesAllowed, "otherCorpsesAllowed");

        Scribe_Values.Look(ref warnOverlaps, "warnOverlaps", true);
        Scribe_Collections.Look(ref dismissedOverlaps, "dismissedOverlaps", LookMode.Value);

        // A missing dismissedOverlaps node loads the list as null. It is replaced with an empty
        // list so callers can add to it without checking for null.
        if (Scribe.mode == LoadSaveMode.PostLoadInit || Scribe.mode == LoadSaveMode.LoadingVars)
        {
            if (dismissedOverlaps == null)
                dismissedOverlaps = new List<string>();
        }
    }
}
