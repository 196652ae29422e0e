/*
 * Drives the settings page, Dialog_EditStorageTemplate and Dialog_QuickSetup through their
 * recorded lines. OpenSettings and Click return the lines drawn, tests find rows by how a line
 * starts, and each window begins with a "== Name ==" header that WindowLines slices out. Tests
 * check both the text drawn and the DefaultsLibrary state behind it, including that an edit leaves
 * the stored default alone until Save or Confirm.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RimWorld;
using Verse;
using Xunit;

namespace IxviVel.Tests;

// The mod settings page, the template editor its rows open and Quick Setup, used through the recorded screen.
public class SettingsPageTests : GameTest
{
    static StorageTemplate Template(string key, StoragePriority priority = StoragePriority.Normal, params string[] allowed)
    {
        var t = new StorageTemplate(key) { Priority = priority };
        t.allowed.AddRange(allowed);
        return t;
    }

    // Each expected line (matched by its start) is drawn, in this order.
    static void InOrder(List<string> lines, params string[] expected)
    {
        // Each search starts just past the last match, so a line can match only once and must come
        // after the one before. A miss returns -1 and fails the check. With lines "a", "b", "a"
        // and expected "b", "a", at goes to 1 and then to 2.
        int at = -1;
        foreach (var e in expected)
        {
            int next = lines.FindIndex(at + 1, l => l.StartsWith(e, StringComparison.Ordinal));
            Assert.True(next > at, "Not drawn after line " + at + ": " + e + "\n" + string.Join("\n", lines));
            at = next;
        }
    }

    /// <summary>
    /// Takes the lines after the window's header up to the next header, and returns an empty list
    /// if the window was not drawn.
    /// </summary>
    static List<string> WindowLines(List<string> lines, string window)
        => lines.SkipWhile(l => l != "== " + window + " ==").Skip(1).TakeWhile(l => !l.StartsWith("== ")).ToList();

    [Fact]
    public void PageShowsRowsAndLinesAndForgetAsksFirst()
    {
        Directory.CreateDirectory(DefaultsFile.FolderPath);
        // A cut-off file is written first, so the page shows the line about a broken file.
        File.WriteAllText(DefaultsFile.FilePath, "<IxviVel><entries>");
        DefaultsLibrary.LoadAtStartup();
        // GeneBank needs Biotech, and VFE_Widget is not a def in this game, which makes up the one
        // name not found.
        DefaultsLibrary.SetMany(new DefaultsEntry[]
        {
            Template("storage:Shelf", StoragePriority.Important, "Steel", "VFE_Widget"), Template("storage:GeneBank"),
            Template("stockpile:Designator_ZoneAddShed"), Template("stockpile:Dumping"), Template("stockpile:Stockpile"),
        });

        InOrder(OpenSettings(),
            "[x] Enable IxviVel",
            "5 defaults saved. (1 name not found in this game)",
            "A defaults file could not be read and was kept in " + DefaultsFile.FolderPath + " as Defaults.broken-",
            "Stockpile: Normal priority, 0 allowed, 0 refused",
            "Dumping stockpile: Normal priority",
            "Shed: Normal priority",
            "GeneBank: Normal priority, 0 allowed, 0 refused",
            "Needs Biotech, which is not active.",
            "[button, disabled] Edit",
            "[tip] Can't be edited now. Needs Biotech, which is not active.",
            "[button] Forget",
            "Shelf: Important priority, 1 allowed, 0 refused",
            "(1 name not found in this game)",
            "[tip] Things this default does not list: left as the game sets them.\n\nNot found in this game, kept for games that have them: VFE_Widget",
            "[button] Edit",
            "[button] Quick Setup...");

        Click("Enable IxviVel");
        Assert.False(IxviVelMod.Enabled);

        // The fourth Forget belongs to GeneBank. Clicking it only asks, and the default stays
        // until Confirm.
        var asking = Click("Forget", 3);
        Assert.Contains("Forget your default for GeneBank? This cannot be undone.", asking);
        Assert.True(DefaultsLibrary.Has("storage:GeneBank"));
        var page = Click("Confirm");
        Assert.False(DefaultsLibrary.Has("storage:GeneBank"));
        Assert.Contains("4 defaults saved. (1 name not found in this game)", page);
        Assert.DoesNotContain(page, l => l.StartsWith("GeneBank"));
    }

    [Fact]
    public void EditFromMainMenuSavesPriorityFilterAndUnlistedRule()
    {
        DefaultsLibrary.Set(Template("storage:Shelf", StoragePriority.Important, "Steel", "VFE_Widget"));
        OpenSettings();

        // No game runs: the filter tree draws because the guard's patch stands in for the calls that need one.
        InOrder(Click("Edit"), "== Dialog_EditStorageTemplate ==", "Default for new shelves", "[button] Priority: Important",
            "[ ] Foods", "[x] Raw resources", "[x]   Steel", "[x]   Wood", "[button] Things not listed: left as the game sets them");
        Click("Priority: Important");
        Click("Critical");
        Click("Steel");
        Click("Things not listed: left as the game sets them");
        InOrder(Click("Refused"), "[button] Priority: Critical", "[ ]   Steel", "[button] Things not listed: refused");
        Assert.Equal(StoragePriority.Important, DefaultsLibrary.Get<StorageTemplate>("storage:Shelf").Priority);

        var page = Click("Save");
        var saved = DefaultsLibrary.Get<StorageTemplate>("storage:Shelf");
        Assert.Equal(StoragePriority.Critical, saved.Priority);
        Assert.Equal(UnlistedRule.Refuse, saved.unlisted);
        Assert.Contains("Steel", saved.refused);
        // Wood was drawn ticked, so Save lists WoodLog as allowed. VFE_Widget is kept even though
        // this game lacks it.
        Assert.Contains("WoodLog", saved.allowed);
        Assert.Contains("VFE_Widget", saved.allowed);
        Assert.False(Find.WindowStack.IsOpen<Dialog_EditStorageTemplate>());
        Assert.Contains(page, l => l.StartsWith("Shelf: Critical priority") && l.EndsWith(", refuses anything not listed"));
    }

    [Fact]
    public void EditInGameHidesHiddenItemsAndCancelKeepsTheDefault()
    {
        DefaultsLibrary.Set(Template("storage:Shelf", StoragePriority.Important, "Steel"));
        var before = DefaultsLibrary.Get("storage:Shelf");
        string fingerprint = before.Fingerprint();
        StartGame();
        // Steel is hidden in the game, so the editor leaves it out.
        Find.HiddenItemsManager.SetHidden(ThingDefOf.Steel, true);
        OpenSettings();

        var editor = WindowLines(Click("Edit"), "Dialog_EditStorageTemplate");
        Assert.Contains("[x]   Wood", editor);
        Assert.DoesNotContain(editor, l => l.Contains("Steel"));
        Click("Wood");
        Click("Priority: Important");
        Click("Critical");
        Click("Cancel");
        Assert.False(Find.WindowStack.IsOpen<Dialog_EditStorageTemplate>());
        // After Cancel the library holds the same object, and the unchanged fingerprint shows it
        // was not altered in place.
        Assert.Same(before, DefaultsLibrary.Get("storage:Shelf"));
        Assert.Equal(fingerprint, before.Fingerprint());

        // A forbid rule's editor asks no priority and does not offer the game's rule for unlisted things.
        var forbid = WindowLines(Click("Edit", 1), "Dialog_EditStorageTemplate");
        Assert.DoesNotContain(forbid, l => l.StartsWith("[button] Priority"));
        var menu = WindowLines(Click("Things not listed: allowed"), "FloatMenu");
        Assert.Equal(new[] { "[option] Refused", "[option] Allowed" }, menu);
    }

    [Fact]
    public void QuickSetupTicksByItsRulesAndConfirmSavesTheTickedInOneWrite()
    {
        var own = Template("storage:ShelfSmall", StoragePriority.Low, "Steel");
        DefaultsLibrary.Set(own);
        // The handler on Changed counts writes. It is attached only around each Confirm, so other
        // changes are not counted.
        int writes = 0;
        Action counted = () => writes++;
        OpenSettings();

        // Shelf is ticked by the rules, the small shelf already has a default and the rack stores
        // one kind of thing, so both stay unticked. The hopper is ticked by hand.
        InOrder(Click("Quick Setup..."), "== Dialog_QuickSetup ==",
            "[x] Shelf",
            "[ ] Small shelf (has a default)", "[tip] This building already has a default.",
            "[ ] Hopper", "[tip] Hoppers hold only what they feed",
            "[ ] Equipment rack", "[tip] Stores only one kind of thing");
        Click("Hopper");
        DefaultsLibrary.Changed += counted;
        var page = Click("Confirm");
        DefaultsLibrary.Changed -= counted;

        // Two defaults are saved with a single Changed event, and the small shelf keeps its own
        // default object.
        Assert.Equal(1, writes);
        Assert.Equal(new[] { "Storage buildings given an empty default: 2." }, Messages.Shown);
        Assert.False(Find.WindowStack.IsOpen<Dialog_QuickSetup>());
        var shelf = DefaultsLibrary.Get<StorageTemplate>("storage:Shelf");
        Assert.Empty(shelf.allowed);
        Assert.Contains("Steel", shelf.refused);
        Assert.Equal(UnlistedRule.Refuse, shelf.unlisted);
        Assert.True(DefaultsLibrary.Has("storage:Hopper"));
        Assert.Same(own, DefaultsLibrary.Get("storage:ShelfSmall"));
        Assert.False(DefaultsLibrary.Has("storage:EquipmentRack"));
        Assert.Contains("3 defaults saved.", page);

        // Every building now has a default or stores one kind: nothing is ticked, and Confirm saves and says nothing.
        Messages.Shown.Clear();
        // With nothing ticked, Confirm raises no Changed event, so the count stays at 1 and no
        // message is shown.
        Assert.DoesNotContain(WindowLines(Click("Quick Setup..."), "Dialog_QuickSetup"), l => l.StartsWith("[x]"));
        DefaultsLibrary.Changed += counted;
        Click("Confirm");
        DefaultsLibrary.Changed -= counted;
        Assert.Equal(1, writes);
        Assert.Empty(Messages.Shown);
        Assert.False(Find.WindowStack.IsOpen<Dialog_QuickSetup>());
    }
}
