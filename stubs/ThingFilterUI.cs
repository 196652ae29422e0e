// Stand-in for the game: the thing filter tree of the storage tab and the template editor, with the hidden-items manager and
// quick search it consults.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;

namespace Verse
{
    public class HiddenItemsManager
    {
        private readonly HashSet<ThingDef> hidden = new HashSet<ThingDef>();

        public bool Hidden(ThingDef def) => hidden.Contains(def);

        public void SetHidden(ThingDef def, bool value)
        {
            if (value) hidden.Add(def);
            else hidden.Remove(def);
        }

        public void ClearHiddenDefs() => hidden.Clear();
    }

    public class QuickSearchFilter
    {
        private string text = "";

        public string Text
        {
            get => text;
            set => text = value ?? "";
        }

        public bool Active => !text.NullOrEmpty();

        public bool Matches(string label) => !Active || (label ?? "").IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;

        // A search never turns up a def the current game hides, so asking needs a running game.
        public bool Matches(ThingDef td)
        {
            var hidden = Find.HiddenItemsManager;
            return Matches(td.label) && !(Active && hidden.Hidden(td));
        }
    }

    public static class ThingFilterUI
    {
        public class UIState
        {
            public Vector2 scrollPosition;
            public QuickSearchFilter quickSearch = new QuickSearchFilter();
        }

        public static void DoThingFilterConfigWindow(Rect rect, UIState state, ThingFilter filter, ThingFilter parentFilter = null,
            int openMask = 1, IEnumerable<ThingDef> forceHiddenDefs = null, IEnumerable<SpecialThingFilterDef> forceHiddenFilters = null,
            bool forceHideHitPointsConfig = false, bool forceHideQualityConfig = false, bool showMentalBreakChanceRange = false,
            List<ThingDef> suppressSmallVolumeTags = null, Map map = null)
        {
            if (StandInScreen.TakeInput("Search", out var search)) state.quickSearch.Text = search;
            StandInScreen.Record("[field] Search: " + state.quickSearch.Text);
            if (!forceHideHitPointsConfig)
            {
                var hp = filter.AllowedHitPointsPercents;
                Widgets.FloatRange(rect, 1, ref hp, 0f, 1f, "HitPoints");
                filter.AllowedHitPointsPercents = hp;
            }
            if (!forceHideQualityConfig)
            {
                var quality = filter.AllowedQualityLevels;
                Widgets.QualityRange(rect, 2, ref quality);
                filter.AllowedQualityLevels = quality;
            }
            var listing = new Listing_TreeThingFilter(filter, parentFilter, forceHiddenDefs, forceHiddenFilters, suppressSmallVolumeTags, state.quickSearch);
            listing.Begin(rect);
            listing.ListCategoryChildren(parentFilter?.DisplayRootCategory ?? ThingCategoryDefOf.Root, openMask, map);
            listing.End();
        }
    }

    // The filter's category tree: a checkbox per category, special filter and thing def.
    public class Listing_TreeThingFilter : Listing_Standard
    {
        private readonly ThingFilter filter;
        private readonly ThingFilter parentFilter;
        private readonly List<ThingDef> forceHiddenDefs;
        private readonly List<SpecialThingFilterDef> hiddenSpecialFilters;
        private readonly QuickSearchFilter searchFilter;

        public Listing_TreeThingFilter(ThingFilter filter, ThingFilter parentFilter, IEnumerable<ThingDef> forceHiddenDefs,
            IEnumerable<SpecialThingFilterDef> forceHiddenFilters, List<ThingDef> suppressSmallVolumeTags, QuickSearchFilter searchFilter)
        {
            this.filter = filter;
            this.parentFilter = parentFilter;
            this.forceHiddenDefs = forceHiddenDefs?.ToList() ?? new List<ThingDef>();
            hiddenSpecialFilters = forceHiddenFilters?.ToList() ?? new List<SpecialThingFilterDef>();
            this.searchFilter = searchFilter;
        }

        public void ListCategoryChildren(ThingCategoryDef node, int openMask, Map map)
        {
            // openMask is passed down every level but never read, so every category always lists
            // its children. In the game a category starts open only when its tree node is open
            // under that mask.
            DoCategoryChildren(node, 0, openMask, map);
        }

        private void DoCategoryChildren(ThingCategoryDef node, int indentLevel, int openMask, Map map)
        {
            foreach (var sf in node.childSpecialFilters)
                if (sf.configurable && !hiddenSpecialFilters.Contains(sf) && (parentFilter == null || parentFilter.Allows(sf)))
                    DoSpecial(sf, indentLevel);
            foreach (var child in node.childCategories)
                if (child.DescendantThingDefs.Any(Visible))
                    DoCategory(child, indentLevel, openMask, map);
            foreach (var def in node.childThingDefs.OrderBy(d => d.label, StringComparer.Ordinal))
                if (Visible(def))
                    DoThingDef(def, indentLevel);
        }

        private void DoCategory(ThingCategoryDef node, int indentLevel, int openMask, Map map)
        {
            var defs = node.DescendantThingDefs.Where(Visible).ToList();
            // A category with only some of its visible defs allowed shows as unchecked here, and
            // clicking it allows them all. The game draws such a category with a partial mark.
            bool all = defs.All(filter.Allows);
            bool on = all;
            Checkbox(new string(' ', indentLevel * 2) + node.LabelCap, ref on);
            if (on != all)
                foreach (var def in defs) filter.SetAllow(def, on);
            DoCategoryChildren(node, indentLevel + 1, openMask, map);
        }

        private void DoSpecial(SpecialThingFilterDef sf, int indentLevel)
        {
            bool on = filter.Allows(sf);
            Checkbox(new string(' ', indentLevel * 2) + sf.LabelCap, ref on);
            filter.SetAllow(sf, on);
        }

        private void DoThingDef(ThingDef def, int indentLevel)
        {
            bool on = filter.Allows(def);
            Checkbox(new string(' ', indentLevel * 2) + def.LabelCap, ref on);
            filter.SetAllow(def, on);
        }

        private void Checkbox(string label, ref bool on)
        {
            if (StandInScreen.Clicked(label.Trim())) on = !on;
            StandInScreen.Record((on ? "[x] " : "[ ] ") + label);
        }

        // A def shows when the parent filter allows it, the game does not hide it and it matches the search.
        private bool Visible(ThingDef def)
        {
            if (forceHiddenDefs.Contains(def) || (parentFilter != null && !parentFilter.Allows(def))) return false;
            if (Find.HiddenItemsManager.Hidden(def)) return false;
            return searchFilter.Matches(def);
        }
    }
}
