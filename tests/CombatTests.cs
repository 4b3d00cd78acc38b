/*
 * Tests the four weapons' effects and the network helpers against creatures spawned in the shared
 * world. Set changes a config entry and pushes an action that restores the old value onto undo;
 * Dispose runs those actions, destroys every spawned object and resets the player's equipment,
 * effects, health, stamina, position, rotation and velocity. Spawn gives creatures a large health
 * pool so damage can be read as Lost without killing them. Expected values are written as the
 * arithmetic that produces them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Runeforged;
using UnityEngine;
using Xunit;

// Rimeheart, Starcrusher, Eclipse Reaper, Bloodheart and the network: the player equips the
// weapon and attacks creatures placed in front of it (it stands at the origin facing +Z), frames run,
// and the results are read off the creatures and the player. Dispose puts everything back.
[Collection("game")]
public class CombatTests : IDisposable
{
    /// <summary>
    /// Status effects are found by the stable hash of their names, worked out once for the class.
    /// </summary>
    private static readonly int Frostbite = DeepNorthEffects.FrostbiteName.GetStableHashCode();
    private static readonly int Gravity = VoidEffects.GravityName.GetStableHashCode();
    private static readonly int EclipseFlight = "SE_Runeforged_SemQueda".GetStableHashCode();
    private static readonly int CharacterMask = LayerMask.GetMask("character");
    private readonly List<Action> undo = new List<Action>();
    private readonly List<GameObject> spawned = new List<GameObject>();
    private static Player P => Player.m_localPlayer;

    public void Dispose()
    {
        // Undoing in reverse makes a key set twice end at its first value: setting A to B, then B
        // to C, restores B, then A.
        undo.Reverse();
        undo.ForEach(a => a());
        // Spawned objects are destroyed only after the settings are back, so no effect on them is
        // left to react to a changed setting.
        spawned.ForEach(UnityEngine.Object.DestroyImmediate);
        P.UnequipItem(P.GetRightItem());
        World.Run(2f); // the attack, its combo window and the thrust's cooldown run out
        foreach (StatusEffect se in P.GetSEMan().GetStatusEffects()) P.GetSEMan().RemoveStatusEffect(se.NameHash());
        P.SetHealth(P.GetMaxHealth());
        // The argument is current minus maximum stamina, for example 55 - 100 = -45.
        P.UseStamina(P.GetStamina() - P.m_maxStamina);
        P.transform.position = Vector3.zero;
        P.transform.rotation = Quaternion.identity;
        P.GetComponent<Rigidbody>().linearVelocity = Vector3.zero;
    }

    private void Set<T>(string section, string key, T value)
    {
        var entry = World.Setting<T>(section, key);
        T old = entry.Value;
        // The closure keeps the entry and the value read before the change, so each Set restores
        // its own earlier value.
        undo.Add(() => entry.Value = old);
        entry.Value = value;
    }

    private Humanoid Spawn(float z, float x = 0f, string prefab = "Greydwarf", float health = 1e5f)
    {
        var c = Host.Boot.Spawn(prefab, new Vector3(x, 0f, z)).GetComponent<Humanoid>();
        spawned.Add(c.gameObject);
        // Maximum and current health are both set to the same figure, so Lost starts at zero.
        c.m_health = health;
        c.SetHealth(health);
        return c;
    }

    /// <summary>
    /// A clone is equipped, so the prefab's item data stays untouched.
    /// </summary>
    private static void Equip(string item) => P.EquipItem(World.Item(item).GetComponent<ItemDrop>().m_itemData.Clone());

    /// <summary>One attack, then frames until it is over (the next one still continues the combo).</summary>
    private static void Swing(Character target, bool secondary = false)
    {
        Assert.True(P.StartAttack(target, secondary));
        World.Run(0.54f);
    }

    private static float Lost(Character c) => c.GetMaxHealth() - c.GetHealth();

    // ---- Rimeheart ----

    [Fact]
    public void RimeheartHitsStackFrostbiteAndTheFifthFreezes()
    {
        // With the wrath chance at 0 the spikes cannot add frostbite stacks or hits of their own.
        Set("Rimeheart", "Frozen Kings Wrath Chance", 0f);
        Equip("Rimeheart");
        Humanoid c = Spawn(1.5f);
        for (int hit = 1; hit <= 4; hit++)
        {
            Swing(c);
            var frostbite = (SE_Congelamento)c.GetSEMan().GetStatusEffect(Frostbite);
            // Each hit adds -0.05 to the speed modifier: after hit 3 it is -0.15, and the icon
            // shows the stack count.
            Assert.Equal(-0.05f * hit, frostbite.m_speedModifier, 3);
            Assert.Equal(hit.ToString(), frostbite.GetIconText());
        }
        Swing(c);
        float speed = 1f;
        c.GetSEMan().ApplyStatusEffectSpeedMods(ref speed);
        // The fifth hit freezes: the speed multiplier falls to 0.15 and the icon text becomes "*".
        Assert.Equal(0.15f, speed, 3);
        Assert.Equal("*", c.GetSEMan().GetStatusEffect(Frostbite).GetIconText());
    }

    [Fact]
    public void FrostbiteHitsToFreezeOneFreezesOnTheFirstHit()
    {
        Set("Rimeheart", "Frozen Kings Wrath Chance", 0f);
        Set("Rimeheart", "Frostbite Hits To Freeze", 1);
        Equip("Rimeheart");
        Humanoid c = Spawn(1.5f);
        Swing(c);
        var frostbite = (SE_Congelamento)c.GetSEMan().GetStatusEffect(Frostbite);
        Assert.Equal("*", frostbite.GetIconText());
        // With one hit to freeze, the first swing already gives the frozen -0.85 modifier.
        Assert.Equal(-0.85f, frostbite.m_speedModifier);
    }

    [Fact]
    public void FrostbiteFreezeStaggersOnceAndAHitWhileFrozenAddsNoStack()
    {
        Humanoid c = Spawn(10f);
        SEMan seman = c.GetSEMan();
        // Adding the effect directly, without a weapon, makes four stacks and no stagger; the
        // fifth add freezes and staggers.
        for (int i = 0; i < 4; i++) seman.AddStatusEffect(Frostbite, true);
        Assert.False(c.IsStaggering());
        seman.AddStatusEffect(Frostbite, true);
        Assert.True(c.IsStaggering());
        Assert.Equal(-0.85f, ((SE_Stats)seman.GetStatusEffect(Frostbite)).m_speedModifier);
        seman.AddStatusEffect(Frostbite, true); // frozen: only the time is refreshed
        World.Run(2.6f);
        // After 2.6 s the freeze has ended with the stacks at 0 and the modifier at 0, so the add
        // made while frozen left no stack behind.
        Assert.Equal("0", seman.GetStatusEffect(Frostbite).GetIconText());
        Assert.Equal(0f, ((SE_Stats)seman.GetStatusEffect(Frostbite)).m_speedModifier);
    }

    [Fact]
    public void WintersBlessingWhileEquippedHalvesFrost()
    {
        Humanoid c = Spawn(10f);
        // 20 frost damage; with the blessing the player goes from full to 90, and with it gone the
        // same hit takes 20 more, down to 70.
        var frost = new HitData { m_damage = new HitData.DamageTypes { m_frost = 20f } };
        frost.SetAttacker(c);
        Equip("Rimeheart");
        Assert.True(P.GetSEMan().HaveStatusEffect(DeepNorthEffects.BlessingName.GetStableHashCode()));
        P.Damage(frost.Clone());
        Assert.Equal(90f, P.GetHealth());
        P.UnequipItem(P.GetRightItem());
        // Unequipping leaves the player with no status effects at all, so the blessing comes only
        // from holding the weapon.
        Assert.Empty(P.GetSEMan().GetStatusEffects());
        P.Damage(frost.Clone());
        Assert.Equal(70f, P.GetHealth());
    }

    [Fact]
    public void FrozenKingsWrathSpikesHurtAroundTheTarget()
    {
        Set("Rimeheart", "Frozen Kings Wrath Chance", 1f);
        Equip("Rimeheart");
        // The second creature stands 4.5 m away, where only the spikes reach; it loses 110 and
        // gains frostbite.
        Humanoid target = Spawn(1.5f), beyondReach = Spawn(4.5f);
        Swing(target);
        Assert.Equal(110f, Lost(beyondReach), 2);
        Assert.True(beyondReach.GetSEMan().HaveStatusEffect(Frostbite));
    }

    [Fact]
    public void GlacialBladeThrowsFiveShardsAtSixTenthsFor45Stamina()
    {
        Equip("Rimeheart");
        Humanoid c = Spawn(1.5f);
        Swing(c, secondary: true);
        // The secondary attack costs 45 of the 100 stamina; the target loses 5 × 0.6 × (150 + 70 +
        // 15) = 3 × 235 = 705.
        Assert.Equal(55f, P.GetStamina());
        Assert.Equal(5 * 0.6f * (150f + 70f + 15f), Lost(c), 1);
    }

    // ---- Starcrusher ----

    [Fact]
    public void HeavyGravitySlowsACreaturesAnimationUntilItEnds()
    {
        Equip("Starcrusher");
        Humanoid c = Spawn(1.5f);
        Swing(c);
        // The curse slows both the creature's animation and its movement to 0.6.
        Assert.Equal(0.6f, c.GetComponent<ZSyncAnimation>().GetSpeed(), 3);
        float speed = 1f;
        c.GetSEMan().ApplyStatusEffectSpeedMods(ref speed);
        Assert.Equal(0.6f, speed, 3);
        Transform aura = c.transform.Find("Runeforged_AuraGravidade(Clone)");
        Assert.NotNull(aura);
        World.Run(4f);
        Assert.False(c.GetSEMan().HaveStatusEffect(Gravity));
        Assert.Equal(1f, c.GetComponent<ZSyncAnimation>().GetSpeed());
        // The == test uses Unity's object equality, which also treats a destroyed object as null.
        Assert.True(aura == null);
    }

    [Fact]
    public void HeavyGravitySettingsReachACurseAlreadyRunning()
    {
        Equip("Starcrusher");
        Humanoid c = Spawn(1.5f);
        Swing(c);
        Set("Starcrusher", "Heavy Gravity Slow Percent", 25f);
        Set("Starcrusher", "Heavy Gravity Animation Slow Percent", 55f);
        // One frame carries the new percentages to the curse already running: a 25% slow gives
        // 0.75, a 55% animation slow gives 0.45.
        World.Run(0.02f);
        float speed = 1f;
        c.GetSEMan().ApplyStatusEffectSpeedMods(ref speed);
        Assert.Equal(0.75f, speed, 3);
        Assert.Equal(0.45f, c.GetComponent<ZSyncAnimation>().GetSpeed(), 3);
    }

    [Fact]
    public void ImplosionPullsEnemiesToTheImpactAndBossesOnlyWhenSet()
    {
        Equip("Starcrusher");
        // The creature at z = 5 is 4 m from the impact at (0, 0, 1); the boss stands at (-4, 0,
        // 1), beside the impact.
        Humanoid c = Spawn(5f), boss = Spawn(1f, -4f, "Eikthyr", 500f);
        c.gameObject.AddComponent<SphereCollider>(); // a second collider: still one pull
        Assert.True(P.StartAttack(null, false)); // the slam lands 1 m ahead, at (0, 0, 1)
        // pull = distance x 3.2 x mass / 2.5, as a push of -pull over the creature's mass of 10
        Assert.Equal(new Vector3(0f, 0f, -4f * 3.2f * 10f / 2.5f / 10f), c.GetVelocity());
        Assert.True(c.GetSEMan().HaveStatusEffect(Gravity));
        // By default the boss is not pulled; once Implosion Pulls Bosses is on, it moves towards
        // +x, the impact's side.
        Assert.Equal(Vector3.zero, boss.GetVelocity());
        // The frames let the first slam finish so the second StartAttack is accepted.
        World.Run(0.54f);
        Set("Starcrusher", "Implosion Pulls Bosses", true);
        Assert.True(P.StartAttack(null, false));
        Assert.True(boss.GetVelocity().x > 0f);
    }

    [Fact]
    public void VoidRiftHitsEachEnemyOnceAndLaunchesThem()
    {
        Set("Starcrusher", "Void Rift Stagger Chance", 1f);
        Set("Starcrusher", "Slam Stagger Chance", 0f); // the rift's own hits keep their stagger
        Equip("Starcrusher");
        // Creatures at 6 m and 12 m are inside the rift and the one at 21 m is past it.
        Humanoid near = Spawn(6f), far = Spawn(12f), past = Spawn(21f);
        Assert.True(P.StartAttack(null, true));
        World.Run(0.7f);
        foreach (Humanoid c in new[] { near, far })
        {
            // Exactly 160 each means a single rift hit per creature; a lift above 0.5 m means it
            // was launched.
            Assert.Equal(160f, Lost(c), 2);
            Assert.True(c.IsStaggering());
            Assert.True(c.transform.position.y > 0.5f);
        }
        Assert.Equal(0f, Lost(past));
    }

    [Fact]
    public void SlamKeepsItsStaggerOnlyByChance()
    {
        Equip("Starcrusher");
        Humanoid c = Spawn(1.5f);
        Set("Starcrusher", "Slam Stagger Chance", 0f);
        Swing(c);
        Assert.True(Lost(c) > 0f);
        Assert.False(c.IsStaggering());
        Set("Starcrusher", "Slam Stagger Chance", 1f);
        Swing(c);
        Assert.True(c.IsStaggering());
    }

    // ---- Eclipse Reaper ----

    [Fact]
    public void RecoilThrustLaunchesForwardAndUpWithoutFallDamage()
    {
        Equip("EclipseReaper");
        Assert.True(P.StartAttack(null, true));
        // The thrust sets velocity to 7 up and 12 forward and brings stamina from 100 to 75.
        Assert.Equal(new Vector3(0f, 7f, 12f), P.GetVelocity());
        Assert.Equal(75f, P.GetStamina());
        Assert.True(P.GetSEMan().HaveStatusEffect(EclipseFlight));
        World.Run(2.1f); // landed, the cooldown over
        Set("Eclipse Reaper", "Recoil Thrust Up", 14f); // thrown 10 m high: it lands within Eclipse Flight
        Assert.True(P.StartAttack(null, true));
        World.Run(2.9f);
        Assert.True(P.IsOnGround());
        Assert.Equal(P.GetMaxHealth(), P.GetHealth());
    }

    [Fact]
    public void RecoilThrustGivesNoEclipseFlightWhenItsSecondsAreZero()
    {
        Set("Eclipse Reaper", "Recoil Thrust No Fall Damage Seconds", 0f);
        Set("Eclipse Reaper", "Recoil Thrust Up", 14f);
        Equip("EclipseReaper");
        Assert.True(P.StartAttack(null, true));
        Assert.False(P.GetSEMan().HaveStatusEffect(EclipseFlight));
        World.Run(2.9f);
        Assert.True(P.GetHealth() < P.GetMaxHealth()); // the landing from 10 m hurts
    }

    [Fact]
    public void RecoilThrustHoldsItsForwardSpeedForHalfASecond()
    {
        Set("Eclipse Reaper", "Recoil Thrust Up", 0f); // on the ground, speed not held stops at the first step
        Equip("EclipseReaper");
        Assert.True(P.StartAttack(null, true));
        World.Run(1f);
        // Holding about 12 m/s for half a second gives roughly 6 m, hence the range 5.5 to 6.3.
        Assert.InRange(P.transform.position.z, 5.5f, 6.3f);
    }

    [Fact]
    public void RecoilThrustIsRefusedInTheAirAndWithinItsCooldown()
    {
        Equip("EclipseReaper");
        // At 3 m up the player is in the air: the attack starts but gives no velocity and no
        // status effect.
        P.transform.position = new Vector3(0f, 3f, 0f);
        Assert.True(P.StartAttack(null, true));
        Assert.Equal(Vector3.zero, P.GetVelocity());
        Assert.Empty(P.GetSEMan().GetStatusEffects());
        P.transform.position = Vector3.zero;
        World.Run(0.54f);
        Swing(null, secondary: true);
        Assert.True(P.GetVelocity().z > 0f);
        World.Run(1f); // landed
        P.transform.position = Vector3.zero;
        // 0.54 s of swing plus 1 s of landing makes 1.54 s, inside the cooldown, so no velocity;
        // 0.6 s later, at 2.14 s, the thrust is given again.
        Assert.True(P.StartAttack(null, true)); // 1.54 s after the thrust
        Assert.Equal(Vector3.zero, P.GetVelocity());
        World.Run(0.6f);
        Assert.True(P.StartAttack(null, true));
        Assert.Equal(12f, P.GetVelocity().z);
    }

    [Fact]
    public void DimensionalCutFliesOnlyFromTheThirdHitOfTheCombo()
    {
        Equip("EclipseReaper");
        // The creature at 6 m is out of melee reach, so only the cut can hurt it.
        Humanoid c = Spawn(6f);
        Swing(null);
        Swing(null);
        Assert.Equal(0f, Lost(c));
        Swing(null);
        World.Run(0.5f);
        // After the third swing and half a second of flight the cut hits once for 160.
        Assert.Equal(160f, Lost(c), 2);
    }

    // ---- Bloodheart ----

    /// <summary>Runs frames until the next bleed tick and returns the health it took.</summary>
    private static float NextTick(Character c)
    {
        float before = c.GetHealth();
        // The loop runs at most 100 frames of 0.02 s, two seconds in all; with no tick it returns
        // 0.
        for (int i = 0; i < 100 && c.GetHealth() == before; i++) World.Run(0.02f);
        return before - c.GetHealth();
    }

    [Fact]
    public void BloodheartStagesTakeBlockDurabilityAndTierFromTheirDonors()
    {
        string[] donors = { "Battleaxe", "BattleaxeCrystal", "BattleaxeBlackmetal", "THSwordKrom", "THSwordGold" };
        // Stage i + 1 is compared with the donor at index i, from Battleaxe for stage 1 to
        // THSwordGold for stage 5.
        for (int i = 0; i < donors.Length; i++)
        {
            ItemDrop.ItemData.SharedData stage = World.Shared("Bloodheart" + (i + 1)), donor = World.Shared(donors[i]);
            Assert.Equal((donor.m_blockPower, donor.m_maxDurability, donor.m_toolTier), (stage.m_blockPower, stage.m_maxDurability, stage.m_toolTier));
        }
    }

    [Fact]
    public void BleedingStacksToThreeAndTicksEverySecond()
    {
        Equip("Bloodheart1");
        Humanoid c = Spawn(1.5f);
        // Four hits still show three stacks, the cap, and each tick takes 3 per stack: 3 × 3 = 9.
        for (int i = 0; i < 4; i++) Swing(c);
        Assert.Equal("3", c.GetSEMan().GetStatusEffect("SE_Runeforged_Sangramento1".GetStableHashCode()).GetIconText());
        Assert.Equal(3f * 3f, NextTick(c));
        Assert.Equal(3f * 3f, NextTick(c));
    }

    [Fact]
    public void BloodthirstHealsPerHitFromStageTwo()
    {
        Humanoid c = Spawn(1.5f);
        // From 50 health the stage-one hit heals nothing and the stage-two hit heals 3, to 53.
        P.SetHealth(50f);
        Equip("Bloodheart1");
        Swing(c);
        Assert.Equal(50f, P.GetHealth());
        Equip("Bloodheart2");
        Swing(c);
        Assert.Equal(53f, P.GetHealth());
    }

    [Fact]
    public void BloodBurstOfStageThreeCutsAndBleedsAroundTheTarget()
    {
        Set("Bloodheart III", "Blood Burst Chance", 1f);
        Equip("Bloodheart3");
        // The creature 4 m away is out of reach, so its 80 lost come only from the burst, which
        // also leaves the stage-three bleed.
        Humanoid target = Spawn(1.5f), beyondReach = Spawn(4f);
        Swing(target);
        Assert.Equal(80f, Lost(beyondReach), 2);
        Assert.True(beyondReach.GetSEMan().HaveStatusEffect("SE_Runeforged_Sangramento3".GetStableHashCode()));
    }

    [Fact]
    public void ExecutionKillsACreatureAtFivePercentButNoPlayerOrTame()
    {
        Set("Bloodheart IV", "Blood Burst Chance", 0f); // a burst after the hit would execute the one left at 4%
        Equip("Bloodheart4");
        // Both have 10000 maximum health: the one at 500 is at 5% and the one at 600 at 6%.
        Humanoid low = Spawn(1.5f, health: 10000f), above = Spawn(1.5f, 1f, health: 10000f);
        low.SetHealth(500f);
        above.SetHealth(600f);
        Swing(low);
        Assert.True(low.IsDead());
        Assert.False(above.IsDead());

        // The tame creature at 50 of 1000 and the player at 5 of 100 sit at exactly 5% and are hit
        // for 1 slash by the local player.
        Humanoid tame = Spawn(10f, health: 1000f), player = Spawn(10f, 5f, "Player", 100f);
        tame.m_tamed = true;
        tame.SetHealth(50f);
        player.SetHealth(5f);
        foreach (Humanoid c in new[] { tame, player })
        {
            var hit = new HitData { m_damage = new HitData.DamageTypes { m_slash = 1f } };
            hit.SetAttacker(P);
            c.Damage(hit);
            // They end at 5% of maximum minus 1, that is 49 and 4, so neither was executed.
            Assert.Equal(c.GetMaxHealth() * 0.05f - 1f, c.GetHealth(), 2);
        }
    }

    [Fact]
    public void ShadowCutCostsAThirdOfHealthAndThrowsTheBleedingCut()
    {
        Equip("Bloodheart5");
        Humanoid near = Spawn(1.5f), far = Spawn(6f);
        P.SetHealth(90f);
        Assert.True(P.StartAttack(null, true));
        // The creature in reach takes 6 × (250 + 40) = 1740.
        Assert.Equal(6f * (250f + 40f), Lost(near), 1);
        // Traced: 90 × 0.667 = 60.03, plus 5 healed by the hit, gives 65.03.
        Assert.Equal(90f * (1f - 0.333f) + 5f, P.GetHealth(), 3); // + Bloodthirst's 5 for the hit
        World.Run(0.5f);
        // After half a second the flying cut reaches the creature at 6 m for 500 + 80 = 580 and
        // leaves the stage-five bleed.
        Assert.Equal(500f + 80f, Lost(far), 2);
        Assert.True(far.GetSEMan().HaveStatusEffect("SE_Runeforged_Sangramento5".GetStableHashCode()));
    }

    // ---- network ----

    [Fact]
    public void LaunchIsAppliedByTheOwnerOnly()
    {
        Humanoid c = Spawn(10f);
        ZDO zdo = c.GetComponent<ZNetView>().GetZDO();
        // While the local peer owns the creature, a direct launch and the RF_Launch RPC both set
        // its velocity.
        NetSync.Launch(c, new Vector3(0f, 9f, 1f));
        Assert.Equal(new Vector3(0f, 9f, 1f), c.GetVelocity());
        c.GetComponent<Rigidbody>().linearVelocity = Vector3.zero;
        ZRoutedRpc.instance.InvokeRoutedRPC(0L, "RF_Launch", zdo.m_uid, new Vector3(0f, 5f, 0f));
        Assert.Equal(new Vector3(0f, 5f, 0f), c.GetVelocity());

        c.GetComponent<Rigidbody>().linearVelocity = Vector3.zero;
        // Once owner 2 holds the creature, neither call changes its velocity.
        zdo.SetOwner(2L);
        NetSync.Launch(c, new Vector3(0f, 9f, 1f));
        ZRoutedRpc.instance.InvokeRoutedRPC(0L, "RF_Launch", zdo.m_uid, new Vector3(0f, 5f, 0f));
        Assert.Equal(Vector3.zero, c.GetVelocity());
    }

    [Fact]
    public void EffectSpawnsOnlyWithin100MetresOfTheLocalPlayer()
    {
        // any registered prefab will do; a creature can be found by its collider
        GameObject fx = ZNetScene.instance.GetPrefab("Greydwarf");
        // With the player at the origin, 99 m is inside the 100 m limit and 101 m is past it.
        NetSync.Fx(fx, new Vector3(0f, 0f, 99f), Quaternion.identity);
        NetSync.Fx(fx, new Vector3(0f, 0f, 101f), Quaternion.identity);
        // The overlap at 1 m height with the character mask finds whatever creature was spawned at
        // each spot.
        Collider[] within = Physics.OverlapSphere(new Vector3(0f, 1f, 99f), 0.5f, CharacterMask);
        Collider[] beyond = Physics.OverlapSphere(new Vector3(0f, 1f, 101f), 0.5f, CharacterMask);
        // The finds are queued for Dispose before the asserts run, so a failed assert still cleans
        // them up.
        spawned.AddRange(within.Concat(beyond).Select(col => col.gameObject));
        Assert.Single(within);
        Assert.Empty(beyond);
    }
}
