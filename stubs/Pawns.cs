// Stand-in for the game: pawns with their gear, health, death, downing and stripping; corpses; factions; hostility.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;
using Verse.AI;

namespace Verse
{
    public struct DamageInfo
    {
        public float Amount;

        public DamageInfo(float amount) { Amount = amount; }
    }

    public class Hediff
    {
        public string label;
        public bool causesDowning;
    }

    public class ThingOwner<T> : IEnumerable<T> where T : Thing
    {
        private readonly List<T> innerList = new List<T>();
        private readonly Thing owner;

        public ThingOwner(Thing owner) { this.owner = owner; }

        public int Count => innerList.Count;

        /// <summary>
        /// This stub returns nothing and adds the thing even when another container already holds
        /// it; the game's TryAdd returns a bool and refuses a thing that already has a holder.
        /// </summary>
        public void TryAdd(T thing)
        {
            thing.holder = owner;
            innerList.Add(thing);
        }

        public bool Remove(T thing) => innerList.Remove(thing);

        public List<T> TakeAll()
        {
            var all = innerList.ToList();
            innerList.Clear();
            return all;
        }

        public IEnumerator<T> GetEnumerator() => innerList.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Pawn_MindState
    {
        public ThingWithComps droppedWeapon;
    }

    public class Pawn_EquipmentTracker
    {
        private readonly ThingOwner<ThingWithComps> equipment;

        public Pawn_EquipmentTracker(Pawn pawn) { equipment = new ThingOwner<ThingWithComps>(pawn); }

        public ThingWithComps Primary => equipment.FirstOrDefault();

        public List<ThingWithComps> AllEquipmentListForReading => equipment.ToList();

        public void AddEquipment(ThingWithComps eq) => equipment.TryAdd(eq);

        public List<ThingWithComps> TakeAll() => equipment.TakeAll();

        public bool Remove(ThingWithComps eq) => equipment.Remove(eq);
    }

    public class Pawn_ApparelTracker
    {
        private readonly ThingOwner<Apparel> worn;

        public Pawn_ApparelTracker(Pawn pawn) { worn = new ThingOwner<Apparel>(pawn); }

        public List<Apparel> WornApparel => worn.ToList();

        public void Wear(Apparel apparel) => worn.TryAdd(apparel);

        public List<Apparel> TakeAll() => worn.TakeAll();
    }

    public class Pawn_InventoryTracker
    {
        public ThingOwner<Thing> innerContainer;

        public Pawn_InventoryTracker(Pawn pawn) { innerContainer = new ThingOwner<Thing>(pawn); }
    }

    public class Pawn_GuestTracker
    {
        public Faction HostFaction;
        public bool IsPrisoner;
    }

    public class Pawn_HealthTracker
    {
        private Pawn pawn;
        private bool downed;
        private bool dead;
        public List<Hediff> hediffs = new List<Hediff>();

        public Pawn_HealthTracker(Pawn pawn) { this.pawn = pawn; }

        public bool Downed => downed;
        public bool Dead => dead;

        public void AddHediff(Hediff hediff)
        {
            hediffs.Add(hediff);
            CheckForStateChange(null, hediff);
        }

        public void CheckForStateChange(DamageInfo? dinfo, Hediff hediff)
        {
            if (!dead && !downed && hediffs.Any(h => h.causesDowning)) MakeDowned(dinfo, hediff);
        }

        public void SetDead() => dead = true;

        // Going down: the pawn lets go of its weapon, which the game forbids and the pawn remembers.
        private void MakeDowned(DamageInfo? dinfo, Hediff hediff)
        {
            downed = true;
            var weapon = pawn.equipment.Primary;
            if (weapon != null && pawn.Spawned)
            {
                pawn.equipment.Remove(weapon);
                GenPlace.PlaceDropped(weapon, pawn.Position, pawn.Map, true);
                pawn.mindState.droppedWeapon = weapon;
            }
        }
    }

    public class Pawn : ThingWithComps
    {
        public string Name;
        public Pawn_MindState mindState = new Pawn_MindState();
        public Pawn_EquipmentTracker equipment;
        public Pawn_ApparelTracker apparel;
        public Pawn_InventoryTracker inventory;
        public Pawn_HealthTracker health;
        public Pawn_GuestTracker guest = new Pawn_GuestTracker();
        public bool questLodger;
        public Job CurJob;

        public Pawn()
        {
            equipment = new Pawn_EquipmentTracker(this);
            apparel = new Pawn_ApparelTracker(this);
            inventory = new Pawn_InventoryTracker(this);
            health = new Pawn_HealthTracker(this);
        }

        public RaceProperties RaceProps => def.race;
        public bool Dead => health.Dead;
        public bool Downed => health.Downed;
        public bool IsPrisonerOfColony => guest.IsPrisoner && guest.HostFaction != null && guest.HostFaction.IsPlayer;
        public override string Label => Name ?? def.label;

