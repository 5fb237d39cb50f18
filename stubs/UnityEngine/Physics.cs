// Stand-in for UnityEngine's colliders, Rigidbody and Physics queries: shapes with real world bounds and overlap tests, and no simulation.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    /// <summary>
    /// Colliders work out their world bounds and nearest points from their Transform's matrix and
    /// lossy scale. OverlapSphere counts a collider as a hit when that nearest point lies within
    /// the radius of the sphere's centre.
    /// </summary>
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2,
    }

    public abstract class Collider : Component
    {
        /// <summary>
        /// bounds still measures the shape while enabled is false, whereas Unity gives an empty box
        /// for a disabled collider.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        /// <summary>The world-space box around the shape.</summary>
        public abstract Bounds bounds { get; }

        /// <summary>The point of the shape nearest to a world point (the point itself when inside).</summary>
        internal abstract Vector3 Nearest(Vector3 point);

        private protected Bounds WorldBox(Vector3 center, Vector3 size)
        {
            var m = transform.localToWorldMatrix;
            var half = size * 0.5f;
            var box = new Bounds(m.MultiplyPoint3x4(center - half), Vector3.zero);
            for (int i = 1; i < 8; i++)
            {
                box.Encapsulate(m.MultiplyPoint3x4(center + new Vector3(
                    (i & 1) == 0 ? -half.x : half.x, (i & 2) == 0 ? -half.y : half.y, (i & 4) == 0 ? -half.z : half.z)));
            }

            return box;
        }

        private protected float LargestScale()
        {
            var s = transform.lossyScale;
            return Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
        }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds => WorldBox(center, size);

        internal override Vector3 Nearest(Vector3 point)
        {
            var local = transform.InverseTransformPoint(point) - center;
            var half = size * 0.5f;
            var clamped = new Vector3(Mathf.Clamp(local.x, -half.x, half.x), Mathf.Clamp(local.y, -half.y, half.y), Mathf.Clamp(local.z, -half.z, half.z));
            return transform.TransformPoint(clamped + center);
        }
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        public override Bounds bounds => new(transform.TransformPoint(center), Vector3.one * (2f * radius * LargestScale()));

        internal override Vector3 Nearest(Vector3 point)
        {
            var c = transform.TransformPoint(center);
            var offset = point - c;
            float r = radius * LargestScale();
            return offset.magnitude <= r ? point : c + offset.normalized * r;
        }
    }

    /// <summary>A capsule along its direction axis (0 X, 1 Y, 2 Z).</summary>
    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        private (Vector3 A, Vector3 B, float Radius) Segment()
        {
            var s = transform.lossyScale;
            float along = Mathf.Abs(direction == 0 ? s.x : direction == 1 ? s.y : s.z);
            float across = direction == 0 ? Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))
                : direction == 1 ? Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.z)) : Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y));
            float r = radius * across;
            float half = Mathf.Max(0f, height * along * 0.5f - r);
            var axis = transform.rotation * (direction == 0 ? Vector3.right : direction == 1 ? Vector3.up : Vector3.forward);
            var c = transform.TransformPoint(center);
            return (c - axis * half, c + axis * half, r);
        }

        public override Bounds bounds
        {
            get
            {
                var (a, b, r) = Segment();
                var box = new Bounds(a, Vector3.one * (2f * r));
                box.Encapsulate(new Bounds(b, Vector3.one * (2f * r)));
                return box;
            }
        }

        internal override Vector3 Nearest(Vector3 point)
        {
            var (a, b, r) = Segment();
            var ab = b - a;
            float t = ab.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(point - a, ab) / ab.sqrMagnitude) : 0f;
            var onAxis = a + ab * t;
            var offset = point - onAxis;
            return offset.magnitude <= r ? point : onAxis + offset.normalized * r;
        }
    }

    public sealed class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public Vector3 velocity { get; set; }
    }

    public static class Physics
    {
        /// <summary>Enabled colliders on active objects, in the layers of the mask, that touch the sphere.</summary>
        public static Il2CppReferenceArray<Collider> OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            // UseGlobal counts triggers as hits here, which Unity does only while
            // Physics.queriesHitTriggers is true; this stub has no such setting.
            var hits = Object.FindObjectsOfType<Collider>()
                .Where(c => c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0)
                .Where(c => !c.isTrigger || queryTriggerInteraction != QueryTriggerInteraction.Ignore)
                .Where(c => (c.Nearest(position) - position).sqrMagnitude <= radius * radius)
                .ToArray();
            return new Il2CppReferenceArray<Collider>(hits);
        }
    }
}
