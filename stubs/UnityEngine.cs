// A plain stand-in for the Unity engine (UnityEngine, UnityEngine.UI, UnityEngine.SceneManagement):
// only the members the game's scripts call, plus the host's part in Engine. It runs the scripts'
// lifecycle, frames, coroutines, a simple 2D physics step and scene loading; it renders nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.UI;

namespace UnityEngine
{
    /// <summary>
    /// The host's part: scene builders, one frame at a time and the mouse button.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<Component> components = new List<Component>();
        internal static readonly List<GameObject> doomed = new List<GameObject>();
        static readonly Dictionary<int, Action> scenes = new Dictionary<int, Action>();
        static readonly List<(MonoBehaviour owner, IEnumerator body, double until)> routines = new List<(MonoBehaviour, IEnumerator, double)>();
        static double clock;
        static HashSet<(BoxCollider2D, BoxCollider2D)> touching = new HashSet<(BoxCollider2D, BoxCollider2D)>();
        static bool building;

        public static bool mouseHeld;

        public static void AddScene(int buildIndex, Action build) => scenes[buildIndex] = build;

        internal static void Load(int buildIndex)
        {
            foreach (Component c in components) c.destroyed = c.gameObject.destroyed = true;
            components.Clear();
            doomed.Clear();
            routines.Clear();
            touching.Clear();
            DG.Tweening.ShortcutExtensions.running.Clear();

            building = true;
            scenes[buildIndex]();
            building = false;
            // This stub sends Awake to every behaviour, active or not; Unity sends it to a
            // behaviour on an inactive GameObject only when that object is first activated.
            foreach (MonoBehaviour b in components.OfType<MonoBehaviour>().ToArray()) Send(b, "Awake");
        }

        internal static void Added(Component c)
        {
            components.Add(c);
            if (c is MonoBehaviour b && !building) Send(b, "Awake");
        }

        /// <summary>
        /// Start for new behaviours, physics, Update, coroutines, tweens, then the destroys.
        /// </summary>
        public static void Frame()
        {
            foreach (MonoBehaviour b in Behaviours().Where(b => !b.started))
            {
                b.started = true;
                Send(b, "Start");
            }

            float dt = Time.deltaTime;
            clock += dt;
            Physics(dt);
            foreach (MonoBehaviour b in Behaviours()) Send(b, "Update");

            // At time scale 0 this stub resumes no coroutine at all. Unity still resumes
            // coroutines that yield null every frame and holds back only WaitForSeconds.
            if (dt > 0)
            {
                // Coroutines are dropped here only when their owner is destroyed; Unity also stops
                // them when the owner's GameObject is deactivated.
                routines.RemoveAll(r => r.owner.destroyed);
                foreach (var r in routines.Where(r => r.until <= clock + 1e-4).ToArray())
                {
                    routines.Remove(r);
                    Resume(r.owner, r.body);
                }
                DG.Tweening.ShortcutExtensions.Step(dt);
            }

            foreach (GameObject g in doomed.ToArray()) Kill(g);
            doomed.Clear();
        }

        static MonoBehaviour[] Behaviours() =>
            components.OfType<MonoBehaviour>().Where(b => b.enabled && !b.destroyed && b.gameObject.activeInHierarchy).ToArray();

        internal static void Resume(MonoBehaviour owner, IEnumerator body)
        {
            if (body.MoveNext()) routines.Add((owner, body, clock + ((body.Current as WaitForSeconds)?.seconds ?? 0)));
        }

        static void Send(MonoBehaviour b, string message, params object[] args) =>
            b.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(b, BindingFlags.DoNotWrapExceptions, null, args, null);

        static void Kill(GameObject g)
        {
            if (g.destroyed) return;
            foreach (Transform child in g.transform.children.ToArray()) Kill(child.gameObject);
            g.transform.parent = null;
            g.destroyed = true;
            foreach (Component c in g.components)
            {
                c.destroyed = true;
                components.Remove(c);
            }
        }

