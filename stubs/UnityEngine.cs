// Stands in for the Unity engine: objects and components, audio sources and clips, maths, the clock and the batch-mode flag.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static readonly List<Object> live = new();
        private static readonly List<(Object Target, float Due)> delayed = new();
        private bool destroyed;

        public Object() => live.Add(this);

        public string name { get; set; } = "";

        // As in Unity, a destroyed object tests false.
        public static implicit operator bool(Object? obj) => obj is { destroyed: false };

        public static void Destroy(Object? obj)
        {
            if (!obj)
            {
                return;
            }
            // Takes effect at once here; Unity destroys the object only after the current frame's
            // update loop.
            obj!.destroyed = true;
            _ = live.Remove(obj);
            obj.OnDestroyed();
        }

        public static void Destroy(Object obj, float t) => delayed.Add((obj, Time.unscaledTime + t));

        /// <summary>
        /// Includes components on inactive objects here, unlike Unity, which leaves them out.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object => live.OfType<T>().ToArray();

        internal static void DestroyDue()
        {
            foreach (var entry in delayed.Where(entry => entry.Due <= Time.unscaledTime).ToList())
            {
                _ = delayed.Remove(entry);
                Destroy(entry.Target);
            }
        }

        private protected virtual void OnDestroyed()
        {
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        private bool activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only flips the flag here; Unity also calls OnEnable or OnDisable on the object's
        /// scripts.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        // Runs the component's Awake, as the engine does.
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { name = name, gameObject = this };
            components.Add(component);
            // Awake runs even on an inactive object here; Unity defers it until the object is
            // first activated.
            component.Call("Awake");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault()!;

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            (includeInactive || activeInHierarchy ? components.OfType<T>() : Enumerable.Empty<T>())
                .Concat(transform.children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive)))
                .ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault()!;

        // Lets the host's part make the engine's per-frame calls, such as Update.
        public void SendMessage(string methodName)
        {
            // Calls the method on any component and ignores an object with no receiver; Unity
            // calls only MonoBehaviours and logs an error when none receives the message.
            foreach (var component in components.ToList())
            {
                component.Call(methodName);
            }
        }

        private protected override void OnDestroyed()
        {
            foreach (var child in transform.children.ToList())
            {
                Destroy(child.gameObject);
            }
            foreach (var component in components.ToList())
            {
                Destroy(component);
            }
            transform.parent = null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; } = null!;

        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);

        internal void Call(string methodName) =>
            GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)
                ?.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);

        private protected override void OnDestroyed()
        {
            Call("OnDestroy");
            _ = gameObject.components.Remove(this);
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new();
        private Transform? parentTransform;

        /// <summary>
        /// A plain stored value here, so children keep their positions when a parent moves, unlike
        /// Unity's world position.
        /// </summary>
        public Vector3 position { get; set; }

        public Quaternion rotation { get; set; } = Quaternion.identity;

        public Transform? parent
        {
            get => parentTransform;
            set
            {
                _ = parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
            }
        }
    }

    public sealed class AudioSource : Component
    {
        private bool playing;
        private float startTime;

        public AudioClip? clip { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; }
        public float volume { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; }
        public float maxDistance { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float dopplerLevel { get; set; }
        public Audio.AudioMixerGroup? outputAudioMixerGroup { get; set; }

        // From Play until its clip ends; a source without a clip goes on.
        public bool isPlaying => playing && this && gameObject.activeInHierarchy && (clip == null || Time.unscaledTime < startTime + clip.length);

        public void Play()
        {
            playing = true;
            startTime = Time.unscaledTime;
        }
    }

    public sealed class AudioClip : Object
    {
        private float[] data = Array.Empty<float>();
        private int channels;
        private int frequency;

        public float length => data.Length / channels / (float)frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new() { name = name, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            data.CopyTo(this.data, offsetSamples * channels);
            return true;
        }
    }

    public enum AudioRolloffMode
    {
        Logarithmic,
        Linear,
    }

    public struct Vector3(float x, float y, float z)
    {
        public float x = x;
        public float y = y;
        public float z = z;

        public override readonly string ToString() => string.Create(CultureInfo.InvariantCulture, $"({x:0.0}, {y:0.0}, {z:0.0})");
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public static Quaternion identity => new() { w = 1f };
    }

    public static class Mathf
    {
        public const float PI = MathF.PI;

        public static float Exp(float power) => MathF.Exp(power);

        public static float Sin(float f) => MathF.Sin(f);

        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
    }

    public static class Application
    {
        // True when the process was started with -batchmode, as a dedicated server is.
        public static bool isBatchMode { get; } = Environment.GetCommandLineArgs().Contains("-batchmode");
    }

    public static class Time
    {
        public static float unscaledTime { get; private set; }

        // The host's part advances the engine's clock; delayed destroys that fall due run then.
        public static void Advance(float seconds)
        {
            unscaledTime += seconds;
            Object.DestroyDue();
        }
    }
}

namespace UnityEngine.Audio
{
    public sealed class AudioMixerGroup : Object
    {
    }
}
