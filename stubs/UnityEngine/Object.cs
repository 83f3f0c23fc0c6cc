// Stand-in for the engine's object model (UnityEngine): objects that compare equal to null once
// destroyed, game objects with their components and transforms, cloning, and the frame loop
// (EngineLoop, stand-in only) that wakes and updates behaviours as the engine does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public class Object
    {
        string m_name;
        internal bool destroyed;

        public virtual string name { get => m_name; set => m_name = value; }

        static bool Dead(Object o) => ReferenceEquals(o, null) || o.destroyed;
        // A destroyed object equals null; Equals and GetHashCode stay by reference.
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);

        // Takes effect at the end of the frame.
        public static void Destroy(Object obj)
        {
            if (!Dead(obj)) EngineLoop.pendingDestroy.Add(obj);
        }

        /// <summary>
        /// Sends no OnDisable or OnDestroy messages; Unity calls OnDestroy on behaviours that had
        /// awoken.
        /// </summary>
        public static void DestroyImmediate(Object obj)
        {
            if (Dead(obj)) return;
            if (obj is GameObject go)
            {
                go.transform.SetParent(null, false);
                go.MarkDestroyed();
            }
            else if (obj is Component c)
            {
                c.destroyed = true;
                c.gameObject.components.Remove(c);
            }
            else obj.destroyed = true;
        }

        // Every component of type T on an active object.
        public static T[] FindObjectsOfType<T>() where T : Component
        {
            var found = new List<T>();
            foreach (GameObject go in EngineLoop.objects)
                if (go.activeInHierarchy) foreach (Component c in go.components) if (c is T t) found.Add(t);
            return found.ToArray();
        }

        // Clones the whole hierarchy and every component's fields. References to objects inside
        // the original, alone or in arrays, point at their clones.
        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
        {
            var map = new Dictionary<Object, Object>();
            GameObject clone = CloneTree(original, null, map);
            foreach (KeyValuePair<Object, Object> kv in map)
            {
                if (kv.Key is Transform || !(kv.Key is Component)) continue;
                // Copies every instance field, private or not and whatever its type; Unity copies
                // only serialized fields, so other fields keep the values their constructor gave
                // them.
                for (Type t = kv.Key.GetType(); t != typeof(Component); t = t.BaseType)
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public
                        | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        f.SetValue(kv.Value, Remap(f.GetValue(kv.Key), map));
                }
            }
            clone.name = original.name + "(Clone)";
            clone.transform.SetParent(parent, false);
            if (worldPositionStays)
            {
                clone.transform.position = original.transform.position;
                clone.transform.rotation = original.transform.rotation;
            }
            if (clone.activeInHierarchy) clone.Wake();
            return clone;
        }

        static GameObject CloneTree(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            GameObject go = new GameObject(source.name);
            go.active = source.active;
            go.transform.localPosition = source.transform.localPosition;
            go.transform.localRotation = source.transform.localRotation;
            if (parent != null) go.transform.SetParent(parent, false);
            map[source] = go;
            map[source.transform] = go.transform;
            foreach (Component c in source.components)
            {
                if (c is Transform) continue;
                Component copy = (Component)Activator.CreateInstance(c.GetType(), true);
                go.Attach(copy);
                map[c] = copy;
            }
            foreach (Transform child in source.transform.children) CloneTree(child.gameObject, go.transform, map);
            return go;
        }

        static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o) return map.TryGetValue(o, out Object mapped) ? mapped : o;
            if (value is Array a && typeof(Object).IsAssignableFrom(a.GetType().GetElementType()))
            {
                Array copy = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) copy.SetValue(Remap(a.GetValue(i), map), i);
                return copy;
            }
            return value;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true;
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            EngineLoop.objects.Add(this);
        }

        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            active = value;
            // Only Awake is sent; Unity also sends OnEnable on activation and OnDisable on
            // deactivation.
            if (activeInHierarchy) Wake();
        }

        internal void Attach(Component c)
        {
            c.go = this;
            components.Add(c);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T();
            Attach(c);
            if (activeInHierarchy) EngineLoop.Invoke(c, "Awake");
            return c;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (Component c in components) if (c is T t) return t;
            return null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        void Collect<T>(List<T> found, bool includeInactive) where T : Component
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (Component c in components) if (c is T t) found.Add(t);
            foreach (Transform child in transform.children) child.gameObject.Collect(found, includeInactive);
        }

        // Awake runs once, for each component of each object that is now active.
        internal void Wake()
        {
            if (!active) return;
            foreach (Component c in components.ToArray()) EngineLoop.Invoke(c, "Awake");
            foreach (Transform child in transform.children.ToArray()) child.gameObject.Wake();
        }

        internal void MarkDestroyed()
        {
            destroyed = true;
            EngineLoop.objects.Remove(this);
            foreach (Component c in components) c.destroyed = true;
            foreach (Transform child in transform.children) child.gameObject.MarkDestroyed();
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        internal bool awoken;

        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public override string name { get => go.name; set => go.name = value; }

        public T GetComponent<T>() where T : Component => go.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component => go.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>() where T : Component
        {
            // Searches inactive parents too; Unity's overload without includeInactive finds
            // components only on active objects.
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.GetComponent<T>();
                if (c != null) return c;
            }
            return null;
        }
    }

    public sealed class Transform : Component
    {
        Transform m_parent;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;

        public Transform parent => m_parent;

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            if (!ReferenceEquals(m_parent, null)) m_parent.children.Remove(this);
            m_parent = p;
            if (p != null) p.children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        public Vector3 position
        {
            get => m_parent == null ? localPosition : m_parent.TransformPoint(localPosition);
            set => localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => m_parent == null ? localRotation : m_parent.rotation * localRotation;
            set => localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }

        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        /// <summary>
        /// No scale is kept, so points are only rotated and moved; Unity's TransformPoint also
        /// applies the lossy scale.
        /// </summary>
        public Vector3 TransformPoint(Vector3 p) => position + rotation * p;
        public Vector3 InverseTransformPoint(Vector3 p) => Quaternion.Inverse(rotation) * (p - position);

        // True for the transform itself too.
        public bool IsChildOf(Transform t)
        {
            for (Transform x = this; x != null; x = x.m_parent) if (x == t) return true;
            return false;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public void StartCoroutine(IEnumerator routine)
        {
            // Runs to its first yield at once, then one step a frame.
            if (routine.MoveNext()) EngineLoop.coroutines.Add(new KeyValuePair<MonoBehaviour, IEnumerator>(this, routine));
        }
    }

    // Stand-in only: the host's handle on the engine's frame.
    public static class EngineLoop
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Object> pendingDestroy = new List<Object>();
        internal static readonly List<KeyValuePair<MonoBehaviour, IEnumerator>> coroutines =
            new List<KeyValuePair<MonoBehaviour, IEnumerator>>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        // One frame: time, FixedUpdate, physics, Update, coroutines, then the deferred destroys.
        public static void Frame()
        {
            // No Start, LateUpdate or OnEnable message is ever sent; Unity calls Start before a
            // behaviour's first Update and LateUpdate after all Updates.
            Time.frames++;
            CallAll("FixedUpdate");
            Physics.Simulate(Time.fixedDeltaTime);
            CallAll("Update");
            foreach (KeyValuePair<MonoBehaviour, IEnumerator> c in coroutines.ToArray())
            {
                // Only an AsyncOperation is waited for; any other yielded value, such as a
                // WaitForSeconds or a nested IEnumerator, resumes next frame, and a coroutine goes
                // on while its object is inactive, where Unity stops it.
                if (c.Key == null || (c.Value.Current is AsyncOperation op && !op.isDone)) continue;
                if (!c.Value.MoveNext()) coroutines.Remove(c);
            }
            coroutines.RemoveAll(c => c.Key == null);
            foreach (Object o in pendingDestroy.ToArray()) Object.DestroyImmediate(o);
            pendingDestroy.Clear();
            Input.down.Clear();
        }

        // Stand-in only: ends the world, as leaving it does, so a host can build another.
        public static void Reset()
        {
            foreach (GameObject go in objects.ToArray()) Object.DestroyImmediate(go);
            pendingDestroy.Clear();
            coroutines.Clear();
            Input.SetKeys();
        }

        static void CallAll(string method)
        {
            foreach (GameObject go in objects.ToArray())
            {
                if (go.destroyed || !go.activeInHierarchy) continue;
                foreach (Component c in go.components.ToArray())
                {
                    if (c is MonoBehaviour m && m.enabled && !m.destroyed) Invoke(c, method);
                }
            }
        }

        // Calls a message method by name, private or not; Awake only once.
        internal static void Invoke(Component c, string method)
        {
            if (method == "Awake")
            {
                if (c.awoken) return;
                c.awoken = true;
            }
            (Type, string) key = (c.GetType(), method);
            if (!methods.TryGetValue(key, out MethodInfo mi))
            {
                for (Type t = c.GetType(); mi == null && t != typeof(Component); t = t.BaseType)
                    mi = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                        | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[key] = mi;
            }
            if (mi == null) return;
            // An exception from the message ends the frame and reaches Frame's caller with its
            // stack kept; Unity logs it and goes on with the next behaviour.
            try { mi.Invoke(c, null); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }
    }
}
