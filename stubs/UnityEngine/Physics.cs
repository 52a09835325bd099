// Stand-in of Unity's physics queries for the Coastal Fishing mod: not the real engine.
// Rays and spheres against enabled box and capsule colliders (a capsule as its box), filtered by layer.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
    }

    public abstract class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        internal abstract Bounds LocalBox { get; }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public Vector3 size = Vector3.one;
        internal override Bounds LocalBox => new Bounds(center, size);
    }

    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public float radius = 0.5f;
        public float height = 2f;
        internal override Bounds LocalBox => new Bounds(center, new Vector3(radius * 2f, Mathf.Max(height, radius * 2f), radius * 2f));
    }

    /// <summary>
    /// LayerMask here is a static class with a fixed table of twelve layer names. Unity's LayerMask
    /// is a struct, and its layer names come from the project's settings.
    /// </summary>
    public static class LayerMask
    {
        private static readonly string[] Names = new string[32];
        static LayerMask()
        {
            Names[0] = "Default"; Names[2] = "Ignore Raycast"; Names[4] = "Water"; Names[5] = "UI";
            Names[9] = "character"; Names[10] = "piece"; Names[11] = "terrain"; Names[12] = "item";
            Names[15] = "static_solid"; Names[16] = "Default_small"; Names[26] = "piece_nonsolid"; Names[28] = "vehicle";
        }
        public static int NameToLayer(string name) => Array.IndexOf(Names, name);
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? Names[layer] ?? "" : "";
        public static int GetMask(params string[] names) =>
            names.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (m, l) => m | (1 << l));
    }

    public static class Physics
    {
        private static IEnumerable<Collider> Colliders(int mask, QueryTriggerInteraction q) =>
            Scene.Objects.Where(g => g && g.activeInHierarchy && (mask & (1 << g.layer)) != 0)
                .SelectMany(g => g.Own<Collider>())
                .Where(c => c.enabled && !(c.isTrigger && q == QueryTriggerInteraction.Ignore));

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask,
            QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var hits = RaycastAll(origin, direction, maxDistance, layerMask, q);
            hit = hits.OrderBy(h => h.distance).FirstOrDefault();
            return hits.Length > 0;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var dir = direction.normalized;
            var list = new List<RaycastHit>();
            foreach (var c in Colliders(layerMask, q))
                if (Intersect(c, origin, dir, maxDistance, out var h)) list.Add(h);
            return list.ToArray();
        }

        private static bool Intersect(Collider c, Vector3 origin, Vector3 dir, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            var toLocal = c.transform.worldToLocalMatrix;
            Vector3 o = toLocal.MultiplyPoint3x4(origin), d = toLocal.MultiplyVector(dir);
            var box = c.LocalBox;
            Vector3 min = box.min, max = box.max;
            float tMin = 0f, tMax = float.MaxValue;
            int axis = -1;
            float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                float oi = i == 0 ? o.x : i == 1 ? o.y : o.z, di = i == 0 ? d.x : i == 1 ? d.y : d.z;
                float lo = i == 0 ? min.x : i == 1 ? min.y : min.z, hi = i == 0 ? max.x : i == 1 ? max.y : max.z;
                if (Math.Abs(di) < 1e-9f)
                {
                    if (oi < lo || oi > hi) return false;
                    continue;
                }
                float t1 = (lo - oi) / di, t2 = (hi - oi) / di;
                float s = -1f;
                if (t1 > t2) { (t1, t2) = (t2, t1); s = 1f; }
                if (t1 > tMin) { tMin = t1; axis = i; sign = s; }
                if (t2 < tMax) tMax = t2;
                if (tMin > tMax) return false;
            }
            if (axis < 0) return false; // the ray starts inside: Unity reports no hit for that collider
            var localPoint = o + d * tMin;
            var point = c.transform.TransformPoint(localPoint);
            float dist = Vector3.Distance(origin, point);
            if (dist > maxDistance) return false;
            var n = new Vector3(axis == 0 ? sign : 0f, axis == 1 ? sign : 0f, axis == 2 ? sign : 0f);
            hit = new RaycastHit { point = point, distance = dist, collider = c, normal = c.transform.TransformDirection(n).normalized };
            return true;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask,
            QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            return Colliders(layerMask, q).Where(c =>
            {
                var box = c.LocalBox;
                var local = c.transform.InverseTransformPoint(position);
                var closest = Vector3.Min(Vector3.Max(local, box.min), box.max);
                return Vector3.Distance(c.transform.TransformPoint(closest), position) <= radius;
            }).ToArray();
        }

        internal static readonly HashSet<(Collider, Collider)> Ignored = new();
        /// <summary>
        /// Only the pair in the order given is recorded, so a later call with the two colliders
        /// swapped does not undo it. Unity treats the pair the same either way round.
        /// </summary>
        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true)
        {
            if (ignore) Ignored.Add((a, b)); else Ignored.Remove((a, b));
        }
    }
}
