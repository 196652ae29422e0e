// Stand-in for the game: thing filters, storage settings, the storage tab and the filter tree.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;
using UnityEngine;

namespace Verse
{
    public class ThingFilter
    {
        private readonly HashSet<ThingDef> allowedDefs = new HashSet<ThingDef>();
        private readonly List<SpecialThingFilterDef> disallowedSpecialFilters = new List<SpecialThingFilterDef>();
        private FloatRange allowedHitPointsPercents = FloatRange.ZeroToOne;
        private QualityRange allowedQualities = QualityRange.All;

        public ThingCategoryDef DisplayRootCategory { get; private set; }

        public FloatRange AllowedHitPointsPercents
        {
            get => allowedHitPointsPercents;
            set => allowedHitPointsPercents = value;
        }

        public QualityRange AllowedQualityLevels
        {
            get => allowedQualities;
            set => allowedQualities = value;
        }

        public IEnumerable<ThingDef> AllowedThingDefs => allowedDefs;

        public int AllowedDefCount => allowedDefs.Count;

        public bool Allows(ThingDef def) => def != null && allowedDefs.Contains(def);

        public bool Allows(SpecialThingFilterDef sf) => !disallowedSpecialFilters.Contains(sf);

        public bool Allows(Thing t)
        {
            if (t == null || !Allows(t.def)) return false;
            if (t.def.useHitPoints && t.MaxHitPoints > 0)
            {
                float pct = (float)Math.Round((double)t.HitPoints / t.MaxHitPoints, 2);
                if (!allowedHitPointsPercents.Includes(pct)) return false;
            }
            if (t.TryGetQuality(out var q) && !allowedQualities.Includes(q)) return false;
            foreach (var sf in disallowedSpecialFilters)
                if (sf.Matches(t)) return false;
            return true;
        }

        public void SetAllow(ThingDef def, bool allow)
        {
            if (allow) allowedDefs.Add(def);
            else allowedDefs.Remove(def);
        }

        public void SetAllow(SpecialThingFilterDef sf, bool allow)
        {
            if (allow) disallowedSpecialFilters.Remove(sf);
            else if (!disallowedSpecialFilters.Contains(sf)) disallowedSpecialFilters.Add(sf);
        }

        public void SetAllow(ThingCategoryDef category, bool allow)
        {
            foreach (var def in category.DescendantThingDefs)
                SetAllow(def, allow);
        }

        // Allows everything the parent filter allows (every def when there is none), storable only unless asked.
        public void SetAllowAll(ThingFilter parentFilter, bool includeNonStorable = false)
        {
            disallowedSpecialFilters.Clear();
            foreach (var def in DefDatabase<ThingDef>.AllDefsListForReading)
                if ((includeNonStorable || def.EverStorable(false)) && (parentFilter == null || parentFilter.Allows(def)))
                    allowedDefs.Add(def);
        }

        public void SetDisallowAll()
        {
            allowedDefs.Clear();
            disallowedSpecialFilters.Clear();
            disallowedSpecialFilters.AddRange(DefDatabase<SpecialThingFilterDef>.AllDefsListForReading);
        }

        public void CopyAllowancesFrom(ThingFilter other)
        {
            allowedDefs.Clear();
            allowedDefs.UnionWith(other.allowedDefs);
            disallowedSpecialFilters.Clear();
            disallowedSpecialFilters.AddRange(other.disallowedSpecialFilters);
            allowedHitPointsPercents = other.allowedHitPointsPercents;
            allowedQualities = other.allowedQualities;
            DisplayRootCategory = other.DisplayRootCategory;
        }

        // The deepest category holding every allowed def.
        public void RecalculateDisplayRootCategory()
        {
            var node = DefDatabase<ThingCategoryDef>.GetNamed("Root");
            while (true)
            {
                var child = node.childCategories.FirstOrDefault(c => allowedDefs.All(d => c.DescendantThingDefs.Contains(d)));
                if (child == null || allowedDefs.Count == 0) break;
                node = child;
            }
            DisplayRootCategory = node;
        }

        public override string ToString() => string.Join(",", allowedDefs.Select(d => d.defName).OrderBy(n => n, StringComparer.Ordinal));
    }

    public interface IStoreSettingsParent
    {
        bool StorageTabVisible { get; }
        StorageSettings GetStoreSettings();
        StorageSettings GetParentStoreSettings();
    }

    public interface IStorageGroupMember
    {
        StorageGroup Group { get; set; }
    }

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

        // A def hidden in the current game never matches a search.
        public bool Matches(ThingDef td) => !Find.HiddenItemsManager.Hidden(td) && Matches(td.label);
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
            bool was = on;
            StandInScreen.Record((on ? "[x] " : "[ ] ") + label);
            if (StandInScreen.Clicked(label.Trim())) on = !was;
        }

        // A def shows when the parent filter allows it, the game does not hide it and it matches the search.
        private bool Visible(ThingDef def)
        {
            if (forceHiddenDefs.Contains(def) || (parentFilter != null && !parentFilter.Allows(def))) return false;
            if (Find.HiddenItemsManager.Hidden(def)) return false;
            return searchFilter.Matches(def);
        }
    }

    public abstract class InspectTabBase
    {
        public string labelKey;

        protected abstract void FillTab();

        // Draws the tab's contents.
        public void DoTabGUI()
        {
            StandInScreen.Record("-- " + GetType().Name + " --");
            FillTab();
        }
    }

    public abstract class ITab : InspectTabBase
    {
        protected object SelObject => Find.Selector.SingleSelectedObject;
    }

    public class Selector
    {
        private readonly List<object> selected = new List<object>();

        public object SingleSelectedObject => selected.Count == 1 ? selected[0] : null;

        public void Select(object obj)
        {
            selected.Clear();
            if (obj != null) selected.Add(obj);
        }

        public void ClearSelection() => selected.Clear();
    }
}

