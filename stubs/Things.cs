// Stand-in for the game: things, comps, forbidding, storage buildings, blueprints, frames, zones and zone designators.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;
using UnityEngine;

namespace Verse
{
    public struct IntVec3 : IEquatable<IntVec3>
    {
        public int x;
        public int y;
        public int z;

        public IntVec3(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }

        public static IntVec3 Invalid => new IntVec3(-1000, -1000, -1000);

        public bool InBounds(Map map) => x >= 0 && z >= 0 && x < map.Size.x && z < map.Size.z;

        public static bool operator ==(IntVec3 a, IntVec3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(IntVec3 a, IntVec3 b) => !(a == b);
        public bool Equals(IntVec3 other) => this == other;
        public override bool Equals(object obj) => obj is IntVec3 v && this == v;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => "(" + x + ", " + y + ", " + z + ")";
    }

    public class Thing
    {
        public ThingDef def;
        public int thingIDNumber;
        public int HitPoints;
        private IntVec3 positionInt = IntVec3.Invalid;
        private Map mapInt;
        private bool destroyed;
        protected Faction factionInt;
        public Thing holder;

        private static int nextId;

        public virtual int MaxHitPoints => def.maxHitPoints;
        public IntVec3 Position { get => positionInt; set => positionInt = value; }
        public Map Map => mapInt;
        public bool Spawned => mapInt != null;
        public bool Destroyed => destroyed;
        public Faction Faction => factionInt;
        public virtual string Label => def.label;
        public TaggedString LabelCap => Label.CapitalizeFirst();

        // The map and position of this thing or of whatever holds it.
        public Map MapHeld => Spawned ? Map : holder?.MapHeld;
        public IntVec3 PositionHeld => Spawned ? Position : holder?.PositionHeld ?? IntVec3.Invalid;

        public virtual void SetFaction(Faction newFaction) => factionInt = newFaction;

        public virtual void PostMake()
        {
            thingIDNumber = ++nextId;
            HitPoints = MaxHitPoints;
        }

        public virtual void SpawnSetup(Map map)
        {
            mapInt = map;
            holder = null;
            map.listerThings.Add(this);
        }

        public virtual void DeSpawn()
        {
            mapInt?.listerThings.Remove(this);
            mapInt = null;
        }

        public virtual void Destroy()
        {
            if (Spawned) DeSpawn();
            destroyed = true;
        }

        public virtual void Kill(DamageInfo? dinfo = null, Hediff exactCulprit = null) => Destroy();

        public override string ToString() => def.defName + thingIDNumber;
    }

    public abstract class ThingComp
    {
        public ThingWithComps parent;
    }

    public class ThingWithComps : Thing
    {
        private readonly List<ThingComp> comps = new List<ThingComp>();

        public T GetComp<T>() where T : ThingComp => comps.OfType<T>().FirstOrDefault();

        /// <summary>
        /// Comps here are fixed: every item gets CompForbiddable, and every def with quality gets
        /// CompQuality. RimWorld instead builds a thing's comps from its def's comp list.
        /// </summary>
        public override void PostMake()
        {
            base.PostMake();
            if (def.category == ThingCategory.Item) comps.Add(new CompForbiddable { parent = this });
            if (def.hasQuality) comps.Add(new CompQuality { parent = this });
        }
    }

    public static class ThingMaker
    {
        public static Thing MakeThing(ThingDef def)
        {
            var thing = (Thing)Activator.CreateInstance(def.thingClass);
            thing.def = def;
            thing.PostMake();
            return thing;
        }
    }

    public static class GenSpawn
    {
        public static Thing Spawn(Thing thing, IntVec3 loc, Map map)
        {
            thing.Position = loc;
            thing.SpawnSetup(map);
            return thing;
        }
    }

    public static class GenPlace
    {
        // Spawns a thing that was held by something at that place; forbidden when asked, as a drop by the game is.
        public static void PlaceDropped(Thing thing, IntVec3 loc, Map map, bool forbid)
        {
            GenSpawn.Spawn(thing, loc, map);
            if (forbid) thing.SetForbidden(true, false);
        }
    }

    public class Building : ThingWithComps
    {
    }

