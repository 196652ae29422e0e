/*
 * The notice of loaded overlapping mods opens at most once per run when StartGame is called, and
 * it lists the mods by package id. ResetSessionForTests clears that once-per-run state before each
 * start. Choosing not to be reminded saves the dismissal into the mod's settings file, and a new
 * IxviVelMod instance reads it back.
 */
using System.IO;
using System.Linq;
using Verse;
using Xunit;

namespace IxviVel.Tests;

// The once-per-run notice about loaded overlapping mods, and the settings block.
public class OverlapTests : GameTest
{
    static Dialog_OverlapWarnings Notice => Find.WindowStack.WindowOfType<Dialog_OverlapWarnings>();

    static string[] Noticed => Notice.Mods.Select(m => m.PackageId).ToArray();

    [Fact]
    public void NoticeOpensOncePerRunAndDismissingOneLastsIntoTheNextRun()
    {
        OverlapWarnings.ResetSessionForTests();
        StandInHost.StartGame();
        Assert.Equal(LoadedOverlaps, Noticed);

        // Dismissing the notice writes DefaultIngredientRadius into the settings file, so only
        // AllowEverything is listed in the next run.
        var screen = Click("IxviVel_OverlapDontRemind".Translate());
        Assert.Contains("IxviVel_OverlapDismissed".Translate().Resolve(), screen);
        var file = Directory.GetFiles(ConfigFolder, "Mod_*IxviVelMod.xml").Single();
        Assert.Contains(OverlapWarnings.DefaultIngredientRadius, File.ReadAllText(file));

        // In the same run there is no reset, so starting again opens no notice even with every
        // window closed.
        Find.WindowStack.Clear();
        StandInHost.StartGame();
        Assert.Null(Notice);

        // The next run of the game reads the settings again.
        try
        {
            new IxviVelMod(Content);
            OverlapWarnings.ResetSessionForTests();
            StandInHost.StartGame();
            Assert.Equal(new[] { OverlapWarnings.AllowEverything }, Noticed);
        }
        finally
        {
            // Settings is restored so that later tests do not use the object loaded by the new
            // IxviVelMod instance.
            IxviVelMod.Settings = Mod.GetSettings<IxviVelSettings>();
        }
    }

    [Fact]
    public void WarningsOffShowNoNoticeAndNoBlock()
    {
        IxviVelMod.Settings.warnOverlaps = false;
        OverlapWarnings.ResetSessionForTests();
        StandInHost.StartGame();
        Assert.Null(Notice);
        // Turning warnings off also removes the block on the settings page.
        Assert.DoesNotContain(OpenSettings(), l => l.StartsWith("IxviVel_OverlapSettingsIntro".Translate()));
    }

    [Fact]
    public void SettingsBlockNamesEveryLoadedOverlap()
    {
        // The block is one line that names each loaded overlap and leaves out Non uno Pinata,
        // which the test expects not to be loaded.
        var block = OpenSettings().Single(l => l.StartsWith("IxviVel_OverlapSettingsIntro".Translate()));
        Assert.Contains("Allow Everything", block);
        Assert.Contains("Default Ingredient Radius", block);
        Assert.DoesNotContain("Non uno Pinata", block);
    }
}
