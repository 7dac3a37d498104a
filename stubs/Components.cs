// Stand-in for the Unity engine: the built-in components and utilities that the game's scripts call.
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine
{
    public class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public class ParticleSystem : Component
    {
        private MinMaxGradient startColor;
        public bool isPlaying { get; private set; }
        public MainModule main => new MainModule(this);
        public void Play() => isPlaying = true;
        /// <summary>
        /// Both arguments are ignored and isPlaying turns false at once, while in Unity
        /// StopEmitting keeps isPlaying true until the particles already emitted have died.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) => isPlaying = false;

        public struct MainModule
        {
            private readonly ParticleSystem system;
            internal MainModule(ParticleSystem system) { this.system = system; }
            public MinMaxGradient startColor { get => system.startColor; set => system.startColor = value; }
        }

        public struct MinMaxGradient
        {
            public Color colorMin, colorMax;
            public MinMaxGradient(Color min, Color max) { colorMin = min; colorMax = max; }
        }
    }

    public class AudioClip : Object { }

    /// <summary>Keeps what it would play; there is no sound device behind it.</summary>
    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f;
        public bool loop;
        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = clip != null;
    }

    /// <summary>Keeps the points of the line; there is no renderer behind it.</summary>
    public class LineRenderer : Component
    {
        private Vector3[] positions = new Vector3[0];
        public int positionCount
        {
            get => positions.Length;
            set => System.Array.Resize(ref positions, value);
        }
        public void SetPositions(Vector3[] points) => System.Array.Copy(points, positions, System.Math.Min(points.Length, positions.Length));
        public Vector3 GetPosition(int index) => positions[index];
    }

    /// <summary>JSON of an object's public fields, as the engine writes it; System.Text.Json does the work.</summary>
    public static class JsonUtility
    {
        /// <summary>
        /// IncludeFields writes only public fields, so this stub leaves out a private field marked
        /// SerializeField, which Unity's JsonUtility writes.
        /// </summary>
        private static readonly JsonSerializerOptions options = new JsonSerializerOptions
        {
            IncludeFields = true,
            TypeInfoResolver = new DefaultJsonTypeInfoResolver
            {
                Modifiers = { info => { if (info.Kind == JsonTypeInfoKind.Object) RemoveProperties(info.Properties); } }
            }
        };

        private static void RemoveProperties(IList<JsonPropertyInfo> members)
        {
            for (int i = members.Count - 1; i >= 0; i--)
                if (members[i].AttributeProvider is PropertyInfo) members.RemoveAt(i);
        }

        public static string ToJson(object obj) => JsonSerializer.Serialize(obj, obj.GetType(), options);
        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, options);
    }
}
