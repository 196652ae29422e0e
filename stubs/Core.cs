// Stand-in for the game: the log, the running game and its maps, ticks, long events, mods and content.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RimWorld;
using UnityEngine;

namespace Verse
{
    public static class Log
    {
        public static readonly List<string> Messages = new List<string>();

        public static void Message(string text) => Write(text);
        public static void Warning(string text) => Write("Warning: " + text);
        public static void Error(string text) => Write("Error: " + text);

        private static void Write(string line)
        {
            lock (Messages) Messages.Add(line);
            Console.WriteLine(line);
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartup : Attribute
    {
    }

    public static class GenFilePaths
    {
        // The game's config folder; RIMWORLD_CONFIG_DIR points it at a folder of the host's choosing.
        public static string ConfigFolderPath
            => Environment.GetEnvironmentVariable("RIMWORLD_CONFIG_DIR")
               ?? Path.Combine(Path.GetTempPath(), "RimWorldStandIn", "Config");
    }

    public enum ProgramState { Entry, MapInitializing, Playing }

    public static class Current
    {
        public static Game Game;
        public static ProgramState ProgramState;
    }

    public static class Find
    {
        public static readonly WindowStack WindowStack = new WindowStack();
        public static readonly Selector Selector = new Selector();
        public static readonly LanguageWorker ActiveLanguageWorker = new LanguageWorker_English();

        public static Game Game => Current.Game;
        public static List<Map> Maps => Current.Game.Maps;
        public static Map CurrentMap => Current.Game?.CurrentMap;
        public static TickManager TickManager => Current.Game.tickManager;
        public static FactionManager FactionManager => Current.Game.factionManager;
        public static HiddenItemsManager HiddenItemsManager => Current.Game.hiddenItemsManager;
    }

    public class Game
    {
        public readonly List<Map> Maps = new List<Map>();
        public TickManager tickManager = new TickManager();
        public FactionManager factionManager = new FactionManager();
        public HiddenItemsManager hiddenItemsManager = new HiddenItemsManager();

        /// <summary>
        /// The first map stands for the current one here; the game tracks which map is being shown.
        /// </summary>
        public Map CurrentMap => Maps.FirstOrDefault();

        // The last step of starting or loading a game: the game is now being played.
        public void FinalizeInit()
        {
            Current.ProgramState = ProgramState.Playing;
        }
    }

    public class TickManager
    {
        private int ticksGameInt;

        public int TicksGame => ticksGameInt;

        /// <summary>
        /// Only the tick counter and each map's counter advance here; the game's tick runs far more
        /// of the simulation.
        /// </summary>
        public void DoSingleTick()
        {
            ticksGameInt++;
            foreach (var map in Find.Maps.ToList()) map.MapPostTick();
        }
    }

    public class ListerThings
    {
        public readonly List<Thing> AllThings = new List<Thing>();

        public void Add(Thing t) => AllThings.Add(t);
        public void Remove(Thing t) => AllThings.Remove(t);
    }

    public class MapPawns
    {
        private readonly Map map;

        public MapPawns(Map map) { this.map = map; }

        public IEnumerable<Pawn> AllPawnsSpawned => map.listerThings.AllThings.OfType<Pawn>();
    }

    public class Area_Home
    {
        private readonly HashSet<IntVec3> cells = new HashSet<IntVec3>();

        public bool this[IntVec3 c]
        {
            get => cells.Contains(c);
            set { if (value) cells.Add(c); else cells.Remove(c); }
        }
    }

    public class AreaManager
    {
        public Area_Home Home = new Area_Home();
    }

    public class Map
    {
        public IntVec3 Size = new IntVec3(50, 1, 50);
        public ListerThings listerThings = new ListerThings();
        public AreaManager areaManager = new AreaManager();
        public ZoneManager zoneManager = new ZoneManager();
        public MapPawns mapPawns;
        public int mapTicks;

        public Map()
        {
            mapPawns = new MapPawns(this);
            zoneManager.map = this;
        }

        public void MapPostTick()
        {
            mapTicks++;
        }
    }

    public static class MapGenerator
    {
        public static Map mapBeingGenerated;
    }

    public static class LongEventHandler
    {
        private static bool running;
        private static readonly List<Action> toExecuteWhenFinished = new List<Action>();

        /// <summary>
        /// The action runs at once on the calling thread here, and textKey and doAsynchronously are
        /// ignored; the game queues the action and may run it asynchronously.
        /// </summary>
        public static void QueueLongEvent(Action action, string textKey, bool doAsynchronously, Action<Exception> exceptionHandler)
        {
            running = true;
            try { action(); }
            catch (Exception e)
            {
                if (exceptionHandler == null) throw;
                exceptionHandler(e);
            }
            finally { running = false; }
            var queued = toExecuteWhenFinished.ToList();
            toExecuteWhenFinished.Clear();
            foreach (var a in queued) a();
        }

        public static void ExecuteWhenFinished(Action action)
        {
            if (running) toExecuteWhenFinished.Add(action);
            else action();
        }
    }

    public class ModMetaData
    {
        public string PackageId;
        public string Name;
        public string RootDir;

        public override string ToString() => PackageId;
    }

    public static class ModLister
    {
        private static readonly List<ModMetaData> activeMods = new List<ModMetaData>();

        public static void SetActive(IEnumerable<ModMetaData> mods)
        {
            activeMods.Clear();
            activeMods.AddRange(mods);
        }

        public static ModMetaData GetActiveModWithIdentifier(string identifier, bool ignorePostfix = false)
            => activeMods.FirstOrDefault(m => string.Equals(m.PackageId, identifier, StringComparison.OrdinalIgnoreCase));
    }

    public static class ModsConfig
    {
        public static bool IsActive(string id) => ModLister.GetActiveModWithIdentifier(id) != null;
        public static bool IdeologyActive => IsActive("Ludeon.RimWorld.Ideology");
    }

    public class ModContentPack
    {
        public string RootDir;
        public string PackageId;
        public string Name;
        public bool official;
        public List<System.Reflection.Assembly> assemblies = new List<System.Reflection.Assembly>();

        public string FolderName => Path.GetFileName(RootDir.TrimEnd('/', '\\'));
        public bool IsOfficialMod => official;
    }

    public static partial class LoadedModManager
    {
        public static readonly List<ModContentPack> RunningMods = new List<ModContentPack>();
        public static readonly List<Mod> ModHandles = new List<Mod>();
    }

    public static class ContentFinder<T> where T : class
    {
        private static readonly Dictionary<string, T> loaded = new Dictionary<string, T>();

        // Finds Textures/<itemPath>.png in the running mods, last loaded first.
        public static T Get(string itemPath, bool reportFailure = true)
        {
            if (loaded.TryGetValue(itemPath, out var found)) return found;
            foreach (var mod in Enumerable.Reverse(LoadedModManager.RunningMods))
            {
                var file = Path.Combine(mod.RootDir, "Textures", itemPath + ".png");
                if (typeof(T) != typeof(Texture2D) || !File.Exists(file)) continue;
                var bytes = File.ReadAllBytes(file);
                int width = (bytes[16] << 24) | (bytes[17] << 16) | (bytes[18] << 8) | bytes[19];
                int height = (bytes[20] << 24) | (bytes[21] << 16) | (bytes[22] << 8) | bytes[23];
                var texture = new Texture2D(width, height) { name = Path.GetFileNameWithoutExtension(itemPath) };
                loaded[itemPath] = texture as T;
                return texture as T;
            }
            if (reportFailure) Log.Error("Could not load " + typeof(T).Name + " at " + itemPath);
            return null;
        }
    }
}
