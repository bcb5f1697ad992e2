// Stand-in for the Unity engine (not Unity itself): its static services, with only the members that
// src/PlayerMovement.cs calls, and EngineLoop, the host side that Unity's player loop would be.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum KeyCode
    {
        Escape, A, C, D, E, Q, S, W, X, Z
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    /// <summary>The audio clock; no device plays, so it runs with the frames.</summary>
    public static class AudioSettings
    {
        public static double dspTime { get; internal set; }
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
    }

    public static class Application
    {
        public static string streamingAssetsPath => Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
        public static string persistentDataPath => AppContext.BaseDirectory;
    }

    /// <summary>Kept in memory for the run.</summary>
    public static class PlayerPrefs
    {
        static readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public static int GetInt(string key, int defaultValue = 0) => values.GetValueOrDefault(key) is int value ? value : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) => values.GetValueOrDefault(key) is float value ? value : defaultValue;
        public static void SetInt(string key, int value) => values[key] = value;
        public static void SetFloat(string key, float value) => values[key] = value;
        public static void DeleteAll() => values.Clear();

        public static void Save()
        {
        }
    }

    /// <summary>Hands on to System.Text.Json: public fields by their names, and no constructor is called.</summary>
    public static class JsonUtility
    {
        static readonly JsonSerializerOptions options = new JsonSerializerOptions
        {
            IncludeFields = true,
            TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { CreateUninitialized } },
        };

        static void CreateUninitialized(JsonTypeInfo info)
        {
            if (info.Kind == JsonTypeInfoKind.Object && info.CreateObject == null)
            {
                info.CreateObject = () => RuntimeHelpers.GetUninitializedObject(info.Type);
            }
        }

        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, options);

        public static string ToJson(object obj, bool prettyPrint) =>
            JsonSerializer.Serialize(obj, obj.GetType(), new JsonSerializerOptions(options) { WriteIndented = prettyPrint });
    }

    /// <summary>
    /// The host side: a new scene, then one frame at a time Start (once) and Update of each behaviour,
    /// then the coroutines that are due, then the clocks move on by one frame at 60 frames a second.
    /// </summary>
    public static class EngineLoop
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static int frame;

        public static void NewScene(string name)
        {
            objects.Clear();
            coroutines.Clear();
            frame = 0;
            Time.time = 0f;
            Time.deltaTime = 1f / 60f;
            AudioSettings.dspTime = 0;
            SceneManager.activeScene = name;
            SceneManager.sceneToLoad = null;
        }

        public static void Frame(params KeyCode[] keysDown)
        {
            Input.down.Clear();
            Input.down.UnionWith(keysDown);
            foreach (MonoBehaviour behaviour in objects.SelectMany(o => o.components).OfType<MonoBehaviour>().ToArray())
            {
                if (!behaviour.started)
                {
                    behaviour.started = true;
                    Call(behaviour, "Start");
                }
                Call(behaviour, "Update");
            }
            foreach (Coroutine coroutine in coroutines.ToArray())
            {
                if (coroutine.Due && !coroutine.Step())
                {
                    coroutines.Remove(coroutine);
                }
            }
            frame++;
            Time.time += Time.deltaTime;
            AudioSettings.dspTime += Time.deltaTime;
        }

        static void Call(MonoBehaviour behaviour, string method) =>
            behaviour.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(behaviour, BindingFlags.DoNotWrapExceptions, null, null, null);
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
        internal static string activeScene;

        /// <summary>The scene the level asked for; the host ends the level on it.</summary>
        public static string sceneToLoad { get; internal set; }

        public static void LoadScene(string sceneName) => sceneToLoad = sceneName;

        public static Scene GetActiveScene() => new Scene { name = activeScene };
    }
}

namespace UnityEngine.UI
{
    // PlayerMovement.cs names this namespace and uses nothing from it.
    internal class Placeholder
    {
    }
}

namespace UnityEngine.Rendering
{
    // PlayerMovement.cs names this namespace and uses nothing from it.
    internal class Placeholder
    {
    }
}
