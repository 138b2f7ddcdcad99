// Stand-in for the Unity engine's physics (UnityEngine): rigidbodies moved by a step, box colliders,
// raycasts against their bounds by layer mask and trigger rule, and ignored collision pairs.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class PhysicMaterial : Object { }

    public class Collision { }

    public class Rigidbody : Component
    {
        public bool isKinematic;
        public float mass = 1f;
        public Vector3 velocity;
        public Vector3 angularVelocity;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        /// <summary>
        /// The velocity changes at once here, with Force acting like Impulse and Acceleration like
        /// VelocityChange; Unity applies Force and Acceleration over its next physics step, scaled
        /// by the time step.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
            => velocity += mode == ForceMode.VelocityChange || mode == ForceMode.Acceleration ? force : force / mass;

        /// <summary>
        /// Torque is divided by mass here; Unity divides it by the body's inertia tensor.
        /// </summary>
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
            => angularVelocity += mode == ForceMode.VelocityChange || mode == ForceMode.Acceleration ? torque : torque / mass;

        public Vector3 GetPointVelocity(Vector3 worldPoint) => velocity + Vector3.Cross(angularVelocity, worldPoint - position);
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        /// <summary>Box size and centre, local to the transform; the bounds ignore rotation.</summary>
        public Vector3 size = Vector3.one;
        public Vector3 center;

        /// <summary>
        /// The transform's scale is not applied; Unity scales a box collider by the transform's
        /// lossy scale.
        /// </summary>
        public Vector3 boundsMin => transform.position + center - size * 0.5f;
        public Vector3 boundsMax => transform.position + center + size * 0.5f;
    }

    public class BoxCollider : Collider { }

    public struct RaycastHit
    {
        public Collider collider;
        public Vector3 point;
        public float distance;
    }

    public struct LayerMask
    {
        private static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "Player", "PhysGrabObject", "Terrain", "Level" };

        public static int NameToLayer(string name) => Array.IndexOf(Names, name);

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }

    public static class Physics
    {
        public static bool queriesHitTriggers = true;
        private static readonly HashSet<(int, int)> _ignored = new HashSet<(int, int)>();

        private static (int, int) Pair(Collider a, Collider b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }

        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true)
        {
            if (ignore) _ignored.Add(Pair(a, b)); else _ignored.Remove(Pair(a, b));
        }

        public static bool GetIgnoreCollision(Collider a, Collider b) => _ignored.Contains(Pair(a, b));

        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out hit, maxDistance, layerMask, query);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal)
        {
            hit = default;
            bool hitTriggers = query == QueryTriggerInteraction.Collide || (query == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            Vector3 dir = direction.normalized;
            float best = float.MaxValue;
            foreach (GameObject go in Simulation.Objects)
            {
                if (go.destroyed || !go.activeInHierarchy || (layerMask & (1 << go.layer)) == 0) continue;
                foreach (Collider col in go.GetComponentsInChildren<Collider>(false))
                {
                    if (col.gameObject != go || !col.enabled || (col.isTrigger && !hitTriggers)) continue;
                    if (SlabTest(origin, dir, col.boundsMin, col.boundsMax, out float t) && t <= maxDistance && t < best)
                    {
                        best = t;
                        hit = new RaycastHit { collider = col, point = origin + dir * t, distance = t };
                    }
                }
            }
            return hit.collider != null;
        }

        private static bool SlabTest(Vector3 o, Vector3 d, Vector3 min, Vector3 max, out float tNear)
        {
            tNear = 0f;
            // A ray that starts inside a collider does not hit it, as in the engine.
            if (o.x > min.x && o.x < max.x && o.y > min.y && o.y < max.y && o.z > min.z && o.z < max.z) return false;
            float tFar = float.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-8f)
                {
                    if (o[i] < min[i] || o[i] > max[i]) return false;
                    continue;
                }
                float t1 = (min[i] - o[i]) / d[i], t2 = (max[i] - o[i]) / d[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                tNear = Math.Max(tNear, t1);
                tFar = Math.Min(tFar, t2);
                if (tNear > tFar) return false;
            }
            return true;
        }

        /// <summary>Moves every non-kinematic body by its velocity.</summary>
        internal static void Simulate(float dt)
        {
            // No gravity, drag, collision response or angular velocity is applied here, unlike
            // Unity's physics step.
            foreach (GameObject go in Simulation.Objects.ToArray())
            {
                if (go.destroyed || !go.activeInHierarchy) continue;
                Rigidbody rb = go.GetComponent<Rigidbody>();
                if (rb != null && !rb.isKinematic) rb.position += rb.velocity * dt;
            }
        }

        internal static void Reset() => _ignored.Clear();
    }
}
