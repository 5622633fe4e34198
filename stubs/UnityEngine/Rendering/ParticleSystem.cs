// Stand-in for UnityEngine (not Unity): ParticleSystem with its modules, ParticleSystemRenderer and enums.
// Emitted particles really move (velocity, gravity) and die after their lifetime.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Circle = 10, Edge = 12 }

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
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; curveMultiplier = 1f; }
            public float constant { get => constantMax; set => constantMin = constantMax = value; }
            public float Evaluate(float time) => mode == ParticleSystemCurveMode.Curve && curve != null
                ? curve.Evaluate(time) * curveMultiplier : (constantMin + constantMax) * 0.5f;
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
            public Color Evaluate(float time) => mode == ParticleSystemGradientMode.Gradient && gradient != null ? gradient.Evaluate(time) : color;
            public static implicit operator MinMaxGradient(Color color) => new(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new(gradient);
        }

        public struct EmitParams
        {
            internal bool hasPosition, hasVelocity, hasColor, hasSize, hasLifetime;
            Vector3 p, v; Color32 c; float s, l;
            public Vector3 position { get => p; set { p = value; hasPosition = true; } }
            public Vector3 velocity { get => v; set { v = value; hasVelocity = true; } }
            public Color32 startColor { get => c; set { c = value; hasColor = true; } }
            public float startSize { get => s; set { s = value; hasSize = true; } }
            public float startLifetime { get => l; set { l = value; hasLifetime = true; } }
            public bool applyShapeToPosition { get; set; }
        }

        public struct Particle
        {
            public Vector3 position, velocity;
            public Color32 startColor;
            public float startSize, startLifetime, remainingLifetime;
        }

        // Everything the modules edit lives here, so module structs are views onto the one system.
        [Serializable]
        internal sealed class Settings
        {
            public float duration = 5f, gravityModifierValue;
            public bool loop = true, playOnAwake = true;
            public int maxParticles = 1000;
            public ParticleSystemSimulationSpace simulationSpace;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, gravityModifier = 0f, startDelay = 0f, rateOverTime = 10f;
            public MinMaxGradient startColor = Color.white, colorOverLifetime = Color.white;
            public bool emission = true, shape = true, colorOverLifetimeOn, sizeOverLifetimeOn;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float shapeRadius = 1f;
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
            public MinMaxCurve startSize { get => s.startSize; set => s.startSize = value; }
            public MinMaxCurve startDelay { get => s.startDelay; set => s.startDelay = value; }
            public MinMaxGradient startColor { get => s.startColor; set => s.startColor = value; }
            public MinMaxCurve gravityModifier { get => s.gravityModifier; set => s.gravityModifier = value; }
        }
        public struct EmissionModule
        {
            internal Settings s;
            public bool enabled { get => s.emission; set => s.emission = value; }
            public MinMaxCurve rateOverTime { get => s.rateOverTime; set => s.rateOverTime = value; }
        }
        public struct ShapeModule
        {
            internal Settings s;
            public bool enabled { get => s.shape; set => s.shape = value; }
            public ParticleSystemShapeType shapeType { get => s.shapeType; set => s.shapeType = value; }
            public float radius { get => s.shapeRadius; set => s.shapeRadius = value; }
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
        readonly List<Particle> live = new();
        bool playing, started;

        public MainModule main => new() { s = settings };
        public EmissionModule emission => new() { s = settings };
        public ShapeModule shape => new() { s = settings };
        public ColorOverLifetimeModule colorOverLifetime => new() { s = settings };
        public SizeOverLifetimeModule sizeOverLifetime => new() { s = settings };

        public bool isPlaying => playing;
        public bool isStopped => !playing && live.Count == 0;
        public bool isEmitting => playing && settings.emission;
        public int particleCount => live.Count;

        public void Play() => Play(true);
        public void Play(bool withChildren) { playing = true; if (withChildren) ForChildren(p => p.Play(false)); }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior behaviour)
        {
            playing = false;
            if (behaviour == ParticleSystemStopBehavior.StopEmittingAndClear) live.Clear();
            if (withChildren) ForChildren(p => p.Stop(false, behaviour));
        }
        public void Clear() => Clear(true);
        public void Clear(bool withChildren) { live.Clear(); if (withChildren) ForChildren(p => p.Clear(false)); }
        void ForChildren(Action<ParticleSystem> act)
        {
            foreach (var p in GetComponentsInChildren<ParticleSystem>(true)) if (p != this) act(p);
        }

        public void Emit(int count)
        {
            for (int i = 0; i < count; i++) Emit(default, 1);
        }
        public void Emit(EmitParams e, int count)
        {
            for (int i = 0; i < count && live.Count < settings.maxParticles; i++)
            {
                float life = e.hasLifetime ? e.startLifetime : settings.startLifetime.Evaluate(Random.value);
                Vector3 local = e.hasPosition ? e.position : Vector3.zero;
                Vector3 vel = e.hasVelocity ? e.velocity : Vector3.up * settings.startSpeed.Evaluate(Random.value);
                live.Add(new Particle
                {
                    position = settings.simulationSpace == ParticleSystemSimulationSpace.World && !e.hasPosition ? transform.position : local,
                    velocity = vel,
                    startColor = e.hasColor ? e.startColor : (Color32)settings.startColor.Evaluate(0f),
                    startSize = e.hasSize ? e.startSize : settings.startSize.Evaluate(Random.value),
                    startLifetime = life,
                    remainingLifetime = life,
                });
            }
        }
        public int GetParticles(Particle[] into) { int n = Math.Min(into.Length, live.Count); live.CopyTo(0, into, 0, n); return n; }

        void Start() { if (settings.playOnAwake && !started) playing = true; started = true; }

        void Update()
        {
            float dt = Time.deltaTime;
            Vector3 g = Physics.gravity * settings.gravityModifier.Evaluate(0f);
            for (int i = live.Count - 1; i >= 0; i--)
            {
                var p = live[i];
                p.remainingLifetime -= dt;
                if (p.remainingLifetime <= 0f) { live.RemoveAt(i); continue; }
                p.velocity += g * dt;
                p.position += p.velocity * dt;
                live[i] = p;
            }
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        [field: SerializeField] public ParticleSystemRenderMode renderMode { get; set; }
        [field: SerializeField] public Material trailMaterial { get; set; }
        [field: SerializeField] public Mesh mesh { get; set; }
        [field: SerializeField] public float minParticleSize { get; set; }
        [field: SerializeField] public float maxParticleSize { get; set; } = 0.5f;
    }
}
