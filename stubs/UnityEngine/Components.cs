// Stand-in for the Unity engine: camera, renderers, particles, animation, audio and the assets they use.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    // A perspective camera looking along its +z onto a Screen.width x Screen.height screen.
    public sealed class Camera : Behaviour
    {
        /// <summary>
        /// orthographic is only stored: both projections below are always perspective, unlike
        /// Unity, which projects orthographically when it is true.
        /// </summary>
        public bool orthographic { get; set; }
        public float fieldOfView { get; set; } = 60f;

        // x and y in pixels from the bottom left, z the depth along the camera's forward.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float tan = MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad), aspect = (float)Screen.width / Screen.height;
            return new Vector3((local.x / (local.z * tan * aspect) + 1f) * 0.5f * Screen.width,
                (local.y / (local.z * tan) + 1f) * 0.5f * Screen.height, local.z);
        }

        public Ray ScreenPointToRay(Vector3 position)
        {
            float tan = MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad), aspect = (float)Screen.width / Screen.height;
            var local = new Vector3((position.x / Screen.width * 2f - 1f) * tan * aspect, (position.y / Screen.height * 2f - 1f) * tan, 1f);
            return new Ray(transform.position, transform.rotation * local);
        }
    }

    public class Renderer : Component { public Material sharedMaterial { get; set; } }

    public class Collider : Component { }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] positions = new Vector3[0];

        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }

        public int positionCount { get => positions.Length; set => Array.Resize(ref positions, Math.Max(0, value)); }

        public void SetPosition(int index, Vector3 position)
        {
            if (index >= 0 && index < positions.Length) { positions[index] = position; }
            else { Debug.LogError("LineRenderer.SetPosition: index " + index + " is out of bounds."); }
        }
    }

    public sealed class ParticleSystemRenderer : Renderer { }

    // The settings live on the system; the modules are views on it, so a module copy still sets the system.
    public sealed class ParticleSystem : Component
    {
        /// <summary>
        /// Only settings and this flag are kept; unlike Unity, no particles are ever emitted or
        /// simulated.
        /// </summary>
        internal bool playing = true;
        private bool looping = true, sizing;
        private float duration = 5f, radius = 1f;
        private int maxParticles = 1000;
        private MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, gravityModifier = 0f, rateOverTime = 10f, size = 1f;
        private MinMaxGradient startColor = Color.white;
        private ParticleSystemSimulationSpace simulationSpace;
        private ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
        private Burst[] bursts = new Burst[0];

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);

        public void Play()
        {
            foreach (var system in gameObject.GetComponentsInChildren<ParticleSystem>(true)) { system.playing = true; }
        }

        /// <summary>
        /// stopBehavior is ignored here; Unity removes live particles on StopEmittingAndClear and
        /// lets them die out on StopEmitting.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var system in withChildren ? gameObject.GetComponentsInChildren<ParticleSystem>(true) : new[] { this }) { system.playing = false; }
        }

        internal override void OnAdded()
        {
            if (gameObject.GetComponent<ParticleSystemRenderer>() is null) { gameObject.AddComponent<ParticleSystemRenderer>(); }
        }

        public struct MainModule
        {
            private readonly ParticleSystem s;
            internal MainModule(ParticleSystem system) { s = system; }
            public bool loop { get => s.looping; set => s.looping = value; }
            public float duration { get => s.duration; set => s.duration = value; }
            public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value; }
            public MinMaxCurve startSpeed { get => s.startSpeed; set => s.startSpeed = value; }
            public MinMaxCurve startSize { get => s.startSize; set => s.startSize = value; }
            public MinMaxGradient startColor { get => s.startColor; set => s.startColor = value; }
            public int maxParticles { get => s.maxParticles; set => s.maxParticles = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.simulationSpace; set => s.simulationSpace = value; }
            public MinMaxCurve gravityModifier { get => s.gravityModifier; set => s.gravityModifier = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem system) { s = system; }
            public MinMaxCurve rateOverTime { get => s.rateOverTime; set => s.rateOverTime = value; }
            public void SetBursts(Burst[] bursts) { s.bursts = (Burst[])bursts.Clone(); }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem system) { s = system; }
            public ParticleSystemShapeType shapeType { get => s.shapeType; set => s.shapeType = value; }
            public float radius { get => s.radius; set => s.radius = value; }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem s;
            internal SizeOverLifetimeModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.sizing; set => s.sizing = value; }
            public MinMaxCurve size { get => s.size; set => s.size = value; }
        }

        public struct Burst
        {
            internal readonly float time;
            internal readonly short count;
            public Burst(float _time, short _count) { time = _time; count = _count; }
        }

        public struct MinMaxCurve
        {
            internal float multiplier;
            internal AnimationCurve curve;
            public MinMaxCurve(float multiplier, AnimationCurve curve) { this.multiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant, null);
        }

        public struct MinMaxGradient
        {
            internal Color color;
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient { color = color };
        }
    }

    // Keeps which named states play; there is no skinned mesh to pose.
    public sealed class Animation : Behaviour
    {
        private readonly List<AnimationState> states = new List<AnimationState>();

        public AnimationState this[string name] => states.Find(state => state.name == name);

        public void AddClip(AnimationClip clip, string newName)
        {
            states.RemoveAll(state => state.name == newName);
            states.Add(new AnimationState(newName, clip));
        }

        public bool Play(string animation)
        {
            var state = this[animation];
            if (state is null) { return false; }
            Stop();
            state.playing = true;
            return true;
        }

        /// <summary>
        /// Switches at once and ignores fadeLength, where Unity blends over that many seconds.
        /// </summary>
        public void CrossFade(string animation, float fadeLength) => Play(animation);

        public void Stop() => states.ForEach(state => state.playing = false);

        public bool IsPlaying(string name) => this[name]?.playing == true;
    }

    public sealed class AnimationState
    {
        internal readonly string name;
        internal readonly AnimationClip clip;
        internal bool playing;

        internal AnimationState(string name, AnimationClip clip) { this.name = name; this.clip = clip; }

        /// <summary>
        /// time is never advanced and a playing state stays playing; Unity moves time on each frame
        /// and stops a Once clip at its end.
        /// </summary>
        public float time { get; set; }
        public float speed { get; set; } = 1f;
        public WrapMode wrapMode { get; set; }
        public float length => clip is null ? 0f : clip.length;
    }

    // A clip made in code has no keys, so it lasts no time.
    public sealed class AnimationClip : Object { internal float length { get; set; } }

    [Serializable]
    public sealed class AnimationCurve
    {
        internal float[] keys = new float[0];

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new AnimationCurve { keys = new[] { timeStart, valueStart, timeEnd, valueEnd } };
    }

    // There is no sound device: a source keeps what it is told.
    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool isPlaying { get; private set; }
        /// <summary>
        /// isPlaying becomes true only with a clip and stays true until Stop; in Unity it turns
        /// false when a non-looping clip ends.
        /// </summary>
        public void Play() { isPlaying = !(clip is null); }
        public void Stop() { isPlaying = false; }
        /// <summary>
        /// Does nothing; Unity plays the clip once over the source, scaled by volumeScale.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
    }

    public sealed class AudioClip : Object { internal AudioClip() { } }

    public class Texture : Object { internal Texture() { } }

    public sealed class Texture2D : Texture
    {
        internal Texture2D() { }
        public static Texture2D whiteTexture { get; } = new Texture2D { name = "UnityWhite" };
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();

        private Shader() { }
        /// <summary>
        /// Any name yields a shader, one per name, where Unity returns null for a shader it cannot
        /// find.
        /// </summary>
        public static Shader Find(string name)
        {
            if (!found.TryGetValue(name, out var shader)) { found[name] = shader = new Shader { name = name }; }
            return shader;
        }
    }

    public class Material : Object
    {
        internal readonly Shader shader;
        public Material(Shader shader) { this.shader = shader; }
        public Color color { get; set; } = Color.white;
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public enum WrapMode { Default = 0, Once = 1, Clamp = 1, Loop = 2, PingPong = 4, ClampForever = 8 }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public enum ParticleSystemSimulationSpace { Local, World }

    public enum ParticleSystemShapeType { Sphere, Cone }
}
