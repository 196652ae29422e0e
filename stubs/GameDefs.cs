// Stand-in for the game: the small set of the game's own defs the stand-in plays with.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;

namespace Verse
{
    public static class StandInDefs
    {
        public const string Biotech = "Ludeon.RimWorld.Biotech";

        public static void AddAll()
        {
            var root = Category("Root", "root", null);
            var foods = Category("Foods", "foods", root);
            var manufactured = Category("Manufactured", "manufactured", root);
            var raw = Category("ResourcesRaw", "raw resources", root);
            var weapons = Category("Weapons", "weapons", root);
            var apparel = Category("Apparel", "apparel", root);
            var corpses = Category("Corpses", "corpses", root);
            var humanCorpses = Category("CorpsesHumanlike", "humanlike corpses", corpses);
            var animalCorpses = Category("CorpsesAnimal", "animal corpses", corpses);

            Item("MealSimple", "simple meal", foods).ingestible = true;
            Item("Kibble", "kibble", foods).ingestible = true;
            Item("Steel", "steel", raw);
            Item("WoodLog", "wood", raw);
            Item("Cloth", "cloth", manufactured);
            Item("ComponentIndustrial", "component", manufactured);
            var revolver = Item("Gun_Revolver", "revolver", weapons);
            revolver.hasQuality = true;
            var knife = Item("MeleeWeapon_Knife", "knife", weapons);
            knife.hasQuality = true;
            var parka = Item("Apparel_Parka", "parka", apparel);
            parka.hasQuality = true;
            parka.thingClass = typeof(Apparel);
            var pants = Item("Apparel_Pants", "pants", apparel);
            pants.hasQuality = true;
            pants.thingClass = typeof(Apparel);

            Race("Human", "human", true, humanCorpses);
            Race("Muffalo", "muffalo", false, animalCorpses);

            // This fresh filter matches every ingestible thing and never looks at rot, so a rotten
            // meal still counts as fresh here; the game's filter matches a thing by whether it has
            // started to rot.
            Special("AllowFresh", "fresh", foods, false, true, t => t.def.IsIngestible);
            Special("AllowDeadmansApparel", "deadman's apparel", apparel, true, false, t => t is Apparel a && a.WornByCorpse);
            Special("AllowNonDeadmansApparel", "non-deadman's apparel", apparel, true, true, t => t is Apparel a && !a.WornByCorpse);

            var everything = Settings(StoragePriority.Normal, root.childCategories.Where(c => c != corpses).ToArray());
            Storage("Shelf", "shelf", everything, Settings(StoragePriority.Preferred, manufactured, raw, weapons, apparel), false);
            Storage("ShelfSmall", "small shelf", everything, Settings(StoragePriority.Preferred, manufactured, raw), false);
            Storage("Hopper", "hopper", Settings(StoragePriority.Important, foods), Settings(StoragePriority.Important, foods), true);
            Storage("EquipmentRack", "equipment rack", Settings(StoragePriority.Normal, weapons), Settings(StoragePriority.Preferred, weapons), false);
            if (ModsConfig.IsActive(Biotech))
            {
                var genepacks = Category("Genepacks", "genepacks", root);
                Item("Genepack", "genepack", genepacks);
                Storage("GeneBank", "gene bank", Settings(StoragePriority.Normal, genepacks), null, false);
            }

            Message("NeutralEvent");
            Message("RejectInput");
            Message("TaskCompletion");

            var zone = new DesignationCategoryDef { defName = "Zone", label = "zone" };
            zone.resolvedDesignators.Add(new Designator_ZoneAddStockpile_Resources());
            zone.resolvedDesignators.Add(new Designator_ZoneAddStockpile_Dumping());
            zone.resolvedDesignators.Add(new Designator_ZoneAddStockpile_Expand());
            DefDatabase<DesignationCategoryDef>.Add(zone);

            StandInBillDefs.Add();
        }

        static ThingCategoryDef Category(string name, string label, ThingCategoryDef parent)
        {
            var def = new ThingCategoryDef { defName = name, label = label, parent = parent };
            parent?.childCategories.Add(def);
            DefDatabase<ThingCategoryDef>.Add(def);
            return def;
        }

        static ThingDef Item(string name, string label, ThingCategoryDef category)
        {
            var def = new ThingDef { defName = name, label = label };
            def.thingCategories.Add(category);
            category.childThingDefs.Add(def);
            DefDatabase<ThingDef>.Add(def);
            return def;
        }

        static void Race(string name, string label, bool humanlike, ThingCategoryDef corpseCategory)
        {
            var corpse = Item("Corpse_" + name, label + " corpse", corpseCategory);
            corpse.thingClass = typeof(Corpse);
            var race = new ThingDef
            {
                defName = name, label = label, thingClass = typeof(Pawn), category = ThingCategory.Pawn,
                race = new RaceProperties { humanlike = humanlike, corpseDef = corpse },
            };
            DefDatabase<ThingDef>.Add(race);
        }

        static void Special(string name, string label, ThingCategoryDef parent, bool configurable, bool allowedByDefault, Func<Thing, bool> matches)
        {
            var def = new SpecialThingFilterDef
            {
                defName = name, label = label, parentCategory = parent, configurable = configurable,
                allowedByDefault = allowedByDefault, matches = matches,
            };
            parent.childSpecialFilters.Add(def);
            DefDatabase<SpecialThingFilterDef>.Add(def);
        }

        static StorageSettings Settings(StoragePriority priority, params ThingCategoryDef[] categories)
        {
            var settings = new StorageSettings { Priority = priority };
            foreach (var category in categories) settings.filter.SetAllow(category, true);
            settings.filter.RecalculateDisplayRootCategory();
            return settings;
        }

        static void Storage(string name, string label, StorageSettings fixedSettings, StorageSettings defaultSettings, bool hopper)
        {
            var def = new ThingDef
            {
                defName = name, label = label, thingClass = typeof(Building_Storage), category = ThingCategory.Building,
                building = new BuildingProperties
                {
                    blueprintClass = typeof(Blueprint_Storage), fixedStorageSettings = fixedSettings,
                    defaultStorageSettings = defaultSettings, isHopper = hopper,
                },
            };
            // Blueprint and frame defs are named here by adding "_Blueprint" and "_Frame" after
            // the building's name; the game names them with the prefixes "Blueprint_" and
            // "Frame_".
            def.blueprintDef = new ThingDef { defName = name + "_Blueprint", label = label + " (blueprint)", thingClass = typeof(Blueprint_Storage), category = ThingCategory.Ethereal, entityDefToBuild = def };
            def.frameDef = new ThingDef { defName = name + "_Frame", label = label + " (building)", thingClass = typeof(Frame), category = ThingCategory.Building, entityDefToBuild = def };
            DefDatabase<ThingDef>.Add(def);
            DefDatabase<ThingDef>.Add(def.blueprintDef);
            DefDatabase<ThingDef>.Add(def.frameDef);
        }

        static void Message(string name) => DefDatabase<MessageTypeDef>.Add(new MessageTypeDef { defName = name });
    }
}