namespace RimWorld
{
    public enum StorageSettingsPreset
    {
        DefaultStockpile,
        DumpingStockpile
    }

    public class StorageSettings
    {
        public IStoreSettingsParent owner;
        public ThingFilter filter = new ThingFilter();
        private StoragePriority priorityInt = StoragePriority.Normal;

        public StorageSettings() { }

        public StorageSettings(IStoreSettingsParent owner) { this.owner = owner; }

        public StoragePriority Priority
        {
            get => priorityInt;
            set => priorityInt = value;
        }

        public void CopyFrom(StorageSettings other)
        {
            Priority = other.Priority;
            filter.CopyAllowancesFrom(other.filter);
        }

        public void SetFromPreset(StorageSettingsPreset preset)
        {
            filter.SetDisallowAll();
            filter.SetAllow(SpecialThingFilterDefOf.AllowFresh, true);
            filter.SetAllow(SpecialThingFilterDefOf.AllowNonDeadmansApparel, true);
            if (preset == StorageSettingsPreset.DefaultStockpile)
            {
                foreach (var category in ThingCategoryDefOf.Root.childCategories)
                    if (category != ThingCategoryDefOf.Corpses) filter.SetAllow(category, true);
            }
            else
            {
                filter.SetAllow(ThingCategoryDefOf.Corpses, true);
                filter.SetAllow(SpecialThingFilterDefOf.AllowDeadmansApparel, true);
            }
        }

        private static StorageSettings everStorable;

        // The fixed settings of everything that can ever be stored.
        public static StorageSettings EverStorableFixedSettings()
        {
            if (everStorable == null)
            {
                everStorable = new StorageSettings();
                everStorable.filter.SetAllowAll(null);
                everStorable.filter.RecalculateDisplayRootCategory();
            }
            return everStorable;
        }
    }

    public class StorageGroup : IStoreSettingsParent
    {
        public List<IStorageGroupMember> members = new List<IStorageGroupMember>();
        public StorageSettings settings;

        public StorageGroup() { settings = new StorageSettings(this); }

        public bool StorageTabVisible => true;
        public StorageSettings GetStoreSettings() => settings;
        public StorageSettings GetParentStoreSettings() => (members.FirstOrDefault() as Building_Storage)?.GetParentStoreSettings();

        public void Add(Building_Storage member)
        {
            if (members.Count == 0) settings.CopyFrom(member.settings);
            members.Add(member);
            member.Group = this;
        }
    }

    public class ITab_Storage : ITab
    {
        public ITab_Storage() { labelKey = "TabStorage"; }

        protected virtual IStoreSettingsParent SelStoreSettingsParent
        {
            get
            {
                var sel = SelObject;
                if (sel is IStorageGroupMember member && member.Group != null) return member.Group;
                return sel as IStoreSettingsParent;
            }
        }

        // Hoppers only feed what is put in them, so their priority is not shown.
        protected virtual bool IsPrioritySettingVisible
            => !(SelStoreSettingsParent is Building_Storage b && b.def.building.isHopper);

        protected override void FillTab()
        {
            var parent = SelStoreSettingsParent;
            var settings = parent?.GetStoreSettings();
            if (settings == null) return;
            if (IsPrioritySettingVisible)
            {
                if (Widgets.ButtonText(new Rect(0f, 10f, 160f, 29f), "Priority".Translate() + ": " + settings.Priority.Label().CapitalizeFirst()))
                {
                    var options = new List<FloatMenuOption>();
                    foreach (StoragePriority p in Enum.GetValues(typeof(StoragePriority)))
                        if (p != StoragePriority.Unstored)
                            options.Add(new FloatMenuOption(p.Label().CapitalizeFirst(), () => settings.Priority = p));
                    Find.WindowStack.Add(new FloatMenu(options));
                }
            }
            ThingFilterUI.DoThingFilterConfigWindow(new Rect(0f, 40f, 300f, 400f), state, settings.filter,
                parent.GetParentStoreSettings()?.filter, 8);
        }

        private readonly ThingFilterUI.UIState state = new ThingFilterUI.UIState();
    }

    // The inspect pane: the selected thing's label and, for a store, its storage tab.
    public class MainTabWindow_Inspect : Window
    {
        private readonly ITab_Storage storageTab = new ITab_Storage();

        public override Vector2 InitialSize => new Vector2(432f, 600f);

        public override void DoWindowContents(Rect inRect)
        {
            var sel = Find.Selector.SingleSelectedObject;
            if (sel == null) return;
            Widgets.Label(new Rect(0f, 0f, inRect.width, 30f), sel is Thing t ? t.LabelCap : sel is Zone z ? z.label : sel.ToString());
            if (sel is IStoreSettingsParent p && p.StorageTabVisible || sel is IStorageGroupMember)
                storageTab.DoTabGUI();
        }
    }
}
