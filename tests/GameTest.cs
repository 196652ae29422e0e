using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IxviVel;
using RimWorld;
using Verse;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxviVel.Tests;

// A zone designator another mod adds, as such a mod would.
public class Designator_ZoneAddShed : Designator_ZoneAddStockpile
{
    public Designator_ZoneAddShed() { preset = StorageSettingsPreset.DefaultStockpile; }

    protected override string NewZoneLabel => "shed";
}

// The base of every test: the stand-in game started once with this repo as the mod, and for each test its own config
// folder, a clean library, default settings and an empty screen.
public abstract class GameTest : IDisposable
{
    // Two of the listed overlapping mods are loaded in every test run.
    public static readonly string[] LoadedOverlaps = { OverlapWarnings.DefaultIngredientRadius, OverlapWarnings.AllowEverything };

    static ModContentPack content;
    protected readonly string ConfigFolder;

    protected GameTest()
    {
        ConfigFolder = Path.Combine(Path.GetTempPath(), "ixvivel-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(ConfigFolder);
        Environment.SetEnvironmentVariable("RIMWORLD_CONFIG_DIR", ConfigFolder);
        content ??= StandInHost.Start(StandInHost.FindModFolder(AppContext.BaseDirectory),
            LoadedOverlaps.Select(id => new ModMetaData { PackageId = id, Name = id }),
            () => DefDatabase<DesignationCategoryDef>.GetNamed("Zone").resolvedDesignators.Add(new Designator_ZoneAddShed()));
        DefaultsLibrary.InstallLoadForTests(new LoadResult(), false);
        IxviVelMod.Settings.Reset();
        ForbidWaitList.Clear();
        Current.Game = null;
        Current.ProgramState = ProgramState.Entry;
        Find.WindowStack.Clear();
        Find.Selector.ClearSelection();
        StandInScreen.ClearClicks();
        Messages.Shown.Clear();
        Log.Messages.Clear();
    }

    protected static ModContentPack Content => content;

    protected static IxviVelMod Mod => LoadedModManager.ModHandles.OfType<IxviVelMod>().Single();

    // Starts a game and clears what its start put on the screen.
    protected static Map StartGame()
    {
        StandInHost.StartGame();
        Find.WindowStack.Clear();
        return Find.CurrentMap;
    }

    // Opens the mod settings window and draws it.
    protected static List<string> OpenSettings()
    {
        Find.WindowStack.Add(new Dialog_ModSettings(Mod));
        return StandInScreen.Frame();
    }

    // Clicks a caption on the next frame, draws it, and draws once more so what the click opened shows.
    protected static List<string> Click(string caption, int occurrence = 0)
    {
        StandInScreen.Click(caption, occurrence);
        StandInScreen.Frame();
        return StandInScreen.Frame();
    }

    public void Dispose()
    {
        try { Directory.Delete(ConfigFolder, true); }
        catch (IOException) { }
    }
}
