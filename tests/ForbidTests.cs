/*
 * Each test starts a map with Play, ticks a forbid rule, and spawns pawns with gear built by Make.
 * It then sets off the game's own kill, down, strip or recipe calls and checks IsForbidden on each
 * item. While another enemy still stands, allowed drops stay forbidden and wait in ForbidWaitList.
 * The map checks that list only on ticks that are multiples of ForbidWaitList.CheckInterval. The
 * last two tests use only the settings page and start no map.
 */
using System.Linq;
using RimWorld;
using Verse;
using Verse.AI;
using Xunit;

namespace IxviVel.Tests;

// The forbid rules in play, through the game's own calls (death, downing, stripping, butchering, the map's tick),
// and their section on the recorded settings page.
public class ForbidTests : GameTest
{
    /// <summary>
    /// Out is outside the home area, while Play marks the Home cell as home.
    /// </summary>
    static readonly IntVec3 Out = new IntVec3(30, 0, 30);
    static readonly IntVec3 Home = new IntVec3(5, 0, 5);

    Map map;

    void Play()
    {
        map = StartGame();
        map.areaManager.Home[Home] = true;
    }

    /// <summary>
    /// Both properties take the first matching faction, and First throws if the game has none.
    /// </summary>
    static Faction Raiders => Find.FactionManager.AllFactions.First(f => f.HostileToPlayer);
    static Faction Traders => Find.FactionManager.AllFactions.First(f => !f.IsPlayer && !f.HostileToPlayer);

    /// <summary>
    /// hitPoints is set as an absolute value. Quality is set only when the thing has a CompQuality,
    /// so it has no effect on steel.
    /// </summary>
    static T Make<T>(ThingDef def, QualityCategory quality = QualityCategory.Normal, int hitPoints = 100) where T : ThingWithComps
    {
        var t = (T)ThingMaker.MakeThing(def);
        t.HitPoints = hitPoints;
        var q = t.GetComp<CompQuality>();
        if (q != null) q.Quality = quality;
        return t;
    }

    static Pawn Spawn(Faction faction, IntVec3 cell, ThingWithComps weapon = null, ThingDef race = null)
    {
        // When no race is given the pawn is human. A weapon that is given is equipped, so it drops
        // when the pawn dies or goes down.
        var pawn = StandInHost.SpawnPawn(race ?? ThingDefOf.Human, faction, cell);
        if (weapon != null) pawn.equipment.AddEquipment(weapon);
        return pawn;
    }

    /// <summary>
    /// A hediff with causesDowning set downs the pawn without any damage.
    /// </summary>
    static void GoDown(Pawn p) => p.health.AddHediff(new Hediff { label = "shot", causesDowning = true });

    // Plays up to the next tick at which the map checks the wait list.
    static void TickToCheck()
    {
        // The do-while always ticks at least once. Called exactly on a check tick, it therefore
        // runs a full interval to the next one.
        do Find.TickManager.DoSingleTick();
        while (Find.TickManager.TicksGame % ForbidWaitList.CheckInterval != 0);
    }

    /// <summary>
    /// The cast throws if the pawn is not held in a corpse.
    /// </summary>
    static Corpse CorpseOf(Pawn p) => (Corpse)p.holder;

    [Fact]
    public void KilledEnemyWithNoThreatLeftHasAllowedGearUnforbidden()
    {
        // This raider is the only enemy, so the gear is decided at once. Ticking a rule that has
        // no filter puts the suggested one in place, so the gun passes while the Poor knife and
        // the steel at 30 hit points are refused.
        Play();
        ForbidRules.Enemies.SetTicked(true);
        var gun = Make<ThingWithComps>(ThingDefOf.Gun_Revolver);
        var knife = Make<ThingWithComps>(ThingDefOf.MeleeWeapon_Knife, QualityCategory.Poor);
        var worn = Make<ThingWithComps>(ThingDefOf.Steel, hitPoints: 30);
        var enemy = Spawn(Raiders, Out, gun);
        enemy.inventory.innerContainer.TryAdd(knife);
        enemy.inventory.innerContainer.TryAdd(worn);

        enemy.Kill(null);

        Assert.False(gun.IsForbidden());
        Assert.True(knife.IsForbidden());
        Assert.True(worn.IsForbidden());
        Assert.True(CorpseOf(enemy).IsForbidden());
        Assert.Equal(0, ForbidWaitList.Count);
    }

    [Fact]
    public void RuleListingOnlyAGunLeavesOtherGearForbidden()
    {
        Play();
        // The filter is set before the rule is ticked, so ticking keeps it and does not bring in
        // the suggested filter. The knife is refused even at Normal quality.
        var t = new StorageTemplate(ForbidRules.Enemies.Key);
        t.allowed.Add(ThingDefOf.Gun_Revolver.defName);
        DefaultsLibrary.Set(t);
        ForbidRules.Enemies.SetTicked(true);
        var gun = Make<ThingWithComps>(ThingDefOf.Gun_Revolver);
        var knife = Make<ThingWithComps>(ThingDefOf.MeleeWeapon_Knife);
        var enemy = Spawn(Raiders, Out, gun);
        enemy.inventory.innerContainer.TryAdd(knife);

        enemy.Kill(null);

        Assert.False(gun.IsForbidden());
        Assert.True(knife.IsForbidden());
    }

