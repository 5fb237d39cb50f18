// Stand-in for the game's singleton bases (Il2CppScheduleOne.DevUtilities): one live component per type, found as the game's own Awake would register it.
using Il2CppFishNet.Object;
using UnityEngine;

namespace Il2CppScheduleOne.DevUtilities
{
    /// <summary>Finds the single live <typeparamref name="T"/> and remembers it until it is destroyed.</summary>
    internal static class SingleInstance<T> where T : UnityEngine.Object
    {
        private static T instance;

        public static T Get()
        {
            if (instance == null)
            {
                instance = Resources.FindObjectsOfTypeAll<T>().FirstOrDefault();
            }

            return instance;
        }
    }

    /// <summary>A scene-wide manager of which one exists.</summary>
    public class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        public static T Instance => SingleInstance<T>.Get();
        public static bool InstanceExists => Instance != null;
    }

    /// <summary>A component of the local player of which one exists.</summary>
    public class PlayerSingleton<T> : MonoBehaviour where T : PlayerSingleton<T>
    {
        public static T Instance => SingleInstance<T>.Get();
        public static bool InstanceExists => Instance != null;
    }

    /// <summary>A networked manager of which one exists.</summary>
    public class NetworkSingleton<T> : NetworkBehaviour where T : NetworkSingleton<T>
    {
        public static T Instance => SingleInstance<T>.Get();
        public static bool InstanceExists => Instance != null;
    }
}
