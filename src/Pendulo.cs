using UnityEngine;

namespace Runeforged
{
    // A point mass hanging from the pivot by a rigid stick, swung around by
    // gravity. It is only a pendulum: no chain, no springs, no self-collision.
    // The rotation is recomputed from the rest rotation every frame in
    // LateUpdate instead of being accumulated through the bone hierarchy.
    public class Pendulo : MonoBehaviour
    {
        public Vector3 chainAxis = Vector3.up; // on the base: the direction the hook points at rest (its +Y)
        public float length = 0.22f;
        public float gravityScale = 1f;
        public float damping = 2.5f;           // air resistance: fraction of the speed lost per second
        public float maxSpeed = 12f;

        private Vector3 pos;
        private Vector3 vel;
        private Quaternion restLocalRotation;
        private bool hasRest;
        private bool started;

        private void Awake()
        {
            // Every frame builds the rotation from this rest rotation, so errors never pile up
            // from frame to frame.
            restLocalRotation = transform.localRotation;
            hasRest = true;
        }

        // Starts again from rest when re-enabled; the old position may be far away.
        private void OnEnable() => started = false;

        // After the animations have been evaluated, so nothing writes the
        // rotation again before the frame is drawn.
        private void LateUpdate()
        {
            Transform parent = transform.parent;
            if (parent == null || !hasRest) return;

            // The transform's own position is the pivot; the mass hangs length away from it.
            Vector3 pivot = transform.position;
            Vector3 down = Physics.gravity.sqrMagnitude > 0f ? Physics.gravity.normalized : Vector3.down;
            if (!started)
            {
                pos = pivot + down * length;
                vel = Vector3.zero;
                started = true;
            }

            // Capped at 0.05 s, so one long frame cannot fling the mass. The floor keeps dt above
            // zero.
            float dt = Mathf.Clamp(Time.deltaTime, 0.0001f, 0.05f);
            vel += Physics.gravity * gravityScale * dt;
            // At damping 2.5 and dt 0.02 the speed is multiplied by 0.95. Clamp01 stops a large
            // damping*dt from reversing the speed.
            vel *= Mathf.Clamp01(1f - damping * dt);
            vel = Vector3.ClampMagnitude(vel, maxSpeed);
            pos += vel * dt;

            Vector3 dir = pos - pivot;
            // A mass sitting on the pivot has no direction, so it falls back to hanging straight
            // down.
            if (dir.sqrMagnitude < 0.00000001f) dir = down;
            dir.Normalize();
            // Pulls the mass back onto the sphere of radius length around the pivot.
            pos = pivot + dir * length;
            vel -= Vector3.Project(vel, dir);   // the stick only takes the speed along it

            Quaternion restRotation = parent.rotation * restLocalRotation;
            Vector3 restDir = restRotation * chainAxis;
            // Turns the rest direction of chainAxis onto the current direction, on top of the
            // parent's rest pose.
            transform.rotation = Quaternion.FromToRotation(restDir, dir) * restRotation;
        }
    }
}
