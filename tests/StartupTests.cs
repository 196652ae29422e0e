/*
 * Checks that startup installs all of its Harmony patches with none failing and loads the
 * MakeDefault texture. It also checks that a storage template saved through DefaultsLibrary comes
 * back, unchanged, from a second load of the defaults file.
 */
using System.IO;
using System.Linq;
using RimWorld;
using Verse;
using Xunit;

namespace IxviVel.Tests;

public class StartupTests : GameTest
{
    [Fact]
    public void StartInstallsEveryPatch()
    {
        Assert.Equal(12, IxviVelStartup.PatchesApplied);
        Assert.Equal(0, IxviVelStartup.PatchesFailed);
        // Each patched method becomes a "Type.Method" string, so the checks below can name a
        // method without holding a reflection handle.
        var patched = IxviVelStartup.Harmony.GetPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
        Assert.Contains("Pawn.Kill", patched);
        Assert.Contains("Listing_TreeThingFilter.Visible", patched);
        Assert.NotNull(TexUI.MakeDefault);
    }

    [Fact]
    public void SavedTemplateComesBackAfterNewStart()
    {
        var template = new StorageTemplate(DefaultsKeys.ForStorage(ThingDefOf.Shelf)) { Priority = StoragePriority.Critical };
        template.allowed.Add("Steel");
        Assert.True(DefaultsLibrary.Set(template));

        // An empty load result is installed before LoadAtStartup runs again, so Get and LastLoad
        // see only what that second load read.
        DefaultsLibrary.InstallLoadForTests(new LoadResult(), false);
        DefaultsLibrary.LoadAtStartup();

        var back = DefaultsLibrary.Get<StorageTemplate>(template.key);
        Assert.Equal(template.Fingerprint(), back.Fingerprint());
        Assert.Equal(DefaultsFile.FilePath, DefaultsLibrary.LastLoad.LoadedFrom);
    }
}
