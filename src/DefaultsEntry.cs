/*
 * Base class of every stored default. Each subclass adds its own saved values, a deep copy and a
 * fingerprint string, while the base saves only the key and offers helpers that tolerate null
 * lists when fingerprints and copies are built.
 */
using System.Collections.Generic;
using Verse;

namespace IxviVel;

// One remembered default of the defaults library.
public abstract class DefaultsEntry : IExposable
{
    public string key;

    public abstract DefaultsEntry Clone();

    // Canonical text of all saved values, used to check that an entry reads back as it was written.
    public abstract string Fingerprint();

    public virtual void ExposeData()
    {
        Scribe_Values.Look(ref key, "key");
    }

    // The names this default refers to that could not be resolved. None by default.
    public virtual IEnumerable<string> UnresolvedNames()
    {
        yield break;
    }

    public override string ToString()
    {
        return GetType().Name + "(" + key + ")";
    }

    /// <summary>
    /// A null list gives an empty string, so a missing list and an empty one fingerprint alike.
    /// </summary>
    protected static string Join(IEnumerable<string> names)
    {
        return names == null ? "" : string.Join(",", names);
    }

    /// <summary>
    /// Null becomes a new empty list, so a clone always gets its own list and never a null one.
    /// </summary>
    protected static List<string> CopyList(List<string> list)
    {
        return list == null ? new List<string>() : new List<string>(list);
    }

    /// <summary>
    /// The copy is sorted with ordinal order, so list order does not change the fingerprint and the
    /// caller's list stays unchanged; for example [b, a] and [a, b] both give "a,b".
    /// </summary>
    protected static string SortedJoin(List<string> names)
    {
        if (names == null) return "";
        var sorted = new List<string>(names);
        sorted.Sort(System.StringComparer.Ordinal);
        return string.Join(",", sorted);
    }
}
