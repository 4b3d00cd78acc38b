/*
 * Drives a damaging fracture straight along the ground, hitting each enemy in reach at most once
 * and dropping trail effects behind it. Setup sets the heading and can discard the rift when the
 * owner's current combo swing differs from OnComboHit. Every client places trail effects from how
 * far the object moved, but only the network owner advances it, deals damage and destroys it when
 * Life runs out. Hits raise VoidEffects.OwnHit around each Damage call so the slam stagger patch
 * skips them.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Runeforged
{

    /// <summary>Void rift: a fracture that runs along the ground from the secondary swing, hits each enemy
    /// once and leaves a violet trail behind. OnComboHit says on WHICH of the player's combo swings it
    /// appears (0 = always).</summary>
    public class FendaVazio : MonoBehaviour, IProjectile
    {
        /// <summary>
        /// Speed times Life is the distance travelled: 24 × 0.62 ≈ 14.9 m with the defaults.
        /// </summary>
        public float Speed = 24f;
        public float Life = 0.62f;
        public float Radius = 1.4f;
        /// <summary>Which swing of the player's combo spawns the rift (0 = always).</summary>
        public int OnComboHit = 0;
        public HitData.DamageTypes Damage;
        public HitData.DamageTypes DamagePerLevel;
        public float Launch = 9f;
        public float StaggerChance = 0.35f;
        public string StatusEffect;
        public GameObject TrailFx;
        public float TrailEvery = 1.6f;

        private ZNetView nview;
        private Character owner;
        /// <summary>
        /// Characters already damaged by this rift; keeps one hit per enemy even though the sphere
        /// overlaps them on many frames.
        /// </summary>
        private readonly HashSet<Character> hit = new HashSet<Character>();
        private float age;
        private float sinceFx;
        private Vector3 lastPos;
        private int quality = 1;
        private static int mask;
        /// <summary>
        /// Shared scratch array for the overlap query, so at most 64 colliders are seen per frame.
        /// </summary>
        private static readonly Collider[] buffer = new Collider[64];

        private void Awake()
        {
            nview = GetComponent<ZNetView>();
            lastPos = transform.position;
            if (mask == 0)
                mask = LayerMask.GetMask("character", "character_net", "character_ghost", "character_noenv");
        }

        public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
        {
            // ComboHit is 1-based, so OnComboHit 2 keeps the rift only on the second swing of a
            // chain.
            if (OnComboHit > 0 && VoidEffects.ComboHit(owner) != OnComboHit)
            {
                ZNetScene.instance.Destroy(gameObject);
                return;
            }
            this.owner = owner;
            quality = item != null ? item.m_quality : 1;
            var dir = velocity;
            dir.y = 0f;
            if (dir.sqrMagnitude < 1e-4f && owner != null)
                dir = owner.transform.forward;
            transform.rotation = Quaternion.LookRotation(dir.normalized);
            // Starts 1.2 m ahead of the spawn point, snapped to the ground.
            transform.position = Ground(transform.position + transform.forward * 1.2f);
            lastPos = transform.position;
        }

        public string GetTooltipString(int itemQuality) => "";

        /// <summary>The fracture runs along the ground.</summary>
        private static Vector3 Ground(Vector3 p)
        {
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(p, out var h))
                p.y = h + .1f;
            return p;
        }

        private void Update()
        {
            // The trail is drawn on every client, wherever the fracture travels to
            sinceFx += Vector3.Distance(transform.position, lastPos);
            lastPos = transform.position;
            // The counter resets to zero rather than carrying the excess, so effects are spaced at
            // least TrailEvery apart; at 24 m/s and 60 fps the rift moves 0.4 m a frame, so an
            // effect lands about every fourth frame.
            if (TrailFx != null && sinceFx >= TrailEvery)
            {
                sinceFx = 0f;
                Instantiate(TrailFx, transform.position, Quaternion.identity);
            }

            // Everything below runs only on the owner; other clients see the motion through the
            // synced transform.
            if (nview == null || !nview.IsValid() || !nview.IsOwner() || owner == null) return;

            age += Time.deltaTime;
            transform.position = Ground(transform.position + transform.forward * (Speed * Time.deltaTime));
            HitAround();
            if (age >= Life)
                ZNetScene.instance.Destroy(gameObject);
        }

        private void HitAround()
        {
            var n = Physics.OverlapSphereNonAlloc(transform.position + Vector3.up * .6f, Radius, buffer, mask);
            for (int i = 0; i < n; i++)
            {
                var c = buffer[i].GetComponentInParent<Character>();
                if (c == null || c == owner || c.IsDead() || hit.Contains(c)) continue;
                if (!BaseAI.IsEnemy(owner, c)) continue;

                hit.Add(c);
                var damage = Damage.Clone();
                var per = DamagePerLevel.Clone();
                // Per-level damage scales with upgrades above the first: quality 3 gives 120 + 2 ×
                // 6 = 132 blunt and 40 + 2 × 3 = 46 lightning.
                per.Modify(Mathf.Max(0, quality - 1));
                damage.Add(per);

                var h = new HitData();
                h.m_damage = damage;
                h.m_point = c.GetCenterPoint();
                h.m_dir = transform.forward;
                h.m_pushForce = 0f;
                h.m_skill = Skills.SkillType.Clubs;
                h.m_hitType = VoidEffects.HitTypeOf(owner);
                var stagger = UnityEngine.Random.value < StaggerChance;
                h.m_staggerMultiplier = stagger ? 10f : 0f;
                if (!string.IsNullOrEmpty(StatusEffect))
                    h.m_statusEffectHash = StatusEffect.GetStableHashCode();
                h.SetAttacker(owner);
                // The finally clears the flag even if Damage throws, so later hits are not
                // mistaken for the rift's.
                VoidEffects.OwnHit = true;
                try { c.Damage(h); }
                finally { VoidEffects.OwnHit = false; }

                // Only staggered, non-boss enemies are thrown, upwards and slightly forward along
                // the rift.
                if (stagger && Launch > 0f && !c.IsBoss())
                    NetSync.Launch(c, Vector3.up * Launch + transform.forward * 1.5f);
            }
        }
    }
}