    public abstract class Zone
    {
        public string label;
        public Map Map;
        public List<IntVec3> cells = new List<IntVec3>();

        public override string ToString() => label;
    }

    public class ZoneManager
    {
        public readonly List<Zone> AllZones = new List<Zone>();
        public Map map;
        private int next = 1;

        public void RegisterZone(Zone zone)
        {
            zone.Map = map;
            AllZones.Add(zone);
        }

        /// <summary>
        /// This counter only grows, so a freed number is never reused. RimWorld's NewZoneName picks
        /// the lowest number that no existing zone label uses.
        /// </summary>
        public string NewZoneName(string baseName) => baseName + " " + next++;
    }

    public abstract class Designator
    {
        public virtual void DesignateSingleCell(IntVec3 c) => DesignateMultiCell(new[] { c });

        public virtual void DesignateMultiCell(IEnumerable<IntVec3> cells)
        {
            foreach (var c in cells) DesignateSingleCell(c);
        }
    }

    public abstract class Designator_Zone : Designator
    {
    }
}

namespace RimWorld
{
    /// <summary>
    /// In this stub the Forbidden setter only stores the flag. In RimWorld it also notifies the
    /// map's haulables lister when the parent is spawned.
    /// </summary>
    public class CompForbiddable : ThingComp
    {
        private bool forbiddenInt;

        public bool Forbidden
        {
            get => forbiddenInt;
            set
            {
                if (value == forbiddenInt) return;
                forbiddenInt = value;
            }
        }
    }

    public class CompQuality : ThingComp
    {
        public QualityCategory Quality = QualityCategory.Normal;
    }

    public static partial class QualityUtility
    {
        public static bool TryGetQuality(this Thing t, out QualityCategory qc)
        {
            var comp = (t as ThingWithComps)?.GetComp<CompQuality>();
            qc = comp?.Quality ?? QualityCategory.Normal;
            return comp != null;
        }
    }

    public static class ForbidUtility
    {
        public static void SetForbidden(this Thing t, bool value, bool warnOnFail = true)
        {
            var comp = (t as ThingWithComps)?.GetComp<CompForbiddable>();
            if (comp == null)
            {
                if (warnOnFail) Log.Warning("Tried to set forbidden on non-forbiddable " + t);
                return;
            }
            comp.Forbidden = value;
        }

        public static bool IsForbidden(this Thing t) => (t as ThingWithComps)?.GetComp<CompForbiddable>()?.Forbidden ?? false;
    }

    public class Apparel : ThingWithComps
    {
        public bool WornByCorpse;
    }

    public class Building_Storage : Building, IStoreSettingsParent, IStorageGroupMember
    {
        public StorageSettings settings;

        public StorageGroup Group { get; set; }

        public bool StorageTabVisible => true;
        public StorageSettings GetStoreSettings() => Group != null ? Group.settings : settings;
        public StorageSettings GetParentStoreSettings() => def.building.fixedStorageSettings;

        public override void PostMake()
        {
            base.PostMake();
            settings = new StorageSettings(this);
            if (def.building.defaultStorageSettings != null) settings.CopyFrom(def.building.defaultStorageSettings);
        }
    }

    public abstract class Blueprint : ThingWithComps
    {
    }

    public class Blueprint_Build : Blueprint
    {
        public ThingDef BuildDef => def.entityDefToBuild;
    }

    public class Blueprint_Storage : Blueprint_Build, IStoreSettingsParent
    {
        public StorageSettings settings;

        public bool StorageTabVisible => true;
        public StorageSettings GetStoreSettings() => settings;
        public StorageSettings GetParentStoreSettings() => BuildDef.building.fixedStorageSettings;

        public override void PostMake()
        {
            base.PostMake();
            settings = new StorageSettings(this);
            if (BuildDef.building.defaultStorageSettings != null) settings.CopyFrom(BuildDef.building.defaultStorageSettings);
        }
    }

    // A building under construction; a storage building's frame carries the settings its blueprint had.
    public class Frame : Building, IStoreSettingsParent
    {
        public StorageSettings storageSettings;

        public ThingDef BuildDef => def.entityDefToBuild;

