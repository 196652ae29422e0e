/*
 * Data holders passed between the defaults file code and its callers. FileContent is what one file
 * parse yields, LoadResult is what a whole load attempt reports, and UnknownEntry keeps an entry
 * of an unknown class as raw XML text so Write can put it back.
 */
using System.Collections.Generic;

namespace IxviVel;

// A default of a newer version found in a file, kept as it was.
public sealed class UnknownEntry
{
    /// <summary>
    /// Key and ClassName are null when the node had no &lt;key&gt; child or no Class attribute.
    /// </summary>
    public string Key;
    public string ClassName;

    // The <li> node of the entry as text.
    public string Xml;
}

// Content of a defaults file.
public sealed class FileContent
{
    public int Version;

    // Entries with classes this version does not know.
    public List<UnknownEntry> Unknown = new List<UnknownEntry>();

    public List<DefaultsEntry> Entries = new List<DefaultsEntry>();
}

// Result of loading the defaults file.
public sealed class LoadResult
{
    // The file the defaults were loaded from, or null if none was.
    public string LoadedFrom;

    // Neither the file nor its backup could be read.
    public bool BothFailed;

    // The file read was written by a newer version.
    public bool FromNewerVersion => FormatVersion > DefaultsLibrary.FormatVersion;

    /// <summary>
    /// Stays 0 when nothing was loaded, so FromNewerVersion is false then.
    /// </summary>
    public int FormatVersion;

    public List<DefaultsEntry> Entries = new List<DefaultsEntry>();

    // Files that could not be read and were renamed.
    public List<string> BrokenCopies = new List<string>();

    // Defaults of a newer version, to be written back unchanged.
    public List<UnknownEntry> Unknown = new List<UnknownEntry>();

    // Defaults files that exist but were not read.
    public List<string> Unread = new List<string>();

    public List<string> UnreadCopies = new List<string>();
}
