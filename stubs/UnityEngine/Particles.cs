// Stand-in for UnityEngine's particle system (host library not served here): plain data modules and play state;
// AddComponent<ParticleSystem> also adds its ParticleSystemRenderer. Nothing is simulated.
namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh }

    public sealed class ParticleSystem : Component
    {
        public MainModule main { get; } = new MainModule();
        public EmissionModule emission { get; } = new EmissionModule();
        public ShapeModule shape { get; } = new ShapeModule();
        public ColorOverLifetimeModule colorOverLifetime { get; } = new ColorOverLifetimeModule();
        public SizeOverLifetimeModule sizeOverLifetime { get; } = new SizeOverLifetimeModule();
        /// <summary>
        /// Starts true on every new system, whatever main.playOnAwake says and whether or not its
        /// object is active, and changes only through Play and Stop; in Unity a system reports
        /// playing only once it has started, by playOnAwake on an active object or by Play.
        /// </summary>
        public bool isPlaying { get; private set; } = true;

        public void Play(bool withChildren = true) => Set(withChildren, true);
        /// <summary>
        /// stopBehavior is ignored, so StopEmittingAndClear clears nothing here; Unity removes the
        /// live particles in that mode.
        /// </summary>
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting) => Set(withChildren, false);
        void Set(bool children, bool on) { foreach (var p in children ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this }) p.isPlaying = on; }

        public sealed class MainModule
        {
            public float duration = 5f;
            public bool loop = true, playOnAwake = true;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, gravityModifier = 0f;
            public MinMaxGradient startColor = Color.white;
            public ParticleSystemSimulationSpace simulationSpace;
            public int maxParticles = 1000;
        }
        public sealed class EmissionModule
        {
            public MinMaxCurve rateOverTime = 10f;
            public Burst[] bursts = new Burst[0];
            public void SetBursts(Burst[] b) => bursts = (Burst[])b.Clone();
        }
        public sealed class ShapeModule { public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone; public float radius = 1f; }
        public sealed class ColorOverLifetimeModule { public bool enabled; public MinMaxGradient color = Color.white; }
        public sealed class SizeOverLifetimeModule { public bool enabled; public MinMaxCurve size = 1f; }

        public struct MinMaxCurve
        {
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; curveMultiplier = 0f; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constantMin = constantMax = 0f; curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant, constant);
        }
        public struct MinMaxGradient
        {
            public Color colorMin, colorMax;
            public Gradient gradient;
            public MinMaxGradient(Color min, Color max) { colorMin = min; colorMax = max; gradient = null; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color, color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient { gradient = gradient };
        }
        public struct Burst
        {
            public float time;
            public MinMaxCurve count;
            public Burst(float time, short count) { this.time = time; this.count = count; }
        }
    }

    public class ParticleSystemRenderer : Renderer { public ParticleSystemRenderMode renderMode; }

    public class Gradient
    {
        public GradientColorKey[] colorKeys = new GradientColorKey[0];
        public GradientAlphaKey[] alphaKeys = new GradientAlphaKey[0];
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color color, float time) { this.color = color; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class AnimationCurve
    {
        public Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
    }

    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }
}
