// Stand-in for the game: bills, recipes and their product counters, the repeat and store modes.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RimWorld;
using Verse;

namespace Verse
{
    public class ThingDefCountClass
    {
        public ThingDef thingDef;
        public int count;

        public ThingDefCountClass(ThingDef thingDef, int count)
        {
            this.thingDef = thingDef;
            this.count = count;
        }
    }

    public class RecipeDef : Def
    {
        public List<ThingDefCountClass> products = new List<ThingDefCountClass>();

        RecipeWorkerCounter workerCounter;

        public RecipeWorkerCounter WorkerCounter => workerCounter ??= new RecipeWorkerCounter { recipe = this };
    }
}

namespace RimWorld
{
    public class RecipeWorkerCounter
    {
        public RecipeDef recipe;

        /// <summary>
        /// Only the product count is checked here; the game's counter also returns false for
        /// recipes with special products.
        /// </summary>
        public virtual bool CanCountProducts(Bill_Production bill) => recipe.products.Count == 1;
    }

    public class BillRepeatModeDef : Def
    {
    }

    public class BillStoreModeDef : Def
    {
    }

    [DefOf]
    public static class BillRepeatModeDefOf
    {
        public static BillRepeatModeDef RepeatCount;
        public static BillRepeatModeDef TargetCount;
        public static BillRepeatModeDef Forever;
    }

    [DefOf]
    public static class BillStoreModeDefOf
    {
        public static BillStoreModeDef BestStockpile;
        public static BillStoreModeDef DropOnFloor;
    }

    public class Bill
    {
        public RecipeDef recipe;
        public float ingredientSearchRadius = 999f;
        public IntRange allowedSkillRange = new IntRange(0, 20);

        public Bill()
        {
        }

        public Bill(RecipeDef recipe)
        {
            this.recipe = recipe;
        }
    }

    public class Bill_Production : Bill
    {
        public BillRepeatModeDef repeatMode = BillRepeatModeDefOf.RepeatCount;
        public int repeatCount = 1;
        public int targetCount = 10;
        public bool pauseWhenSatisfied;
        public int unpauseWhenYouHave = 5;
        public bool includeEquipped;
        public bool includeTainted;
        public FloatRange hpRange = FloatRange.ZeroToOne;
        public QualityRange qualityRange = QualityRange.All;
        BillStoreModeDef storeMode = BillStoreModeDefOf.BestStockpile;

        public Bill_Production()
        {
        }

        public Bill_Production(RecipeDef recipe) : base(recipe)
        {
        }

        public BillStoreModeDef GetStoreMode() => storeMode;

        public void SetStoreMode(BillStoreModeDef mode) => storeMode = mode;
    }

    public static class BillUtility
    {
        // Not inlined, so a patch on it runs wherever it is called from.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Bill MakeNewBill(this RecipeDef recipe) => new Bill_Production(recipe);
    }

    public static class StandInBillDefs
    {
        public static void Add()
        {
            DefDatabase<BillRepeatModeDef>.Add(new BillRepeatModeDef { defName = "RepeatCount", label = "do X times" });
            DefDatabase<BillRepeatModeDef>.Add(new BillRepeatModeDef { defName = "TargetCount", label = "do until you have X" });
            DefDatabase<BillRepeatModeDef>.Add(new BillRepeatModeDef { defName = "Forever", label = "do forever" });
            DefDatabase<BillStoreModeDef>.Add(new BillStoreModeDef { defName = "BestStockpile", label = "take to best stockpile" });
            DefDatabase<BillStoreModeDef>.Add(new BillStoreModeDef { defName = "DropOnFloor", label = "drop on floor" });

            ThingDef meal = DefDatabase<ThingDef>.GetNamed("MealSimple");
            ThingDef kibble = DefDatabase<ThingDef>.GetNamed("Kibble");
            DefDatabase<RecipeDef>.Add(new RecipeDef
            {
                defName = "Make_MealSimple",
                label = "make simple meal",
                products = { new ThingDefCountClass(meal, 1) },
            });
            DefDatabase<RecipeDef>.Add(new RecipeDef
            {
                defName = "Make_Kibble",
                label = "make kibble",
                products = { new ThingDefCountClass(kibble, 50), new ThingDefCountClass(meal, 1) },
            });
        }
    }
}
