/*
 * Reads and writes the defaults file, using Verse's Scribe in both directions. Load tries the main
 * file and then the .bak, renames any copy that fails to a timestamped broken name, and reports in
 * a LoadResult what was loaded, what was set aside and which existing files stayed unread. Write
 * saves to a .tmp file, adds entries of unknown classes back as raw XML, reads the .tmp back and
 * compares fingerprints, and only then swaps it in so the old file becomes the .bak. Every step
 * refuses to run while Scribe.mode is not Inactive, because Scribe keeps one static mode that a
 * game save or load is using.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Verse;

namespace IxviVel;

// The file Config/IxviVel/Defaults.xml of the defaults library: reading, checking while reading,
// writing, checking after writing, the .bak file and keeping defaults of a newer version. What is done
// with the defaults and when the file is written is decided by the callers.
public static class DefaultsFile
{
    /// <summary>
    /// Used both as the folder name and as the XML root element, so changing it moves the file and
    /// makes existing files fail the root check in Read.
    /// </summary>
    public const string RootNode = "IxviVel";

    private const string VersionNode = "formatVersion";
    private const string EntriesNode = "entries";

    private const string LogPrefix = "[IxviVel] ";

    public static string FolderPath => Path.Combine(GenFilePaths.ConfigFolderPath, RootNode);
    public static string FilePath   => Path.Combine(FolderPath, "Defaults.xml");
    /// <summary>
    /// The backup and temp files sit in the same folder as the main file, which is where
    /// File.Replace in Write swaps them.
    /// </summary>
    public static string BackupPath => FilePath + ".bak";
    public static string TempPath   => FilePath + ".tmp";

    /// <summary>
    /// Never throws. If LoadInto throws, the result is emptied and LoadedFrom is null, and
    /// MarkUnread runs either way so the caller learns which existing files were not loaded.
    /// </summary>
    public static LoadResult Load()
    {
        var result = new LoadResult();

        try
        {
            LoadInto(result);
        }
        catch (Exception ex)
        {
            // LoadInto may already have filled part of the result before it threw, so its lists
            // are replaced with empty ones.
            result.Entries = new List<DefaultsEntry>();
            result.Unknown = new List<UnknownEntry>();
            result.LoadedFrom = null;
            Log.Warning(LogPrefix + "Reading the defaults file failed, so IxviVel starts with no defaults for now: " + OneLine(ex.Message));
        }

        MarkUnread(result);
        return result;
    }

    private static void LoadInto(LoadResult result)
    {
        // The early return leaves LoadedFrom null, so MarkUnread then lists both the main file and
        // the backup as unread if they exist.
        if (Scribe.mode != LoadSaveMode.Inactive)
        {
            // A game is being saved or loaded and is using Scribe, so the file is not read now.
            Log.Warning(LogPrefix + "The defaults file was not read because the game was saving or loading. It is read again when IxviVel first needs it.");
            return;
        }

        // One timestamp for the whole call, so a main file and a backup set aside together get the
        // same stamp in their names.
        var now = DateTime.Now;
        var aside = new List<string>();

        if (File.Exists(FilePath))
        {
            var read = Read(FilePath, out var why);
            if (read != null)
            {
                Loaded(result, read, FilePath);
                return;
            }

            // The message is only collected here. It is logged below, either with the backup
            // notice or with the message about both files.
            aside.Add(SetAside(FilePath, why, now, result));
        }

        if (File.Exists(BackupPath))
        {
            var read = Read(BackupPath, out var why);
            if (read != null)
            {
                // Only the main file can have failed at this point, so aside[0] is its message.
                if (aside.Count > 0)
                    Log.Warning(LogPrefix + aside[0] + " Your defaults were loaded from the backup, " + BackupPath + ".");

                Loaded(result, read, BackupPath);
                return;
            }

            aside.Add(SetAside(BackupPath, why, now, result));
        }

        // When neither file exists, aside is empty: this is a plain first run, nothing is logged
        // and BothFailed stays false.
        if (aside.Count > 0)
        {
            // Neither copy could be read.
            result.BothFailed = true;
            Log.Warning(LogPrefix + string.Join(" ", aside) + " IxviVel starts with no defaults and writes nothing until you save or forget a default.");
        }
    }

    /// <summary>
    /// Copies the parsed content into the result and logs one warning that combines the
    /// newer-format notice and the unknown-class notice.
    /// </summary>
    private static void Loaded(LoadResult result, FileContent content, string path)
    {
        result.Entries = content.Entries;
        result.Unknown = content.Unknown;
        result.FormatVersion = content.Version;
        result.LoadedFrom = path;

        var notices = new List<string>();

        // A newer format is still loaded. The wording promises that the file stays unchanged,
        // which depends on callers not writing when FromNewerVersion is set.
        if (content.Version > DefaultsLibrary.FormatVersion)
            notices.Add("The defaults file " + path + " was made by a newer version of IxviVel (format "
                        + content.Version + ", this version reads format " + DefaultsLibrary.FormatVersion
                        + "). Your defaults are loaded, but this version does not change the file: defaults you save or forget "
                        + "now work until you quit.");

        if (content.Unknown.Count > 0)
            notices.Add(content.Unknown.Count + " " + (content.Unknown.Count == 1 ? "default" : "defaults")
                        + " in " + path + " come from a newer version of IxviVel ("
                        + string.Join(", ", content.Unknown.Select(u => u.ClassName ?? "no class").Distinct())
                        + "). This version skips them and keeps them in the file.");

        if (notices.Count > 0)
            Log.Warning(LogPrefix + string.Join(" ", notices));
    }

    /// <summary>
    /// Loaded from the main file: nothing is listed. Loaded from the backup: only the main file is
    /// listed, and only if it still exists after a failed rename. Nothing loaded: every existing
    /// file of the two is listed.
    /// </summary>
    private static void MarkUnread(LoadResult result)
    {
        try
        {
            result.Unread.Clear();

            if (result.LoadedFrom == FilePath)
                return;

            if (File.Exists(FilePath))
                result.Unread.Add(FilePath);

            if (result.LoadedFrom == null && File.Exists(BackupPath))
                result.Unread.Add(BackupPath);
        }
        catch (Exception)
        {
            // A file that could not be checked is not listed.
        }
    }

    /// <summary>
    /// Returns the log sentence instead of logging it, so LoadInto can join the messages of both
    /// copies into one warning. A copy that cannot be renamed stays under its own name and is not
    /// added to BrokenCopies.
    /// </summary>
    private static string SetAside(string path, string why, DateTime now, LoadResult result)
    {
        var what = path == BackupPath ? "The backup of the defaults file" : "The defaults file";
        var reason = string.IsNullOrEmpty(why) ? "" : " (" + why + ")";
        try
        {
            var brokenPath = BrokenCopyPath(path, now);
            File.Move(path, brokenPath);
            result.BrokenCopies.Add(brokenPath);
            return what + " could not be read" + reason + " and was kept as " + brokenPath + ".";
        }
        catch (Exception ex)
        {
            return what + " could not be read" + reason + ", and renaming it failed (" + OneLine(ex.Message) + "): " + path + ".";
        }
    }

    // New name of a defaults file that could not be read: <name>.broken-<yyyyMMdd-HHmmss>.xml in the same
    // folder. When that name is taken, -2, -3, ... is added before .xml.
    public static string BrokenCopyPath(string path, DateTime now)
    {
        return AsidePath(path, now, "broken");
    }

    // New name of a defaults file that was not read this session: <name>.unread-<yyyyMMdd-HHmmss>.xml.
    public static string UnreadCopyPath(string path, DateTime now)
    {
        return AsidePath(path, now, "unread");
    }

    private static string AsidePath(string path, DateTime now, string tag)
    {
        // A null or empty path gives null, not a name.
        if (path.NullOrEmpty()) return null;
        var directory = Path.GetDirectoryName(path) ?? "";
        var name = Path.GetFileName(path);
        // The .bak test ignores case, so Defaults.xml.BAK is handled like Defaults.xml.bak.
        var bak = name.EndsWith(".bak", StringComparison.OrdinalIgnoreCase);
        // Defaults.xml -> Defaults.<tag>-<time>.xml (Defaults.xml.bak -> Defaults.bak.<tag>-<time>.xml)
        var baseName = bak
            ? Path.GetFileNameWithoutExtension(name.Substring(0, name.Length - 4)) + ".bak"
            : Path.GetFileNameWithoutExtension(name);
        // The invariant culture keeps the stamp's form independent of the system culture.
        var stamp = now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        var candidate = Path.Combine(directory, baseName + "." + tag + "-" + stamp + ".xml");
        // Counting starts at 2 because the unnumbered name is the first. A directory of that name
        // also counts as taken, so the result is a name that nothing uses yet.
        for (var i = 2; File.Exists(candidate) || Directory.Exists(candidate); i++)
            candidate = Path.Combine(directory, baseName + "." + tag + "-" + stamp + "-" + i.ToString(CultureInfo.InvariantCulture) + ".xml");
        return candidate;
    }

    // Moves a defaults file that was not read this session out of the way, so it is not overwritten.
    // If that fails, the file is left untouched and the failure is logged; null is returned then.
    public static string SetAsideUnread(string path)
    {
        try
        {
            var unreadPath = UnreadCopyPath(path, DateTime.Now);
            File.Move(path, unreadPath);
            return unreadPath;
        }
        catch (Exception ex)
        {
            Log.Error(LogPrefix + "The defaults file " + path + " was not read this session and could not be moved aside ("
                      + OneLine(ex.Message) + "), so it is not overwritten: your change works until you quit.");
            return null;
        }
    }

    // Defaults of a file in file order, or null if the file could not be read.
    public static List<DefaultsEntry> ReadFile(string path)
    {
        return ReadFile(path, out _);
    }

    public static List<DefaultsEntry> ReadFile(string path, out string problem)
    {
        // Only the entries of known classes come back; this overload drops the unknown ones and
        // the format version.
        return Read(path, out problem)?.Entries;
    }

    // Reads a defaults file and gives back its content, or null with the reason in problem.
    public static FileContent Read(string path, out string problem)
    {
        problem = null;
        var content = new FileContent();

        XmlDocument doc;
        try
        {
            if (path.NullOrEmpty() || !File.Exists(path))
            {
                problem = "the file does not exist";
                return null;
            }

            if (Scribe.mode != LoadSaveMode.Inactive)
            {
                // Switching into loading mode now would break a game that is being saved or loaded.
                problem = "the game was saving or loading";
                return null;
            }

            // Any parse error is caught below and becomes the problem text, with the message kept
            // on one line.
            doc = ParseXml(path);
            if (doc.DocumentElement == null || doc.DocumentElement.Name != RootNode)
            {
                problem = "the root node is not <" + RootNode + ">";
                return null;
            }

            content.Unknown = TakeUnknownEntries(doc.DocumentElement[EntriesNode]);
        }
        catch (Exception ex)
        {
            problem = OneLine(ex.Message);
            return null;
        }

        var version = 0;
        List<DefaultsEntry> entries = null;
        try
        {
            Scribe.loader.curParent = null;
            Scribe.loader.curPathRelToParent = null;
            // With the root element as the current parent, the Look calls below read the root's
            // direct children.
            Scribe.loader.curXmlParent = doc.DocumentElement;
            Scribe.mode = LoadSaveMode.LoadingVars;

            // A file without a formatVersion node reads as version 0.
            Scribe_Values.Look(ref version, VersionNode, 0);
            Scribe_Collections.Look(ref entries, EntriesNode, LookMode.Deep);

            Scribe.loader.FinalizeLoading();
        }
        catch (Exception ex)
        {
            // The mode was switched by hand above, so a failure has to switch it back. If it
            // stayed in LoadingVars, every later Read, Write and LoadInto would refuse to run.
            StopLoading();
            problem = OneLine(ex.Message);
            return null;
        }

        // Null means Scribe found no <entries> node. An empty node is accepted and gives a file
        // with no defaults.
        if (entries == null)
        {
            problem = "it has no <" + EntriesNode + "> node";
            return null;
        }

        // Every entry has to have loaded and have a key.
        for (var i = 0; i < entries.Count; i++)
        {
            if (entries[i] == null)
            {
                problem = "entry " + (i + 1) + " did not load";
                return null;
            }

            if (entries[i].key.NullOrEmpty())
            {
                problem = "entry " + (i + 1) + " has no key";
                return null;
            }
        }

        content.Entries = entries;
        content.Version = version;
        return content;
    }

    /// <summary>
    /// DTD processing is ignored and no resolver is set, so the parser does not follow references
    /// to outside files.
    /// </summary>
    private static XmlDocument ParseXml(string path)
    {
        var doc = new XmlDocument();
        using (var input = new StreamReader(path))
        using (var reader = new XmlTextReader(input))
        {
            reader.DtdProcessing = DtdProcessing.Ignore;
            reader.XmlResolver = null;
            doc.Load(reader);
        }

        return doc;
    }

    // Entries with a class this version does not know are taken out of the document and kept as text,
    // so that they can be written back unchanged.
    private static List<UnknownEntry> TakeUnknownEntries(XmlElement entriesNode)
    {
        var unknown = new List<UnknownEntry>();
        if (entriesNode == null) return unknown;

        // Matching nodes are collected first and removed in a second loop, because removing
        // children while enumerating ChildNodes would disturb the enumeration.
        var toTake = new List<XmlElement>();
        foreach (var node in entriesNode.ChildNodes)
        {
            if (node is XmlElement element && element.Name == "li")
                toTake.Add(element);
        }

        foreach (var li in toTake)
        {
            // An IsNull item is left in the document rather than kept as text; Read's null check
            // then deals with it.
            if (string.Equals(li.GetAttribute("IsNull"), "true", StringComparison.OrdinalIgnoreCase)) continue;

            var className = li.HasAttribute("Class") ? li.GetAttribute("Class") : null;
            // An <li> without a Class attribute is not an entry class, so it is kept as unknown
            // text too.
            if (IsEntryClass(className)) continue;

            // Key is the text of the <key> child, or null if there is none; it is used only in
            // messages.
            unknown.Add(new UnknownEntry { Key = li["key"]?.InnerText, ClassName = className, Xml = li.OuterXml });
            entriesNode.RemoveChild(li);
        }

        return unknown;
    }

    public static bool IsEntryClass(string className)
    {
        if (className.NullOrEmpty()) return false;
        var type = GenTypes.GetTypeInAnyAssembly(className);
        // Only concrete subclasses of DefaultsEntry count. A type that is abstract or is some
        // other class is kept as unknown text.
        return type != null && typeof(DefaultsEntry).IsAssignableFrom(type) && !type.IsAbstract;
    }

    // Writes the defaults: write to .tmp, check the .tmp file, then replace the file, keeping the old one as
    // .bak. Defaults of a newer version are written back unchanged. False if something went wrong, which is
    // logged; the previous file is kept then.
    public static bool Write(IReadOnlyList<DefaultsEntry> entries)
    {
        return Write(entries, null);
    }

    public static bool Write(IReadOnlyList<DefaultsEntry> entries, IReadOnlyList<UnknownEntry> unknown)
    {
        try
        {
            // Null lists are written as empty ones, so Write(null) produces a valid file with no
            // defaults.
            entries ??= Array.Empty<DefaultsEntry>();
            unknown ??= Array.Empty<UnknownEntry>();

            if (Scribe.mode != LoadSaveMode.Inactive)
            {
                // Saving now would break the game that is currently being saved or loaded.
                Log.Error(LogPrefix + "The defaults file was not written because the game was saving or loading. The previous file is kept.");
                return false;
            }

            Directory.CreateDirectory(FolderPath);

            try
            {
                // Scribe writes to the .tmp path and never to the main file, so any failure before
                // the final replace leaves Defaults.xml as it was.
                Scribe.saver.InitSaving(TempPath, RootNode);

                var version = DefaultsLibrary.FormatVersion;
                // forceSave makes the version node appear even though the Look default is 0.
                Scribe_Values.Look(ref version, VersionNode, 0, forceSave: true);
                SaveEntries(entries);

                Scribe.saver.FinalizeSaving();
            }
            catch (Exception ex)
            {
                // Scribe is put back to inactive before the partial .tmp is deleted, so later
                // reads and writes are not blocked.
                StopSaving();
                DeleteTemp();
                Log.Error(LogPrefix + "Writing the defaults file failed, so the previous file is kept: " + ex);
                return false;
            }

            // Unknown entries are added after Scribe has closed the file, by reopening it as plain
            // XML, because Scribe cannot save objects of classes it does not know.
            if (unknown.Count > 0)
            {
                try
                {
                    AppendUnknown(TempPath, unknown);
                }
                catch (Exception ex)
                {
                    DeleteTemp();
                    Log.Error(LogPrefix + "Writing the defaults of a newer version back into the defaults file failed, so the previous file is kept: " + ex);
                    return false;
                }
            }

            // The read-back goes through the same Read as loading, so the .tmp has to pass every
            // check a later load applies.
            var problem = CompareReadBack(entries, unknown);
            if (problem != null)
            {
                DeleteTemp();
                Log.Error(LogPrefix + "The new defaults file did not read back as written (" + problem + "), so the previous file is kept.");
                return false;
            }

            try
            {
                // File.Replace needs an existing destination, so the first write moves the .tmp
                // instead. An existing .bak is overwritten, which keeps only one generation of
                // backup.
                if (File.Exists(FilePath))
                    // Replaces the old file and keeps it as the .bak file in one step.
                    File.Replace(TempPath, FilePath, BackupPath, ignoreMetadataErrors: true);
                else
                    File.Move(TempPath, FilePath);
            }
            catch (Exception ex)
            {
                DeleteTemp();
                Log.Error(LogPrefix + "Replacing the defaults file failed, so the previous file is kept: " + ex);
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            // Covers failures outside the inner blocks, such as creating the folder.
            DeleteTemp();
            Log.Error(LogPrefix + "Writing the defaults file failed, so the previous file is kept: " + ex);
            return false;
        }
    }

    // Every entry is written as an <li> node with its own Class attribute.
    private static void SaveEntries(IReadOnlyList<DefaultsEntry> entries)
    {
        // Any failure throws, and Write's catch turns that into a failed write, stops the saver
        // and deletes the .tmp.
        if (!Scribe.EnterNode(EntriesNode)) throw new InvalidOperationException("could not open the <" + EntriesNode + "> node");

        for (var i = 0; i < entries.Count; i++)
        {
            var entry = entries[i];
            if (entry == null) throw new InvalidOperationException("entry " + (i + 1) + " is null");
            if (!Scribe.EnterNode("li")) throw new InvalidOperationException("could not open the node of " + entry);

            // The Class attribute is what TakeUnknownEntries checks on reading, and it tells
            // Scribe which subclass to create.
            Scribe.saver.WriteAttribute("Class", GenTypes.GetTypeNameWithoutIgnoredNamespaces(entry.GetType()));
            entry.ExposeData();

            Scribe.ExitNode();
        }

        Scribe.ExitNode();
    }

    // Loads the new .tmp file, appends the entries of a newer version and writes it out again, indented
    // with tabs.
    private static void AppendUnknown(string path, IReadOnlyList<UnknownEntry> unknown)
    {
        var doc = ParseXml(path);
        var entriesNode = doc.DocumentElement?[EntriesNode];
        if (entriesNode == null) throw new InvalidOperationException("the new file has no <" + EntriesNode + "> node");

        foreach (var entry in unknown)
        {
            var fragment = doc.CreateDocumentFragment();
            // InnerXml parses the saved text in the context of the new document, so the node it
            // adds belongs to that document.
            fragment.InnerXml = entry.Xml;
            entriesNode.AppendChild(fragment);
        }

        var settings = new XmlWriterSettings { Indent = true, IndentChars = "\t" };
        using (var writer = XmlWriter.Create(path, settings))
        {
            doc.Save(writer);
        }
    }

    // Checking after writing: the .tmp file is read back and compared with what was meant to be written.
    // Null if it matches, otherwise the difference.
    private static string CompareReadBack(IReadOnlyList<DefaultsEntry> entries, IReadOnlyList<UnknownEntry> unknown)
    {
        var content = Read(TempPath, out var why);
        if (content == null) return "it could not be read: " + why;

        if (content.Unknown.Count != unknown.Count)
            return "it holds " + content.Unknown.Count + " defaults of a newer version instead of " + unknown.Count;

        // The order matches because Read takes unknown nodes out in document order, and
        // AppendUnknown appended them in list order.
        for (var i = 0; i < unknown.Count; i++)
        {
            if (!string.Equals(unknown[i].Xml, content.Unknown[i].Xml, StringComparison.Ordinal))
                return "the default " + unknown[i].Key + " of a newer version reads back changed";
        }

        var read = content.Entries;
        if (read.Count != entries.Count)
            return "it holds " + read.Count + " entries instead of " + entries.Count;

        for (var i = 0; i < entries.Count; i++)
        {
            string wanted;
            string got;
            try
            {
                wanted = entries[i].Fingerprint();
                got = read[i].Fingerprint();
            }
            catch (Exception ex)
            {
                // A Fingerprint that throws makes the write fail with a message instead of
                // escaping from Write.
                return "comparing " + entries[i] + " failed: " + OneLine(ex.Message);
            }

            if (!string.Equals(wanted, got, StringComparison.Ordinal))
                return entries[i] + " reads back with other values";
        }

        return null;
    }

    // End the saving or loading mode after a failure.
    private static void StopSaving()
    {
        // Errors from ForceStop are swallowed because this already runs after a failure. The mode
        // is reset only if it is still Saving, so any other mode is left alone.
        try { Scribe.saver.ForceStop(); } catch (Exception) { }
        if (Scribe.mode == LoadSaveMode.Saving) Scribe.mode = LoadSaveMode.Inactive;
    }

    private static void StopLoading()
    {
        try { Scribe.loader.ForceStop(); } catch (Exception) { }
        // All three loading phases are reset, because the failure in Read can come from any of
        // them.
        if (Scribe.mode is LoadSaveMode.LoadingVars or LoadSaveMode.PostLoadInit or LoadSaveMode.ResolvingCrossRefs)
            Scribe.mode = LoadSaveMode.Inactive;
    }

    private static void DeleteTemp()
    {
        // A failed delete is ignored.
        try { if (File.Exists(TempPath)) File.Delete(TempPath); } catch (Exception) { }
    }

    // Line breaks are turned into spaces so that a message stays on one log line.
    private static string OneLine(string text)
    {
        // Null gives an empty string. "a\r\nb" gives "a  b" with two spaces, because each break
        // character becomes its own space and only the ends are trimmed.
        if (text == null) return "";
        var sb = new StringBuilder(text.Length);
        foreach (var c in text)
            sb.Append(c == '\r' || c == '\n' ? ' ' : c);
        return sb.ToString().Trim();
    }
}
