using System;
using UnityEngine;

namespace Runeforged
{
    // The sheathed daggers follow the body's Hips bone every frame.
    public class HipSheath : MonoBehaviour
    {
        // The sheath's tunables, for the configuration surface. Public, not const: the configuration changes them, the placement only reads.

        public static float Side = 0.25f, Height = 0.14f, Forward = 0.08f, Tilt = 45f, Turn = 90f;

        private Transform hips, right, left;

        /// <summary>
        /// Without a Hips bone, the component switches itself off and the daggers keep their local
        /// placement.
        /// </summary>
        private void Start()
        {
            right = transform.Find("hip_right");
            left = transform.Find("hip_left");
            VisEquipment vis = GetComponentInParent<VisEquipment>();
            SkinnedMeshRenderer body = vis != null ? vis.m_bodyModel : null;
            if (body != null)
                hips = Array.Find(body.bones, b => b != null && b.name == "Hips");
            if (hips == null) enabled = false;
        }

        /// <summary>
        /// Runs late so the placement follows this frame's animated pose.
        /// </summary>
        private void LateUpdate()
        {
            if (hips == null) return;
            Place(right, 1f);
            Place(left, -1f);
        }

        private void Place(Transform dagger, float side)
        {
            if (dagger == null) return;
            // The offset is in the hips' frame. side is +1 or -1, mirroring x, so Side 0.25 puts
            // the daggers at ±0.25 m.
            dagger.position = hips.position +
                hips.rotation * new Vector3(side * Side, Height, Forward);

            // The rightmost turn is applied first in the dagger's frame: point down, turn, then
            // tilt.
            dagger.rotation = hips.rotation
                * Quaternion.Euler(Tilt, 0f, 0f)          // back along the blades
                * Quaternion.Euler(0f, side * Turn, 0f)  // each blade turned its own way
                * Quaternion.Euler(0f, 0f, 180f);        // points DOWN from the hips
            dagger.localScale = Vector3.one * DaggerEffects.DaggerScale;
        }
    }
}
