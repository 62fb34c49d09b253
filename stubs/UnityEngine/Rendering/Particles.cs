// Stand-in for Unity's particle systems: module structs write through to the system, emitted particles count down their lifetimes; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemRenderMode { Billboard, Stretch }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
    }

    public sealed class ParticleSystem : Component
    {
        // Settings, read and written through the module structs (Unity's defaults).
        const float duration = 5f;
        bool loop = true, playOnAwake = true;
        int maxParticles = 1000;
        MinMaxCurve startLifetime = 5f, startSpeed = 5f, gravityModifier = 0f;
        ParticleSystemSimulationSpace simulationSpace;
        bool emissionEnabled = true, shapeEnabled = true, colorEnabled, sizeEnabled;
        MinMaxGradient colorOverLifetimeColor;
        MinMaxCurve sizeOverLifetimeSize = 1f;

        bool playing;
        float playStart;
        /// <summary>When each live particle dies, in scaled time (particles simulate in game time).</summary>
        readonly List<float> deaths = new List<float>();

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);

        /// <summary>The particles still alive.</summary>
        public int particleCount
        {
            get
            {
                float now = Time.time;
                deaths.RemoveAll(d => d <= now);
                return deaths.Count;
            }
        }

        /// <summary>A non-looping system stops by itself once its duration is over and its particles have died.</summary>
        public bool isPlaying
        {
            get
            {
                if (playing && !loop && Time.time >= playStart + duration && particleCount == 0) playing = false;
                return playing;
            }
        }

        /// <summary>Adds the renderer every particle system comes with, and plays on awake as Unity does.</summary>
        internal override void OnStandInAdded()
        {
            if (!GetComponent<ParticleSystemRenderer>()) gameObject.AddComponent<ParticleSystemRenderer>();
            if (playOnAwake && gameObject.activeInHierarchy) Play();
        }

        /// <summary>Plays this system and its children.</summary>
        public void Play()
        {
            // This only sets the play state. In Unity, an enabled emission module then spawns
            // particles over time, but here nothing appears until Emit is called.
            foreach (var ps in GetComponentsInChildren<ParticleSystem>(true))
            {
                if (ps.isPlaying) continue;
                ps.playing = true;
                ps.playStart = Time.time;
            }
        }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var ps in withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this })
            {
                ps.playing = false;
                ps.deaths.Clear();
            }
        }

        /// <summary>Emits count particles; beyond maxParticles live ones, the rest are dropped.</summary>
        public void Emit(EmitParams emitParams, int count)
        {
            // A start lifetime set as a curve is not evaluated here. Its constant, which is 0
            // unless a float was assigned, is used instead, so such particles die at once. Unity
            // samples the curve instead.
            float life = emitParams.lifetimeSet ? emitParams.startLifetime : startLifetime.constant;
            int room = Math.Max(0, maxParticles - particleCount);
            for (int i = 0; i < Math.Min(count, room); i++) deaths.Add(Time.time + life);
        }

        public struct MainModule
        {
            readonly ParticleSystem ps;
            internal MainModule(ParticleSystem ps) { this.ps = ps; }

            public bool loop { get => ps.loop; set => ps.loop = value; }
            public bool playOnAwake { get => ps.playOnAwake; set => ps.playOnAwake = value; }
            public int maxParticles { get => ps.maxParticles; set => ps.maxParticles = Math.Max(0, value); }
            public MinMaxCurve startLifetime { get => ps.startLifetime; set => ps.startLifetime = value; }
            public MinMaxCurve startSpeed { get => ps.startSpeed; set => ps.startSpeed = value; }
            public MinMaxCurve gravityModifier { get => ps.gravityModifier; set => ps.gravityModifier = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => ps.simulationSpace; set => ps.simulationSpace = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem ps;
            internal EmissionModule(ParticleSystem ps) { this.ps = ps; }

            public bool enabled { get => ps.emissionEnabled; set => ps.emissionEnabled = value; }
        }

        public struct ShapeModule
        {
            readonly ParticleSystem ps;
            internal ShapeModule(ParticleSystem ps) { this.ps = ps; }

            public bool enabled { get => ps.shapeEnabled; set => ps.shapeEnabled = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal ColorOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }

            public bool enabled { get => ps.colorEnabled; set => ps.colorEnabled = value; }
            public MinMaxGradient color { get => ps.colorOverLifetimeColor; set => ps.colorOverLifetimeColor = value; }
        }

        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal SizeOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }

            public bool enabled { get => ps.sizeEnabled; set => ps.sizeEnabled = value; }
            public MinMaxCurve size { get => ps.sizeOverLifetimeSize; set => ps.sizeOverLifetimeSize = value; }
        }

        /// <summary>Per-particle overrides; what is left unset comes from the main module.</summary>
        public struct EmitParams
        {
            float lifetime;
            internal bool lifetimeSet;

            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public Color32 startColor { get; set; }
            public float startSize { get; set; }
            public float startLifetime { get => lifetime; set { lifetime = value; lifetimeSet = true; } }
            public bool applyShapeToPosition { get; set; }
        }

        /// <summary>A constant, or a curve scaled by a multiplier.</summary>
        public struct MinMaxCurve
        {
            internal float constant, curveMultiplier;
            internal AnimationCurve curve;

            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { curveMultiplier = multiplier; this.curve = curve; }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve { constant = constant };
        }

        public struct MinMaxGradient
        {
            internal Gradient gradient;

            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient { gradient = gradient };
        }
    }
}
