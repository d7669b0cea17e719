// Stand-in for the Unity engine: its object model (objects, GameObjects, components, transforms),
// time and coroutines, the active scene, events, audio, colliders and math. Not Unity: only the members
// that Turn Off Landmines, its example and its tests call, doing the work their results depend on.
// Prefabs are kept inactive here so that scene queries skip them; Instantiate makes an active copy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int _lastInstanceId;
        private int _instanceId = ++_lastInstanceId;
        private bool _destroyed;

        public string name { get; set; } = string.Empty;

        public int GetInstanceID() => _instanceId;

        private static bool IsNull(Object obj) => ReferenceEquals(obj, null) || obj._destroyed;

        public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object obj ? this == obj : other == null && IsNull(this);

        public override int GetHashCode() => _instanceId;

        public static void Destroy(Object obj, float t = 0f)
        {
            if (t > 0f) Coroutine.Start(null, DestroyLater(obj, t));
            else if (!IsNull(obj)) obj.DestroyNow();
        }

        private static IEnumerator DestroyLater(Object obj, float t)
        {
            yield return new WaitForSecondsRealtime(t);
            Destroy(obj);
        }

        internal virtual void DestroyNow() => _destroyed = true;

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            IEnumerable<GameObject> active = GameObject.Live.Where(o => o.activeInHierarchy).ToList();
            return typeof(T) == typeof(GameObject)
                ? active.Cast<T>().ToArray()
                : active.SelectMany(o => o.Components).OfType<T>().ToArray();
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            var source = original as GameObject ?? throw new NotSupportedException("The stand-in instantiates GameObjects only.");
            var copy = new GameObject(source.name + "(Clone)") { layer = source.layer, tag = source.tag };
            copy.transform.localPosition = source.transform.localPosition;
            // Only the root's own components are copied, member by member, so children are not
            // cloned and a list or event field stays shared with the original, while Unity copies
            // the whole hierarchy with its own serialized data.
            var components = source.Components.Where(c => !(c is Transform))
                .Select(c => copy.Attach((Component)c.CloneAsNew())).ToList();
            foreach (Component component in components) component.Call("Awake");
            return (T)(Object)copy;
        }

        private Object CloneAsNew()
        {
            var clone = (Object)MemberwiseClone();
            clone._instanceId = ++_lastInstanceId;
            return clone;
        }

        internal void Call(string method) =>
            GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(this, null);
    }

    public class ScriptableObject : Object { }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            Live.Add(this);
            transform = (Transform)Attach(new Transform());
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Changing the active state runs no Awake, OnEnable or OnDisable in this stub, unlike
        /// Unity.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component
        {
            var component = (T)Attach((Component)Activator.CreateInstance(typeof(T), true));
            // Awake runs here even on an inactive GameObject, while Unity defers it until the
            // object is first active.
            component.Call("Awake");
            return component;
        }

        internal Component Attach(Component component)
        {
            component.gameObject = this;
            Components.Add(component);
            return component;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        internal IEnumerable<GameObject> SelfAndChildren(bool includeInactive) =>
            includeInactive || activeInHierarchy
                ? new[] { this }.Concat(transform.Children.SelectMany(c => c.gameObject.SelfAndChildren(includeInactive)))
                : Enumerable.Empty<GameObject>();

        internal override void DestroyNow()
        {
            base.DestroyNow();
            foreach (Transform child in transform.Children.ToList()) child.gameObject.DestroyNow();
            foreach (Component component in Components.ToList()) component.DestroyNow();
            transform.SetParent(null, true);
            Live.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            gameObject.SelfAndChildren(includeInactive).SelectMany(o => o.Components).OfType<T>().ToArray();

        internal override void DestroyNow()
        {
            base.DestroyNow();
            gameObject.Components.Remove(this);
            Call("OnDestroy");
        }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();

        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }

        public Vector3 position
        {
            // The world position here is the plain sum of parent offsets, with no rotation or
            // scale, which Unity's transform applies.
            get => parent == null ? localPosition : parent.position + localPosition;
            set => localPosition = parent == null ? value : value - parent.position;
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 world = position;
            parent?.Children.Remove(this);
            parent = newParent;
            newParent?.Children.Add(this);
            if (worldPositionStays) position = world;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => Coroutine.Start(this, routine);

        public void StopCoroutine(Coroutine routine) => routine.Stopped = true;
    }

    public sealed class Coroutine
    {
        private static readonly List<Coroutine> Running = new List<Coroutine>();
        private readonly MonoBehaviour _owner;
        private readonly IEnumerator _routine;
        private float _resumeAt;
        internal bool Stopped;

        private Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            _owner = owner;
            _routine = routine;
        }

        // Like Unity, the routine runs at once up to its first yield.
        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine(owner, routine);
            if (coroutine.Step()) Running.Add(coroutine);
            return coroutine;
        }

        private bool Step()
        {
            // A routine stops here only when it is stopped or its owner is destroyed, while Unity
            // also stops a behaviour's coroutines when its GameObject is deactivated.
            if (Stopped || (!ReferenceEquals(_owner, null) && _owner == null)) return false;
            if (Time.unscaledTime < _resumeAt) return true;
            if (!_routine.MoveNext()) return false;
            // Any yielded value but WaitForSecondsRealtime, even another Coroutine, resumes the
            // routine on the next frame here, whereas Unity waits for a yielded Coroutine to
            // finish.
            _resumeAt = Time.unscaledTime + (_routine.Current is WaitForSecondsRealtime wait ? wait.waitTime : 0f);
            return true;
        }

        internal static void RunFrame()
        {
            foreach (Coroutine coroutine in Running.ToList())
                if (!coroutine.Step()) Running.Remove(coroutine);
        }
    }

    public sealed class WaitForSecondsRealtime
    {
        public WaitForSecondsRealtime(float time) => waitTime = time;
        public float waitTime { get; set; }
    }

    public static class Time
    {
        // The stand-in's frame length: 50 frames a second.
        private const double FrameSeconds = 0.02;
        private static long _frames;

        public static float unscaledTime => (float)(_frames * FrameSeconds);

        // Stand-in only: runs the game loop for that long, frame by frame (coroutines and delayed destroys).
        public static void Advance(float seconds)
        {
            for (long end = _frames + (long)Math.Ceiling(seconds / FrameSeconds - 1e-6); _frames < end;)
            {
                _frames++;
                Coroutine.RunFrame();
            }
        }
    }

    public sealed class Sprite : Object { }

    public sealed class AudioClip : Object
    {
        private float[] _samples;
        private int _frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, _samples = new float[lengthSamples * channels], _frequency = frequency };

        public float length => _samples.Length / (float)_frequency;

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, _samples, offsetSamples, Math.Min(data.Length, _samples.Length - offsetSamples));
            return true;
        }
    }

    public enum AudioRolloffMode { Logarithmic }

    public sealed class AudioSource : Behaviour
    {
        private float _startedAt = float.NegativeInfinity;

        public AudioClip clip { get; set; }
        /// <summary>
        /// Every property starts at zero or false here, while a new Unity AudioSource has
        /// playOnAwake on, volume, pitch, doppler level and min distance at 1, and max distance at
        /// 500.
        /// </summary>
        public bool playOnAwake { get; set; }
        public bool loop { get; set; }
        public float volume { get; set; }
        public float pitch { get; set; }
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; }
        public float maxDistance { get; set; }
        public bool isPlaying => clip != null && Time.unscaledTime < _startedAt + clip.length;

        public void Play()
        {
            _startedAt = Time.unscaledTime;
            Console.WriteLine($"[Sound] {clip.name} ({clip.length.ToString("0.00", CultureInfo.InvariantCulture)} s) plays at {transform.position}");
        }

        public void Stop() => _startedAt = float.NegativeInfinity;
    }

    public sealed class Animator : Behaviour { }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
    }

    public sealed class SphereCollider : Collider
    {
        public float radius { get; set; }
    }

    public static class LayerMask
    {
        // Unity's built-in layers, then the one layer this project defines.
        private static readonly string[] Layers = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "InteractableObject" };

        public static int NameToLayer(string layerName) => Array.IndexOf(Layers, layerName);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;

        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Abs(float f) => Math.Abs(f);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
    }

    public static class Random
    {
        private static readonly System.Random Generator = new System.Random();

        public static float Range(float minInclusive, float maxInclusive) =>
            minInclusive + (float)Generator.NextDouble() * (maxInclusive - minInclusive);
    }

    public struct Keyframe
    {
        public Keyframe(float time, float value)
        {
            this.time = time;
            this.value = value;
        }

        public float time { get; }
        public float value { get; }
    }

    // Evaluated linearly between its keys, and flat beyond them.
    public sealed class AnimationCurve
    {
        private readonly Keyframe[] _keys;

        public AnimationCurve(params Keyframe[] keys) => _keys = keys.OrderBy(k => k.time).ToArray();

        /// <summary>
        /// Unity interpolates between keys along their tangents, so its values between keys can
        /// differ from these straight-line ones.
        /// </summary>
        public float Evaluate(float time)
        {
            if (_keys.Length == 0) return 0f;
            if (time <= _keys[0].time) return _keys[0].value;
            for (int i = 1; i < _keys.Length; i++)
            {
                Keyframe a = _keys[i - 1], b = _keys[i];
                if (time <= b.time) return a.value + (b.value - a.value) * (time - a.time) / (b.time - a.time);
            }
            return _keys[_keys.Length - 1].value;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        private static Scene _active = new Scene { name = "SampleScene" };

        public static Scene GetActiveScene() => _active;

        // Destroys every object of the scene before, as loading a single scene does.
        public static void LoadScene(string sceneName)
        {
            // The old objects go at once here, while Unity completes LoadScene in the next frame
            // and keeps objects marked DontDestroyOnLoad.
            foreach (GameObject root in GameObject.Live.Where(o => o.transform.parent == null).ToList()) Object.Destroy(root);
            _active = new Scene { name = sceneName };
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> _listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => _listeners.Add(call);

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> listener in _listeners.ToList()) listener(arg0);
        }
    }
}
