// Stand-in for Unity's particle system: ParticleSystem with its modules, MinMaxCurve and MinMaxGradient,
// ParticleSystemRenderer and the ParticleSystem* enums, written from the game's call sites (WeatherView).
// It keeps what is set and simulates nothing. The modules are references to the system's own settings.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local, World }

    public enum ParticleSystemShapeType { Box }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public enum ParticleSystemRenderMode { Billboard, Stretch }

    public enum ParticleSystemVertexStream { Position, Color, UV, StableRandomX }

    public class ParticleSystemRenderer : Renderer
    {
        internal List<ParticleSystemVertexStream> streams = new List<ParticleSystemVertexStream>();

        public ParticleSystemRenderMode renderMode { get; set; }
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;

        public void SetActiveVertexStreams(List<ParticleSystemVertexStream> s) => streams = new List<ParticleSystemVertexStream>(s);
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        internal bool playing;

        public MainModule main { get; } = new MainModule();
        public EmissionModule emission { get; } = new EmissionModule();
        public ShapeModule shape { get; } = new ShapeModule();
        public VelocityOverLifetimeModule velocityOverLifetime { get; } = new VelocityOverLifetimeModule();
        public NoiseModule noise { get; } = new NoiseModule();
        public ColorOverLifetimeModule colorOverLifetime { get; } = new ColorOverLifetimeModule();
        public RotationOverLifetimeModule rotationOverLifetime { get; } = new RotationOverLifetimeModule();

        public void Play() => playing = true;

        public void Stop(bool c, ParticleSystemStopBehavior b) => playing = false;

        /// <summary>A constant, or a range to pick from.</summary>
        public struct MinMaxCurve
        {
            internal readonly float min, max;

            public MinMaxCurve(float c) { min = max = c; }

            public MinMaxCurve(float a, float b) { min = a; max = b; }

            public static implicit operator MinMaxCurve(float c) => new MinMaxCurve(c);
        }

        /// <summary>A colour, or a gradient over the particle's life.</summary>
        public struct MinMaxGradient
        {
            internal readonly Color color;
            internal readonly Gradient gradient;

            MinMaxGradient(Color c, Gradient g) { color = c; gradient = g; }

            public static implicit operator MinMaxGradient(Color c) => new MinMaxGradient(c, null);

            public static implicit operator MinMaxGradient(Gradient g) => new MinMaxGradient(Color.white, g);
        }

        public sealed class MainModule
        {
            public bool loop { get; set; } = true;
            public bool playOnAwake { get; set; } = true;
            public int maxParticles { get; set; } = 1000;
            public MinMaxCurve startLifetime { get; set; } = 5f;
            public MinMaxCurve startSpeed { get; set; } = 5f;
            public MinMaxCurve startSize { get; set; } = 1f;
            public MinMaxCurve startRotation { get; set; }
            public MinMaxGradient startColor { get; set; } = Color.white;
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
        }

        public sealed class EmissionModule
        {
            public MinMaxCurve rateOverTime { get; set; } = 10f;
        }

        public sealed class ShapeModule
        {
            public ParticleSystemShapeType shapeType { get; set; }
            public Vector3 scale { get; set; } = new Vector3(1f, 1f, 1f);
            public Vector3 rotation { get; set; }
        }

        public sealed class VelocityOverLifetimeModule
        {
            public bool enabled { get; set; }
            public ParticleSystemSimulationSpace space { get; set; }
            public MinMaxCurve x { get; set; }
            public MinMaxCurve y { get; set; }
            public MinMaxCurve z { get; set; }
        }

        public sealed class NoiseModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve strength { get; set; } = 1f;
            public float frequency { get; set; } = 0.5f;
            public MinMaxCurve scrollSpeed { get; set; }
            public int octaveCount { get; set; } = 1;
            public bool damping { get; set; } = true;
        }

        public sealed class ColorOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxGradient color { get; set; } = Color.white;
        }

        public sealed class RotationOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve z { get; set; }
        }
    }
}
