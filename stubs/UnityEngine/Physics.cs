// Stand-in for the Unity engine's physics (not rebuilt here): flat ground at a height the host sets,
// box, capsule and sphere colliders as axis-aligned bounds, rays and capsule overlap checks.
using System;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public static class LayerMask
    {
        private static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect",
            "character", "piece", "terrain", "item", "ghost", "character_trigger", "static_solid", "Default_small", "character_net",
            "character_ghost", "hitbox", "character_noenv", "vehicle", "piece_nonsolid", "viewblock", "WaterVolume", "smoke", "pathblock", "blocker" };
        public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName);
        public static int GetMask(params string[] layerNames) => layerNames.Select(NameToLayer).Where(i => i >= 0).Aggregate(0, (m, i) => m | 1 << i);
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        public override Bounds bounds => new Bounds(transform.position + Vector3.Scale(center, transform.lossyScale), Vector3.Scale(size, transform.lossyScale));
    }

    public class SphereCollider : Collider
    {
        public Vector3 center; public float radius = 0.5f;
        /// <summary>
        /// Only the x scale sizes the sphere here; Unity scales the radius by the largest axis.
        /// </summary>
        public override Bounds bounds => new Bounds(transform.position + Vector3.Scale(center, transform.lossyScale), Vector3.one * (2f * radius * transform.lossyScale.x));
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center; public float radius = 0.5f, height = 2f; public int direction = 1;
        public override Bounds bounds
        {
            get
            {
                Vector3 s = transform.lossyScale, size = Vector3.one * (2f * radius * Math.Max(s.x, s.z));
                float along = Math.Max(height * s.y, size.x);
                if (direction == 0) size.x = along; else if (direction == 2) size.z = along; else size.y = along;
                return new Bounds(transform.position + Vector3.Scale(center, s), size);
            }
        }
    }

    /// <summary>The ground: an endless plane at <see cref="Physics.groundHeight"/>, on the terrain layer.</summary>
    public sealed class TerrainCollider : Collider { }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
    }

    public static class Physics
    {
        /// <summary>The height of the ground plane; the host sets it.</summary>
        public static float groundHeight;
        private static TerrainCollider ground;
        private static TerrainCollider Ground
        {
            get
            {
                if (!ground) { var go = new GameObject("Terrain") { layer = LayerMask.NameToLayer("terrain") }; ground = go.AddComponent<TerrainCollider>(); }
                return ground;
            }
        }
        /// <summary>
        /// Triggers are hit only when Collide is passed, so UseGlobal behaves as Ignore in this
        /// stub; in Unity, UseGlobal follows Physics.queriesHitTriggers, which is true by default.
        /// </summary>
        private static Collider[] Solid(int mask, QueryTriggerInteraction triggers) => GameObject.Live.Where(g => g.activeInHierarchy && (mask & 1 << g.layer) != 0)
            .SelectMany(g => g.GetComponents<Collider>()).Where(c => c.enabled && !(c is TerrainCollider) && (!c.isTrigger || triggers == QueryTriggerInteraction.Collide)).ToArray();

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) =>
            Raycast(origin, direction, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default; hitInfo.distance = float.PositiveInfinity;
            Vector3 dir = direction.normalized;
            foreach (Collider collider in Solid(layerMask, queryTriggerInteraction))
            {
                Bounds b = collider.bounds;
                if (RayBox(origin, dir, b.min, b.max, out float t, out Vector3 normal) && t <= maxDistance && t < hitInfo.distance)
                    hitInfo = new RaycastHit { point = origin + dir * t, normal = normal, distance = t, collider = collider };
            }
            if ((layerMask & 1 << LayerMask.NameToLayer("terrain")) != 0 && dir.y < 0f)
            {
                float t = (origin.y - groundHeight) / -dir.y;
                if (t >= 0f && t <= maxDistance && t < hitInfo.distance)
                    hitInfo = new RaycastHit { point = origin + dir * t, normal = Vector3.up, distance = t, collider = Ground };
            }
            return hitInfo.collider != null;
        }

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            if ((layerMask & 1 << LayerMask.NameToLayer("terrain")) != 0 && Math.Min(start.y, end.y) - radius < groundHeight) return true;
            Vector3 low = new Vector3(Math.Min(start.x, end.x), Math.Min(start.y, end.y), Math.Min(start.z, end.z)) - Vector3.one * radius;
            Vector3 high = new Vector3(Math.Max(start.x, end.x), Math.Max(start.y, end.y), Math.Max(start.z, end.z)) + Vector3.one * radius;
            return Solid(layerMask, queryTriggerInteraction).Any(c => { Bounds b = c.bounds; return b.min.x <= high.x && b.max.x >= low.x && b.min.y <= high.y && b.max.y >= low.y && b.min.z <= high.z && b.max.z >= low.z; });
        }

        private static bool RayBox(Vector3 o, Vector3 d, Vector3 min, Vector3 max, out float t, out Vector3 normal)
        {
            t = 0f; normal = Vector3.up;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            float[] os = { o.x, o.y, o.z }, ds = { d.x, d.y, d.z }, mins = { min.x, min.y, min.z }, maxs = { max.x, max.y, max.z };
            int axis = 1;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(ds[i]) < 1e-8f) { if (os[i] < mins[i] || os[i] > maxs[i]) return false; continue; }
                float a = (mins[i] - os[i]) / ds[i], b = (maxs[i] - os[i]) / ds[i];
                if (a > b) { float s = a; a = b; b = s; }
                if (a > near) { near = a; axis = i; }
                far = Math.Min(far, b);
            }
            if (near > far || far < 0f) return false;
            t = Math.Max(0f, near);
            float sign = ds[axis] > 0 ? -1f : 1f;
            normal = axis == 0 ? new Vector3(sign, 0, 0) : axis == 1 ? new Vector3(0, sign, 0) : new Vector3(0, 0, sign);
            return true;
        }
    }
}

namespace UnityEngine
{
    public enum KeyCode { None = 0, E = 101, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308 }
}
