/*
 * Checks that bill defaults set on the settings page reach bills made through
 * RecipeDef.MakeNewBill. The reference for each test is a bill built directly with the
 * Bill_Production constructor, which the tests treat as the game's own values. Bills are compared
 * through one pipe-joined string of their fields, so a single assertion reports every field that
 * differs. The last test also reloads the defaults library as a new start would and checks that
 * the saved template reads back.
 */
using RimWorld;
using Verse;
using Xunit;

namespace IxviVel.Tests;

public class BillDefaultsTests : GameTest
{
    /// <summary>
    /// Goes through MakeNewBill, the path where the defaults are expected to apply. The cast throws
    /// if the recipe makes another kind of bill.
    /// </summary>
    static Bill_Production NewBill(string recipe) => (Bill_Production)DefDatabase<RecipeDef>.GetNamed(recipe).MakeNewBill();

    /// <summary>
    /// Built with the constructor, this bill is the baseline the tests compare against.
    /// </summary>
    static Bill_Production GameBill(string recipe) => new Bill_Production(DefDatabase<RecipeDef>.GetNamed(recipe));

    /// <summary>
    /// Store mode is compared by defName and the ranges by their text, so two bills match only if
    /// every listed field gives the same text.
    /// </summary>
    static string Values(Bill_Production b) => string.Join("|", b.repeatMode.defName, b.repeatCount, b.targetCount,
        b.pauseWhenSatisfied, b.unpauseWhenYouHave, b.ingredientSearchRadius, b.allowedSkillRange, b.GetStoreMode().defName,
        b.includeEquipped, b.includeTainted, b.hpRange, b.qualityRange);

    /// <summary>
    /// Runs one frame after entering the text, so the page has taken the typed value before the
    /// next click or assertion.
    /// </summary>
    static void TypeInto(string caption, string text)
    {
        StandInScreen.Enter(caption, text);
        StandInScreen.Frame();
    }

    [Fact]
    public void SetFieldsGoToNewBillsWhileSwitchedOn()
    {
        // Each setting is changed by clicking its row and then an option, or by typing into its
        // field. "4~12" is the range form the field reads, matched below by IntRange(4, 12).
        OpenSettings();
        Click("Store mode");
        Click("Take to best stockpile");
        Click("Drop on floor");
        Click("Repeat count");
        TypeInto("Repeat count", "7");
        Click("Count equipped");
        Click("Count equipped on new bills");
        Click("Allowed skill range");
        TypeInto("Allowed skill range", "4~12");

        // Only the four changed fields are set by hand, so every other field of the new bill must
        // still equal the game's value.
        Bill_Production expected = GameBill("Make_MealSimple");
        expected.SetStoreMode(BillStoreModeDefOf.DropOnFloor);
        expected.repeatCount = 7;
        expected.includeEquipped = true;
        expected.allowedSkillRange = new IntRange(4, 12);
        Assert.Equal(Values(expected), Values(NewBill("Make_MealSimple")));

        // Switching "Apply defaults to new bills" off must give game values. It is clicked again
        // to switch it back on, so that the last check shows that turning off the whole mod also
        // restores them.
        string game = Values(GameBill("Make_MealSimple"));
        Click("Apply defaults to new bills");
        Assert.Equal(game, Values(NewBill("Make_MealSimple")));
        Click("Apply defaults to new bills");
        Click("Enable IxviVel");
        Assert.Equal(game, Values(NewBill("Make_MealSimple")));
    }

    [Fact]
    public void TargetCountOnlyWhereProductsCanBeCounted()
    {
        OpenSettings();
        Click("Repeat mode");
        Click("Do X times");
        // The page returned by the click shows the repeat-mode button captioned with the chosen
        // option.
        Assert.Contains("[button] Do until you have X", Click("Do until you have X"));

        Assert.Equal(BillRepeatModeDefOf.TargetCount, NewBill("Make_MealSimple").repeatMode);
        // A kibble bill keeps the game's own repeat mode even though the default asks for a target
        // count.
        Assert.Equal(GameBill("Make_Kibble").repeatMode, NewBill("Make_Kibble").repeatMode);
    }

    [Fact]
    public void DefaultReadsBackAfterANewStart()
    {
        OpenSettings();
        Click("Target count");
        TypeInto("Target count", "25");
        Click("Quality");
        TypeInto("quality", "Good~Legendary");
        // The fingerprint is taken before the reload, so equal fingerprints show the template
        // survived a fresh load unchanged.
        string saved = DefaultsLibrary.Get<BillTemplate>(DefaultsKeys.EveryBill).Fingerprint();

        DefaultsLibrary.LoadAtStartup();

        Assert.Equal(saved, DefaultsLibrary.Get<BillTemplate>(DefaultsKeys.EveryBill).Fingerprint());
        Bill_Production bill = NewBill("Make_MealSimple");
        Assert.Equal(25, bill.targetCount);
        Assert.Equal(new QualityRange(QualityCategory.Good, QualityCategory.Legendary), bill.qualityRange);
        // The page shows the quality field with the text just as it was typed.
        Assert.Contains("[field] quality: Good~Legendary", OpenSettings());
    }
}
