// Stand-in for Unity's player services: Time, Application, PlayerPrefs (kept in a file), Debug, scenes, attributes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public enum SystemLanguage { Chinese, ChineseSimplified, ChineseTraditional, English, French, German, Japanese, Korean, Unknown }
    public enum NetworkReachability { NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }

    public static class Time
    {
        public static float deltaTime { get; private set; }
        /// <summary>
        /// This equals deltaTime, so it scales with timeScale, unlike Unity, where the unscaled
        /// delta ignores it.
        /// </summary>
        public static float unscaledDeltaTime => deltaTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float time { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }

        internal static void Advance()
        {
            // Each frame is a fixed 1/60 second times timeScale here, whereas Unity measures real
            // elapsed frame time.
            deltaTime = timeScale / 60f;
            time += deltaTime;
            frameCount++;
        }

        internal static void Reset()
        {
            deltaTime = 0f;
            time = 0f;
            frameCount = 0;
            timeScale = 1f;
        }
    }

    public static class Application
    {
        public static int targetFrameRate { get; set; } = -1;
        public static string dataPath => Path.Combine(Engine.ProjectPath, "Assets");
        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");
        public static string persistentDataPath => Engine.DataFolder;
        public static SystemLanguage systemLanguage => Engine.SystemLanguage;

        public static string version
        {
            get
            {
                var file = Path.Combine(streamingAssetsPath, "Version.csv");
                return File.Exists(file) ? File.ReadAllLines(file)[0] : "";
            }
        }

        /// <summary>
        /// This stub reads an environment variable instead of querying the device's network state.
        /// </summary>
        public static NetworkReachability internetReachability =>
            Environment.GetEnvironmentVariable("CODINGBLOCK_OFFLINE") == "1" ? NetworkReachability.NotReachable : NetworkReachability.ReachableViaLocalAreaNetwork;

        public static void OpenURL(string url)
        {
            // The URL is recorded and printed instead of opened.
            Engine.OpenedUrls.Add(url);
            Console.WriteLine("[OpenURL] " + url);
        }

        public static void Quit() => Engine.QuitRequested = true;
    }

    public static class PlayerPrefs
    {
        static Dictionary<string, JsonElement> prefs;
        static string File_ => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        static Dictionary<string, JsonElement> Prefs
        {
            get
            {
                if (prefs == null)
                {
                    prefs = File.Exists(File_)
                        ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(File_))
                        : new Dictionary<string, JsonElement>();
                }
                return prefs;
            }
        }

        internal static void Reset() => prefs = null;

        static void Set(string key, object value)
        {
            // Every setter writes the file at once, while Unity defers writing until Save or quit.
            Prefs[key] = JsonSerializer.SerializeToElement(value);
            Save();
        }

        public static void Save() => File.WriteAllText(File_, JsonSerializer.Serialize(Prefs));
        public static bool HasKey(string key) => Prefs.ContainsKey(key);
        public static void SetInt(string key, int value) => Set(key, value);
        public static void SetFloat(string key, float value) => Set(key, value);
        public static void SetString(string key, string value) => Set(key, value);
        /// <summary>
        /// Any stored number counts for GetInt and GetFloat here, so an int key can be read as a
        /// float and a float key can be read as an int (truncated), while Unity keeps the two types
        /// apart.
        /// </summary>
        public static int GetInt(string key, int def = 0) => Prefs.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.Number ? (int)v.GetDouble() : def;
        public static float GetFloat(string key, float def = 0f) => Prefs.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetSingle() : def;
        public static string GetString(string key, string def = "") => Prefs.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : def;

        public static void DeleteKey(string key)
        {
            Prefs.Remove(key);
            Save();
        }

        public static void DeleteAll()
        {
            Prefs.Clear();
            Save();
        }
    }

    public static class Debug
    {
        /// <summary>Debug.Log lines are printed only when this is set (warnings and errors always are).</summary>
        public static bool Verbose = Environment.GetEnvironmentVariable("CODINGBLOCK_LOG") == "1";

        public static void Log(object message)
        {
            if (Verbose) Console.Error.WriteLine("[Log] " + message);
        }

        public static void LogWarning(object message) => Console.Error.WriteLine("[Warning] " + message);
        public static void LogError(object message) => Console.Error.WriteLine("[Error] " + message);
        public static void LogException(Exception e) => LogError(e);
    }

    #region Attributes

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HideInInspector : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class TooltipAttribute : Attribute
    {
        public TooltipAttribute(string tooltip)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class RangeAttribute : Attribute
    {
        /// <summary>
        /// This stub discards min and max, which Unity's RangeAttribute keeps as public fields.
        /// </summary>
        public RangeAttribute(float min, float max)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class MinAttribute : Attribute
    {
        public MinAttribute(float min)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class SpaceAttribute : Attribute
    {
        public SpaceAttribute(float height = 8f)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DisallowMultipleComponent : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class RequireComponent : Attribute
    {
        public RequireComponent(Type type)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DefaultExecutionOrder : Attribute
    {
        public readonly int order;

        public DefaultExecutionOrder(int order)
        {
            this.order = order;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ExecuteInEditMode : Attribute
    {
    }

    #endregion
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        static Scene active;

        public static event Events.UnityAction<Scene, Scene> activeSceneChanged;

        public static Scene GetActiveScene() => active;

        public static void LoadScene(string sceneName) => Engine.LoadScene(sceneName);

        internal static void SetActive(string name) => active = new Scene { name = name };

        internal static void RaiseChanged(Scene old, Scene now) => activeSceneChanged?.Invoke(old, now);

        internal static void Reset()
        {
            activeSceneChanged = null;
            active = default;
        }

        /// <summary>Host call: names the scene whose objects the host builds first (the one Unity would start with).</summary>
        public static void SetStartScene(string name) => SetActive(name);
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat
    {
        None,
    }
}
