// Stand-in for UnityEngine's physics: colliders with world bounds, layers, sphere overlaps over the
// colliders of active objects, and rigidbodies stepped under gravity on a flat ground at y = 0 (where
// horizontal speed stops). Not Unity.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled = true;
        internal virtual Bounds WorldBounds => new Bounds(transform.position, Vector3.zero);

        protected Bounds Box(Vector3 center, Vector3 size)
        {
            Vector3 s = transform.lossyScale;
            return new Bounds(transform.TransformPoint(center),
                new Vector3(Math.Abs(size.x * s.x), Math.Abs(size.y * s.y), Math.Abs(size.z * s.z)));
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        internal override Bounds WorldBounds => Box(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        internal override Bounds WorldBounds => Box(center, Vector3.one * (radius * 2f));
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        internal override Bounds WorldBounds => Box(center, new Vector3(radius * 2f, height, radius * 2f));
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        internal override Bounds WorldBounds => sharedMesh != null ? Box(sharedMesh.bounds.center, sharedMesh.bounds.size) : base.WorldBounds;
    }

    public class Rigidbody : Component
    {
        public float mass = 1f;
        public bool useGravity = true;
        public bool isKinematic;
        public Vector3 linearVelocity;
    }

    /// <summary>
    /// This is a static class, so unlike Unity's LayerMask struct it has no instances and no
    /// conversion to or from int.
    /// </summary>
    public static class LayerMask
    {
        private static readonly string[] names = new string[32];
        static LayerMask()
        {
            string[] known = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character",
                "piece", "terrain", "item", "", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle" };
            for (int i = 0; i < known.Length; i++) names[i] = known[i];
        }
        public static int NameToLayer(string name) => Array.IndexOf(names, name);
        public static int GetMask(params string[] layerNames) =>
            layerNames.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (mask, l) => mask | 1 << l);
    }

    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        /// <summary>
        /// Each collider is measured by its axis-aligned world box rather than its real shape, so
        /// spheres and capsules are also hit near their box corners, unlike Unity, which tests the
        /// actual shape.
        /// </summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = -1) =>
            Engine.Live<Collider>()
                .Where(c => c.enabled && (layerMask & 1 << c.gameObject.layer) != 0)
                .Select(c => (collider: c, distance: Distance(c.WorldBounds, position)))
                .Where(c => c.distance <= radius).OrderBy(c => c.distance).Select(c => c.collider).ToArray();

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = -1)
        {
            Collider[] found = OverlapSphere(position, radius, layerMask);
            int n = Math.Min(found.Length, results.Length);
            Array.Copy(found, results, n);
            return n;
        }

        private static float Distance(Bounds b, Vector3 p)
        {
            Vector3 lo = b.min, hi = b.max;
            var closest = new Vector3(Mathf.Clamp(p.x, lo.x, hi.x), Mathf.Clamp(p.y, lo.y, hi.y), Mathf.Clamp(p.z, lo.z, hi.z));
            return Vector3.Distance(closest, p);
        }

        /// <summary>One physics step: gravity, motion, and the flat ground at y = 0.</summary>
        internal static void Step(float dt)
        {
            foreach (Rigidbody body in Engine.Live<Rigidbody>())
            {
                if (body.isKinematic) continue;
                Vector3 v = body.linearVelocity;
                if (body.useGravity) v += gravity * dt;
                Vector3 p = body.transform.position + v * dt;
                if (p.y <= 0f && v.y <= 0f)
                {
                    p.y = 0f;
                    v = Vector3.zero;
                }
                body.transform.position = p;
                body.linearVelocity = v;
            }
        }
    }
}
