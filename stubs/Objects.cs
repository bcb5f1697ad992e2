// Stand-in for the Unity engine (not Unity itself): the scene's objects and components, with only the
// members that src/PlayerMovement.cs calls and the few that the host side needs.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        public string name;

        /// <summary>Copies the object with its components; a copied Renderer gets its own Material.</summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject copy = new GameObject(original.name + "(Clone)");
            foreach (Component component in original.components.Skip(1)) // the copy has a Transform of its own
            {
                copy.components.Add(component.Copy(copy));
            }
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            return copy;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; }

        /// <summary>A new object belongs to the current scene, as in Unity.</summary>
        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            EngineLoop.objects.Add(this);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public static GameObject Find(string name) => EngineLoop.objects.Find(o => o.name == name);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        /// <summary>The components of this object and of all its children.</summary>
        public T[] GetComponentsInChildren<T>() =>
            gameObject.components.OfType<T>().Concat(transform.children.SelectMany(c => c.GetComponentsInChildren<T>())).ToArray();

        internal virtual Component Copy(GameObject owner)
        {
            Component copy = (Component)MemberwiseClone();
            copy.gameObject = owner;
            return copy;
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public Vector3 localScale = new Vector3(1, 1, 1);
        public Vector3 forward => rotation * new Vector3(0, 0, 1);

        public void SetParent(Transform parent) => parent.children.Add(this);

        public Transform Find(string name) => children.Find(c => c.gameObject.name == name);

        public IEnumerator GetEnumerator() => children.GetEnumerator();
    }

    public class MonoBehaviour : Component
    {
        internal bool started;

        /// <summary>Runs the routine at once up to its first yield; EngineLoop resumes it from then on.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(routine);
            if (coroutine.Step())
            {
                EngineLoop.coroutines.Add(coroutine);
            }
            return coroutine;
        }

        public void StopCoroutine(Coroutine coroutine) => EngineLoop.coroutines.Remove(coroutine);
    }

    public class Coroutine
    {
        readonly IEnumerator routine;
        int frame;
        float resumeAt;

        internal Coroutine(IEnumerator routine)
        {
            this.routine = routine;
        }

        internal bool Due => EngineLoop.frame > frame && Time.time >= resumeAt;

        /// <summary>Runs to the next yield; false once the routine has ended.</summary>
        internal bool Step()
        {
            if (!routine.MoveNext())
            {
                return false;
            }
            frame = EngineLoop.frame;
            resumeAt = routine.Current is WaitForSeconds wait ? Time.time + wait.seconds : 0f;
            return true;
        }
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material material = new Material(new Dictionary<string, object> { ["_Color"] = new Color(1, 1, 1, 1) });

        internal override Component Copy(GameObject owner)
        {
            Renderer copy = (Renderer)base.Copy(owner);
            copy.material = new Material(new Dictionary<string, object>(material.properties));
            return copy;
        }
    }

    /// <summary>Keeps the shader properties it is given; nothing is drawn (a renderer is not rebuilt).</summary>
    public class Material
    {
        internal readonly Dictionary<string, object> properties;

        internal Material(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        public Color color
        {
            get => (Color)properties["_Color"];
            set => properties["_Color"] = value;
        }

        public void SetColor(string name, Color value) => properties[name] = value;

        public void SetFloat(string name, float value) => properties[name] = value;

        public float GetFloat(string name) => (float)properties[name];
    }

    /// <summary>No animation is played; the animator keeps the triggers that are set and not yet reset.</summary>
    public class Animator : Component
    {
        readonly HashSet<string> triggers = new HashSet<string>();

        public AnimatorControllerParameter[] parameters =>
            triggers.Select(t => new AnimatorControllerParameter { name = t, type = AnimatorControllerParameterType.Trigger }).ToArray();

        public void SetTrigger(string name) => triggers.Add(name);

        public void ResetTrigger(string name) => triggers.Remove(name);

        public void SetFloat(string name, float value)
        {
        }
    }

    public class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
    }

    public enum AnimatorControllerParameterType
    {
        Trigger
    }

    /// <summary>A clip carries only its name: no sound is decoded.</summary>
    public class AudioClip : Object
    {
    }

    /// <summary>Makes no sound (audio output is a device); it remembers what it last played, and when.</summary>
    public class AudioSource : Component
    {
        public AudioClip clip;
        public float volume = 1f;
        public float pitch = 1f;
        public AudioClip played { get; private set; }
        public double playTime { get; private set; }

        public void Play() => PlayScheduled(AudioSettings.dspTime);

        public void PlayScheduled(double time)
        {
            played = clip;
            playTime = time;
        }
    }

    public static class Resources
    {
        public static T Load<T>(string path) where T : Object, new() => new T { name = path };
    }
}

namespace TMPro
{
    public class TextMeshPro : UnityEngine.Component
    {
        public string text;
        public UnityEngine.Color color = new UnityEngine.Color(1, 1, 1, 1);
    }
}
