/*
 * Drives the storage tab through StandInScreen much as a player would: the helpers place
 * blueprints, finish buildings, draw zones, select them and click entries by caption. The tests
 * then assert on the drawn lines, the shown messages and the settings that new stores start with.
 * Saved writes templates straight into DefaultsLibrary, so a test can set up state without the
 * menu.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RimWorld;
using Verse;
using Xunit;

namespace IxviVel.Tests;

// The storage tab's Defaults button and its menu, and the defaults new stockpile zones and storage blueprints start with.
public class StorageTests : GameTest
{
    /// <summary>
    /// Captions are matched as exact text, so these must equal what the menu draws word for word.
    /// </summary>
    const string MakeShelves = "Make this the default for new shelves";
    const string ForgetShelves = "Forget your default for shelves";
    const string MakeType = "Make the current settings the default";
    static int cell;

    /// <summary>
    /// Blueprints go on row z = 1 at column ++cell % 40, so the column wraps; for example, cell 39
    /// becomes 40 and lands at x = 0.
    /// </summary>
    static Blueprint_Storage Blueprint(ThingDef def)
        => (Blueprint_Storage)GenConstruct.PlaceBlueprintForBuild(def, new IntVec3(++cell % 40, 0, 1), Find.CurrentMap, Faction.OfPlayer);

    // Built as colonists build it: blueprint, frame, building.
    static Building_Storage Build(ThingDef def)
        => (Building_Storage)GenConstruct.CompleteConstruction(GenConstruct.MakeFrame(Blueprint(def)));

    // Drawn with a zone designator, which selects the new zone.
    static Zone_Stockpile Zone(Designator designator)
    {
        designator.DesignateSingleCell(new IntVec3(++cell % 40, 0, 5));
        // The cast holds only because the designator selects the zone it just made; if nothing or
        // something else is selected, it throws.
        return (Zone_Stockpile)Find.Selector.SingleSelectedObject;
    }

    // Selects something and draws the inspect pane with its storage tab.
    static List<string> Inspect(object selected)
    {
        Find.Selector.Select(selected);
        // The inspect window is added only when it is not already open, so repeated calls redraw
        // that one window with the new selection.
        if (!Find.WindowStack.IsOpen<MainTabWindow_Inspect>()) Find.WindowStack.Add(new MainTabWindow_Inspect());
        return StandInScreen.Frame();
    }

    // The Defaults button, then the menu's entries and rows in turn; what the last click shows.
    static List<string> Menu(params string[] captions)
    {
        // Each caption is clicked on whatever the previous click opened, so captions must be given
        // in the order the menus nest.
        var shown = Click("Defaults");
        foreach (var caption in captions) shown = Click(caption);
        return shown;
    }

    /// <summary>
    /// Writes the template into the library directly, going around the menu; it is returned so a
    /// caller can change it further.
    /// </summary>
    static StorageTemplate Saved(string key, StoragePriority priority, params string[] refused)
    {
        var template = new StorageTemplate(key) { Priority = priority };
        template.refused.AddRange(refused);
        DefaultsLibrary.Set(template);
        return template;
    }

    /// <summary>
    /// If line is absent, IndexOf gives -1 and lines[0] is the line compared.
    /// </summary>
    static void After(List<string> lines, string line, string next) => Assert.Equal(next, lines[lines.IndexOf(line) + 1]);

    [Fact]
    public void DefaultMadeOnAShelfGoesToNewShelfBlueprints()
    {
        StartGame();
        Inspect(Build(ThingDefOf.Shelf));
        var key = DefaultsKeys.ForStorage(ThingDefOf.Shelf);
        // The earlier default refuses a name that no loaded def carries; after the shelf's
        // settings are made the default, that name must still be in refused.
        Saved(key, StoragePriority.Low, "Gone_WithItsMod");
        // Priority goes from the shelf's starting Preferred to Critical, hit points narrow to 0.5
        // to 1 and Weapons is switched off, and the new blueprint must carry all of these.
        Click("Priority: Preferred");
        StandInScreen.Enter("Hit points", "0.5~1");
        Click("Critical");
        Click("Weapons");
        Assert.Contains("[option] " + MakeShelves, Click("Defaults"));
        Click(MakeShelves);
        Assert.Equal(new[] { "New shelves will now start with these settings." }, Messages.Shown);
        Assert.Contains("Gone_WithItsMod", DefaultsLibrary.Get<StorageTemplate>(key).refused);

        var blueprint = Blueprint(ThingDefOf.Shelf);
        var filter = blueprint.settings.filter;
        Assert.Equal(StoragePriority.Critical, blueprint.settings.Priority);
        Assert.False(filter.Allows(ThingDefOf.Gun_Revolver));
        Assert.True(filter.Allows(ThingDefOf.Steel));
        Assert.Equal(new FloatRange(0.5f, 1f), filter.AllowedHitPointsPercents);
        var tab = Inspect(blueprint);
        Assert.Contains("[button] Priority: Critical", tab);
        Assert.Contains("[tip] New shelves start with your default. Click to save, load or forget it.", tab);
    }

    [Fact]
    public void BlueprintDefaultStaysInsideTheBuildingsFixedFilter()
    {
        StartGame();
        // The rack's default refuses knives and allows Steel, but Steel stays refused because the
        // rack cannot hold it, while the revolver, not named in the template, stays allowed.
        Saved(DefaultsKeys.ForStorage(ThingDefOf.EquipmentRack), StoragePriority.Important, "MeleeWeapon_Knife").allowed.Add("Steel");
        var settings = Blueprint(ThingDefOf.EquipmentRack).settings;
        Assert.Equal(StoragePriority.Important, settings.Priority);
        Assert.False(settings.filter.Allows(ThingDefOf.MeleeWeapon_Knife));
        Assert.True(settings.filter.Allows(ThingDefOf.Gun_Revolver));
        Assert.False(settings.filter.Allows(ThingDefOf.Steel));
    }

    [Fact]
    public void EachStockpileTypeKeepsItsOwnDefault()
    {
        StartGame();
        Inspect(Zone(new Designator_ZoneAddStockpile_Resources()));
        // Switching off Foods is the change that the Stockpile default is saved with.
        Click("Foods");
        var rows = Menu(MakeType).Where(l => l.StartsWith("[option")).ToList();
        Assert.Equal(new[] { "[option] Stockpile", "[option] Dumping stockpile", "[option] Shed" }, rows);
        Click("Stockpile");
        Inspect(Zone(new Designator_ZoneAddStockpile_Dumping()));
        // The dumping zone's settings go to the Shed type, not to Dumping stockpile, so new
        // dumping zones keep the game's settings.
        Click("Priority: Normal");
        Click("Critical");
        Menu(MakeType, "Shed");
        Assert.Equal(new[] { "New stockpiles will now start with these settings.", "New sheds will now start with these settings." }, Messages.Shown);

        // Plain stockpiles pick up the Foods change but keep Normal priority, which the saved
        // Stockpile default carried unchanged.
        var pile = Zone(new Designator_ZoneAddStockpile_Resources()).settings;
        Assert.False(pile.filter.Allows(ThingDefOf.MealSimple));
        Assert.True(pile.filter.Allows(ThingDefOf.Steel));
        Assert.Equal(StoragePriority.Normal, pile.Priority);
        var dump = Zone(new Designator_ZoneAddStockpile_Dumping()).settings;
        Assert.True(dump.filter.Allows(ThingDefOf.Corpse_Human));
        Assert.Equal(StoragePriority.Normal, dump.Priority);
        // A shed starts with the dumping zone's filter, with corpses in and Steel out, and with
        // its Critical priority.
        var shed = Zone(new Designator_ZoneAddShed());
        Assert.True(shed.settings.filter.Allows(ThingDefOf.Corpse_Human));
        Assert.False(shed.settings.filter.Allows(ThingDefOf.Steel));
        Assert.Equal(StoragePriority.Critical, shed.settings.Priority);
        Assert.Contains("[tip] New zones of these types start with your default:\n- Stockpile\n- Shed\n\n"
                        + "The other types start with the game's settings.", Inspect(shed));
    }

    [Fact]
    public void LoadingADefaultChangesTheSelectedStore()
    {
        StartGame();
        Saved(DefaultsKeys.ForStorage(ThingDefOf.Shelf), StoragePriority.Low, "Steel");
        // The two shelves are linked in one storage group, so loading into the first must also
        // change the second.
        var linked = new StorageGroup();
        linked.Add(Build(ThingDefOf.Shelf));
        var other = Build(ThingDefOf.Shelf);
        linked.Add(other);
        Inspect(linked.members[0]);
        Assert.Contains("[button] Priority: Low", Menu("Load your default"));
        Assert.False(other.GetStoreSettings().filter.Allows(ThingDefOf.Steel));
        Assert.True(other.GetStoreSettings().filter.Allows(ThingDefOf.Cloth));
        // Preferred is the game's own priority for shelves, and the game's filter lets Steel back
        // in.
        Assert.Contains("[button] Priority: Preferred", Menu("Load the game's default"));
        Assert.True(other.GetStoreSettings().filter.Allows(ThingDefOf.Steel));

        Saved(DefaultsKeys.Dumping, StoragePriority.Important);
        var zone = Zone(new Designator_ZoneAddStockpile_Resources());
        Inspect(zone);
        // Only Dumping stockpile has a saved default here, so Stockpile and Shed are greyed out.
        var rows = Menu("Load your default");
        Assert.Contains("[option, disabled] Stockpile", rows);
        After(rows, "[option, disabled] Shed", "[tip] You have no saved default for sheds.");
        Click("Dumping stockpile");
        Assert.Equal(StoragePriority.Important, zone.settings.Priority);
        Assert.True(zone.settings.filter.Allows(ThingDefOf.Corpse_Human));
        Menu("Load the game's default", "Stockpile");
        Assert.Equal(StoragePriority.Normal, zone.settings.Priority);
        Assert.False(zone.settings.filter.Allows(ThingDefOf.Corpse_Human));
    }

    [Fact]
    public void ForgetAsksFirstAndTellsOnlyWhenSomethingWasRemoved()
    {
        StartGame();
        var key = DefaultsKeys.ForStorage(ThingDefOf.Shelf);
        Saved(key, StoragePriority.Low);
        Inspect(Build(ThingDefOf.Shelf));
        Assert.Contains("Forget your default for shelves? New ones will start with the game's settings again.", Menu(ForgetShelves));
        Click("Go back");
        Assert.NotNull(DefaultsLibrary.Get<StorageTemplate>(key));
        Menu(ForgetShelves, "Confirm");
        Assert.Null(DefaultsLibrary.Get<StorageTemplate>(key));
        Assert.Equal(new[] { "Your default for shelves was forgotten." }, Messages.Shown);

        Saved(key, StoragePriority.Low);
        // The confirmation is open while the default is forgotten behind it, so Confirm finds
        // nothing to remove: the dialog closes and no second message appears.
        Menu(ForgetShelves);
        DefaultsLibrary.Forget(key);
        Click("Confirm");
        Assert.False(Find.WindowStack.IsOpen<Dialog_MessageBox>());
        Assert.Single(Messages.Shown);
    }

    [Fact]
    public void MakeDefaultTellsWhenTheFileCouldNotBeWritten()
    {
        StartGame();
        // A plain file now sits at the folder path, so the defaults file cannot be written under
        // it.
        File.WriteAllText(DefaultsFile.FolderPath, "");
        Inspect(Build(ThingDefOf.Shelf));
        Menu(MakeShelves);
        Assert.Equal(new[] { "The defaults file could not be written, so this default lasts only until you quit. See the log for details." },
            Messages.Shown);
        Assert.Equal(StoragePriority.Preferred, Blueprint(ThingDefOf.Shelf).settings.Priority);
    }

    [Fact]
    public void SwitchesOffLeaveTheGamesSettings()
    {
        StartGame();
        Saved(DefaultsKeys.ForStorage(ThingDefOf.Shelf), StoragePriority.Critical);
        Saved(DefaultsKeys.Stockpile, StoragePriority.Critical);
        // The switches are changed on the live settings object, so each change takes effect for
        // the next zone or blueprint placed.
        var settings = IxviVelMod.Settings;

        // Each of the two switches covers only its own kind: turning off stockpile defaults leaves
        // shelf blueprints on their saved Critical.
        settings.stockpileDefaults = false;
        var zone = Zone(new Designator_ZoneAddStockpile_Resources());
        Assert.Equal(StoragePriority.Normal, zone.settings.Priority);
        Assert.Contains("[tip] Stockpile defaults are switched off in the mod settings, so new stockpile zones start with the game's settings.",
            Inspect(zone));
        Assert.Equal(StoragePriority.Critical, Blueprint(ThingDefOf.Shelf).settings.Priority);

        settings.stockpileDefaults = true;
        settings.storageDefaults = false;
        var shelf = Blueprint(ThingDefOf.Shelf);
        Assert.Equal(StoragePriority.Preferred, shelf.settings.Priority);
        Assert.Contains("[tip] Storage building defaults are switched off in the mod settings, so new shelves start with the game's settings.",
            Inspect(shelf));
        Assert.Equal(StoragePriority.Critical, Zone(new Designator_ZoneAddStockpile_Resources()).settings.Priority);

        settings.storageDefaults = true;
        // The main switch overrides both kind switches even while they are on, and it also hides
        // the Defaults button.
        settings.enabled = false;
        Assert.Equal(StoragePriority.Preferred, Blueprint(ThingDefOf.Shelf).settings.Priority);
        Assert.Equal(StoragePriority.Normal, Zone(new Designator_ZoneAddStockpile_Resources()).settings.Priority);
        Assert.DoesNotContain("[button] Defaults", Inspect(shelf));
    }

    [Fact]
    public void EntriesWithNothingToActOnAreGreyedAndTheButtonTellsWhatNewOnesGet()
    {
        StartGame();
        var tab = Inspect(Build(ThingDefOf.Shelf));
        Assert.Contains("[button] Defaults", tab);
        Assert.Contains("[tip] New shelves start with the game's settings. Click to make these settings the default.", tab);
        var menu = Click("Defaults");
        After(menu, "[option, disabled] Load your default", "[tip] You have no saved default for shelves.");
        After(menu, "[option, disabled] " + ForgetShelves, "[tip] You have no saved default for shelves.");

        // Clearing the window stack closes the open menu and the inspect window, so the next
        // Inspect adds a fresh window.
        Find.WindowStack.Clear();
        Inspect(Zone(new Designator_ZoneAddStockpile_Resources()));
        menu = Click("Defaults");
        // Zones look at every stockpile type, so the tip speaks of types rather than of one
        // building.
        After(menu, "[option, disabled] Load your default", "[tip] No stockpile type has a saved default yet.");
        Assert.Contains("[option, disabled] Forget your default", menu);
        Assert.Contains("[tip] New stockpile zones start with the game's settings. Click to make this zone's settings the default for a type of stockpile.", menu);

        Find.WindowStack.Clear();
        // A hopper frame shows the Defaults control as the MakeDefault image instead of a text
        // button, and clicking it opens the menu with the hopper's entries.
        tab = Inspect(GenConstruct.MakeFrame(Blueprint(ThingDefOf.Hopper)));
        Assert.Contains("[image] MakeDefault", tab);
        Assert.Contains("[tip] New hoppers start with the game's settings. Click to make these settings the default.", tab);
        Click("MakeDefault");
        Click("Make this the default for new hoppers");
        Assert.Contains("[tip] New hoppers start with your default. Click to save, load or forget it.", StandInScreen.Frame());
    }
}
