/*
 * Unforbids items and corpses that a pawn drops when it is killed or downed, and forbids stripped
 * gear that the drop rules disallow. Prefixes on Pawn.Kill and MakeDowned push a ForbidScope onto
 * a per-thread stack. While a scope is open, the CompForbiddable.Forbidden setter patch records
 * each thing that turns forbidden. The postfix hands those things to Apply, which unforbids what
 * the rule allows at once, or parks it in ForbidWaitList while a hostile threat is active. Map
 * post-ticks retry parked entries every CheckInterval ticks, and Strip snapshots a pawn's gear
 * before the call and checks it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;

namespace IxviVel
{
    public static class ForbidHooks
    {
        /// <summary>
        /// Nested Kill/MakeDowned calls push nested scopes, and Record writes only to the top one,
        /// so each thing is credited to the innermost call.
        /// </summary>
        [ThreadStatic] static List<ForbidScope> stack;
        /// <summary>
        /// A counter rather than a flag, so nested CalculateIngredients calls stay balanced; while
        /// it is above zero, BeforeStrip ignores strips.
        /// </summary>
        [ThreadStatic] static int butchering;

        public static bool ScopeOpen { get { var s = stack; return s != null && s.Count > 0; } }
        public static bool Butchering { get { return butchering > 0; } }

        /// <summary>
        /// Scopes open only during normal play, never while a map is being generated, and only if
        /// some drop rule is on; otherwise Kill and MakeDowned run with no scope.
        /// </summary>
        public static bool ShouldOpen
        {
            get
            {
                return Current.ProgramState == ProgramState.Playing
                    && MapGenerator.mapBeingGenerated == null
                    && ForbidRules.AnyDropRuleOn;
            }
        }

        /// <summary>
        /// Runs from the prefix, so the pawn's group is resolved before the original method changes
        /// the pawn, and it is kept on the scope for Apply.
        /// </summary>
        public static ForbidScope Push(Pawn pawn, bool downing)
        {
            var scope = new ForbidScope(pawn, ForbidRules.GroupOf(pawn), downing);
            (stack ?? (stack = new List<ForbidScope>())).Add(scope);
            return scope;
        }

        /// <summary>
        /// Removes the last matching entry instead of the top, so the given scope leaves even if
        /// the stack order was disturbed; a scope that is not on the stack is ignored.
        /// </summary>
        public static void Pop(ForbidScope scope)
        {
            var s = stack;
            if (s == null || scope == null) return;
            int index = s.LastIndexOf(scope);
            if (index >= 0) s.RemoveAt(index);
        }

        /// <summary>
        /// Duplicates are skipped, so a thing forbidden twice within one scope is listed once.
        /// </summary>
        public static void Record(Thing t)
        {
            var s = stack;
            if (t == null || s == null || s.Count == 0) return;
            var list = s[s.Count - 1].Recorded;
            if (!list.Contains(t))
                list.Add(t);
        }

        internal static void EnterButchering() { butchering++; }
        internal static void LeaveButchering() { if (butchering > 0) butchering--; }

        /// <summary>
        /// Corpses go to ApplyCorpse whatever the rule says; other things need an active rule for
        /// the scope's group. A colonist's weapon dropped while downing is always queued with the
        /// pawn as owner and skips the area and allow tests here, because ShouldAllow runs them at
        /// release. Anything else must be inside the rule's area and allowed.
        /// </summary>
        public static void Apply(ForbidScope scope)
        {
            if (scope == null || scope.Recorded.Count == 0)
                return;
            var rule = ForbidRules.For(scope.Group);
            // Set only for a colony pawn being downed; for kills and other groups it stays null,
            // so nothing matches it.
            Thing weapon = scope.Downing && scope.Group == ForbidGroup.Colony ? scope.Pawn?.mindState?.droppedWeapon : null;
            // A copy is iterated because the scope stays on the stack until the finalizer, so a
            // forbid made during the loop would still record into this list.
            foreach (var t in scope.Recorded.ToList())
            {
                // Things picked up, destroyed, or unforbidden since they were recorded are left
                // alone.
                if (t == null || t.Destroyed || !t.Spawned || !ForbidRules.IsForbiddenFlag(t))
                    continue;
                var corpse = t as Corpse;
                if (corpse != null)
                {
                    ApplyCorpse(corpse, scope);
                    continue;
                }
                if (rule == null || !rule.Active)
                    continue;
                if (ReferenceEquals(t, weapon))
                {
                    ForbidWaitList.Add(t, rule, null, scope.Pawn);
                    continue;
                }
                if (!rule.InsideWhere(t))
                    continue;
                if (rule.Allows(t))
                    AllowOrWait(t, rule, null);
            }
        }

        /// <summary>
        /// Corpses inside the home area are never touched. The scoped pawn's own corpse uses the
        /// group captured at Push, while any other corpse is classed by GroupOfDead. Only the
        /// corpse switch for that kind decides, and no ForbidRule is used.
        /// </summary>
        static void ApplyCorpse(Corpse corpse, ForbidScope scope)
        {
            var map = corpse.Map;
            if (map == null || map.areaManager.Home[corpse.Position])
                return;
            Pawn inner = corpse.InnerPawn;
            CorpseKind kind = ReferenceEquals(inner, scope.Pawn)
                ? ForbidRules.CorpseKindOf(inner, scope.Group)
                : ForbidRules.CorpseKindOf(inner, ForbidRules.GroupOfDead(inner));
            if (ForbidRules.CorpseSwitch(kind))
                AllowOrWait(corpse, null, kind);
        }

        /// <summary>
        /// While a hostile threat is active on the map, the thing stays forbidden and is queued
        /// with its rule or corpse kind for a later retest.
        /// </summary>
        static void AllowOrWait(Thing thing, ForbidRule rule, CorpseKind? corpse)
        {
            Map map = thing.Map;
            if (GenHostility.AnyHostileActiveThreatToPlayer(map, false, false))
                ForbidWaitList.Add(thing, rule, corpse, null);
            else
                ForbidUtility.SetForbidden(thing, false, false);
        }

        /// <summary>
        /// Snapshot taken before Pawn.Strip, because after the strip the items lie loose on the map
        /// and are no longer linked to the pawn.
        /// </summary>
        public sealed class StripRecord
        {
            public ForbidRule Rule;
            public List<Thing> Things;
        }

        /// <summary>
        /// Returns null, meaning nothing to do, while butchering is counted, outside play, when
        /// rules are off, when no strip rule is active, or when the pawn carries nothing. Dead
        /// pawns are grouped by GroupOfDead and living ones by GroupOf.
        /// </summary>
        public static StripRecord BeforeStrip(Pawn pawn)
        {
            if (pawn == null || Butchering || Current.ProgramState != ProgramState.Playing)
                return null;
            if (!ForbidRules.On)
                return null;
            if (!ForbidRules.Colony.StripActive && !ForbidRules.Enemies.StripActive)
                return null;
            ForbidRule rule = ForbidRules.For(pawn.Dead ? ForbidRules.GroupOfDead(pawn) : ForbidRules.GroupOf(pawn));
            if (rule == null || !rule.StripActive)
                return null;
            var things = new List<Thing>();
            if (pawn.equipment != null)
                things.AddRange(pawn.equipment.AllEquipmentListForReading);
            if (pawn.apparel != null)
                things.AddRange(pawn.apparel.WornApparel);
            if (pawn.inventory != null)
                things.AddRange(pawn.inventory.innerContainer);
            return things.Count == 0 ? null : new StripRecord { Rule = rule, Things = things };
        }

        /// <summary>
        /// Of the snapshot items that ended up spawned and unforbidden inside the rule's area,
        /// those the rule does not allow are forbidden; items still held or already forbidden are
        /// skipped.
        /// </summary>
        public static void AfterStrip(StripRecord record)
        {
            if (record?.Rule == null || !record.Rule.StripActive)
                return;
            foreach (var t in record.Things)
            {
                if (t == null || t.Destroyed || !t.Spawned || ForbidRules.IsForbiddenFlag(t))
                    continue;
                if (!record.Rule.InsideWhere(t))
                    continue;
                if (!record.Rule.Allows(t))
                    ForbidUtility.SetForbidden(t, true, false);
            }
        }
    }

    /// <summary>
    /// Global queue of things that wait for hostile threats to clear, bound to one Game instance so
    /// that entries from a previous game get dropped.
    /// </summary>
    public static class ForbidWaitList
    {
        /// <summary>
        /// Counted in game ticks; at tick 60000 a check runs, at 60001 it does not.
        /// </summary>
        public const int CheckInterval = 250;

        public sealed class Entry
        {
            public Thing Thing;
            public ForbidRule Rule;
            /// <summary>
            /// Set for corpses instead of Rule, and ShouldAllow then asks the corpse switch.
            /// </summary>
            public CorpseKind? Corpse;
            /// <summary>
            /// While this pawn's droppedWeapon still refers to the thing, Check keeps the entry
            /// waiting.
            /// </summary>
            public Pawn Owner;
            /// <summary>
            /// The thing's map when it was added; Check drops the entry once this map leaves
            /// Find.Maps.
            /// </summary>
            public Map Map;
        }

        static readonly List<Entry> entries = new List<Entry>();
        /// <summary>
        /// CheckGame clears every entry when Current.Game no longer matches this.
        /// </summary>
        static Game game;

        /// <summary>
        /// Skips CheckGame, so it may count entries from a previous game until another member
        /// clears them.
        /// </summary>
        public static bool IsEmpty { get { return entries.Count == 0; } }
        public static int Count { get { CheckGame(); return entries.Count; } }

        public static bool Contains(Thing t)
        {
            CheckGame();
            return t != null && entries.Any(e => ReferenceEquals(e.Thing, t));
        }

        public static Entry EntryOf(Thing t)
        {
            CheckGame();
            return t == null ? null : entries.FirstOrDefault(e => ReferenceEquals(e.Thing, t));
        }

        /// <summary>
        /// Things that are not on a map are ignored. Any earlier entry for the same thing is
        /// replaced, so each thing appears at most once and the latest rule, corpse kind and owner
        /// apply.
        /// </summary>
        public static void Add(Thing thing, ForbidRule rule, CorpseKind? corpse, Pawn owner)
        {
            if (thing == null || thing.Map == null)
                return;
            CheckGame();
            game = Current.Game;
            entries.RemoveAll(e => ReferenceEquals(e.Thing, thing));
            entries.Add(new Entry { Thing = thing, Rule = rule, Corpse = corpse, Owner = owner, Map = thing.Map });
        }

        /// <summary>
        /// Called by the setter patch when a waiting thing's forbidden state changes outside a
        /// scope, so a manual toggle cancels the pending unforbid.
        /// </summary>
        public static void Remove(Thing thing)
        {
            if (thing == null || entries.Count == 0)
                return;
            entries.RemoveAll(e => ReferenceEquals(e.Thing, thing));
        }

        public static void Clear()
        {
            entries.Clear();
            game = null;
        }

        static void CheckGame()
        {
            if (entries.Count > 0 && !ReferenceEquals(game, Current.Game))
                Clear();
        }

        /// <summary>
        /// The count is tested first, then CheckGame, which may empty the list, and only then the
        /// interval.
        /// </summary>
        public static void MapTick(Map map)
        {
            if (entries.Count == 0 || map == null)
                return;
            CheckGame();
            if (entries.Count == 0 || Find.TickManager.TicksGame % CheckInterval != 0)
                return;
            Check(map);
        }

        /// <summary>
        /// Only entries for the given map are processed. Entries whose thing is gone, unspawned or
        /// on another map are dropped. Under an active threat nothing else changes; otherwise each
        /// ready entry is removed, and its thing is unforbidden only if ShouldAllow agrees.
        /// </summary>
        public static void Check(Map map)
        {
            CheckGame();
            var maps = Find.Maps;
            // Purges entries for maps that no longer exist, on any map, not only the one being
            // checked.
            entries.RemoveAll(e => e.Map == null || !maps.Contains(e.Map));
            var ready = new List<Entry>();
            foreach (var e in entries.Where(x => ReferenceEquals(x.Map, map)).ToList())
            {
                if (e.Thing == null || e.Thing.Destroyed || !e.Thing.Spawned || !ReferenceEquals(e.Thing.Map, map))
                {
                    entries.Remove(e);
                    continue;
                }
                if (e.Owner != null && e.Owner.mindState != null && ReferenceEquals(e.Owner.mindState.droppedWeapon, e.Thing))
                    continue;
                ready.Add(e);
            }
            if (ready.Count == 0 || GenHostility.AnyHostileActiveThreatToPlayer(map, false, false))
                return;
            foreach (var e in ready)
            {
                entries.Remove(e);
                if (ShouldAllow(e))
                    ForbidUtility.SetForbidden(e.Thing, false, false);
            }
        }

        /// <summary>
        /// The thing must still be forbidden; after that, the corpse switch or the still-active
        /// rule's area and allow tests decide, using current values rather than those from Add
        /// time.
        /// </summary>
        static bool ShouldAllow(Entry e)
        {
            if (!ForbidRules.IsForbiddenFlag(e.Thing))
                return false;
            if (e.Corpse.HasValue)
                return ForbidRules.CorpseSwitch(e.Corpse.Value);
            var rule = e.Rule;
            return rule != null && rule.Active && rule.InsideWhere(e.Thing) && rule.Allows(e.Thing);
        }
    }

    [HarmonyPatch(typeof(Pawn), nameof(Pawn.Kill), new Type[] { typeof(DamageInfo?), typeof(Hediff) })]
    public static class Patch_Pawn_Kill
    {
        // Harmony passes __state to this call's postfix and finalizer; when no scope opens it
        // stays null, and both do nothing.
        public static void Prefix(Pawn __instance, out ForbidScope __state)
        {
            __state = null;
            try
            {
                if (ForbidHooks.ShouldOpen)
                    __state = ForbidHooks.Push(__instance, false);
            }
            catch (Exception ex) { HookGuard.Report("Pawn.Kill prefix", ex); }
        }

        // Runs only if Kill returns normally, and Apply works while the scope is still on the
        // stack.
        public static void Postfix(ForbidScope __state)
        {
            if (__state == null)
                return;
            try { ForbidHooks.Apply(__state); }
            catch (Exception ex) { HookGuard.Report("Pawn.Kill", ex); }
        }

        // Keep the drop stack balanced even when Kill throws mid-flight.
        public static void Finalizer(ForbidScope __state)
        {
            if (__state != null)
                ForbidHooks.Pop(__state);
        }
    }

    [HarmonyPatch(typeof(Pawn_HealthTracker), "MakeDowned", new Type[] { typeof(DamageInfo?), typeof(Hediff) })]
    public static class Patch_Pawn_HealthTracker_MakeDowned
    {
        // ___pawn is the health tracker's private pawn field, injected by Harmony; passing true
        // lets Apply treat a colonist's dropped weapon specially.
        public static void Prefix(Pawn ___pawn, out ForbidScope __state)
        {
            __state = null;
            try
            {
                if (ForbidHooks.ShouldOpen)
                    __state = ForbidHooks.Push(___pawn, true);
            }
            catch (Exception ex) { HookGuard.Report("Pawn_HealthTracker.MakeDowned prefix", ex); }
        }

        public static void Postfix(ForbidScope __state)
        {
            if (__state == null)
                return;
            try { ForbidHooks.Apply(__state); }
            catch (Exception ex) { HookGuard.Report("Pawn_HealthTracker.MakeDowned", ex); }
        }

        // Pops even when MakeDowned throws; a void finalizer lets the exception propagate.
        public static void Finalizer(ForbidScope __state)
        {
            if (__state != null)
                ForbidHooks.Pop(__state);
        }
    }

    [HarmonyPatch(typeof(CompForbiddable), "Forbidden", MethodType.Setter)]
    public static class Patch_CompForbiddable_Forbidden
    {
        /// <summary>
        /// The old value is captured only when a scope is open or entries wait; otherwise both
        /// halves return at once.
        /// </summary>
        public static void Prefix(CompForbiddable __instance, out bool __state)
        {
            __state = false;
            if (!ForbidHooks.ScopeOpen && ForbidWaitList.IsEmpty)
                return;
            __state = __instance.Forbidden;
        }

        /// <summary>
        /// Inside a scope, only a change from not forbidden to forbidden is recorded, so unforbids
        /// made by Apply are ignored. With no scope open, any real change removes the thing from
        /// the wait list.
        /// </summary>
        public static void Postfix(CompForbiddable __instance, bool __state)
        {
            if (!ForbidHooks.ScopeOpen && ForbidWaitList.IsEmpty)
                return;
            try
            {
                bool now = __instance.Forbidden;
                if (ForbidHooks.ScopeOpen)
                {
                    if (!__state && now)
                        ForbidHooks.Record(__instance.parent);
                }
                else if (__state != now)
                {
                    ForbidWaitList.Remove(__instance.parent);
                }
            }
            catch (Exception ex) { HookGuard.Report("CompForbiddable.Forbidden", ex); }
        }
    }

    [HarmonyPatch(typeof(Pawn), nameof(Pawn.Strip))]
    public static class Patch_Pawn_Strip
    {
        public static void Prefix(Pawn __instance, out ForbidHooks.StripRecord __state)
        {
            __state = null;
            try { __state = ForbidHooks.BeforeStrip(__instance); }
            catch (Exception ex) { HookGuard.Report("Pawn.Strip prefix", ex); }
        }

        public static void Postfix(ForbidHooks.StripRecord __state)
        {
            if (__state == null)
                return;
            try { ForbidHooks.AfterStrip(__state); }
            catch (Exception ex) { HookGuard.Report("Pawn.Strip", ex); }
        }
    }

    [HarmonyPatch(typeof(Toils_Recipe), "CalculateIngredients")]
    public static class Patch_Toils_Recipe_CalculateIngredients
    {
        /// <summary>
        /// The finalizer lowers the counter even if the calculation throws, and strips made during
        /// the calculation bypass the strip rules.
        /// </summary>
        public static void Prefix() { ForbidHooks.EnterButchering(); }
        public static void Finalizer() { ForbidHooks.LeaveButchering(); }
    }

    [HarmonyPatch(typeof(Map), nameof(Map.MapPostTick))]
    public static class Patch_Map_MapPostTick
    {
        /// <summary>
        /// When nothing waits, each map's post-tick ends here; otherwise MapTick limits the work to
        /// every CheckInterval ticks.
        /// </summary>
        public static void Postfix(Map __instance)
        {
            if (ForbidWaitList.IsEmpty)
                return;
            try { ForbidWaitList.MapTick(__instance); }
            catch (Exception ex) { HookGuard.Report("Map.MapPostTick", ex); }
        }
    }
}
