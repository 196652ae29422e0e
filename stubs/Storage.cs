// Stand-in for the game: thing filters, storage settings, the storage tab and the filter tree.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;
using UnityEngine;

namespace Verse
{
    /// <summary>
    /// Changes here never notify anyone. The game's ThingFilter calls its settingsChangedCallback
    /// whenever an allowance, the hit point range or the quality range changes, and this stub has
    /// no such callback.
    /// </summary>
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

        // Disallows every def and special filter but the excepted ones, which keep their state.
        public void SetDisallowAll(IEnumerable<ThingDef> exceptedDefs = null, IEnumerable<SpecialThingFilterDef> exceptedFilters = null)
        {
            allowedDefs.RemoveWhere(d => exceptedDefs == null || !exceptedDefs.Contains(d));
            foreach (var sf in DefDatabase<SpecialThingFilterDef>.AllDefsListForReading)
                if (exceptedFilters == null || !exceptedFilters.Contains(sf))
                    SetAllow(sf, false);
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

        /// <summary>
        /// Replaces the whole selection with obj, and null only clears it. The game's Select adds
        /// to the current selection and logs an error on null.
        /// </summary>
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
            // Setting the priority only stores it. In the game the setter also tells the map's
            // haul destinations that the priority has changed.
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

        // Hoppers only feed what is put in them, so their priority is not shown, nor for their blueprints, frames and groups.
        protected virtual bool IsPrioritySettingVisible
        {
            get
            {
                var def = SelStoreSettingsParent switch
                {
                    Blueprint_Build b => b.BuildDef,
                    Frame f => f.BuildDef,
                    Thing t => t.def,
                    StorageGroup g => (g.members.FirstOrDefault() as Thing)?.def,
                    _ => null,
                };
                return def?.building == null || !def.building.isHopper;
            }
        }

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

        /// <summary>
        /// Shows only a label and, for a store or a storage group member, the storage tab. The
        /// game's inspect pane also shows the inspect string and a row of tabs, of which only the
        /// open one is drawn.
        /// </summary>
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
