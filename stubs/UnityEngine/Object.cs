// Stand-in for Unity: the engine's base objects, log, application paths and platform, and the
// editor menu attribute, with only the members this project calls.
using System;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }

        public static Object Instantiate(Object original)
        {
            if (original is GameObject)
            {
                return new GameObject(original.name + "(Clone)");
            }
            return (Object)original.MemberwiseClone();
        }
    }

    public class ScriptableObject : Object
    {
    }

    public class Sprite : Object
    {
        protected Sprite()
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CreateAssetMenuAttribute : Attribute
    {
        public string fileName { get; set; }
        public string menuName { get; set; }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogError(object message)
        {
            Console.Error.WriteLine(message);
        }
    }

    public enum RuntimePlatform
    {
        LinuxPlayer = 13,
        Android = 11,
    }

    /// <summary>
    /// Settable here, so a run points the engine's folders at its own.
    /// </summary>
    public static class Application
    {
        public static string persistentDataPath { get; set; }
        public static string streamingAssetsPath { get; set; }
        public static string dataPath { get; set; }
        public static RuntimePlatform platform { get; set; } = RuntimePlatform.LinuxPlayer;
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}
