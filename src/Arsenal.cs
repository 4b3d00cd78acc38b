/*
 * Describes custom weapons built from a base prefab and adjusts their meshes. ArsenalItem carries
 * names, recipe, visual tweaks and stat overrides. Its ApplyRotation and ApplyScale rebuild the
 * mesh transform from stored base values, so repeated calls never compound. Req is one recipe
 * ingredient. BladeShape clones a mesh and widens only its upper vertices, then refits a box
 * collider to the new bounds.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace Runeforged
{
    internal class ArsenalItem
    {
        public string PrefabName;
        public string BasePrefab;
        public string MeshPath;
        public string Visual;
        public string NameEN;
        public string NamePT;
        public string DescEN;
        public string DescPT;
        public bool Hidden;
        public string Station;
        public int StationLevel = 1;
        public Req[] Requirements;
        public bool CopyBaseRecipe = true;
        public Dictionary<string, Action<GameObject>> ChildSetup;
        public bool Mirror;
        public bool KeepMeshPosition;
        public bool TurnAround;
        public Vector3 ModelRotation;
        internal Quaternion MeshBaseRotation;
        public string PendulumChildMarker = "Pingente";
        public bool ShowPendant = true;
        public float VisualScale = 1f;
        public float BladeWidth = 1f;
        public float DamageMultiplier = 1f;
        internal BladeShape Shape;
        internal Transform MeshTransform;
        internal Vector3 MeshBaseScale;
        public HitData.DamageTypes? Damages;
        public HitData.DamageTypes? DamagesPerLevel;
        public float? BlockArmor;
        public bool PulseEmission;
        public Action<CustomItem, BepInEx.Logging.ManualLogSource> Customize;
        public Action<ItemSettings> BindEffects;
        public Func<bool, string> DescribeEffects;

        /// <summary>
        /// Rotation is MeshBaseRotation, then ModelRotation, then an optional 180 degree turn about
        /// Y. It does nothing until MeshTransform is set.
        /// </summary>
        internal void ApplyRotation()
        {
            if (MeshTransform != null)
                MeshTransform.localRotation = MeshBaseRotation
                    * Quaternion.Euler(ModelRotation)
                    * (TurnAround ? Quaternion.Euler(0f, 180f, 0f) : Quaternion.identity);
        }

        /// <summary>
        /// Scale is rebuilt from MeshBaseScale on every call. Mirror negates x, so a base scale of
        /// (1,1,1) with VisualScale 2 gives (-2,2,2).
        /// </summary>
        internal void ApplyScale()
        {
            if (MeshTransform == null) return;
            Vector3 scale = MeshBaseScale * VisualScale;
            if (Mirror) scale.x = -scale.x;
            MeshTransform.localScale = scale;
        }
        /// <summary>
        /// A PrefabName of "Sword" gives the token "item_sword".
        /// </summary>
        public string Token { get { return "item_" + PrefabName.ToLowerInvariant(); } }
    }

    internal class Req
    {
        public string Item;
        public int Amount;
        public int PerLevel;
        /// <summary>
        /// PerLevel defaults to 0 when omitted.
        /// </summary>
        public Req(string item, int amount, int perLevel = 0) { Item = item; Amount = amount; PerLevel = perLevel; }
    }

    internal class BladeShape
    {
        public const float BladeStart = 0.42f;
        public const float BladeFull = 0.5f;
        internal float Width { get; private set; } = 1f;
        internal Mesh Mesh { get; }
        private readonly Vector3[] vertices;
        private readonly Vector3[] normals;
        private readonly Vector4[] tangents;
        private readonly BoxCollider collider;

        /// <summary>
        /// A copy of the source mesh is edited, so the source is left untouched. The original
        /// vertex, normal and tangent arrays are kept, so each SetWidth starts from them and widths
        /// do not stack.
        /// </summary>
        internal BladeShape(Mesh source, string name, BoxCollider collider)
        {
            Mesh = UnityEngine.Object.Instantiate(source);
            Mesh.name = name;
            vertices = source.vertices;
            normals = source.normals;
            tangents = source.tangents;
            this.collider = collider;
        }

        internal void SetWidth(float width)
        {
            // The width is clamped to at least 0.1, which keeps xScale positive for the normal
            // division below.
            Width = Mathf.Max(0.1f, width);
            int count = vertices.Length;
            Vector3[] outV = new Vector3[count];
            // Normals and tangents are rewritten only when their length matches the vertex count.
            bool hasN = normals != null && normals.Length == count;
            bool hasT = tangents != null && tangents.Length == count;
            Vector3[] outN = hasN ? new Vector3[count] : null;
            Vector4[] outT = hasT ? new Vector4[count] : null;
            for (int i = 0; i < count; i++)
            {
                // Vertices below y 0.42 keep their width, and those above 0.5 get the full Width.
                // Between these, the scale eases in. With y 0.46 and Width 2, blend is 0.5, so
                // xScale is 1.5.
                float blend = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(BladeStart, BladeFull, vertices[i].y));
                float xScale = Mathf.Lerp(1f, Width, blend);
                outV[i] = new Vector3(vertices[i].x * xScale, vertices[i].y, vertices[i].z);
                // Normals are divided by the scale, not multiplied, so they stay perpendicular to
                // the stretched surface.
                if (hasN) outN[i] = new Vector3(normals[i].x / xScale, normals[i].y, normals[i].z).normalized;
                if (hasT)
                {
                    Vector3 t = new Vector3(tangents[i].x * xScale, tangents[i].y, tangents[i].z).normalized;
                    outT[i] = new Vector4(t.x, t.y, t.z, tangents[i].w);
                }
            }
            Mesh.vertices = outV;
            if (hasN) Mesh.normals = outN;
            if (hasT) Mesh.tangents = outT;
            // Bounds are recomputed first, because the collider is fitted to them.
            Mesh.RecalculateBounds();
            if (collider != null)
            {
                collider.center = Mesh.bounds.center;
                collider.size = Mesh.bounds.size;
            }
        }
    }
}