        static void Physics(float dt)
        {
            foreach (Rigidbody2D rb in components.OfType<Rigidbody2D>().Where(Moves).ToArray())
            {
                float damping = 1 / (1 + rb.drag * dt);
                rb.velocity = new Vector2(rb.velocity.x * damping, (rb.velocity.y - 9.81f * rb.gravityScale * dt) * damping);
                if ((rb.constraints & RigidbodyConstraints2D.FreezePositionX) != 0) rb.velocity.x = 0;
                rb.transform.position += new Vector3(rb.velocity.x * dt, rb.velocity.y * dt, 0);
            }

            BoxCollider2D[] boxes = components.OfType<BoxCollider2D>().Where(b => b.enabled && b.gameObject.activeInHierarchy).ToArray();
            var now = new HashSet<(BoxCollider2D, BoxCollider2D)>();
            for (int i = 0; i < boxes.Length; i++)
            {
                for (int j = i + 1; j < boxes.Length; j++)
                {
                    BoxCollider2D a = boxes[i], b = boxes[j];
                    Vector3 pa = a.transform.position, pb = b.transform.position;
                    if (!Moves(a.GetComponent<Rigidbody2D>()) && !Moves(b.GetComponent<Rigidbody2D>())) continue;
                    if (Math.Abs(pa.x - pb.x) * 2 >= a.size.x + b.size.x || Math.Abs(pa.y - pb.y) * 2 >= a.size.y + b.size.y) continue;
                    now.Add((a, b));
                    if (touching.Contains((a, b))) continue;
                    Hit(a, b);
                    Hit(b, a);
                }
            }
            touching = now;
        }

        static bool Moves(Rigidbody2D rb) => !(rb is null) && rb.simulated && rb.gameObject.activeInHierarchy;

