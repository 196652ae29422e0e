// Stand-in for the game: defs, the def database, DefOf classes and the def types src reads.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;

namespace Verse
{
    public class Def
    {
        public string defName;
        public string label;
        public string description;
        public ModContentPack modContentPack;

        public TaggedString LabelCap => label.CapitalizeFirst();

        public override string ToString() => defName;
    }

    public static class DefDatabase<T> where T : Def
    {
        static readonly List<T> defs = new List<T>();
        static readonly Dictionary<string, T> byName = new Dictionary<string, T>();

        public static List<T> AllDefsListForReading => defs;

        public static void Add(T def)
        {
            if (byName.ContainsKey(def.defName)) defs.Remove(byName[def.defName]);
            byName[def.defName] = def;
            defs.Add(def);
        }

        public static T GetNamedSilentFail(string defName)
            => defName != null && byName.TryGetValue(defName, out var def) ? def : null;

        public static T GetNamed(string defName, bool errorOnFail = true)
        {
            var def = GetNamedSilentFail(defName);
            if (def == null && errorOnFail) Log.Error("Failed to find " + typeof(T).Name + " named " + defName);
            return def;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class MayRequireAttribute : Attribute
    {
        public string modId;
        public MayRequireAttribute(string modId) { this.modId = modId; }
    }

    public enum ThingCategory { None, Pawn, Item, Building, Ethereal }

    public class ThingCategoryDef : Def
    {
        public ThingCategoryDef parent;
        public List<ThingCategoryDef> childCategories = new List<ThingCategoryDef>();
        public List<ThingDef> childThingDefs = new List<ThingDef>();
        public List<SpecialThingFilterDef> childSpecialFilters = new List<SpecialThingFilterDef>();

        public IEnumerable<ThingDef> DescendantThingDefs
            => childThingDefs.Concat(childCategories.SelectMany(c => c.DescendantThingDefs)).Distinct();
    }

    public class SpecialThingFilterDef : Def
    {
        public ThingCategoryDef parentCategory;
        public bool allowedByDefault = true;
        public bool configurable = true;
        public Func<Thing, bool> matches = t => false;

        public bool Matches(Thing t) => matches(t);
    }

    public class BuildingProperties
    {
        public Type blueprintClass = typeof(Blueprint_Build);
        public StorageSettings fixedStorageSettings;
        public StorageSettings defaultStorageSettings;
        public bool isHopper;
    }

    public class RaceProperties
    {
        public bool humanlike;
        public ThingDef corpseDef;

        /// <summary>
        /// Every race that is not humanlike counts as an animal here, mechanoids included; in the
        /// game, a race that is neither humanlike nor an animal also exists.
        /// </summary>
        public bool Animal => !humanlike;
    }

    public class ThingDef : Def
    {
        public Type thingClass = typeof(ThingWithComps);
        public ThingCategory category = ThingCategory.Item;
        public List<ThingCategoryDef> thingCategories = new List<ThingCategoryDef>();
        public BuildingProperties building;
        public RaceProperties race;
        public bool useHitPoints = true;
        public int maxHitPoints = 100;
        public bool hasQuality;
        public bool ingestible;
        public bool Minifiable;
        public ThingDef blueprintDef;
        public ThingDef frameDef;
        public ThingDef entityDefToBuild;

        public bool IsIngestible => ingestible;

        public bool EverStorable(bool willMinifyIfPossible)
        {
            if (category == ThingCategory.Item) return thingCategories.Count > 0;
            return willMinifyIfPossible && Minifiable;
        }
    }
}

namespace RimWorld
{
    [AttributeUsage(AttributeTargets.Class)]
    public class DefOf : Attribute
    {
    }

    public static class DefOfHelper
    {
        // Binds every static def field of every [DefOf] class to the def of the same name, if loaded.
        public static void BindDefsOfAll()
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (System.Reflection.ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var type in types.Where(t => t.IsDefined(typeof(DefOf), false)))
                    foreach (var field in type.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
                    {
                        if (!typeof(Def).IsAssignableFrom(field.FieldType)) continue;
                        var db = typeof(DefDatabase<>).MakeGenericType(field.FieldType);
                        var def = db.GetMethod("GetNamedSilentFail").Invoke(null, new object[] { field.Name });
                        // A field marked MayRequire is left null without an error whether or not
                        // the mod it names is active; the game excuses a missing def only when
                        // that mod is inactive and logs an error when the mod is active but the
                        // def is missing.
                        if (def == null && !field.IsDefined(typeof(MayRequireAttribute), false))
                            Log.Error("DefOf field " + type.Name + "." + field.Name + " found no def.");
                        field.SetValue(null, def);
                    }
            }
        }
    }

    public class MessageTypeDef : Def
    {
    }

    public class DesignationCategoryDef : Def
    {
        public List<Designator> resolvedDesignators = new List<Designator>();

        public List<Designator> AllResolvedDesignators => resolvedDesignators;
    }

    [DefOf]
    public static class ThingCategoryDefOf
    {
        public static ThingCategoryDef Root;
        public static ThingCategoryDef Foods;
        public static ThingCategoryDef Manufactured;
        public static ThingCategoryDef ResourcesRaw;
        public static ThingCategoryDef Weapons;
        public static ThingCategoryDef Apparel;
        public static ThingCategoryDef Corpses;
        public static ThingCategoryDef CorpsesHumanlike;
        public static ThingCategoryDef CorpsesAnimal;
    }

    [DefOf]
    public static class ThingDefOf
    {
        public static ThingDef MealSimple;
        public static ThingDef Kibble;
        public static ThingDef Steel;
        public static ThingDef WoodLog;
        public static ThingDef Cloth;
        public static ThingDef ComponentIndustrial;
        public static ThingDef Gun_Revolver;
        public static ThingDef MeleeWeapon_Knife;
        public static ThingDef Apparel_Parka;
        public static ThingDef Apparel_Pants;
        public static ThingDef Human;
        public static ThingDef Muffalo;
        public static ThingDef Corpse_Human;
        public static ThingDef Shelf;
        public static ThingDef ShelfSmall;
        public static ThingDef Hopper;
        public static ThingDef EquipmentRack;
        [MayRequire("Ludeon.RimWorld.Biotech")] public static ThingDef GeneBank;
        [MayRequire("Ludeon.RimWorld.Biotech")] public static ThingDef Genepack;
    }

    [DefOf]
    public static class SpecialThingFilterDefOf
    {
        public static SpecialThingFilterDef AllowFresh;
        public static SpecialThingFilterDef AllowDeadmansApparel;
        public static SpecialThingFilterDef AllowNonDeadmansApparel;
        [MayRequire("Ludeon.RimWorld.Ideology")] public static SpecialThingFilterDef AllowVegetarian;
        [MayRequire("Ludeon.RimWorld.Ideology")] public static SpecialThingFilterDef AllowCarnivore;
        [MayRequire("Ludeon.RimWorld.Ideology")] public static SpecialThingFilterDef AllowCannibal;
        [MayRequire("Ludeon.RimWorld.Ideology")] public static SpecialThingFilterDef AllowInsectMeat;
    }

    [DefOf]
    public static class MessageTypeDefOf
    {
        public static MessageTypeDef NeutralEvent;
        public static MessageTypeDef RejectInput;
        public static MessageTypeDef TaskCompletion;
    }
}
