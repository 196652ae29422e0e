using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;

namespace IxviVel;

/// <summary>
/// Quick Setup: one dialog listing the storage buildings the library covers. Tick a
/// building, click Apply, and it gets an empty template to fill in: nothing allowed,
/// leftover things refused.
/// </summary>
public static class QuickSetup
{
    /// <summary>One row of the dialog: a def's ticked state and why it was or was not preselected.</summary>
    public sealed class Candidate
    {
        /// <summary>
        /// One row's state; the dialog changes Ticked as the player toggles it.
        /// </summary>
        public ThingDef Def;
        public bool Ticked;
        public bool HasDefault;
        public string UntickedReason;
    }

    /// <summary>
    /// A row for every storage building the library covers, freshly scanned on every call.
    /// A row is ticked when it is preselected and has no saved default yet.
    /// </summary>
    public static List<Candidate> Candidates()
    {
        List<Candidate> result = [];
        foreach (ThingDef def in StorageKinds.CoveredDefs())
        {
            // Checked outside the try, so a def whose preselection throws still shows whether it
            // already has a default.
            bool hasDefault = DefaultsLibrary.Has(DefaultsKeys.ForStorage(def));
            string reason;
            bool preselect;
            try
            {
                reason = UntickedReason(def);
                preselect = reason == null;
            }
            catch (System.Exception e)
            {
                // One malformed def must cost that def's preselection, not the dialog.
                HookGuard.Report("QuickSetup.Preselect", e);
                reason = null;
                preselect = false;
            }
            result.Add(new Candidate
            {
                Def = def,
                HasDefault = hasDefault,
                UntickedReason = reason,
                // A building with a saved default is deliberately not preselected:
                // re-applying the empty template would clobber it.
                Ticked = preselect && !hasDefault,
            });
        }
        return result;
    }

    /// <summary>
    /// Whether a default would be worth starting: a storage building that accepts more than
    /// one top-level category of thing and is not a hopper.
    /// </summary>
    public static bool Preselect(ThingDef def) => UntickedReason(def) == null;

    /// <summary>
    /// Why a row is not preselected, as a translation key for the dialog's tooltip — null when
    /// it is preselected. "IxviVel_QuickSetupReasonNotShelf" covers every def that is not
    /// a storage building.
    /// </summary>
    public static string UntickedReason(ThingDef def)
    {
        // A def that is not a Building_Storage, or has no building or class, is ruled out before
        // its building data is read.
        if (def?.building == null || def.thingClass == null || !typeof(Building_Storage).IsAssignableFrom(def.thingClass))
        {
            return "IxviVel_QuickSetupReasonNotShelf";
        }
        if (def.building.isHopper)
        {
            return "IxviVel_QuickSetupReasonHopper";
        }
        // A building whose storable things all fall under one top-level category does not get a
        // general template preselected.
        if (TopLevelCategoryCount(StorageKinds.ParentFilterFor(def)) < 2)
        {
            return "IxviVel_QuickSetupReasonOneCategory";
        }
        return null;
    }

    /// <summary>How many top-level ThingCategoryDef branches a filter's storable things fall under.</summary>
    public static int TopLevelCategoryCount(ThingFilter parentFilter)
    {
        HashSet<ThingCategoryDef> branches = [];
        foreach (ThingDef thing in StorageKinds.StorableDefs(parentFilter))
        {
            ThingCategoryDef branch = TopLevelCategoryOf(thing);
            // Things with no listed category do not count toward any branch.
            if (branch != null)
            {
                branches.Add(branch);
            }
        }
        return branches.Count;
    }

    /// <summary>
    /// The thing's first listed category's ancestor that is a direct child of the category
    /// root; climbs when the given category is further down. Null for defs with no listed
    /// category at all.
    /// </summary>
    public static ThingCategoryDef TopLevelCategoryOf(ThingDef def)
    {
        ThingCategoryDef root = ThingCategoryDefOf.Root;
        ThingCategoryDef parent = def?.thingCategories?.FirstOrDefault();
        // Capped at 64 steps, so a cycle in the category parents ends with null instead of looping
        // forever.
        for (int i = 0; parent != null && i < 64; parent = parent.parent, i++)
        {
            // Returns the step just under the root; a thing filed directly under the root has no
            // such step and gives null.
            if (parent.parent == root)
            {
                return parent;
            }
        }
        return null;
    }

    /// <summary>
    /// The template for a brand-new default: empty filter, priority Normal, leftover things
    /// refused, with every storable thing of the building listed as refused.
    /// </summary>
    public static StorageTemplate EmptyTemplate(ThingDef def)
    {
        StorageTemplate result = new(DefaultsKeys.ForStorage(def))
        {
            Priority = StoragePriority.Normal,
            unlisted = UnlistedRule.Refuse,
        };
        // Each storable thing is listed by name as refused, on top of refusing unlisted things.
        foreach (ThingDef thing in StorageKinds.StorableDefs(StorageKinds.ParentFilterFor(def)))
        {
            result.refused.Add(thing.defName);
        }
        return result;
    }

    /// <summary>
    /// One Apply: every ticked row's empty template through one DefaultsLibrary.SetMany call.
    /// Returns how many buildings got a default, for the dialog's confirmation message.
    /// </summary>
    public static int Apply(IEnumerable<ThingDef> ticked)
    {
        if (ticked == null)
        {
            return 0;
        }
        // Nulls and duplicates are dropped, so each building gets one entry and the count matches
        // the defaults written.
        List<DefaultsEntry> entries = ticked.Where(d => d != null).Distinct().Select<ThingDef, DefaultsEntry>(EmptyTemplate).ToList();
        // SetMany is skipped when nothing is ticked, so an empty Apply writes nothing.
        if (entries.Count > 0)
        {
            DefaultsLibrary.SetMany(entries);
        }
        return entries.Count;
    }

    /// <summary>The "Quick Setup..." button: one Listing row that opens the dialog.</summary>
    public static void DrawButton(Listing_Standard l)
    {
        Rect rect = l.GetRect(30f);
        if (Widgets.ButtonText(rect, "IxviVel_QuickSetupButton".Translate()))
        {
            Find.WindowStack.Add(new Dialog_QuickSetup());
        }
        TooltipHandler.TipRegion(rect, ButtonTooltip());
        // GetRect adds no spacing, so the usual gap is added by hand.
        l.Gap(l.verticalSpacing);
    }

    /// <summary>
    /// The button's tip: the feature's own description, plus a note while FSF: No Default
    /// Shelf Storage is loaded.
    /// </summary>
    public static string ButtonTooltip()
    {
        string result = "IxviVel_QuickSetupTip".Translate();
        return OverlapWarnings.IsActive(OverlapWarnings.FsfNoDefaultShelfStorage)
            ? result + "\n\n" + "IxviVel_QuickSetupTipFsf".Translate()
            : result;
    }
}
