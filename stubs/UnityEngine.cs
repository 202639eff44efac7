// Stand-in for Unity's engine, which can't be had here: NOT the real engine. Only the members
// that the plug-in and the example call, on a tiny scale: sphere colliders, no rotation.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        internal bool detruit;

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b) => Vivant(a) ? ReferenceEquals(a, b) : !Vivant(b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        internal static bool Vivant(Object o) => o is not null && !o.detruit;

        /// <summary>
        /// Unity destroys at the end of the frame; this stub removes the object and its components
        /// at once.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (o is GameObject objet)
            {
                foreach (Component c in objet.composants.ToList())
                    Destroy(c);
                GameObject.tous.Remove(objet);
            }
            else if (o is Component c)
                c.gameObject.composants.Remove(c);
            o.detruit = true;
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> tous = new List<GameObject>();
        internal readonly List<Component> composants = new List<Component>();
        public int layer;
        public Transform transform { get; }

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = AddComponent<Transform>();
            tous.Add(this);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T { gameObject = this, name = name };
            composants.Add(c);
            Appeler(c, "Awake");
            return c;
        }

        public T GetComponent<T>() => composants.OfType<T>().FirstOrDefault();

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
                foreach (T c in t.gameObject.composants.OfType<T>())
                    return c;
            return default;
        }

        // Awake and FixedUpdate are private in the behaviours, found by name as Unity does.
        internal static void Appeler(Component c, string methode) =>
            c.GetType().GetMethod(methode, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(c, null);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class MonoBehaviour : Component { }

    // No rotation: a child keeps its offset from its parent, and so moves with it.
    public class Transform : Component
    {
        private Vector3 local;
        private Transform parent_;
        /// <summary>
        /// A plain field set by hand here; in Unity forward follows the rotation.
        /// </summary>
        public Vector3 forward = Vector3.forward;

        public Vector3 position
        {
            get => parent_ == null ? local : parent_.position + local;
            set => local = parent_ == null ? value : value - parent_.position;
        }

        public Transform parent
        {
            get => parent_;
            set { Vector3 p = position; parent_ = value; position = p; }
        }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-05f ? this / magnitude : zero;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float f) => new Vector3(a.x * f, a.y * f, a.z * f);
        public static Vector3 operator *(float f, Vector3 a) => a * f;
        public static Vector3 operator /(Vector3 a, float f) => new Vector3(a.x / f, a.y / f, a.z / f);
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
    }

    public static class Mathf
    {
        public static float Pow(float f, float p) => MathF.Pow(f, p);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
    }

    public static class Time
    {
        public static float fixedDeltaTime = 0.02f;
    }

    public static class LayerMask
    {
        private static readonly string[] couches = { "Default", "Default_small", "terrain", "character", "vehicle", "item" };
        public static int NameToLayer(string nom) => Array.IndexOf(couches, nom);
        public static int GetMask(params string[] noms) => noms.Aggregate(0, (m, nom) => m | 1 << NameToLayer(nom));
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Collider collider;
        public float distance;
        public Vector3 point, normal;
    }

    public abstract class Collider : Component
    {
        public abstract Vector3 ClosestPoint(Vector3 position);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        internal Vector3 Centre => transform.position + center;

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 ecart = position - Centre;
            return ecart.magnitude <= radius ? position : Centre + ecart.normalized * radius;
        }
    }

    public class Rigidbody : Component
    {
        public float mass = 1f, drag;
        public Vector3 velocity;
    }

    public static class Physics
    {
        private static List<T> Tous<T>() => GameObject.tous.SelectMany(o => o.composants.OfType<T>()).ToList();
        private static IEnumerable<SphereCollider> Spheres(int masque) =>
            Tous<SphereCollider>().Where(s => (masque & 1 << s.gameObject.layer) != 0);

        // Hits nearest first; a cast that starts inside a collider gives distance 0 and a zero point.
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var coups = new List<RaycastHit>();
            direction = direction.normalized;
            foreach (SphereCollider s in Spheres(layerMask))
            {
                // The swept sphere touches s when its centre comes within both radii of s's centre.
                Vector3 ecart = origin - s.Centre;
                float b = Vector3.Dot(ecart, direction), c = ecart.sqrMagnitude - (radius + s.radius) * (radius + s.radius);
                if (c <= 0f)
                {
                    coups.Add(new RaycastHit { collider = s, normal = -direction });
                    continue;
                }
                float discriminant = b * b - c, t = -b - MathF.Sqrt(discriminant);
                if (discriminant < 0f || t < 0f || t > maxDistance)
                    continue;
                Vector3 normale = (origin + direction * t - s.Centre).normalized;
                coups.Add(new RaycastHit { collider = s, distance = t, point = s.Centre + normale * s.radius, normal = normale });
            }
            // Sorted by distance here, whereas Unity gives the hits of a cast in no set order.
            return coups.OrderBy(coup => coup.distance).ToArray();
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) =>
            SphereCastAll(origin, 0f, direction, maxDistance, layerMask);

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            int nombre = 0;
            foreach (SphereCollider s in Spheres(layerMask))
                if (nombre < results.Length && Vector3.Distance(position, s.Centre) <= radius + s.radius)
                    results[nombre++] = s;
            return nombre;
        }

        // One fixed step of the engine: every live behaviour's FixedUpdate, then the bodies move.
        public static void Simulate(float step)
        {
            // Unity's Physics.Simulate steps only the physics and never calls FixedUpdate; this
            // stub runs every behaviour first.
            foreach (MonoBehaviour m in Tous<MonoBehaviour>())
                if (Object.Vivant(m))
                    GameObject.Appeler(m, "FixedUpdate");
            // Bodies move here with no gravity and no collisions, unlike Unity rigidbodies.
            foreach (Rigidbody corps in Tous<Rigidbody>())
            {
                corps.transform.position += corps.velocity * step;
                corps.velocity *= Math.Max(0f, 1f - corps.drag * step);
            }
        }
    }
}
