// Stand-in for UnityEngine.MonoBehaviour and Coroutine: scripted components whose Awake, Start, Update and coroutines the frame loop runs.
using System.Collections;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>A running coroutine; StopCoroutine ends it.</summary>
    public sealed class Coroutine
    {
        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            Routine = routine;
        }

        internal MonoBehaviour Owner { get; }
        internal IEnumerator Routine { get; }
        internal bool Done { get; set; }
    }

    /// <summary>
    /// A component with script messages. Awake, Start, Update and LateUpdate are found by name (any
    /// visibility), as Unity finds them, and called by <see cref="RunFrame"/>: Awake and then Start
    /// once, before the object's first Update, while the object is active and enabled.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        private const BindingFlags Messages = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private static readonly HashSet<MonoBehaviour> awoken = new(ReferenceEqualityComparer.Instance);
        private static readonly HashSet<MonoBehaviour> started = new(ReferenceEqualityComparer.Instance);
        private static readonly Dictionary<Type, MethodInfo[]> messageCache = new();
        private static readonly List<Coroutine> coroutines = new();

        /// <summary>Steps the routine to its first yield now, then once a frame, as Unity does.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            Step(coroutine);
            if (!coroutine.Done)
            {
                coroutines.Add(coroutine);
            }

            return coroutine;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine is not null)
            {
                routine.Done = true;
            }
        }

        /// <summary>
        /// Not Unity's: the frame loop's call, once a frame after Time.Advance. Gives each live
        /// MonoBehaviour on an active object its Awake and Start once, then Update, then LateUpdate,
        /// then steps the coroutines.
        /// </summary>
        public static void RunFrame()
        {
            var all = AllLive<MonoBehaviour>().ToList();
            foreach (var behaviour in all)
            {
                if (IsRunning(behaviour) && awoken.Add(behaviour))
                {
                    Call(behaviour, 0);
                }
            }

            foreach (var behaviour in all)
            {
                if (IsRunning(behaviour) && behaviour.enabled && started.Add(behaviour))
                {
                    Call(behaviour, 1);
                }
            }

            foreach (var behaviour in all)
            {
                if (IsRunning(behaviour) && behaviour.enabled)
                {
                    Call(behaviour, 2);
                }
            }

            foreach (var behaviour in all)
            {
                if (IsRunning(behaviour) && behaviour.enabled)
                {
                    Call(behaviour, 3);
                }
            }

            foreach (var coroutine in coroutines.ToList())
            {
                if (!coroutine.Done && IsRunning(coroutine.Owner))
                {
                    Step(coroutine);
                }
                else if (IsNull(coroutine.Owner))
                {
                    coroutine.Done = true;
                }
            }

            coroutines.RemoveAll(c => c.Done);
            awoken.RemoveWhere(IsNull);
            started.RemoveWhere(IsNull);
        }

        private static bool IsRunning(MonoBehaviour behaviour)
            => !IsNull(behaviour) && behaviour.gameObject is not null && behaviour.gameObject.activeInHierarchy;

        private static void Step(Coroutine coroutine)
        {
            try
            {
                if (!coroutine.Routine.MoveNext())
                {
                    coroutine.Done = true;
                }
            }
            catch (Exception e)
            {
                coroutine.Done = true;
                Console.Error.WriteLine($"Coroutine of {coroutine.Owner.GetType().Name}: {e}");
            }
        }

        private static void Call(MonoBehaviour behaviour, int message)
        {
            var type = behaviour.GetType();
            if (!messageCache.TryGetValue(type, out var methods))
            {
                methods = new[] { "Awake", "Start", "Update", "LateUpdate" }
                    .Select(name => Find(type, name))
                    .ToArray();
                messageCache[type] = methods;
            }

            try
            {
                methods[message]?.Invoke(behaviour, null);
            }
            catch (TargetInvocationException e)
            {
                // As in Unity, a script's exception is logged and the frame goes on.
                Console.Error.WriteLine($"{type.Name}: {e.InnerException}");
            }
        }

        private static MethodInfo Find(Type type, string name)
        {
            for (var t = type; t is not null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var method = t.GetMethod(name, Messages | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method is not null)
                {
                    return method;
                }
            }

            return null;
        }
    }
}
