/*
 * Each test writes defaults, changes the file on disk, and then calls NewStart to reload as at
 * game start. It then checks what was loaded, which files were set aside, and what the next write
 * puts on disk. Files set aside are found by their tag in the file name inside
 * DefaultsFile.FolderPath.
 */
using System.IO;
using System.Linq;
using Verse;
using Xunit;

namespace IxviVel.Tests;

// The defaults file at start and at each write: backups, broken and unread files, newer formats and entries.
public class DefaultsFileTests : GameTest
{
    /// <summary>
    /// The tests check only the keys, so the one allowed name just keeps the entries apart.
    /// </summary>
    static StorageTemplate Template(string name, string allowed)
    {
        var t = new StorageTemplate(DefaultsKeys.ForStorage(name));
        t.allowed.Add(allowed);
        return t;
    }

    static void NewStart()
    {
        // Installing an empty LoadResult first means the reload starts from nothing, not from what
        // the test's own Set calls left in memory.
        DefaultsLibrary.InstallLoadForTests(new LoadResult(), false);
        DefaultsLibrary.LoadAtStartup();
    }

    /// <summary>
    /// For the tag "broken" the pattern is "*.broken-*.xml", which matches names such as
    /// "Defaults.broken-..." that the settings line reports.
    /// </summary>
    static string[] Aside(string tag) => Directory.GetFiles(DefaultsFile.FolderPath, "*." + tag + "-*.xml");

    [Fact]
    public void BrokenFileIsSetAsideAndTheBackupLoads()
    {
        // Two writes are made, and the asserts below expect the backup to hold only Shelf. The
        // main file is then cut off mid-element so that it cannot be read.
        DefaultsLibrary.Set(Template("Shelf", "Steel"));
        DefaultsLibrary.Set(Template("Hopper", "MealSimple"));
        File.WriteAllText(DefaultsFile.FilePath, "<IxviVel><entries>");

        NewStart();

        // Loading falls back to the backup, so Shelf is back and Hopper, added only by the last
        // write, is gone.
        Assert.Equal(DefaultsFile.BackupPath, DefaultsLibrary.LastLoad.LoadedFrom);
        Assert.True(DefaultsLibrary.Has(DefaultsKeys.ForStorage("Shelf")));
        Assert.False(DefaultsLibrary.Has(DefaultsKeys.ForStorage("Hopper")));
        Assert.Single(Aside("broken"));
        Assert.Contains("Defaults.broken-", SettingsPage.BrokenFilesLine());
    }

    [Fact]
    public void BothBrokenLoadsNothingAndWritesNothingUntilAChange()
    {
        Directory.CreateDirectory(DefaultsFile.FolderPath);
        // The main file is not XML, and the backup is XML with the wrong root element.
        File.WriteAllText(DefaultsFile.FilePath, "not xml");
        File.WriteAllText(DefaultsFile.BackupPath, "<Other />");

        NewStart();

        Assert.True(DefaultsLibrary.LastLoad.BothFailed);
        Assert.Equal(0, DefaultsLibrary.Count);
        Assert.Equal(2, Aside("broken").Length);
        // Both files are set aside and the main file is not written again until a change. The
        // first Set then writes a file with exactly that one entry.
        Assert.False(File.Exists(DefaultsFile.FilePath));

        DefaultsLibrary.Set(Template("Shelf", "Steel"));
        Assert.Single(DefaultsFile.ReadFile(DefaultsFile.FilePath));
    }

    [Fact]
    public void NewerFormatLoadsButIsNeverWritten()
    {
        DefaultsLibrary.Set(Template("Shelf", "Steel"));
        // Raising formatVersion from 1 to 2 makes the file newer than this code writes.
        var newer = File.ReadAllText(DefaultsFile.FilePath).Replace("<formatVersion>1<", "<formatVersion>2<");
        File.WriteAllText(DefaultsFile.FilePath, newer);

        NewStart();

        Assert.True(DefaultsLibrary.ReadOnly);
        Assert.True(DefaultsLibrary.Has(DefaultsKeys.ForStorage("Shelf")));
        // Set returns false in read-only mode, yet the entry is still added in memory, and the
        // file keeps its text byte for byte.
        Assert.False(DefaultsLibrary.Set(Template("Hopper", "MealSimple")));
        Assert.True(DefaultsLibrary.Has(DefaultsKeys.ForStorage("Hopper")));
        Assert.Equal(newer, File.ReadAllText(DefaultsFile.FilePath));
    }

    [Fact]
    public void EntriesOfAnUnknownClassAreKeptAndWrittenBack()
    {
        DefaultsLibrary.Set(Template("Shelf", "Steel"));
        // The Class attribute names a type that is not in the loaded code.
        const string future = "<li Class=\"IxviVel.FutureEntry\"><key>future:x</key><value>7</value></li>";
        var text = File.ReadAllText(DefaultsFile.FilePath).Replace("</entries>", future + "</entries>");
        File.WriteAllText(DefaultsFile.FilePath, text);

        NewStart();
        // Only the known entry is counted, while the unknown one is kept in LastLoad.Unknown and
        // written back by the next Set. Reading the file then gives two entries.
        Assert.Equal(1, DefaultsLibrary.Count);
        Assert.Single(DefaultsLibrary.LastLoad.Unknown);

        Assert.True(DefaultsLibrary.Set(Template("Hopper", "MealSimple")));
        var written = File.ReadAllText(DefaultsFile.FilePath);
        Assert.Contains("IxviVel.FutureEntry", written);
        Assert.Contains("<value>7</value>", written);
        Assert.Equal(2, DefaultsFile.ReadFile(DefaultsFile.FilePath).Count);
    }

    [Fact]
    public void FileLeftUnreadIsMovedAsideBeforeTheFirstWrite()
    {
        DefaultsLibrary.Set(Template("Shelf", "Steel"));
        var before = File.ReadAllText(DefaultsFile.FilePath);

        // The game was saving while the defaults were read, so the file stayed unread.
        Scribe.mode = LoadSaveMode.Saving;
        LoadResult load;
        // The finally block puts Scribe.mode back even if Load throws, so later tests do not run
        // in saving mode.
        try { load = DefaultsFile.Load(); }
        finally { Scribe.mode = LoadSaveMode.Inactive; }
        DefaultsLibrary.InstallLoadForTests(load, false);
        Assert.Equal(new[] { DefaultsFile.FilePath }, load.Unread);

        // The first write moves the unread file aside unchanged and then writes only what is in
        // memory. That is Hopper, without Shelf, because the unread file added nothing.
        Assert.True(DefaultsLibrary.Set(Template("Hopper", "MealSimple")));

        var unread = Assert.Single(Aside("unread"));
        Assert.Equal(before, File.ReadAllText(unread));
        Assert.Equal(new[] { DefaultsKeys.ForStorage("Hopper") }, DefaultsFile.ReadFile(DefaultsFile.FilePath).Select(e => e.key));
        Assert.Contains(Path.GetFileName(unread), SettingsPage.BrokenFilesLine());
    }
}