    [Fact]
    public void WithAThreatDropsWaitForTheMapTickAndThePlayersChangeTakesOneOff()
    {
        Play();
        ForbidRules.Enemies.SetTicked(true);
        var gun = Make<ThingWithComps>(ThingDefOf.Gun_Revolver);
        var steel = Make<ThingWithComps>(ThingDefOf.Steel);
        var knife = Make<ThingWithComps>(ThingDefOf.MeleeWeapon_Knife);
        var killed = Spawn(Raiders, Out, gun);
        killed.inventory.innerContainer.TryAdd(steel);
        // This second raider is still standing when the first dies, so the first one's drops go on
        // the wait list.
        var other = Spawn(Raiders, new IntVec3(31, 0, 30), knife);

        killed.Kill(null);
        Assert.True(gun.IsForbidden());
        Assert.True(ForbidWaitList.Contains(gun) && ForbidWaitList.Contains(steel));

        // The player unforbids the steel, then forbids it again: it is the player's call from now on.
        steel.SetForbidden(false);
        steel.SetForbidden(true);
        // Once the player changes an item's forbidden state, the item leaves the wait list.
        Assert.False(ForbidWaitList.Contains(steel));

        TickToCheck();
        // A check while an enemy still stands leaves the waiting gun forbidden.
        Assert.True(gun.IsForbidden());

        // The last enemy goes down: its own weapon is no colonist's and is unforbidden at once.
        GoDown(other);
        Assert.False(knife.IsForbidden());
        Assert.True(gun.IsForbidden());

        TickToCheck();
        // At the first check with no enemy standing, the gun is unforbidden. The steel stays as
        // the player left it.
        Assert.False(gun.IsForbidden());
        Assert.True(steel.IsForbidden());
        Assert.Equal(0, ForbidWaitList.Count);
    }

    [Fact]
    public void HomeAreaOnlyRuleLeavesDropsOutsideForbidden()
    {
        Play();
        ForbidRules.Enemies.SetTicked(true);
        // With Anywhere off, only drops inside the home area are unforbidden.
        ForbidRules.Enemies.Anywhere = false;
        var inside = Make<ThingWithComps>(ThingDefOf.Gun_Revolver);
        var outside = Make<ThingWithComps>(ThingDefOf.Gun_Revolver);

        Spawn(Raiders, Home, inside).Kill(null);
        Spawn(Raiders, Out, outside).Kill(null);

        Assert.False(inside.IsForbidden());
        Assert.True(outside.IsForbidden());
    }

    [Fact]
    public void DownedColonistsWeaponWaitsWhileItIsStillItsDroppedWeapon()
    {
        Play();
        ForbidRules.Colony.SetTicked(true);
        var gun = Make<ThingWithComps>(ThingDefOf.Gun_Revolver);
        var colonist = Spawn(Faction.OfPlayer, Out, gun);

        GoDown(colonist);
        // While mindState.droppedWeapon still points at the gun, every check leaves it forbidden.
        Assert.True(gun.IsForbidden());
        TickToCheck();
        Assert.True(gun.IsForbidden());

        // The colonist lets go of it.
        colonist.mindState.droppedWeapon = null;
        TickToCheck();
        Assert.False(gun.IsForbidden());

        // A colonist's death drops its weapon under the plain rule, with nothing held back.
        var other = Make<ThingWithComps>(ThingDefOf.Gun_Revolver);
        // Death adds nothing to the wait list, so this gun is already unforbidden right after the
        // Kill call.
        Spawn(Faction.OfPlayer, Out, other).Kill(null);
        Assert.False(other.IsForbidden());
    }

    [Fact]
    public void CorpsesOutsideTheHomeAreaFollowTheirSwitches()
    {
        Play();
        var s = IxviVelMod.Settings;
        // The enemy and animal switches cover only their own corpses, so the trader's corpse stays
        // forbidden.
        s.animalCorpsesAllowed = s.enemyCorpsesAllowed = true;
        var enemy = Spawn(Raiders, Out);
        enemy.Kill(null);
        // A null faction spawns the muffalo as a wild animal.
        var animal = Spawn(null, Out, race: ThingDefOf.Muffalo);
        var trader = Spawn(Traders, Out);
        animal.Kill(null);
        trader.Kill(null);
        Assert.False(CorpseOf(enemy).IsForbidden());
        Assert.False(CorpseOf(animal).IsForbidden());
        Assert.True(CorpseOf(trader).IsForbidden());

        s.animalCorpsesAllowed = s.enemyCorpsesAllowed = false;
        // The other-corpses switch unforbids the trader outside, but the colonist's corpse inside
        // the home area stays forbidden.
        s.otherCorpsesAllowed = true;
        var outside = Spawn(Traders, Out);
        var inside = Spawn(Faction.OfPlayer, Home);
        outside.Kill(null);
        inside.Kill(null);
        Assert.False(CorpseOf(outside).IsForbidden());
        Assert.True(CorpseOf(inside).IsForbidden());
    }

