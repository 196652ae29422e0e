// The start: plays the game's part. Loads this repo as a mod through the stand-in game, shows the mod settings
// window as text, then starts a small game and shows a shelf's storage tab.
using System;
using System.IO;
using System.Linq;
using RimWorld;
using Verse;

var config = Path.Combine(Path.GetTempPath(), "ixvivel-example-" + Guid.NewGuid().ToString("N"));
Environment.SetEnvironmentVariable("RIMWORLD_CONFIG_DIR", config);

var content = StandInHost.Start(StandInHost.FindModFolder(AppContext.BaseDirectory));
var mod = LoadedModManager.ModHandles.Single(m => m.Content == content);

Console.WriteLine();
Console.WriteLine("---- Mod settings ----");
var settingsWindow = new Dialog_ModSettings(mod);
Find.WindowStack.Add(settingsWindow);
Console.WriteLine(string.Join("\n", StandInScreen.Frame()));
settingsWindow.Close();

StandInHost.StartGame();
Find.WindowStack.Clear();
var blueprint = GenConstruct.PlaceBlueprintForBuild(ThingDefOf.Shelf, new IntVec3(10, 0, 10), Find.CurrentMap, Faction.OfPlayer);
var shelf = GenConstruct.CompleteConstruction(GenConstruct.MakeFrame(blueprint));
Find.Selector.Select(shelf);
Find.WindowStack.Add(new MainTabWindow_Inspect());
Console.WriteLine();
Console.WriteLine("---- A shelf's storage tab ----");
Console.WriteLine(string.Join("\n", StandInScreen.Frame()));

Directory.Delete(config, true);
return Log.Messages.Any(m => m.StartsWith("Error:")) ? 1 : 0;
