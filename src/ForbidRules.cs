/*
 * Defines two forbid rules, one for the colony group and one for enemies, each tied to a
 * StorageTemplate stored under its key and to switches kept in the mod settings. A rule is Active
 * only when the mod's forbid feature is on, its box is ticked and a template exists. Its Filter
 * turns that template into a ThingFilter over every storable item except corpses, rebuilt only
 * when the template instance changes. ForbidRules sorts living and dead pawns into groups and
 * corpse kinds, reads the corpse switches and builds the summary text for a template.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;

namespace IxviVel
{
    /// <summary>
    /// Keeps no switches of its own: every property reads or writes its group's settings field on
    /// each access, so the two instances in ForbidRules always reflect the current settings.
    /// </summary>
    public sealed class ForbidRule
    {
        public readonly ForbidGroup Group;
        public readonly string Key;
        /// <summary>
        /// filterFor is the template instance the cached filter was built from; the two fields are
        /// cleared together when the template is gone.
        /// </summary>
        StorageTemplate filterFor;
        ThingFilter filter;

        public ForbidRule(ForbidGroup group, string key)
        {
            Group = group;
            Key = key;
        }

        static IxviVelSettings S { get { return IxviVelMod.Settings; } }

        public bool Ticked
        {
            // With no settings loaded, both rules read as off and Anywhere reads as true.
            get { return S == null ? false : (Group == ForbidGroup.Colony ? S.colonyGearRule : S.enemyGearRule); }
            // With no settings loaded, the write is dropped; Anywhere and StripTicked behave the
            // same way.
            set
            {
                if (S == null) return;
                if (Group == ForbidGroup.Colony) S.colonyGearRule = value;
                else S.enemyGearRule = value;
            }
        }

        public bool Anywhere
        {
            get { return S == null ? true : (Group == ForbidGroup.Colony ? S.colonyGearAnywhere : S.enemyGearAnywhere); }
            set
            {
                if (S == null) return;
                if (Group == ForbidGroup.Colony) S.colonyGearAnywhere = value;
                else S.enemyGearAnywhere = value;
            }
        }

        public bool StripTicked
        {
            get { return S == null ? false : (Group == ForbidGroup.Colony ? S.colonyStripRule : S.enemyStripRule); }
            set
            {
                if (S == null) return;
                if (Group == ForbidGroup.Colony) S.colonyStripRule = value;
                else S.enemyStripRule = value;
            }
        }

        /// <summary>
        /// Looked up in the library on every access, so a template stored or forgotten elsewhere
        /// takes effect at once.
        /// </summary>
        public StorageTemplate Template { get { return DefaultsLibrary.Get<StorageTemplate>(Key); } }
        public bool HasFilter { get { return Template != null; } }
        public bool Active { get { return ForbidRules.On && Ticked && HasFilter; } }
        /// <summary>
        /// Stripping does not depend on Ticked, so a rule can strip while its gear rule is off, but
        /// it still needs the feature on and a template.
        /// </summary>
        public bool StripActive { get { return ForbidRules.On && StripTicked && HasFilter; } }

        public string Label { get { return (Group == ForbidGroup.Colony ? "IxviVel_ForbidColonyRule" : "IxviVel_ForbidEnemyRule").Translate(); } }

        /// <summary>
        /// Cached per template instance; a replaced template rebuilds the filter, and a missing one
        /// clears the cache.
        /// </summary>
        public ThingFilter Filter
        {
            get
            {
                var template = Template;
                if (template == null)
                {
                    filterFor = null;
                    filter = null;
                    return null;
                }
                // Templates are compared by reference, so storing a new template instance under
                // the key rebuilds the filter on the next read.
                if (!ReferenceEquals(template, filterFor) || filter == null)
                {
                    filter = ForbidRules.BuildFilter(template);
                    filterFor = template;
                }
                return filter;
            }
        }

        public bool Allows(Thing t)
        {
            var f = Filter;
            // A rule without a template, or a null thing, allows nothing.
            return f != null && t != null && f.Allows(t);
        }

        public bool InsideWhere(Thing t)
        {
            // With Anywhere off, only things inside the home area pass; a thing off any map fails.
            if (Anywhere)
                return true;
            // MapHeld and PositionHeld give the holder's map and cell for a thing inside a
            // container or being carried, so such a thing is judged by where its holder stands.
            var map = t?.MapHeld;
            if (map == null)
                return false;
            IntVec3 p = t.PositionHeld;
            // InBounds is checked first so that the home area is never indexed outside the map.
            return p.InBounds(map) && map.areaManager.Home[p];
        }

        public StorageTemplate Suggested()
        {
            // Unlisted items are allowed; the enemy suggestion keeps items at 50–100% hit points
            // and Normal quality or better.
            var t = new StorageTemplate(Key) { unlisted = UnlistedRule.Allow };
            if (Group == ForbidGroup.Enemies)
            {
                t.hitPoints = new FloatRange(0.5f, 1f);
                t.quality = new QualityRange(QualityCategory.Normal, QualityCategory.Legendary);
            }
            return t;
        }

        public bool SuggestedStrip { get { return Group == ForbidGroup.Enemies; } }

        /// <summary>
        /// Overwrites whatever template the key held with the suggestion, and resets Anywhere to
        /// true and the strip box to the group's suggestion; Ticked is left alone. Returns what
        /// DefaultsLibrary.Set reports.
        /// </summary>
        public bool UseSuggested()
        {
            bool replaced = DefaultsLibrary.Set(Suggested());
            Anywhere = true;
            StripTicked = SuggestedStrip;
            return replaced;
        }

        /// <summary>
        /// Turning a rule on with no filter first installs the suggested one; returns true when
        /// that happened.
        /// </summary>
        public bool SetTicked(bool on)
        {
            bool filterWasSuggested = false;
            if (on && !HasFilter)
            {
                UseSuggested();
                filterWasSuggested = true;
            }
            // For example, SetTicked(true) on the enemy rule with no template stores the template
            // that keeps 50–100% hit points and Normal quality or better, turns stripping on and
            // returns true.
            Ticked = on;
            return filterWasSuggested;
        }

        public void Forget()
        {
            // Anywhere is left as it was; only the template and the two ticks are cleared.
            DefaultsLibrary.Forget(Key);
            Ticked = false;
            StripTicked = false;
        }

        public override string ToString() { return Key; }
    }

    public static class ForbidRules
    {
        public static readonly ForbidRule Colony = new ForbidRule(ForbidGroup.Colony, DefaultsKeys.ForbidColony);
        public static readonly ForbidRule Enemies = new ForbidRule(ForbidGroup.Enemies, DefaultsKeys.ForbidEnemies);
        public static readonly ForbidRule[] All = new ForbidRule[] { Colony, Enemies };

        /// <summary>
        /// Built on the first ParentFilter read and kept afterwards; nothing here rebuilds it.
        /// </summary>
        static ThingFilter parentFilter;

        public static bool On { get { return IxviVelMod.ForbidOn; } }

        /// <summary>
        /// ForbidGroup.None, or any other value, gives null.
        /// </summary>
        public static ForbidRule For(ForbidGroup group)
        {
            switch (group)
            {
                case ForbidGroup.Enemies: return Enemies;
                case ForbidGroup.Colony: return Colony;
                default: return null;
            }
        }

        public static ForbidRule ForKey(string key)
        {
            // An unknown key gives null.
            return All.FirstOrDefault(r => r.Key == key);
        }

        public static bool AnyDropRuleOn
        {
            get
            {
                if (!On)
                    return false;
                // Any corpse switch alone is enough to open scopes, even with both gear rules off.
                return Colony.Active || Enemies.Active || CorpseSwitch(CorpseKind.Animal) || CorpseSwitch(CorpseKind.Enemy) || CorpseSwitch(CorpseKind.Other);
            }
        }

        /// <summary>
        /// Checks run in this order: a player-faction pawn that is not a quest lodger is colony,
        /// then any prisoner of the colony is colony, then a pawn hostile to the player is an
        /// enemy. For example, a quest lodger of the player faction that is neither a prisoner nor
        /// hostile falls in None.
        /// </summary>
        public static ForbidGroup GroupOf(Pawn p)
        {
            Faction player = Faction.OfPlayerSilentFail;
            if (p == null || player == null)
                return ForbidGroup.None;
            // Quest lodgers of the player faction are not counted as colony.
            if (ReferenceEquals(p.Faction, player) && !p.IsQuestLodger())
                return ForbidGroup.Colony;
            if (p.IsPrisonerOfColony)
                return ForbidGroup.Colony;
            if (p.HostileTo(player))
                return ForbidGroup.Enemies;
            return ForbidGroup.None;
        }

        /// <summary>
        /// Unlike GroupOf, prisoners get no special case, and hostility is read from the dead
        /// pawn's faction rather than from the pawn.
        /// </summary>
        public static ForbidGroup GroupOfDead(Pawn p)
        {
            Faction player = Faction.OfPlayerSilentFail;
            if (p == null || player == null || p.Faction == null)
                return ForbidGroup.None;
            if (ReferenceEquals(p.Faction, player))
                return p.IsQuestLodger() ? ForbidGroup.None : ForbidGroup.Colony;
            // A dead pawn with no faction, or a non-hostile one, falls in no group.
            return !p.Faction.HostileTo(player) ? ForbidGroup.None : ForbidGroup.Enemies;
        }

        // An animal wins over the rule group either way.
        public static CorpseKind CorpseKindOf(Pawn p, ForbidGroup group)
        {
            // For example, a hostile animal gives Animal, a hostile human gives Enemy and a
            // colonist gives Other. A null pawn, or one without race properties, falls through to
            // the group.
            if (p?.RaceProps != null && p.RaceProps.Animal)
                return CorpseKind.Animal;
            return group == ForbidGroup.Enemies ? CorpseKind.Enemy : CorpseKind.Other;
        }

        public static bool CorpseSwitch(CorpseKind kind)
        {
            var s = IxviVelMod.Settings;
            // Every corpse switch reads as off when the settings are missing or the forbid feature
            // is off.
            if (s == null || !On)
                return false;
            switch (kind)
            {
                case CorpseKind.Animal: return s.animalCorpsesAllowed;
                case CorpseKind.Enemy: return s.enemyCorpsesAllowed;
                default: return s.otherCorpsesAllowed;
            }
        }

        /// <summary>
        /// Every storable item except corpses, built once and reused; corpses are handled by the
        /// corpse switches instead.
        /// </summary>
        public static ThingFilter ParentFilter
        {
            get
            {
                if (parentFilter == null)
                {
                    // The corpse category is disallowed on a fresh copy, so the game's shared
                    // ever-storable filter is not changed.
                    var f = new ThingFilter();
                    f.CopyAllowancesFrom(StorageSettings.EverStorableFixedSettings().filter);
                    // The DefOf field is checked because it can be null before defs are bound.
                    if (ThingCategoryDefOf.Corpses != null)
                        f.SetAllow(ThingCategoryDefOf.Corpses, false);
                    f.RecalculateDisplayRootCategory();
                    parentFilter = f;
                }
                return parentFilter;
            }
        }

        public static StorageSettings BaseSettings()
        {
            var s = new StorageSettings();
            // Starts from no item allowed (special filters stay allowed), with full hit point and
            // quality ranges, so only what the template lists passes.
            s.filter.SetDisallowAll(null, DefDatabase<SpecialThingFilterDef>.AllDefsListForReading);
            s.filter.AllowedHitPointsPercents = FloatRange.ZeroToOne;
            s.filter.AllowedQualityLevels = QualityRange.All;
            s.Priority = StoragePriority.Normal;
            return s;
        }

        public static ThingFilter BuildFilter(StorageTemplate t)
        {
            // A null template leaves the base settings untouched, and those allow no item.
            var s = BaseSettings();
            t?.ApplyTo(s, ParentFilter);
            return s.filter;
        }

        public static string Summary(StorageTemplate t)
        {
            if (t == null)
                return null;
            // Builds a fresh filter instead of using a rule's cache, and counts only the storable
            // non-corpse defs that ParentFilter allows.
            var filter = BuildFilter(t);
            var defs = StorageKinds.StorableDefs(ParentFilter).ToList();
            int allowed = defs.Count(d => filter.Allows(d));
            var parts = new List<string>();
            // For example 120 of 300 storable defs allowed gives the "some" text with 120 and 300.
            if (allowed == defs.Count)
                parts.Add("IxviVel_ForbidSummaryAll".Translate());
            else if (allowed == 0)
                parts.Add("IxviVel_ForbidSummaryNone".Translate());
            else
                parts.Add("IxviVel_ForbidSummarySome".Translate(allowed.ToString("N0", CultureInfo.InvariantCulture), defs.Count.ToString("N0", CultureInfo.InvariantCulture)));
            // Hit points are listed only when the range is narrowed. Percent rounds, so 0.333
            // shows as 33.
            if (t.hitPoints != FloatRange.ZeroToOne)
                parts.Add("IxviVel_ForbidSummaryHitPoints".Translate(Percent(t.hitPoints.min), Percent(t.hitPoints.max)));
            string quality = QualityText(t.quality);
            if (quality != null)
                parts.Add(quality);
            // Names that resolve to no special filter, or to one that is not configurable, are
            // left out of the text.
            var refuses = t.refusedSpecial.Select(n => DefDatabase<SpecialThingFilterDef>.GetNamedSilentFail(n)).Where(sf => sf != null && sf.configurable).Select(sf => sf.label).ToList();
            if (refuses.Count > 0)
                parts.Add("IxviVel_ForbidSummaryRefuses".Translate(string.Join(", ", refuses)));
            return string.Join(", ", parts);
        }

        static string Percent(float f) { return Mathf.RoundToInt(f * 100f).ToString(CultureInfo.InvariantCulture); }

        public static string QualityText(QualityRange q)
        {
            // Awful to Legendary equals All and returns here before the Legendary branch.
            // Examples: Normal–Legendary gives the minimum text, Awful–Good the maximum text,
            // Good–Good the single-level text and Poor–Excellent the range text.
            if (q == QualityRange.All)
                return null;
            // A range reaching Legendary shows as a minimum, one starting at Awful as a maximum;
            // the full range shows nothing.
            if (q.max == QualityCategory.Legendary)
                return "IxviVel_ForbidSummaryQualityMin".Translate(q.min.GetLabel().CapitalizeFirst());
            if (q.min == QualityCategory.Awful)
                return "IxviVel_ForbidSummaryQualityMax".Translate(q.max.GetLabel().CapitalizeFirst());
            if (q.min == q.max)
                return "IxviVel_ForbidSummaryQualityOnly".Translate(q.min.GetLabel().CapitalizeFirst());
            return "IxviVel_ForbidSummaryQualityRange".Translate(q.min.GetLabel().CapitalizeFirst(), q.max.GetLabel().CapitalizeFirst());
        }

        /// <summary>
        /// Things without a CompForbiddable always count as not forbidden.
        /// </summary>
        public static bool IsForbiddenFlag(Thing t)
        {
            // A null thing fails the cast and also counts as not forbidden.
            var withComps = t as ThingWithComps;
            if (withComps != null)
            {
                var comp = withComps.GetComp<CompForbiddable>();
                if (comp != null)
                    return comp.Forbidden;
            }
            return false;
        }
    }
}
