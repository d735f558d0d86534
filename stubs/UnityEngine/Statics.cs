// Stand-in for the Unity engine: Debug, Input, Time, Screen, Resources, Application, attributes and small interfaces.
using System;
using System.IO;

namespace UnityEngine
{
    public static class Debug
    {
        /// <summary>
        /// Always true here; in Unity it is false in a release player and true only in the Editor
        /// and in development builds.
        /// </summary>
        public static bool isDebugBuild => true;

        public static void Log(object message) => Console.Out.WriteLine(message);

        public static void LogWarning(object message) => Console.Out.WriteLine(message);

        public static void LogError(object message) => Console.Error.WriteLine(message);

        public static void LogFormat(string format, params object[] args) => Console.Out.WriteLine(format, args);
    }

    // nothing is ever pressed
    public static class Input
    {
        public static Vector3 mousePosition => Vector3.zero;

        public static bool GetKey(KeyCode key) => false;

        public static bool GetKeyDown(KeyCode key) => false;

        public static bool GetMouseButtonUp(int button) => false;

        public static bool GetMouseButtonDown(int button) => false;

        public static float GetAxis(string axisName) => 0f;
    }

    public enum KeyCode
    {
        Space = 32,
        Alpha1 = 49,
        Alpha2 = 50,
        Alpha3 = 51,
        Keypad1 = 257,
        Keypad2 = 258,
        Keypad3 = 259,
        F2 = 283,
        LeftControl = 306,
        Escape = 27
    }

    // the game clock: advanced by Engine.RunFrame in fixed steps, so runs repeat
    public static class Time
    {
        internal static double clock;

        public static float deltaTime { get; private set; }
        public static float fixedTime => (float)clock;
        public static float fixedUnscaledTime => (float)clock;
        /// <summary>
        /// Follows the stepped game clock instead of wall time, unlike Unity, so it moves only when
        /// the engine advances a frame.
        /// </summary>
        public static float realtimeSinceStartup => (float)clock;

        internal static void Advance(float step)
        {
            deltaTime = step;
            clock += step;
        }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed size; Unity reports the actual window or display resolution.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Resources
    {
        // Assets/Resources/<path>.txt next to the running assemblies
        public static T Load<T>(string path) where T : Object
        {
            var file = Path.Combine(AppContext.BaseDirectory, "Assets", "Resources", path + ".txt");
            // Loads only text assets read from .txt files and gives null for every other type,
            // whereas Unity's Resources.Load can load any asset type.
            return typeof(T).IsAssignableFrom(typeof(TextAsset)) && File.Exists(file) ? (T)(Object)new TextAsset(File.ReadAllText(file)) : null;
        }
    }

    public static class Application
    {
        public static string persistentDataPath
        {
            get
            {
                var path = Path.Combine(Path.GetTempPath(), "UnityEngineStandIn", "persistentData");
                Directory.CreateDirectory(path);
                return path;
            }
        }
    }

    public interface ISerializationCallbackReceiver
    {
        void OnBeforeSerialize();
        void OnAfterDeserialize();
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        internal Type m_Type0;
        internal Type m_Type1;

        public RequireComponent(Type requiredComponent)
        {
            m_Type0 = requiredComponent;
        }

        public RequireComponent(Type requiredComponent, Type requiredComponent2)
        {
            m_Type0 = requiredComponent;
            m_Type1 = requiredComponent2;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class SelectionBaseAttribute : Attribute
    {
    }
}
