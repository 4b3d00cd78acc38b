/*
 * Stacking chill: each application slows the target further until StacksToFreeze is reached, then
 * the target freezes for FreezeSeconds with a heavier slow, is staggered, and drops to zero
 * stacks. Setup counts the first hit and ResetTime each later one. UpdateStatusEffect lifts the
 * freeze when its time runs out.
 */
using UnityEngine;

namespace Runeforged
{
    public class SE_Congelamento : SE_Stats
    {
        public int StacksToFreeze = 5;
        public float FreezeSeconds = 2.5f;
        public float FreezeSlow = -0.85f;
        public float SlowPerStack = -0.05f;

        public GameObject FreezeVfx;

        private int stacks;
        /// <summary>
        /// A value of -1 means not frozen; otherwise this is the Time.time at which the freeze
        /// ends.
        /// </summary>
        private float frozenUntil = -1f;

        public override void Setup(Character character)
        {
            base.Setup(character);
            // The first hit is stack 1: it slows, and freezes at once when StacksToFreeze is 1.
            stacks = 1;
            m_speedModifier = SlowPerStack * stacks;
            if (stacks >= StacksToFreeze)
            {
                Freeze();
            }
        }

        public override void ResetTime()
        {
            base.ResetTime();
            // Hits during a freeze refresh the duration but add no stacks.
            if (Time.time < frozenUntil)
            {
                return;
            }

            // With the defaults, hit 3 gives a speed modifier of -0.15 and hit 5 freezes.
            stacks++;
            if (stacks >= StacksToFreeze)
            {
                Freeze();
            }
            else
            {
                m_speedModifier = SlowPerStack * stacks;
            }
        }

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            if (frozenUntil > 0f && Time.time >= frozenUntil)
            {
                frozenUntil = -1f;
                // Freeze left stacks at 0 and hits during the freeze add none, so this restores
                // the target's normal speed.
                m_speedModifier = SlowPerStack * stacks;
            }
        }

        private void Freeze()
        {
            stacks = 0;
            frozenUntil = Time.time + FreezeSeconds;
            m_speedModifier = FreezeSlow;
            if (m_character == null)
            {
                return;
            }

            // Staggers the target along its backward direction.
            m_character.Stagger(-m_character.transform.forward);
            if (FreezeVfx != null)
            {
                Object.Instantiate(FreezeVfx, m_character.GetCenterPoint(), Quaternion.identity);
            }
        }

        public override string GetIconText()
        {
            if (Time.time < frozenUntil)
            {
                return "*";
            }

            return stacks.ToString();
        }
    }
}
