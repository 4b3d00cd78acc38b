/*
 * Exercises the Thunderfang, Crimson Fury and Surt's Forge gear through the local player in a
 * running game, checking damage taken, velocities, stamina, mesh vertices, spawned effects and the
 * static counters in GauntletEffects and SurtEffects. Each test spawns creatures at fixed offsets
 * from the player, who stands at the origin facing +z, and moves game time forward in seconds with
 * World.Run. The tests share one local player and those static counters. Set records each
 * setting's previous value and Spawn records each created object, so Dispose can put everything
 * back before the next test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Runeforged;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// Thunderfang, Crimson Fury and Surt's Forge sword and shield, played as a player plays them.
[Collection("game")]
public class CombatTwoTests : IDisposable
{
    /// <summary>
    /// The one shared local player. Its equipment, position, health and stamina carry over between
    /// tests unless Dispose resets them.
    /// </summary>
    private readonly Player p = Player.m_localPlayer;
    private readonly Rigidbody body = Player.m_localPlayer.GetComponent<Rigidbody>();
    /// <summary>
    /// Objects made by Spawn, destroyed in Dispose.
    /// </summary>
    private readonly List<GameObject> spawned = new List<GameObject>();
    /// <summary>
    /// Restorers recorded by Set, run newest first in Dispose.
    /// </summary>
    private readonly List<Action> undo = new List<Action>();

    public void Dispose()
    {
        // Undoes the HideHandItems of the holster test before the hands are emptied.
        p.ShowHandItems();
        p.StopBlocking();
        p.UnequipItem(p.GetRightItem());
        p.UnequipItem(p.GetLeftItem());
        foreach (GameObject go in spawned) Object.DestroyImmediate(go);
        // Reverse order means that a key set twice in one test ends at the value it held before
        // the test, not at its first override.
        for (int i = undo.Count - 1; i >= 0; i--) undo[i]();
        World.Run(4.2f); // the charges, the heat and the attack speed lapse
        // These counters are cleared by hand after the wait, so the next test starts at zero.
        GauntletEffects.Charges = 0;
        SurtEffects.Heat = 0;
        SurtEffects.CoreCharges = 0;
        p.transform.position = Vector3.zero;
        p.transform.rotation = Quaternion.identity;
        body.linearVelocity = Vector3.zero;
        p.SetHealth(p.GetMaxHealth());
        p.AddStamina(p.m_maxStamina);
    }

    private void Set<T>(string section, string key, T value)
    {
        // The current value is read before the write, so the recorded lambda restores the pre-test
        // value, not the new one.
        var entry = World.Setting<T>(section, key);
        T old = entry.Value;
        undo.Add(() => entry.Value = old);
        entry.Value = value;
    }

    private ItemDrop.ItemData Equip(string name)
    {
        // Returns the equipped item so a test can adjust it, as the quality change in the chain
        // lightning test does.
        ItemDrop.ItemData item = World.Item(name).GetComponent<ItemDrop>().m_itemData.Clone();
        p.EquipItem(item);
        return item;
    }

    private Character Spawn(string prefab, float x, float z)
    {
        // Creatures stand on the ground plane (y = 0), at x and z metres from the player's start.
        GameObject go = Host.Boot.Spawn(prefab, new Vector3(x, 0f, z));
        spawned.Add(go);
        return go.GetComponent<Character>();
    }

    /// <summary>
    /// Zero for a character nothing has hit.
    /// </summary>
    private static float Lost(Character c) => c.GetMaxHealth() - c.GetHealth();

    /// <summary>One swing with stamina to spare, run to its end.</summary>
    private void Swing(Character target, bool secondary = false)
    {
        // Refilling first keeps stamina from blocking the swing. The assert fails the test if the
        // attack doesn't start. The 0.6 s run covers the whole swing.
        p.AddStamina(p.m_maxStamina);
        Assert.True(p.StartAttack(target, secondary));
        World.Run(0.6f);
    }

    /// <summary>The damage one primary swing deals to target, whose health is then restored.</summary>
    private float Hit(Character target)
    {
        Swing(target);
        float lost = Lost(target);
        // Restoring full health lets the next Hit measure its damage from the same start.
        target.SetHealth(target.GetMaxHealth());
        return lost;
    }

    /// <summary>A creature's blockable hit on the player.</summary>
    private void HitBy(Character attacker)
    {
        // A creature attacker and a Vector3.back direction make this a frontal, blockable hit on a
        // player facing +z. That lets the same hit be taken by a late block or by a perfect parry.
        var hit = new HitData { m_damage = { m_blunt = 30f }, m_dir = Vector3.back, m_blockable = true };
        hit.SetAttacker(attacker);
        p.Damage(hit);
    }

    /// <summary>A block whose perfect interval (0.25 s) is over.</summary>
    private void LateBlock()
    {
        // Tests compare this with StopBlocking followed at once by StartBlocking, which lets the
        // next hit land inside the perfect interval.
        p.StartBlocking();
        World.Run(0.3f);
    }

    private static List<GameObject> Fx(string name) =>
        Object.FindObjectsOfType<AutoDestruir>().Select(f => f.gameObject).Where(g => g.name == name + "(Clone)").ToList();

    // ---- Thunderfang ----

    [Fact]
    public void ThunderfangHitsCallTheBlueChainLightningOnBothAttacks()
    {
        foreach (Attack attack in new[] { World.Shared("Thunderfang").m_attack, World.Shared("Thunderfang").m_secondaryAttack })
        {
            Assert.Equal("Runeforged_RaioTrovao", attack.m_spawnOnHit.name);
            Assert.Equal(0.2f, attack.m_spawnOnHitChance);
        }
        // Quality 2 adds the per-level lightning bonus: 25 + 3 = 28 per chain strike.
        Equip("Thunderfang").m_quality = 2;
        Character struck = Spawn("Eikthyr", 0f, 1.5f);
        // behind the player, 5.1 m from the strike: beyond the red chain's 4 m, within the blue one's 6 m
        Character behind = Spawn("Greydwarf", 0f, -4f);

        // With chance 0 the unhurt greydwarf shows that only the chain, not the swing, can reach
        // it.
        Set("Thunderfang", "Chain Lightning Chance", 0f);
        Swing(struck);
        Assert.Equal(0f, Lost(behind));

        Set("Thunderfang", "Chain Lightning Chance", 1f);
        Swing(struck);
        Assert.Equal(28f, Lost(behind)); // 25 lightning + 3 at level 2
        // The secondary attack chains too, adding another 28 for 56 in all.
        Swing(struck, secondary: true);
        Assert.Equal(56f, Lost(behind));
    }

    [Fact]
    public void ChainLightningStrikesAtMostMaxJumpsEnemiesBeyondTheFirst()
    {
        Set("Thunderfang", "Chain Lightning Chance", 1f);
        Set("Thunderfang", "Chain Lightning Max Jumps", 2);
        Equip("Thunderfang");
        Character struck = Spawn("Eikthyr", 0f, 1.5f);
        // five more behind the player, out of the swing, each within the chain's reach of the next
        Character[] behind = Enumerable.Range(2, 5).Select(z => Spawn("Greydwarf", 0f, -z)).ToArray();
        Swing(struck);
        // Two of the five are hit, and two red chain effects exist: one per allowed jump.
        Assert.Equal(2, behind.Count(c => Lost(c) > 0f));
        Assert.Equal(2, Object.FindObjectsOfType<TimedDestruction>().Count(t => t.name == "fx_chainlightning_red_Runeforged(Clone)"));
    }

    [Fact]
    public void JumpingWhileMovingWithThunderfangDashes()
    {
        Equip("Thunderfang");
        int bursts = Fx("Runeforged_InvestidaFx").Count;
        // 1.2 m/s forward counts as moving. The next test shows 1.1 doesn't.
        body.linearVelocity = new Vector3(0f, 0f, 1.2f);
        p.Jump();

        // The dash costs 14 stamina.
        Assert.Equal(p.m_maxStamina - 14f, p.GetStamina());
        List<GameObject> fx = Fx("Runeforged_InvestidaFx");
        // One dash adds four bursts.
        Assert.Equal(bursts + 4, fx.Count);
        // One burst sits 1 m up, at 18 m/s × 0.28 s = 5.04 m ahead, where the held dash ends.
        Assert.Contains(fx, f => f.transform.position == new Vector3(0f, 1f, 18f * 0.28f));
        World.Run(0.02f);
        Assert.Equal(18f, body.linearVelocity.z, 3);
        Assert.InRange(body.linearVelocity.y, 2.5f, 3f); // 3 up, less a frame of gravity

        // the forward speed is held until 0.28 s, then left alone
        World.Run(0.2f);
        // Elapsed time is now 0.22 s. The speed is forced down to 5, and by 0.24 s the dash has
        // put 18 back because its window is still open.
        body.linearVelocity = new Vector3(0f, body.linearVelocity.y, 5f);
        World.Run(0.02f);
        Assert.Equal(18f, body.linearVelocity.z, 3);
        World.Run(0.08f);
        // Now 0.32 s, past the 0.28 s window, so the forced 5 m/s stays.
        body.linearVelocity = new Vector3(0f, body.linearVelocity.y, 5f);
        World.Run(0.02f);
        Assert.Equal(5f, body.linearVelocity.z, 3);
    }

    [Fact]
    public void AJumpStandingStillInTheAirOrWithoutStaminaStaysAJump()
    {
        Equip("Thunderfang");
        int bursts = Fx("Runeforged_InvestidaFx").Count;

        // Too slow to dash. A plain jump only sets the vertical speed to m_jumpForce.
        body.linearVelocity = new Vector3(0f, 0f, 1.1f);
        p.Jump();
        Assert.Equal(new Vector3(0f, p.m_jumpForce, 1.1f), body.linearVelocity);

        // One metre up counts as airborne, and Jump then leaves the velocity untouched.
        p.transform.position = Vector3.up;
        body.linearVelocity = new Vector3(0f, 0f, 3f);
        p.Jump();
        Assert.Equal(new Vector3(0f, 0f, 3f), body.linearVelocity);
        p.transform.position = Vector3.zero;

        // This leaves 13 stamina, one short of the 14 a dash costs, so a plain jump follows.
        p.UseStamina(p.m_maxStamina - 13f);
        p.Jump();
        Assert.Equal(new Vector3(0f, p.m_jumpForce, 3f), body.linearVelocity);

        // Stamina still at 13 and an unchanged burst count show that none of the three jumps
        // dashed.
        Assert.Equal(13f, p.GetStamina());
        Assert.Equal(bursts, Fx("Runeforged_InvestidaFx").Count);
    }

    [Fact]
    public void DaggerSettingsRebuildTheSkinnedDaggersAndToggleTheAura()
    {
        Transform skin = World.Item("Thunderfang").transform.Find("attach_skin");
        // The settings rewrite this shared mesh, so rereading vertices after each Set shows the
        // rebuild.
        Mesh mesh = skin.GetComponentInChildren<SkinnedMeshRenderer>(true).sharedMesh;
        Vector3[] before = mesh.vertices;
        float size = World.Setting<float>("Thunderfang", "Daggers Size").Value;
        Set("Thunderfang", "Daggers Size", size * 2f);
        Vector3[] after = mesh.vertices;

        Assert.Equal(before.Length, after.Length);
        // within the right hand's copy, every vertex lies twice as far from the first
        for (int i = 1; i < after.Length / 2; i++)
            Assert.True(after[i] - after[0] == (before[i] - before[0]) * 2f, $"vertex {i}");
        // reversing turns the right dagger about its length: its copy moves, the left one stays
        Set("Thunderfang", "Reverse Right Dagger", !World.Setting<bool>("Thunderfang", "Reverse Right Dagger").Value);
        Vector3[] reversed = mesh.vertices;
        // At least one vertex of the first half moves, and every vertex of the second half stays
        // as it was.
        Assert.Contains(Enumerable.Range(0, after.Length / 2), i => reversed[i] != after[i]);
        Assert.All(Enumerable.Range(after.Length / 2, after.Length / 2), i => Assert.True(reversed[i] == after[i]));
        // a wider blade reaches the daggers in both fists
        Set("Thunderfang", "Blade Width", 2f);
        Vector3[] wider = mesh.vertices;
        Assert.Contains(Enumerable.Range(0, after.Length / 2), i => wider[i] != reversed[i]);
        Assert.Contains(Enumerable.Range(after.Length / 2, after.Length / 2), i => wider[i] != reversed[i]);

        // The aura child starts active and follows the Thunder Aura setting.
        GameObject aura = skin.Find("Runeforged_AuraTrovao").gameObject;
        Assert.True(aura.activeSelf);
        Set("Thunderfang", "Thunder Aura", false);
        Assert.False(aura.activeSelf);
    }

    [Fact]
    public void HolsteredDaggersFollowTheHips()
    {
        Equip("Thunderfang");
        p.HideHandItems();
        Transform sheath = p.GetComponentInChildren<HipSheath>().transform;
        Transform hips = p.GetComponent<VisEquipment>().m_bodyModel.bones.Single(b => b.name == "Hips");
        Vector3 rest = hips.localPosition;
        try
        {
            // One frame lets the sheath place itself.
            World.Run(0.02f);
            // The offset is in world space from the hips bone: ±0.25 m sideways, 0.14 m up, 0.08 m
            // forward.
            Assert.True(sheath.Find("hip_right").position == hips.position + new Vector3(0.25f, 0.14f, 0.08f));
            Assert.True(sheath.Find("hip_left").position == hips.position + new Vector3(-0.25f, 0.14f, 0.08f));

            // Moving the hips shows the sheath follows them every frame, not only when first
            // placed.
            hips.localPosition += new Vector3(0.1f, -0.2f, 0.3f);
            World.Run(0.02f);
            Assert.True(sheath.Find("hip_right").position == hips.position + new Vector3(0.25f, 0.14f, 0.08f));
        }
        finally { hips.localPosition = rest; }
    }

    // ---- Crimson Fury ----

    [Fact]
    public void CrimsonFuryPunchesChargeSpeedUpAndThrowTheWaveAtFullCharge()
    {
        Equip("CrimsonFury");
        var anim = p.GetComponent<ZSyncAnimation>();
        Character struck = Spawn("Eikthyr", 0f, 1.5f);
        // 2.5 m past the struck creature.
        Character beyond = Spawn("Greydwarf", 0f, 4f); // out of a punch's reach

        // Each punch adds a charge as it starts. Animation speed is 1 + 0.05 per charge (1.4 at
        // eight) and falls back to 1 once the 0.6 s swing ends.
        for (int charges = 1; charges <= 8; charges++)
        {
            p.AddStamina(p.m_maxStamina);
            Assert.True(p.StartAttack(struck, false));
            Assert.Equal(charges, GauntletEffects.Charges);
            World.Run(0.02f);
            Assert.Equal(1f + 0.05f * charges, anim.GetSpeed(), 4);
            World.Run(0.58f);
            Assert.Equal(1f, anim.GetSpeed());
            struck.SetHealth(struck.GetMaxHealth());
        }
        // No wave before the charges are full.
        Assert.Equal(0f, Lost(beyond));

        // A ninth punch at full charge keeps the count at its cap of 8 and throws the wave out to
        // the far greydwarf.
        Swing(struck);
        Assert.Equal(8, GauntletEffects.Charges);
        Assert.Equal(80f, Lost(beyond)); // the wave: 40 blunt + 40 fire
    }

    [Fact]
    public void OnlyYourLandedGauntletPunchesChargeAndTheChargesExpireTogether()
    {
        Character struck = Spawn("Eikthyr", 0f, 1.5f);
        // A bare-fisted punch dealing 10 shows the punch reaches the struck creature.
        Assert.Equal(10f, Hit(struck)); // a bare-fisted punch lands
        Equip("CrimsonFury");
        // None of these charges: a sword-skill hit by the player, an unarmed hit the player takes
        // from itself, or a punch facing away that hits nothing.
        var sword = new HitData { m_skill = Skills.SkillType.Swords };
        sword.SetAttacker(p);
        struck.Damage(sword);
        var own = new HitData { m_skill = Skills.SkillType.Unarmed };
        own.SetAttacker(p);
        p.Damage(own);
        p.transform.rotation = Quaternion.LookRotation(Vector3.back);
        Swing(null); // a punch into the air
        Assert.Equal(0f, Lost(struck));
        Assert.Equal(0, GauntletEffects.Charges);

        // Two landed punches 3.6 s apart (a 3 s wait plus the 0.6 s swing). Both charges then
        // vanish between 3.8 and 4.2 s after the second, so the timer counts from the latest
        // punch.
        Hit(struck);
        World.Run(3f);
        Hit(struck);
        Assert.Equal(2, GauntletEffects.Charges);
        World.Run(3.2f); // 3.8 s after the last punch
        Assert.Equal(2, GauntletEffects.Charges);
        World.Run(0.4f);
        Assert.Equal(0, GauntletEffects.Charges);
    }

    [Fact]
    public void APerfectParryWithCrimsonFuryBlastsTheAttackerALateBlockDoesNot()
    {
        Equip("CrimsonFury");
        Character attacker = Spawn("Greydwarf", 0f, 1.5f);
        int blasts = Fx("Runeforged_ContraAtaqueFx").Count;

        // A late block gives no counter blast.
        LateBlock();
        HitBy(attacker);
        Assert.Equal(0f, Lost(attacker));
        Assert.Equal(blasts, Fx("Runeforged_ContraAtaqueFx").Count);

        // Blocking restarts here, so the hit that follows at once lands inside the perfect
        // interval.
        p.StopBlocking();
        p.StartBlocking();
        HitBy(attacker);
        Assert.Equal(55f, Lost(attacker));
        Assert.Equal(20f, attacker.GetVelocity().z, 3); // push 200 on a body of mass 10, away from the player
        Assert.Equal(blasts + 1, Fx("Runeforged_ContraAtaqueFx").Count);
    }

    [Fact]
    public void GauntletsSizeAndFlipRebuildThePlates()
    {
        Mesh mesh = World.Item("CrimsonFury").transform.Find("attach_skin").GetComponentInChildren<SkinnedMeshRenderer>(true).sharedMesh;
        Vector3[] before = mesh.vertices;
        // Doubling the size doubles every vertex about the mesh origin.
        Set("Crimson Fury", "Gauntlets Size", World.Setting<float>("Crimson Fury", "Gauntlets Size").Value * 2f);
        Vector3[] bigger = mesh.vertices;
        Assert.NotEmpty(before);
        Assert.All(Enumerable.Range(0, before.Length), i => Assert.True(bigger[i] == before[i] * 2f));
        Set("Crimson Fury", "Flip Gauntlet Plates", !World.Setting<bool>("Crimson Fury", "Flip Gauntlet Plates").Value);
        Vector3[] flipped = mesh.vertices;
        // turned about the bone's up axis: x and z change sign, y stays
        Assert.All(Enumerable.Range(0, before.Length), i => Assert.True(flipped[i] == new Vector3(-bigger[i].x, bigger[i].y, -bigger[i].z)));
        // The shared Blade Width setting also changes at least one plate vertex.
        Set("Crimson Fury", "Blade Width", 2f);
        Assert.Contains(Enumerable.Range(0, before.Length), i => mesh.vertices[i] != flipped[i]);
    }

    [Fact]
    public void TheGlowsFollowChargesAndHeatOnTheLocalPlayersOwnItemsOnly()
    {
        var block = new MaterialPropertyBlock();
        int emission = Shader.PropertyToID("_EmissionColor");
        // Samples the red channel of the emission colour every 0.02 s for 1.2 s and keeps the
        // highest. The glow changes over time, so only this peak is checked against a range.
        float Peak(Component glow)
        {
            Renderer r = glow.GetComponent<Renderer>();
            float peak = 0f;
            for (int i = 0; i < 60; i++) { World.Run(0.02f); r.GetPropertyBlock(block); peak = Mathf.Max(peak, block.GetColor(emission).r); }
            return peak;
        }

        var other = (Player)Spawn("Player", 5f, 0f); // another player wearing the same gauntlets
        other.EquipItem(World.Item("CrimsonFury").GetComponent<ItemDrop>().m_itemData.Clone());
        Equip("CrimsonFury");
        Brasa plates = p.GetComponentInChildren<Brasa>(), otherPlates = other.GetComponentInChildren<Brasa>();
        Character struck = Spawn("Eikthyr", 0f, 1.5f);
        // The range with no charges.
        Assert.InRange(Peak(plates), 2.1f, 2.7f);
        for (int i = 0; i < GauntletEffects.MaxCharges; i++) Hit(struck);
        Assert.InRange(Peak(plates), 8.4f, 10.5f);
        // The other player's plates stay at the uncharged range, so only the local player's own
        // items react.
        Assert.InRange(Peak(otherPlates), 2.1f, 2.7f);

        Equip("SurtSword");
        BrilhoCargas blade = p.GetComponentInChildren<BrilhoCargas>();
        Assert.InRange(Peak(blade), 1.35f, 4.5f);
        // Filling the heat raises the blade's peak above its range when cold.
        for (int i = 0; i < SurtEffects.MaxHeat; i++) Hit(struck);
        Assert.InRange(Peak(blade), 4.6f, 6f);
    }

    // ---- Surt's Forge ----

    [Fact]
    public void SurtsSwordHeatsUpToItsCapAndCoolsFourSecondsAfterTheLastHit()
    {
        Equip("SurtSword");
        Character struck = Spawn("Eikthyr", 0f, 1.5f);
        // The baseline with no heat. This hit raises the heat to 1.
        float cold = Hit(struck);
        for (int heat = 1; heat <= 6; heat++)
            Assert.Equal(cold + 12f * Math.Min(heat, 5), Hit(struck), 3);
        Assert.Equal(5, SurtEffects.Heat);

        World.Run(3.3f); // 3.9 s after the last hit
        Assert.Equal(5, SurtEffects.Heat);
        // 4.1 s after the last hit, the heat has lapsed.
        World.Run(0.2f);
        Assert.Equal(0, SurtEffects.Heat);
        // Damage falls back to the cold baseline.
        Assert.Equal(cold, Hit(struck), 3);
    }

    [Fact]
    public void APerfectParryWithTheShieldBreathesFireIntoTheConeInFront()
    {
        Equip("SurtShield");
        Character attacker = Spawn("Greydwarf", 0f, 1.5f);
        Character ahead = Spawn("Greydwarf", 0f, 4.5f);
        Character[] spared = { Spawn("Greydwarf", 0f, -2f), Spawn("Greydwarf", 3f, 1f), Spawn("Greydwarf", 0f, 7f) }; // behind, aside, too far

        // A late block breathes no fire.
        LateBlock();
        HitBy(attacker);
        Assert.Equal(0f, Lost(attacker));

        p.StopBlocking();
        p.StartBlocking();
        HitBy(attacker);
        // The fire reaches 4.5 m ahead but not 7 m, nor the creatures behind or 3 m to the side,
        // and deals 70 to each creature it reaches.
        Assert.Equal(70f, Lost(attacker));
        Assert.Equal(70f, Lost(ahead));
        Assert.All(spared, c => Assert.Equal(0f, Lost(c)));
        Assert.Equal(0, SurtEffects.Heat); // no sword in hand
    }

    [Fact]
    public void TheCoreBurstsOnTheBlockAfterItsThreeCharges()
    {
        Equip("SurtShield");
        Character attacker = Spawn("Greydwarf", 0f, 1.5f);
        // Both stand behind the player: near at 3 m, far at 5.5 m.
        Character near = Spawn("Greydwarf", 0f, -3f);
        Character far = Spawn("Greydwarf", 0f, -5.5f);

        // Late blocks are enough to charge the core. No perfect parry is needed.
        LateBlock();
        for (int i = 1; i <= 3; i++) HitBy(attacker);
        Assert.Equal(3, SurtEffects.CoreCharges);
        Assert.Equal(0f, Lost(near));

        // The fourth blocked hit bursts: 90 to the attacker and the near greydwarf, none to the
        // far one, and the charges reset.
        HitBy(attacker);
        Assert.Equal(90f, Lost(near));
        Assert.Equal(90f, Lost(attacker));
        Assert.Equal(0f, Lost(far));
        Assert.Equal(0, SurtEffects.CoreCharges);
    }

    [Fact]
    public void HeirOfSurtFillsTheHeatOnAPerfectParryWithTheSwordInHand()
    {
        // Sword in the right hand, shield in the left, so both are held.
        Equip("SurtSword");
        Equip("SurtShield");
        Character attacker = Spawn("Greydwarf", 0f, 1.5f);

        LateBlock();
        HitBy(attacker);
        // A late block leaves the heat untouched.
        Assert.Equal(0, SurtEffects.Heat);

        p.StopBlocking();
        p.StartBlocking();
        HitBy(attacker);
        // A perfect parry sets the heat straight to its cap of 5.
        Assert.Equal(5, SurtEffects.Heat);
    }
}