        public bool StorageTabVisible => storageSettings != null;
        public StorageSettings GetStoreSettings() => storageSettings;
        public StorageSettings GetParentStoreSettings() => BuildDef.building?.fixedStorageSettings;
    }

    public static class GenConstruct
    {
        public static Blueprint_Build PlaceBlueprintForBuild(ThingDef sourceDef, IntVec3 center, Map map, Faction faction)
        {
            var blueprint = (Blueprint_Build)ThingMaker.MakeThing(sourceDef.blueprintDef);
            blueprint.SetFaction(faction);
            GenSpawn.Spawn(blueprint, center, map);
            return blueprint;
        }

        // Construction starts: the blueprint becomes a frame, keeping its storage settings.
        public static Frame MakeFrame(Blueprint_Build blueprint)
        {
            var frame = (Frame)ThingMaker.MakeThing(blueprint.BuildDef.frameDef);
            if (blueprint is Blueprint_Storage storage)
            {
                frame.storageSettings = new StorageSettings(frame);
                frame.storageSettings.CopyFrom(storage.settings);
            }
            var map = blueprint.Map;
            var pos = blueprint.Position;
            blueprint.Destroy();
            GenSpawn.Spawn(frame, pos, map);
            return frame;
        }

        // Construction ends: the building takes the frame's storage settings.
        public static Thing CompleteConstruction(Frame frame)
        {
            var building = ThingMaker.MakeThing(frame.BuildDef);
            if (building is Building_Storage storage && frame.storageSettings != null) storage.settings.CopyFrom(frame.storageSettings);
            var map = frame.Map;
            var pos = frame.Position;
            frame.Destroy();
            GenSpawn.Spawn(building, pos, map);
            return building;
        }
    }

    public class Zone_Stockpile : Zone, IStoreSettingsParent
    {
        public StorageSettings settings;

        public Zone_Stockpile(StorageSettingsPreset preset, ZoneManager zoneManager)
        {
            settings = new StorageSettings(this);
            settings.SetFromPreset(preset);
            label = zoneManager.NewZoneName(preset == StorageSettingsPreset.DumpingStockpile ? "Dumping stockpile zone" : "Stockpile zone");
        }

        public bool StorageTabVisible => true;
        public StorageSettings GetStoreSettings() => settings;
        public StorageSettings GetParentStoreSettings() => StorageSettings.EverStorableFixedSettings();
    }

    public abstract class Designator_ZoneAdd : Designator_Zone
    {
        protected virtual string NewZoneLabel => "Zone";

        protected abstract Zone MakeNewZone();

        // Makes a new zone over the cells, as a drag of the zone designator does, and selects it.
        public override void DesignateMultiCell(IEnumerable<IntVec3> cells)
        {
            var zone = MakeNewZone();
            zone.cells.AddRange(cells);
            Find.CurrentMap.zoneManager.RegisterZone(zone);
            Find.Selector.Select(zone);
        }

        public override void DesignateSingleCell(IntVec3 c) => DesignateMultiCell(new[] { c });
    }

    public class Designator_ZoneAddStockpile : Designator_ZoneAdd
    {
        protected StorageSettingsPreset preset;

        protected override string NewZoneLabel => preset == StorageSettingsPreset.DumpingStockpile ? "dumping stockpile" : "stockpile";

        protected override Zone MakeNewZone() => new Zone_Stockpile(preset, Find.CurrentMap.zoneManager);
    }

    public class Designator_ZoneAddStockpile_Resources : Designator_ZoneAddStockpile
    {
        public Designator_ZoneAddStockpile_Resources() { preset = StorageSettingsPreset.DefaultStockpile; }
    }

    public class Designator_ZoneAddStockpile_Dumping : Designator_ZoneAddStockpile
    {
        public Designator_ZoneAddStockpile_Dumping() { preset = StorageSettingsPreset.DumpingStockpile; }
    }

    public class Designator_ZoneAddStockpile_Expand : Designator_ZoneAddStockpile
    {
        public Designator_ZoneAddStockpile_Expand() { preset = StorageSettingsPreset.DefaultStockpile; }
    }
}
