// Stand-in for the engine's built-in components (UnityEngine): bodies and physics, colliders,
// renderers with per-renderer materials, lights, audio, particle force fields, keys, time and
// the profiler. Nothing is drawn or heard; each keeps the state the engine would act on.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace UnityEngine
{
    public sealed class Rigidbody : Component
    {
        public Vector3 linearVelocity;
        public Vector3 angularVelocity;
        public bool useGravity = true;
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// Sets the rotation at once; in Unity the body only reaches it during the next physics
        /// step.
        /// </summary>
        public void MoveRotation(Quaternion rot) { transform.rotation = rot; }
    }

    public static class Physics
    {
        // Moves every body by its velocity and turns it by its angular velocity (radians a
        // second); no gravity and no collisions.
        public static void Simulate(float step)
        {
            foreach (GameObject go in EngineLoop.objects.ToArray())
            {
                Rigidbody body = go.activeInHierarchy ? go.GetComponent<Rigidbody>() : null;
                if (body == null) continue;
                go.transform.position = go.transform.position + body.linearVelocity * step;
                float degrees = body.angularVelocity.magnitude * step * Mathf.Rad2Deg;
                if (degrees > 0f)
                    go.transform.rotation = Quaternion.AngleAxis(degrees, body.angularVelocity) * go.transform.rotation;
            }
        }
    }

    public abstract class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public abstract Bounds bounds { get; }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = new Vector3(1f, 1f, 1f);

        // The world box around the transformed box.
        public override Bounds bounds
        {
            // Computed even when the collider is disabled or its object is inactive, where Unity
            // gives empty bounds.
            get
            {
                Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
                Vector3 max = -min;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = center + new Vector3(
                        (i & 1) == 0 ? -size.x / 2f : size.x / 2f,
                        (i & 2) == 0 ? -size.y / 2f : size.y / 2f,
                        (i & 4) == 0 ? -size.z / 2f : size.z / 2f);
                    Vector3 p = transform.TransformPoint(corner);
                    min = new Vector3(Math.Min(min.x, p.x), Math.Min(min.y, p.y), Math.Min(min.z, p.z));
                    max = new Vector3(Math.Max(max.x, p.x), Math.Max(max.y, p.y), Math.Max(max.z, p.z));
                }
                return new Bounds((min + max) * 0.5f, max - min);
            }
        }
    }

    public sealed class Material : Object
    {
        internal Renderer owner;
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        public readonly HashSet<string> keywords = new HashSet<string>();

        public Material(string name) { this.name = name; }
        public Material(Material source)
        {
            name = source.name + " (Instance)";
            colors = new Dictionary<string, Color>(source.colors);
            floats = new Dictionary<string, float>(source.floats);
            keywords = new HashSet<string>(source.keywords);
        }

        /// <summary>
        /// True only for a property set earlier on this material; Unity asks the shader, so any
        /// property the shader declares counts.
        /// </summary>
        public bool HasProperty(string prop) => colors.ContainsKey(prop) || floats.ContainsKey(prop);
        public Color GetColor(string prop) => colors.TryGetValue(prop, out Color c) ? c : default(Color);
        public void SetColor(string prop, Color value) { colors[prop] = value; }
        public float GetFloat(string prop) => floats.TryGetValue(prop, out float f) ? f : 0f;
        public void SetFloat(string prop, float value) { floats[prop] = value; }
        public void EnableKeyword(string keyword) { keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { keywords.Remove(keyword); }
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        Material[] m_materials = new Material[0];

        public Material[] sharedMaterials { get => (Material[])m_materials.Clone(); set => m_materials = (Material[])value.Clone(); }

        // Hands out this renderer's own copies, made on first use, so changes stay on it.
        public Material[] materials
        {
            get
            {
                for (int i = 0; i < m_materials.Length; i++)
                {
                    if (m_materials[i] != null && m_materials[i].owner != this)
                        m_materials[i] = new Material(m_materials[i]) { owner = this };
                }
                return (Material[])m_materials.Clone();
            }
        }
    }

    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }

    public sealed class Light : Behaviour
    {
        public LightType type;
        public Color color = Color.white;
        public float intensity = 1f;
        public float range = 10f;
        public LightShadows shadows;
    }

    public enum AudioType { MPEG = 13, OGGVORBIS = 14, WAV = 20 }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public sealed class AudioClip : Object
    {
        public int samples;
        public int channels;
        public int frequency;
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
    }

    // Plays against the frame clock: the play position is worked out from when it started.
    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f;
        public bool loop;
        public bool mute;
        public float spatialBlend;
        public AudioRolloffMode rolloffMode;
        public float minDistance = 1f;
        public float maxDistance = 500f;
        bool m_playing;
        float m_time;
        float m_since;

        public float time
        {
            get
            {
                if (!m_playing || clip == null || clip.length <= 0f) return m_time;
                float t = m_time + (Time.time - m_since);
                return loop ? t % clip.length : Math.Min(t, clip.length);
            }
            set { m_time = value; m_since = Time.time; }
        }

        public bool isPlaying => m_playing && clip != null && (loop || time < clip.length);
        public void Play() { m_playing = true; m_since = Time.time; }
        public void Stop() { m_playing = false; m_time = 0f; }
    }

    public enum ParticleSystemForceFieldShape { Sphere, Hemisphere, Cylinder, Box }

    public static class ParticleSystem
    {
        public struct MinMaxCurve
        {
            public float constant;
            public MinMaxCurve(float constant) { this.constant = constant; }
        }
    }

    public sealed class ParticleSystemForceField : Behaviour
    {
        public ParticleSystemForceFieldShape shape;
        public float startRange;
        public float endRange = 1f;
        public ParticleSystem.MinMaxCurve gravity;
    }

    public enum KeyCode
    {
        None = 0, Space = 32,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt, RightCommand, LeftCommand
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();

        // Stand-in only: the keys held from now on, each pressed anew for the next frame.
        public static void SetKeys(params KeyCode[] keys)
        {
            held.Clear();
            down.Clear();
            foreach (KeyCode k in keys) { held.Add(k); down.Add(k); }
        }

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
    }

    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        internal static long frames;
        /// <summary>
        /// Fixed and read-only here; in Unity it is a settable value that starts at 0.02.
        /// </summary>
        public static float fixedDeltaTime => 0.02f;
        /// <summary>
        /// Each Frame counts as exactly one fixed step; Unity's clock moves by the real frame time
        /// and may run several or no FixedUpdate calls in a frame.
        /// </summary>
        public static float time => (float)(frames * (double)fixedDeltaTime);
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
    }

    public class AsyncOperation
    {
        public bool isDone;
    }
}

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        // A loaded clip is held as 32-bit float samples.
        public static long GetRuntimeMemorySizeLong(Object o) =>
            o is AudioClip clip ? (long)clip.samples * clip.channels * 4L : 0L;
        /// <summary>
        /// Reports the process working set and the managed heap size, not Unity's own allocator
        /// totals.
        /// </summary>
        public static long GetTotalAllocatedMemoryLong() => Environment.WorkingSet;
        public static long GetMonoUsedSizeLong() => GC.GetTotalMemory(false);
    }
}
