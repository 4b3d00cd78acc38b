using HarmonyLib;
using UnityEngine;

namespace Runeforged
{
    /// <summary>Heavy gravity: slows movement through the speed modifier and, on creatures, the whole body
    /// (attacks included) through ZSyncAnimation.SetSpeed.</summary>
    public class SE_Gravidade : SE_Stats
    {
        public float SlowPercent = 40f;
        /// <summary>How much slower the whole body moves, attacks included (%). Not on players.</summary>
        public float AnimationSlowPercent = 40f;
        /// <summary>The dark aura at the creature's feet, made once from a cloned particle effect.</summary>
        public GameObject Aura;

        private ZSyncAnimation zanim;
        private GameObject auraInstance;

        public override void Setup(Character character)
        {
            base.Setup(character);
            // 40 % gives a speed modifier of -0.4.
            m_speedModifier = -SlowPercent / 100f;
            // Players are skipped: zanim stays null, so only their movement is slowed.
            if (character != null && !character.IsPlayer())
                zanim = character.GetComponent<ZSyncAnimation>();
            if (character != null && Aura != null)
                auraInstance = Object.Instantiate(Aura, character.transform.position, Quaternion.identity, character.transform);
        }

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            // Recomputed every tick from the registered curse (this one is the status-effect manager's
            // copy of it), so a settings change also reaches curses already running.
            SE_Gravidade curse = (ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(NameHash()) as SE_Gravidade : null) ?? this;
            m_speedModifier = -curse.SlowPercent / 100f;
            if (zanim != null)
                zanim.SetSpeed(1f - curse.AnimationSlowPercent / 100f);
        }

        public override void Stop()
        {
            // The creature's animation speed is restored before the effect ends. Without this it
            // would stay slowed after the curse.
            if (zanim != null)
                zanim.SetSpeed(1f);
            zanim = null;
            if (auraInstance != null)
                Object.Destroy(auraInstance);
            auraInstance = null;
            base.Stop();
        }
    }
}