        static void Hit(BoxCollider2D self, BoxCollider2D other)
        {
            foreach (MonoBehaviour b in self.gameObject.components.OfType<MonoBehaviour>().ToArray())
                Send(b, "OnCollisionEnter2D", new Collision2D { collider = other });
        }
    }

    public class Object
    {
        internal bool destroyed;

        public virtual string name { get; set; }

        /// <summary>
        /// Destroys the object and its children at the end of the frame.
        /// </summary>
        public static void Destroy(Object obj) => Engine.doomed.Add((GameObject)obj);

        static bool Gone(Object o) => o is null || o.destroyed;

        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || Gone(a) && Gone(b);

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => base.Equals(other);

        public override int GetHashCode() => base.GetHashCode();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public GameObject gameObject => this;
        public bool activeInHierarchy => activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Creates the object with the given components; a RectTransform makes it a UI object.
        /// </summary>
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Add(transform);
            foreach (Type type in components.Where(t => t != typeof(RectTransform))) Add((Component)Activator.CreateInstance(type));
        }

        Component Add(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            Engine.Added(c);
            return c;
        }

        public T AddComponent<T>() where T : Component, new() => (T)Add(new T());

        /// <summary>
        /// Only flips the flag: unlike Unity, this stub sends no OnEnable or OnDisable.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>() =>
            components.OfType<T>().Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>())).ToArray();

        public static GameObject Find(string name) =>
            Engine.components.OfType<Transform>().Select(t => t.gameObject).FirstOrDefault(g => g.name == name && g.activeInHierarchy);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>() => gameObject.GetComponentsInChildren<T>().FirstOrDefault();
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        public void StartCoroutine(IEnumerator routine) => Engine.Resume(this, routine);
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;
        Vector3 localPosition;

        /// <summary>
        /// The turn about Z in degrees, unwrapped; a Rigidbody2D's rotation is this angle.
        /// </summary>
        internal float angle;

        public Vector3 localScale = new Vector3(1, 1, 1);

        public Vector3 position
        {
            // World position is the parent's position plus the local offset; unlike Unity, this
            // stub does not apply the parent's rotation or scale.
            get => parentTransform is null ? localPosition : parentTransform.position + localPosition;
            set => localPosition = parentTransform is null ? value : value - parentTransform.position;
        }

        public Transform parent
        {
            get => parentTransform;
            set
            {
                Vector3 keep = position;
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
                position = keep;
            }
        }

        float radians => angle * (float)Math.PI / 180;
        public Quaternion localRotation => new Quaternion(0, 0, (float)Math.Sin(radians / 2), (float)Math.Cos(radians / 2));
        public Vector3 localEulerAngles => new Vector3(0, 0, (angle % 360 + 360) % 360);
        public Vector3 right => new Vector3((float)Math.Cos(radians), (float)Math.Sin(radians), 0);
        public Vector3 up => new Vector3(-(float)Math.Sin(radians), (float)Math.Cos(radians), 0);

        public Transform GetChild(int index) => children[index];

        public void Translate(Vector3 translation) => position += right * translation.x + up * translation.y + new Vector3(0, 0, translation.z);
    }

    public class RectTransform : Transform
    {
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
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

        public static Vector3 right => new Vector3(1, 0, 0);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        /// <summary>
        /// Every turn in this game is about Z, so only z is worked out, in [0, 360).
        /// </summary>
        public Vector3 eulerAngles => new Vector3(0, 0, ((float)(Math.Atan2(z, w) * 360 / Math.PI) + 360) % 360);
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color red => new Color(1, 0, 0);
        public static Color green => new Color(0, 1, 0);
    }

    public static class Mathf
    {
        public static float Abs(float f) => Math.Abs(f);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
    }

    public static class Random
    {
        /// <summary>
        /// A fixed seed, so every run draws the same numbers, unlike Unity, whose generator starts
        /// from a different seed each run.
        /// </summary>
        static readonly System.Random generator = new System.Random(2019);

        public static float Range(float min, float max) => min + (float)generator.NextDouble() * (max - min);
    }

    public static class Time
    {
        public static float timeScale = 1;
        /// <summary>
        /// A fixed 1/60 second per frame times the time scale; Unity measures the real time each
        /// frame took.
        /// </summary>
        public static float deltaTime => timeScale / 60f;
    }

    public static class Input
    {
        /// <summary>
        /// Only the left button can be down in this stub; Unity also reports the right and middle
        /// buttons.
        /// </summary>
        public static bool GetMouseButton(int button) => button == 0 && Engine.mouseHeld;
    }

    /// <summary>
    /// Kept in memory; Save writes them to a file in the working directory, read at the next start.
    /// </summary>
    public static class PlayerPrefs
    {
        const string file = "playerprefs.txt";
        static readonly Dictionary<string, float> values = File.Exists(file)
            ? File.ReadAllLines(file).Select(l => l.Split('=')).ToDictionary(p => p[0], p => float.Parse(p[1], CultureInfo.InvariantCulture))
            : new Dictionary<string, float>();

        public static bool HasKey(string key) => values.ContainsKey(key);
        public static float GetFloat(string key) => values.TryGetValue(key, out float v) ? v : 0;
        public static void SetFloat(string key, float value) => values[key] = value;
        public static void Save() => File.WriteAllLines(file, values.Select(p => p.Key + "=" + p.Value.ToString("R", CultureInfo.InvariantCulture)));
    }

    public static class Debug
    {
        public static void Log(object message) => Console.Error.WriteLine(message);
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public class RangeAttribute : Attribute
    {
        public RangeAttribute(float min, float max) { }
    }

    public class HideInInspector : Attribute
    {
    }

    [Flags]
    public enum RigidbodyConstraints2D
    {
        FreezePositionX = 1,
        FreezeRotation = 4
    }

    public class Rigidbody2D : Component
    {
        public Vector2 velocity;
        public float gravityScale = 1;
        public float drag;
        public bool simulated = true;
        public RigidbodyConstraints2D constraints;

        public float rotation { get => transform.angle; set => transform.angle = value; }
    }

    public class BoxCollider2D : Behaviour
    {
        public Vector2 size = new Vector2(1, 1);
    }

    public class Collision2D
    {
        public BoxCollider2D collider;
    }

    public class TextMesh : Component
    {
        public string text;
    }

    public class TrailRenderer : Component
    {
        public bool emitting;
    }

    public class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; }
        public int particleCount { get; private set; }

        public void Play() => isPlaying = true;
        public void Emit(int count) => particleCount += count;
    }

    public class SpriteRenderer : Component
    {
        public Color color = new Color(1, 1, 1);
    }

    public class AudioClip : Object
    {
    }

    /// <summary>
    /// Play prints one line with the clip's name and pitch.
    /// </summary>
    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1;
        public float pitch = 1;
        public bool loop;

        public void Play() => Console.WriteLine("sound " + clip.name + " pitch " + pitch + (loop ? " loop" : ""));
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color = new Color(1, 1, 1);
    }

    public class Text : Graphic
    {
        public string text = "";
    }

    public class Image : Graphic
    {
        public float fillAmount = 1;
    }

    public class Button : Behaviour
    {
        public readonly ButtonClickedEvent onClick = new ButtonClickedEvent();

        public class ButtonClickedEvent
        {
            readonly List<Action> listeners = new List<Action>();

            public void AddListener(Action call) => listeners.Add(call);
            public void Invoke() => listeners.ToList().ForEach(call => call());
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        /// <summary>
        /// Loads at once and destroys the current scene's objects during the call; Unity completes
        /// a LoadScene on the next frame.
        /// </summary>
        public static void LoadScene(int sceneBuildIndex) => Engine.Load(sceneBuildIndex);
    }
}
