using System;
using System.Collections.Generic;
using Verse;

namespace IxviVel;

/// <summary>
/// Error isolation: a throw inside one of this mod's own Harmony hooks would otherwise pass
/// into whichever game code called the hook and could abort that whole game method. The
/// hook bodies catch their exceptions and report them here instead of rethrowing.
/// </summary>
public static class HookGuard
{
    /// <summary>
    /// Hook names that have already been logged: a hook that throws every frame must not
    /// spam the log — the first throw is the diagnostic, the rest are noise. Lock-guarded
    /// in case a hook runs off the main thread.
    /// </summary>
    private static readonly HashSet<string> reported = [];

    /// <summary>
    /// The one place every isolated hook reports through — once per hook name, with which
    /// hook it was and what it threw.
    /// </summary>
    public static void Report(string hook, Exception e)
    {
        // Only the check-and-add is locked; logging happens outside the lock.
        lock (reported)
        {
            // Add returns false for a name already logged, so each hook logs only its first
            // failure.
            if (!reported.Add(hook))
            {
                return;
            }
        }
        // The whole exception is logged, stack trace included, for the one report made.
        Log.Error("[IxviVel] " + hook + " failed; later failures of this hook are not logged: " + e);
    }
}