    [Fact]
    public void StrippingForbidsRejectedGearButButcheringsStripIsLeftAlone()
    {
        Play();
        ForbidRules.Enemies.SetTicked(true);
        // Both variables are set again on each call of Dead, so after the second call they point
        // at the second corpse's apparel.
        Apparel parka = null, pants = null;
        Corpse Dead()
        {
            var enemy = Spawn(Raiders, Out);
            enemy.apparel.Wear(parka = Make<Apparel>(ThingDefOf.Apparel_Parka));
            enemy.apparel.Wear(pants = Make<Apparel>(ThingDefOf.Apparel_Pants, QualityCategory.Awful));
            enemy.Kill(null);
            return CorpseOf(enemy);
        }

        // Ticking the rule also ticks stripping. The Normal parka passes, and the Awful pants are
        // refused and forbidden.
        Dead().Strip();
        Assert.False(parka.IsForbidden());
        Assert.True(pants.IsForbidden());

        var corpse = Dead();
        var cook = Spawn(Faction.OfPlayer, Home);
        // The corpse becomes an ingredient of a colonist's job, and the recipe's finishing toil
        // runs by hand. That destroys the corpse and spawns its apparel.
        cook.CurJob = new Job();
        cook.CurJob.ingredients.Add(corpse);
        var toil = Toils_Recipe.FinishRecipeAndStartStoringProduct();
        toil.actor = cook;
        toil.initAction();
        Assert.True(corpse.Destroyed);
        Assert.True(pants.Spawned);
        Assert.False(pants.IsForbidden());
        // The pants stay allowed, and the Butchering flag is clear again after the toil.
        Assert.False(ForbidHooks.Butchering);
    }

    [Fact]
    public void TickingARuleWithoutFilterPutsTheSuggestionInPlaceWithAMessage()
    {
        var lines = OpenSettings();
        // While a rule has no filter its strip box is disabled, and clicking it leaves StripTicked
        // off.
        Assert.Contains("[ ] Forbid what the filter refuses when stripping (disabled)", lines);
        Click("Forbid what the filter refuses when stripping", 1);
        Assert.False(ForbidRules.Enemies.StripTicked);

        lines = Click("Enemy gear");
        // Ticking Enemy gear puts in the suggested filter and shows one message with the filter's
        // summary. It also enables and ticks this rule's strip box and offers Forget, while the
        // other rule's box stays disabled.
        Assert.True(ForbidRules.Enemies.Active);
        var summary = "All items, hit points 50–100%, quality Normal or better";
        Assert.Equal(new[] { "Enemy gear had no filter, so the suggested one is now used: " + summary }, Messages.Shown);
        Assert.Contains(summary, lines);
        Assert.Contains("[x] Forbid what the filter refuses when stripping", lines);
        Assert.Contains("[ ] Forbid what the filter refuses when stripping (disabled)", lines);
        Assert.Contains("[button] Forget", lines);

        // With a filter in place, unticking and ticking again leaves it and shows nothing.
        Click("Enemy gear");
        Click("Enemy gear");
        Assert.True(ForbidRules.Enemies.Ticked);
        // The message list still holds only the first message.
        Assert.Single(Messages.Shown);
    }

    [Fact]
    public void WhereMenuAndUseSuggestedActOnTheirOwnRule()
    {
        OpenSettings();
        // The option chosen in this menu changes only Enemies, and Colony stays Anywhere.
        var lines = Click("Anywhere", 1);
        Assert.Contains("[option] Home area only", lines);
        lines = Click("Home area only");
        Assert.False(ForbidRules.Enemies.Anywhere);
        Assert.True(ForbidRules.Colony.Anywhere);
        Assert.Contains("[button] Home area only", lines);

        // The question comes first and nothing changes until Confirm. Confirm installs the filter,
        // sets Anywhere back on and ticks stripping, but leaves the rule itself unticked and
        // Colony untouched.
        lines = Click("Use suggested settings", 1);
        Assert.Contains("Replace the settings of Enemy gear with the suggested ones? Gear at 50–100% hit points and of normal quality or better is unforbidden, anywhere on the map, and stripping forbids the rest.", lines);
        Assert.False(ForbidRules.Enemies.HasFilter);
        Click("Confirm");
        Assert.True(ForbidRules.Enemies.HasFilter);
        Assert.True(ForbidRules.Enemies.Anywhere);
        Assert.True(ForbidRules.Enemies.StripTicked);
        Assert.False(ForbidRules.Enemies.Ticked);
        Assert.False(ForbidRules.Colony.HasFilter);
    }
}
