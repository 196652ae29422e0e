// Stand-in for the game: its start. Loads a mod folder the way the game does (About, Keyed strings, textures,
// the assemblies in Assemblies/), makes the game's defs, constructs the mod's Mod classes, binds the DefOf fields and
// runs every [StaticConstructorOnStartup] class; then starts a small game when asked.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml;
using RimWorld;

namespace Verse
{
    public static class StandInHost
    {
        public const string CorePackageId = "Ludeon.RimWorld";

        // The folder holding About/About.xml, looked for upwards from the given folder.
        public static string FindModFolder(string from)
        {
            for (var dir = new DirectoryInfo(from); dir != null; dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "About", "About.xml"))) return dir.FullName;
            throw new DirectoryNotFoundException("No mod folder with About/About.xml above " + from);
        }

        // Starts the game with the mod in modFolder and the other active mods (DLCs among them) the host names.
        // addDefs runs after the game's own defs are made, for what other loaded mods add.
        public static ModContentPack Start(string modFolder, IEnumerable<ModMetaData> otherActiveMods = null, Action addDefs = null)
        {
            Current.ProgramState = ProgramState.Entry;
            var about = new XmlDocument();
            about.Load(Path.Combine(modFolder, "About", "About.xml"));
            var content = new ModContentPack
            {
                RootDir = modFolder,
                PackageId = about.DocumentElement["packageId"].InnerText,
                Name = about.DocumentElement["name"].InnerText,
            };
            var active = new List<ModMetaData> { new ModMetaData { PackageId = CorePackageId, Name = "Core" } };
            active.AddRange(otherActiveMods ?? Enumerable.Empty<ModMetaData>());
            active.Add(new ModMetaData { PackageId = content.PackageId, Name = content.Name, RootDir = modFolder });
            ModLister.SetActive(active);
            LoadedModManager.RunningMods.Add(content);

            var assemblies = Path.Combine(modFolder, "Assemblies");
            if (Directory.Exists(assemblies))
                foreach (var file in Directory.GetFiles(assemblies, "*.dll").OrderBy(f => f, StringComparer.Ordinal))
                    content.assemblies.Add(LoadAssembly(file));
            foreach (var type in ModTypes(content).Where(t => typeof(Mod).IsAssignableFrom(t) && !t.IsAbstract))
                LoadedModManager.ModHandles.Add((Mod)Activator.CreateInstance(type, content));

            LanguageDatabase.LoadKeyedFolder(Path.Combine(modFolder, "Languages", "English", "Keyed"));
            StandInDefs.AddAll();
            addDefs?.Invoke();
            var core = new ModContentPack { RootDir = "Core", PackageId = CorePackageId, Name = "Core", official = true };
            foreach (var def in DefDatabase<ThingDef>.AllDefsListForReading) def.modContentPack ??= core;
            DefOfHelper.BindDefsOfAll();

            foreach (var type in ModTypes(content).Where(t => t.IsDefined(typeof(StaticConstructorOnStartup), false)))
                RuntimeHelpers.RunClassConstructor(type.TypeHandle);
            return content;
        }

        // An assembly already loaded under the same name is used as it is, so the host and the mod share one copy.
        static Assembly LoadAssembly(string file)
        {
            var name = AssemblyName.GetAssemblyName(file);
            var loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name.Name);
            if (loaded != null) return loaded;
            try { return Assembly.Load(name); }
            catch (FileNotFoundException) { return Assembly.LoadFrom(file); }
        }

        static IEnumerable<Type> ModTypes(ModContentPack content) => content.assemblies.SelectMany(a => a.GetTypes());

        // Starts a new game on one small map, with the player's colony, a hostile and a neutral faction.
        public static Game StartGame()
        {
            Current.ProgramState = ProgramState.MapInitializing;
            var game = new Game();
            Current.Game = game;
            game.factionManager.AllFactions.Add(new Faction { Name = "Colony", IsPlayer = true });
            game.factionManager.AllFactions.Add(new Faction { Name = "Raiders", HostileToPlayer = true });
            game.factionManager.AllFactions.Add(new Faction { Name = "Traders" });
            var map = new Map();
            MapGenerator.mapBeingGenerated = map;
            game.Maps.Add(map);
            MapGenerator.mapBeingGenerated = null;
            LongEventHandler.QueueLongEvent(game.FinalizeInit, "Play", false, null);
            return game;
        }

        // Makes a pawn of a race and faction, standing at a cell of the current map.
        public static Pawn SpawnPawn(ThingDef race, Faction faction, IntVec3 cell)
        {
            var pawn = (Pawn)ThingMaker.MakeThing(race);
            pawn.SetFaction(faction);
            GenSpawn.Spawn(pawn, cell, Find.CurrentMap);
            return pawn;
        }
    }
}
