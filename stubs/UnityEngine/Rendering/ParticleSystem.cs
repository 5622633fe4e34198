// Stand-in for UnityEngine (not Unity): ParticleSystem with its modules, ParticleSystemRenderer and enums.
// Nothing reads particles here: the modules keep their settings, and playing and emitting do nothing.
using System;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear }
    public enum ParticleSystemRenderMode { Billboard }
    public enum ParticleSystemCurveMode { Constant, Curve }
    public enum ParticleSystemGradientMode { Color, Gradient }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        [Serializable]
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = constant; curveMultiplier = 1f; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new(constant);
        }

        [Serializable]
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color color;
            public Gradient gradient;
            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; this.color = color; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; this.gradient = gradient; color = Color.white; }
            public static implicit operator MinMaxGradient(Color color) => new(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new(gradient);
        }

        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public Color32 startColor { get; set; }
            public float startSize { get; set; }
            public float startLifetime { get; set; }
        }

        // Everything the modules edit lives here, so module structs are views onto the one system.
        [Serializable]
        internal sealed class Settings
        {
            public float duration = 5f;
            public bool loop = true, playOnAwake = true;
            public int maxParticles = 1000;
            public ParticleSystemSimulationSpace simulationSpace;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, gravityModifier = 0f;
            public MinMaxGradient colorOverLifetime = Color.white;
            public bool emission = true, shape = true, colorOverLifetimeOn, sizeOverLifetimeOn;
            public MinMaxCurve sizeOverLifetime = 1f;
        }

        public struct MainModule
        {
            internal Settings s;
            public float duration { get => s.duration; set => s.duration = value; }
            public bool loop { get => s.loop; set => s.loop = value; }
            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
            public int maxParticles { get => s.maxParticles; set => s.maxParticles = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.simulationSpace; set => s.simulationSpace = value; }
            public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value; }
            public MinMaxCurve startSpeed { get => s.startSpeed; set => s.startSpeed = value; }
            public MinMaxCurve gravityModifier { get => s.gravityModifier; set => s.gravityModifier = value; }
        }
        public struct EmissionModule
        {
            internal Settings s;
            public bool enabled { get => s.emission; set => s.emission = value; }
        }
        public struct ShapeModule
        {
            internal Settings s;
            public bool enabled { get => s.shape; set => s.shape = value; }
        }
        public struct ColorOverLifetimeModule
        {
            internal Settings s;
            public bool enabled { get => s.colorOverLifetimeOn; set => s.colorOverLifetimeOn = value; }
            public MinMaxGradient color { get => s.colorOverLifetime; set => s.colorOverLifetime = value; }
        }
        public struct SizeOverLifetimeModule
        {
            internal Settings s;
            public bool enabled { get => s.sizeOverLifetimeOn; set => s.sizeOverLifetimeOn = value; }
            public MinMaxCurve size { get => s.sizeOverLifetime; set => s.sizeOverLifetime = value; }
        }

        [SerializeField] Settings settings = new();

        public MainModule main => new() { s = settings };
        public EmissionModule emission => new() { s = settings };
        public ShapeModule shape => new() { s = settings };
        public ColorOverLifetimeModule colorOverLifetime => new() { s = settings };
        public SizeOverLifetimeModule sizeOverLifetime => new() { s = settings };

        public void Play() { }
        public void Stop(bool withChildren, ParticleSystemStopBehavior behaviour) { }
        public void Emit(EmitParams e, int count) { }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        [field: SerializeField] public ParticleSystemRenderMode renderMode { get; set; }
    }
}