        // Death: the game drops and forbids the pawn's weapon and inventory, and leaves a forbidden corpse
        // wearing its apparel.
        public override void Kill(DamageInfo? dinfo, Hediff exactCulprit = null)
        {
            if (Dead) return;
            health.SetDead();
            if (!Spawned) return;
            var map = Map;
            var pos = Position;
            foreach (var eq in equipment.TakeAll()) GenPlace.PlaceDropped(eq, pos, map, true);
            foreach (var thing in inventory.innerContainer.TakeAll()) GenPlace.PlaceDropped(thing, pos, map, true);
            DeSpawn();
            var corpse = (Corpse)ThingMaker.MakeThing(def.race.corpseDef);
            corpse.InnerPawn = this;
            holder = corpse;
            GenPlace.PlaceDropped(corpse, pos, map, true);
        }

        // Stripping drops everything the pawn wears, carries and holds where it (or its corpse) lies.
        public virtual void Strip()
        {
            var map = MapHeld;
            var pos = PositionHeld;
            if (map == null) return;
            foreach (var a in apparel.TakeAll())
            {
                if (Dead) a.WornByCorpse = true;
                GenPlace.PlaceDropped(a, pos, map, false);
            }
            foreach (var eq in equipment.TakeAll()) GenPlace.PlaceDropped(eq, pos, map, false);
            foreach (var thing in inventory.innerContainer.TakeAll()) GenPlace.PlaceDropped(thing, pos, map, false);
        }
    }

    public class Corpse : ThingWithComps
    {
        public Pawn InnerPawn;

        public override string Label => InnerPawn != null ? InnerPawn.Label + "'s corpse" : def.label;

        public void Strip() => InnerPawn?.Strip();
    }
}

namespace RimWorld
{
    public class Faction
    {
        public string Name;
        public bool IsPlayer;
        public bool HostileToPlayer;

        public static Faction OfPlayer => Find.FactionManager.OfPlayer;
        public static Faction OfPlayerSilentFail => Current.Game?.factionManager?.OfPlayer;

        /// <summary>
        /// Only the player and another faction can be hostile here, and two non-player factions
        /// never are; in the game, factions other than the player also keep hostile relations with
        /// each other.
        /// </summary>
        public bool HostileTo(Faction other)
        {
            if (other == null || other == this) return false;
            if (IsPlayer) return other.HostileToPlayer;
            return other.IsPlayer && HostileToPlayer;
        }

        public override string ToString() => Name;
    }

    public class FactionManager
    {
        public readonly List<Faction> AllFactions = new List<Faction>();

        public Faction OfPlayer => AllFactions.FirstOrDefault(f => f.IsPlayer);
    }

    public static class GenHostility
    {
        public static bool HostileTo(this Thing t, Faction fac) => t.Faction != null && fac != null && t.Faction.HostileTo(fac);

        // A spawned pawn hostile to the player that is neither down nor dead.
        public static bool AnyHostileActiveThreatToPlayer(Map map, bool countDormantPawnsAsHostile = false, bool canBeFogged = false)
        {
            var player = Faction.OfPlayerSilentFail;
            return map != null && map.mapPawns.AllPawnsSpawned.Any(p => p.HostileTo(player) && !p.Downed && !p.Dead);
        }
    }

    public static class QuestUtility
    {
        public static bool IsQuestLodger(this Pawn p) => p.questLodger;
    }
}

namespace Verse.AI
{
    public class Job
    {
        public List<Thing> ingredients = new List<Thing>();
    }

    public class Toil
    {
        public Pawn actor;
        public System.Action initAction;
    }

    public static class Toils_Recipe
    {
        // The toil that finishes a recipe: it works out the ingredients, then uses them up.
        public static Toil FinishRecipeAndStartStoringProduct()
        {
            // No product is made or stored here: the toil only works out the ingredients,
            // stripping corpses, and destroys them, whereas the game's toil also makes the
            // recipe's products and starts hauling them.
            var toil = new Toil();
            toil.initAction = () =>
            {
                var ingredients = CalculateIngredients(toil.actor.CurJob, toil.actor);
                foreach (var thing in ingredients) thing.Destroy();
            };
            return toil;
        }

        // A corpse about to be butchered is stripped first, so its gear stays behind.
        private static List<Thing> CalculateIngredients(Job job, Pawn actor)
        {
            var list = new List<Thing>();
            foreach (var thing in job.ingredients)
            {
                // Every corpse ingredient is stripped here, whatever the recipe; the game strips
                // corpses only when the recipe's autoStripCorpses flag is set.
                if (thing is Corpse corpse) corpse.Strip();
                list.Add(thing);
            }
            return list;
        }
    }
}
