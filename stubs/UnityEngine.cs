// Stand-in for the Unity engine (UnityEngine): game objects, components, transforms, coroutines and
// vectors, with only the members the plugin and its start call. Nothing renders, no physics runs;
// AdvanceTime is the stand-in's own call that plays engine time forward.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<GameObject> scene = new List<GameObject>();

        // A new object with its own copies of the original's components.
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            // Unity calls Awake and OnEnable on an active copy, but no message runs on the copied
            // components in this stub.
            GameObject copy = new GameObject();
            foreach (Component component in original.components.Where(c => !(c is Transform)))
            {
                copy.components.Add(component.CloneTo(copy));
            }
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            return copy;
        }

        // Destroyed behaviours get OnDestroy and lose their coroutines.
        public static void Destroy(Object obj)
        {
            if (obj is GameObject gameObject)
            {
                foreach (Component component in gameObject.components.ToList())
                {
                    Destroy(component);
                }
                scene.Remove(gameObject);
            }
            else if (obj is MonoBehaviour behaviour)
            {
                // Destruction happens at once here, whereas Unity waits until the end of the
                // current frame; the behaviour also stays in its object's component list, so
                // GetComponent and FindObjectsOfType still return it afterwards.
                MonoBehaviour.StopAll(behaviour);
                behaviour.GetType().GetMethod("OnDestroy", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(behaviour, null);
            }
        }

        public static T[] FindObjectsOfType<T>() where T : Object => scene.SelectMany(g => g.components).OfType<T>().ToArray();
    }

    public class GameObject : Object
    {
        [ThreadStatic] private static GameObject adding;
        internal readonly List<Component> components = new List<Component>();
        public readonly Transform transform;

        public GameObject()
        {
            scene.Add(this);
            transform = AddComponent<Transform>();
        }

        // Creates the component through its own constructor, even a private one, as the engine does.
        public T AddComponent<T>() where T : Component
        {
            adding = this;
            return (T)Activator.CreateInstance(typeof(T), true);
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        // A component made by AddComponent joins that object; one made with new gets its own.
        internal static GameObject Adopt(Component component)
        {
            GameObject owner = adding ?? new GameObject();
            adding = null;
            owner.components.Add(component);
            return owner;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; private set; }

        public Transform transform => this as Transform ?? gameObject.transform;

        protected Component()
        {
            gameObject = GameObject.Adopt(this);
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        // Instantiate copies fields by value; a component with parts of its own copies them too.
        protected internal virtual Component CloneTo(GameObject owner)
        {
            Component copy = (Component)MemberwiseClone();
            copy.gameObject = owner;
            return copy;
        }
    }

    public class Transform : Component
    {
        public Vector3 position;
        public Quaternion rotation;

        public Vector3 forward => rotation * Vector3.forward;

        // The stand-in has no parents: local angles are the world angles.
        public Vector3 localEulerAngles => rotation.eulerAngles;

        public Vector3 InverseTransformDirection(Vector3 direction)
        {
            Vector3 right = rotation * new Vector3(1f, 0f, 0f), up = rotation * Vector3.up;
            return new Vector3(Vector3.Dot(direction, right), Vector3.Dot(direction, up), Vector3.Dot(direction, forward));
        }
    }

    public class MonoBehaviour : Component
    {
        private sealed class Coroutine
        {
            public MonoBehaviour owner;
            public IEnumerator routine;
            public float resumeAt;
        }

        private static readonly List<Coroutine> running = new List<Coroutine>();
        private static float now;

        // Runs the routine to its first yield at once, as the engine does.
        public void StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine { owner = this, routine = routine };
            running.Add(coroutine);
            Step(coroutine);
        }

        // Stand-in call: plays engine time forward, resuming each coroutine whose wait ends.
        public static void AdvanceTime(float seconds)
        {
            float end = now + seconds;
            Coroutine next;
            while ((next = running.Where(c => c.resumeAt <= end).OrderBy(c => c.resumeAt).FirstOrDefault()) != null)
            {
                now = next.resumeAt;
                Step(next);
            }
            now = end;
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            running.RemoveAll(c => c.owner == owner);
        }

        private static void Step(Coroutine coroutine)
        {
            // Unity accepts yield return null as a wait of one frame, but in this stub any yielded
            // value other than a WaitForSeconds throws.
            if (!coroutine.routine.MoveNext())
            {
                running.Remove(coroutine);
                return;
            }
            // The plugin only ever waits with WaitForSeconds.
            coroutine.resumeAt = now + ((WaitForSeconds)coroutine.routine.Current).seconds;
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity;
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 up => new Vector3(0f, 1f, 0f);

        public static Vector3 forward => new Vector3(0f, 0f, 1f);

        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);

        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);

        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);

        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;

        /// <summary>
        /// A zero-length vector gives NaN here, where Unity returns 0.
        /// </summary>
        public static float Angle(Vector3 from, Vector3 to) => (float)(Math.Acos(Math.Clamp(Dot(from, to) / (from.magnitude * to.magnitude), -1d, 1d)) * 180d / Math.PI);

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

        public override string ToString() => FormattableString.Invariant($"({x:0.00}, {y:0.00}, {z:0.00})");
    }

    // The stand-in keeps a rotation as the engine's Euler angles: z first, then x, then y, in degrees.
    public struct Quaternion
    {
        private Vector3 angles;

        public static Quaternion identity => default(Quaternion);

        public static Quaternion Euler(float x, float y, float z) => new Quaternion { angles = new Vector3(x, y, z) };

        public Vector3 eulerAngles => new Vector3((angles.x % 360f + 360f) % 360f, (angles.y % 360f + 360f) % 360f, (angles.z % 360f + 360f) % 360f);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            double x = q.angles.x * Math.PI / 180d, y = q.angles.y * Math.PI / 180d, z = q.angles.z * Math.PI / 180d;
            double x1 = v.x * Math.Cos(z) - v.y * Math.Sin(z), y1 = v.x * Math.Sin(z) + v.y * Math.Cos(z);
            double y2 = y1 * Math.Cos(x) - v.z * Math.Sin(x), z2 = y1 * Math.Sin(x) + v.z * Math.Cos(x);
            return new Vector3((float)(x1 * Math.Cos(y) + z2 * Math.Sin(y)), (float)y2, (float)(z2 * Math.Cos(y) - x1 * Math.Sin(y)));
        }
    }

    public static class Mathf
    {
        public static float Abs(float f) => Math.Abs(f);
    }

    public static class Random
    {
        private static readonly System.Random source = new System.Random();

        public static Vector3 onUnitSphere
        {
            get
            {
                Vector3 v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                return v.magnitude > 0f && v.magnitude <= 1f ? v * (1f / v.magnitude) : onUnitSphere;
            }
        }

        /// <summary>
        /// The result never reaches max in this stub, whereas Unity's float Range includes max.
        /// </summary>
        public static float Range(float min, float max) => min + (float)source.NextDouble() * (max - min);
    }
}
