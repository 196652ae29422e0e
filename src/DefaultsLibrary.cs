/*
 * Keeps the saved defaults in memory as a map from key to entry, and writes the whole set back
 * through DefaultsFile after every change. Each public read or write first calls EnsureLoaded.
 * Once no scribe work is running, EnsureLoaded reads the file again if the startup load found
 * nothing but left files unread, and entries already in memory win over the reread ones. Set,
 * SetMany and Forget all go through WriteAndNotify, which records whether the write worked and
 * raises Changed either way. A file from a newer format is never written, so changes then last
 * only for the session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Verse;

namespace IxviVel;

public static class DefaultsLibrary
{
    public const int FormatVersion = 1;

    /// <summary>
    /// Keys compare ordinally and case-sensitively; storing an entry under an existing key replaces
    /// the old one.
    /// </summary>
    static readonly Dictionary<string, DefaultsEntry> entries =
        new Dictionary<string, DefaultsEntry>(StringComparer.Ordinal);

    /// <summary>
    /// Set only by Install when a retry is allowed, nothing was loaded and some file stayed unread;
    /// cleared by the first EnsureLoaded that runs outside scribe work.
    /// </summary>
    static bool retryPending;
    /// <summary>
    /// Keeps the newer-format warning to one per session; only InstallLoadForTests resets it.
    /// </summary>
    static bool warnedNewer;

    /// <summary>
    /// Raised after each write attempt by Set, SetMany and a successful Forget, including failed
    /// writes; exceptions from listeners are logged and swallowed.
    /// </summary>
    public static event Action Changed;

    public static LoadResult LastLoad { get; private set; } = new LoadResult();
    public static bool LoadedAtStartup { get; private set; }

    /// <summary>
    /// Starts true, so a session that has not written yet reports success.
    /// </summary>
    public static bool LastWriteOk { get; private set; } = true;
    public static bool RetryPending => retryPending;

    // The file was made by a newer version; this one keeps its hands off it.
    public static bool ReadOnly => LastLoad.FromNewerVersion;

    public static List<DefaultsEntry> All
    {
        get
        {
            EnsureLoaded();
            // Returns a new sorted list each call; ordinal order puts uppercase first, so keys
            // "b", "B", "a" come back as "B", "a", "b".
            return entries.Values.OrderBy(e => e.key, StringComparer.Ordinal).ToList();
        }
    }

    public static int Count
    {
        get
        {
            EnsureLoaded();
            return entries.Count;
        }
    }

    public static bool Has(string key)
    {
        EnsureLoaded();
        // A null key gives false instead of the exception ContainsKey would throw.
        return key != null && entries.ContainsKey(key);
    }

    public static DefaultsEntry Get(string key)
    {
        EnsureLoaded();
        return key != null && entries.TryGetValue(key, out var entry) ? entry : null;
    }

    /// <summary>
    /// Returns null both for a missing key and for an entry of another type.
    /// </summary>
    public static T Get<T>(string key) where T : DefaultsEntry
    {
        return Get(key) as T;
    }

    public static List<DefaultsEntry> WithPrefix(string prefix)
    {
        EnsureLoaded();
        // The prefix test is ordinal and case-sensitive: "wood" does not match a key "Wood.x".
        return entries.Values.Where(e => e.key.StartsWith(prefix, StringComparison.Ordinal))
            .OrderBy(e => e.key, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Throws before touching the map if the key is missing; returns the write result, and the
    /// entry stays in memory even when that is false.
    /// </summary>
    public static bool Set(DefaultsEntry entry)
    {
        if (entry == null || entry.key.NullOrEmpty())
            throw new ArgumentException("A defaults entry needs a key.");
        EnsureLoaded();
        entries[entry.key] = entry;
        return WriteAndNotify();
    }

    public static bool SetMany(IEnumerable<DefaultsEntry> batch)
    {
        var list = batch?.ToList() ?? new List<DefaultsEntry>();
        // The whole batch is checked before anything is stored, so one keyless entry leaves the
        // map unchanged; a null batch still writes and notifies, and a repeated key keeps its last
        // entry.
        if (list.Any(e => e == null || e.key.NullOrEmpty()))
            throw new ArgumentException("A defaults entry needs a key.");
        EnsureLoaded();
        foreach (var entry in list)
            entries[entry.key] = entry;   // one write and one notification for the lot
        return WriteAndNotify();
    }

    public static bool Forget(string key)
    {
        EnsureLoaded();
        // An unknown or null key returns false without writing or raising Changed; a removal
        // returns true even if the write fails.
        if (key == null || !entries.Remove(key))
            return false;
        WriteAndNotify();
        return true;
    }

    public static void LoadAtStartup()
    {
        // A null result from Load counts as an empty load; only this path allows the later retry.
        Install(DefaultsFile.Load() ?? new LoadResult(), retry: true);
        LoadedAtStartup = true;
    }

    // For isolating changes: take a copy before, put it back after.
    public static List<DefaultsEntry> Snapshot()
    {
        EnsureLoaded();
        return entries.Values.Select(e => e.Clone()).ToList();
    }

    /// <summary>
    /// RestoreForTests and ReplaceInMemory swap the map's contents without writing the file or
    /// raising Changed.
    /// </summary>
    public static void RestoreForTests(List<DefaultsEntry> snapshot)
    {
        Replace(snapshot);
    }

    public static void ReplaceInMemory(IEnumerable<DefaultsEntry> loaded)
    {
        Replace(loaded);
    }

    public static void InstallLoadForTests(LoadResult result, bool retry)
    {
        Install(result ?? new LoadResult(), retry);
        warnedNewer = false;
    }

    static void Install(LoadResult r, bool retry)
    {
        // LastLoad is set first so ReadOnly and the unread list reflect the new result before the
        // map is refilled.
        LastLoad = r;
        Replace(r.Entries);
        // Only worth retrying if nothing much loaded and something was unreadable.
        retryPending = retry && r.LoadedFrom == null && r.Unread.Count > 0;
    }

    // Reads the file once more if the first read left it unread, outside any scribe work.
    static void EnsureLoaded()
    {
        // While a scribe is running, the retry stays pending for a later call.
        if (!retryPending || Scribe.mode != LoadSaveMode.Inactive) return;
        // Cleared before reading, so a reread that throws is not tried again and the map stays as
        // it was.
        retryPending = false;

        // Taken before Install clears the map, so these entries can be put back over the reread
        // ones.
        var changedHere = entries.Values.ToList();
        LoadResult r;
        try
        {
            r = DefaultsFile.Load() ?? new LoadResult();
        }
        catch (Exception e)
        {
            Log.Error("[IxviVel] Reading the defaults file again failed: " + e);
            return;
        }

        Install(r, retry: false);
        // Whatever this session changed since the first read still wins.
        foreach (var entry in changedHere) entries[entry.key] = entry;

        if (r.LoadedFrom != null)
            Log.Message("[IxviVel] The defaults file was read on a second try: "
                + r.Entries.Count + " defaults from " + r.LoadedFrom + ".");
    }

    /// <summary>
    /// Null entries and empty keys are dropped, a repeated key keeps its last entry, and a null
    /// collection leaves the map empty.
    /// </summary>
    static void Replace(IEnumerable<DefaultsEntry> loaded)
    {
        entries.Clear();
        if (loaded == null) return;
        foreach (var entry in loaded)
            if (entry != null && !entry.key.NullOrEmpty())
                entries[entry.key] = entry;
    }

    static bool WriteAndNotify()
    {
        bool ok;
        try
        {
            ok = Write();
        }
        catch (Exception e)
        {
            Log.Error("[IxviVel] Writing the defaults file failed: " + e);
            ok = false;
        }
        // Recorded before listeners run, so a Changed handler can read the outcome of this write.
        LastWriteOk = ok;
        try
        {
            Changed?.Invoke();
        }
        catch (Exception e)
        {
            Log.Error("[IxviVel] A listener of DefaultsLibrary.Changed failed: " + e);
        }
        return ok;
    }

    static bool Write()
    {
        // This check runs before unread files are set aside, so a newer-format file and its
        // neighbours are left untouched.
        if (ReadOnly)
        {
            if (!warnedNewer)
            {
                warnedNewer = true;
                Log.Warning("[IxviVel] The defaults file was made by a newer version of Solvitro "
                    + "Defaults (format " + LastLoad.FormatVersion
                    + "), so this version does not write it. Your change works until you quit.");
            }
            return false;
        }

        if (!SetAsideUnread()) return false;

        var current = All;
        var keys = new HashSet<string>(current.Select(e => e.key), StringComparer.Ordinal);
        // Settings this version could not read are kept, unless this session has since
        // set the same thing by hand.
        var unknown = LastLoad.Unknown.Where(u => u.Key == null || !keys.Contains(u.Key)).ToList();
        return DefaultsFile.Write(current, unknown);
    }

    static bool SetAsideUnread()
    {
        var unread = LastLoad.Unread;
        // Returns false only when a copy fails, and that stops the write; paths that were copied
        // or no longer exist leave the unread list, so each is set aside once.
        if (unread.Count == 0) return true;
        // Not while the game is saving or loading.
        if (Scribe.mode != LoadSaveMode.Inactive) return true;
        foreach (var path in unread.ToList())
        {
            if (System.IO.File.Exists(path))
            {
                var copy = DefaultsFile.SetAsideUnread(path);
                if (copy == null) return false;    // keep trying until the copy worked
                LastLoad.UnreadCopies.Add(copy);
            }
            unread.Remove(path);
        }
        return true;
    }
}
