using Verse;

namespace IxviVel;

// Labels for what happens to things the library (or the game's defaults) does not list.
public static class UnlistedRuleExtensions
{
    /// <summary>
    /// The key is the prefix plus the enum member's name, so renaming a member needs a matching
    /// translation key.
    /// </summary>
    public static string Label(this UnlistedRule rule) => ("IxviVel_Unlisted" + rule).Translate();
}
