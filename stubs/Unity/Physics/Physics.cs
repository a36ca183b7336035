// Stand-in for Unity's physics queries (Physics, RaycastHit, LayerMask) and trigger messages: world boxes, no simulation.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2,
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    [Serializable]
    public struct LayerMask
    {
        static readonly string[] layers = new string[32];

        public int value { get; set; }

        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int mask) => new LayerMask { value = mask };

        public static int NameToLayer(string layerName) => Array.IndexOf(layers, layerName);

        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? layers[layer] ?? "" : "";

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }

        /// <summary>Host call (a project's layer settings): names a layer; null clears it.</summary>
        public static void SetLayerName(int layer, string layerName)
        {
            Physics.Hook();
            layers[layer] = layerName;
        }

        /// <summary>Unity's built-in layers and the user layers the stages use.</summary>
        internal static void ResetLayers()
        {
            Array.Clear(layers);
            string[] names = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI",
                               "Ground", "Obstacle", "Destination", "Item", "Step", "Trap", "Shade" };
            names.CopyTo(layers, 0);
        }

        static LayerMask() => ResetLayers();
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;
        const float Eps = 1e-4f;

        static HashSet<(Collider, Collider)> touching = new HashSet<(Collider, Collider)>();

        static Physics()
        {
            Engine.OnPhysics += UpdateTriggers;
            Engine.OnReset += () =>
            {
                touching.Clear();
                LayerMask.ResetLayers();
            };
        }

        /// <summary>Called by each collider so that trigger messages run once any collider exists.</summary>
        internal static void Hook()
        {
        }

        /// <summary>
        /// Does nothing here, because every query reads transforms afresh when it runs; Unity
        /// copies pending transform changes into its physics scene.
        /// </summary>
        public static void SyncTransforms()
        {
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        }

        /// <summary>Nearest collider hit by the ray; like Unity, a collider that holds the origin is not hit.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            float len = direction.magnitude;
            if (len < 1e-9f) return false;
            Vector3 dir = direction / len;
            float best = float.PositiveInfinity;
            foreach (var c in Query(layerMask, queryTriggerInteraction))
            {
                c.GetWorldBox(out var min, out var max);
                if (RayBox(origin, dir, min, max, out float t) && t <= maxDistance && t < best)
                {
                    best = t;
                    // Only collider, point and distance are filled in; Unity's hit also reports
                    // the surface normal, which this struct lacks.
                    hitInfo = new RaycastHit { collider = c, point = origin + dir * t, distance = t };
                }
            }
            return hitInfo.collider != null;
        }

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation,
            int mask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            // The turned query box is widened to its axis-aligned bounds and each collider is
            // tested by its own bounds, so more colliders can match than Unity's oriented test
            // finds.
            Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), max = -min;
            for (int i = 0; i < 8; i++)
            {
                var p = center + orientation * new Vector3((i & 1) == 0 ? -halfExtents.x : halfExtents.x,
                    (i & 2) == 0 ? -halfExtents.y : halfExtents.y, (i & 4) == 0 ? -halfExtents.z : halfExtents.z);
                min = Vector3.Min(min, p);
                max = Vector3.Max(max, p);
            }
            int count = 0;
            foreach (var c in Query(mask, queryTriggerInteraction))
            {
                if (count >= results.Length) break;
                c.GetWorldBox(out var cmin, out var cmax);
                if (Overlap(min, max, cmin, cmax)) results[count++] = c;
            }
            return count;
        }

        static IEnumerable<Collider> LiveColliders() => Engine.AllComponents.OfType<Collider>().Where(c => c.IsLive);

        /// <summary>
        /// UseGlobal is treated as Collide, which matches Unity only while
        /// Physics.queriesHitTriggers keeps its default of true; there is no such setting here.
        /// </summary>
        static IEnumerable<Collider> Query(int mask, QueryTriggerInteraction q) =>
            LiveColliders().Where(c => (mask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && q == QueryTriggerInteraction.Ignore));

        static float Axis(Vector3 v, int k) => k == 0 ? v.x : k == 1 ? v.y : v.z;

        static bool RayBox(Vector3 o, Vector3 d, Vector3 min, Vector3 max, out float t)
        {
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            for (int k = 0; k < 3; k++)
            {
                float ok = Axis(o, k), dk = Axis(d, k), lo = Axis(min, k), hi = Axis(max, k);
                if (MathF.Abs(dk) < 1e-9f)
                {
                    if (ok < lo || ok > hi) { t = 0; return false; }
                    continue;
                }
                float t1 = (lo - ok) / dk, t2 = (hi - ok) / dk;
                near = MathF.Max(near, MathF.Min(t1, t2));
                far = MathF.Min(far, MathF.Max(t1, t2));
            }
            t = near;
            return near <= far && near >= 0f;
        }

        /// <summary>Strict overlap: boxes that only share a face don't touch.</summary>
        static bool Overlap(Vector3 amin, Vector3 amax, Vector3 bmin, Vector3 bmax)
        {
            for (int k = 0; k < 3; k++)
            {
                if (Axis(amin, k) >= Axis(bmax, k) - Eps || Axis(bmin, k) >= Axis(amax, k) - Eps) return false;
            }
            return true;
        }

        /// <summary>After LateUpdate: OnTriggerEnter/OnTriggerExit for pairs with a trigger and a Rigidbody.</summary>
        static void UpdateTriggers()
        {
            // Only enter and exit messages come from here: there is no OnTriggerStay and no
            // OnCollisionEnter or OnCollisionExit for solid pairs, all of which Unity sends from
            // its fixed physics step.
            var live = LiveColliders().Select(c =>
            {
                c.GetWorldBox(out var min, out var max);
                return (c, min, max, rb: c.attachedRigidbody);
            }).ToList();
            var now = new HashSet<(Collider, Collider)>();
            for (int i = 0; i < live.Count; i++)
            {
                for (int j = i + 1; j < live.Count; j++)
                {
                    var a = live[i];
                    var b = live[j];
                    if (!a.c.isTrigger && !b.c.isTrigger) continue;
                    if (a.rb == null && b.rb == null) continue;
                    if (a.rb != null && a.rb == b.rb) continue;
                    if (!Overlap(a.min, a.max, b.min, b.max)) continue;
                    now.Add(a.c.GetInstanceID() < b.c.GetInstanceID() ? (a.c, b.c) : (b.c, a.c));
                }
            }
            // A collider that was switched off or destroyed leaves without an exit message, as in Unity.
            var exits = touching.Where(p => !now.Contains(p) && p.Item1.IsLive && p.Item2.IsLive).ToList();
            var enters = now.Where(p => !touching.Contains(p)).ToList();
            touching = now;
            foreach (var (a, b) in exits) Send(a, b, "OnTriggerExit");
            foreach (var (a, b) in enters) Send(a, b, "OnTriggerEnter");
        }

        static void Send(Collider a, Collider b, string message)
        {
            Notify(a, b, message);
            Notify(b, a, message);
        }

        static void Notify(Collider self, Collider other, string message)
        {
            if (self == null) return;
            var rb = self.attachedRigidbody;
            self.gameObject.SendMessage(message, other, SendMessageOptions.DontRequireReceiver);
            if (rb != null && rb.gameObject != self.gameObject)
                rb.gameObject.SendMessage(message, other, SendMessageOptions.DontRequireReceiver);
        }
    }
}
