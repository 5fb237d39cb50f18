// Stand-in for UnityEngine.Object and Resources: live-object registry, Unity's null semantics for destroyed objects, Destroy at the end of the frame, and Instantiate.
using System.Collections;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Events;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        DontUnloadUnusedAsset = 32,
        HideAndDontSave = 61,
    }

    public class Object : Il2CppSystem.Object
    {
        /// <summary>Every object not yet destroyed, in creation order (keyed by the negated instance ID).</summary>
        private static readonly SortedDictionary<int, Object> live = new();
        private static readonly List<(Object Target, float Due)> pendingDestroy = new();
        private static int lastInstanceId;

        private string objectName = "";
        private int instanceId;
        internal bool destroyed;

        public Object()
        {
            Register();
        }

        public string name
        {
            get => GetName();
            set => SetName(value);
        }

        public HideFlags hideFlags { get; set; }

        private protected virtual string GetName() => objectName;
        private protected virtual void SetName(string value) => objectName = value ?? "";

        public int GetInstanceID() => instanceId;

        public override string ToString() => IsNull(this) ? "null" : $"{name} ({GetType().FullName})";

        /// <summary>True for a null reference and for an object that was destroyed, as Unity's == is.</summary>
        internal static bool IsNull(Object o) => o is null || o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = IsNull(a), bNull = IsNull(b);
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object exists) => !IsNull(exists);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && IsNull(this);
        public override int GetHashCode() => instanceId;

        private void Register()
        {
            instanceId = Interlocked.Decrement(ref lastInstanceId);
            destroyed = false;
            live.Add(-instanceId, this);
        }

        /// <summary>Destroys the object at the end of this frame, or <paramref name="t"/> seconds of game time later.</summary>
        public static void Destroy(Object obj, float t = 0f)
        {
            if (!IsNull(obj))
            {
                pendingDestroy.Add((obj, Time.time + Math.Max(0f, t)));
            }
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!IsNull(obj))
            {
                obj.DestroyNow();
            }
        }

        /// <summary>Marks the object's root so that it outlives scene loads.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (!IsNull(go))
            {
                go.transform.root.gameObject.keptAcrossLoads = true;
            }
        }

        /// <summary>Runs the Destroy calls that have come due; the frame loop calls it as a frame ends.</summary>
        internal static void EndOfFrame()
        {
            var due = pendingDestroy.Where(p => p.Due <= Time.time).ToList();
            pendingDestroy.RemoveAll(p => p.Due <= Time.time);
            foreach (var (target, _) in due)
            {
                if (!IsNull(target))
                {
                    target.DestroyNow();
                }
            }
        }

        /// <summary>Destroys this object and whatever belongs to it.</summary>
        internal virtual void DestroyNow()
        {
            destroyed = true;
            live.Remove(-instanceId);
        }

        /// <summary>A copy where the original is, with no parent.</summary>
        public static T Instantiate<T>(T original) where T : Object => Clone(original, null, true, true);

        /// <summary>A copy under the parent, keeping the original's local position, rotation and scale.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Clone(original, parent, false, false);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => Clone(original, parent, worldPositionStays, false);

        /// <summary>Copies an object. A GameObject or Component brings its whole hierarchy: every
        /// component is copied field by field, and references into the copied hierarchy are
        /// pointed at the copies. Arrays and collections are copied; an event starts without the
        /// listeners added at run time, as in Unity; other objects are shared.</summary>
        private static T Clone<T>(T original, Transform parent, bool worldPositionStays, bool noParent) where T : Object
        {
            if (IsNull(original))
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }

            var root = original as GameObject ?? (original as Component)?.gameObject;
            if (root is null)
            {
                var copy = original.ShallowCopy();
                copy.CopyFields(new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance));
                copy.name = original.name + "(Clone)";
                return (T)copy;
            }

            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var rootCopy = root.CopyTree(map);
            foreach (var made in map.Values)
            {
                made.CopyFields(map);
            }

            rootCopy.name = root.name + "(Clone)";
            var source = root.transform;
            var target = rootCopy.transform;
            if (worldPositionStays)
            {
                target.SetWorldAsRoot(source.position, source.rotation, noParent ? source.localScale : source.lossyScale);
                target.SetParent(parent, true);
            }
            else
            {
                target.SetParent(parent, false);
            }

            return (T)map[original];
        }

        /// <summary>A member-wise copy with its own identity, registered as live.</summary>
        internal Object ShallowCopy()
        {
            var copy = (Object)MemberwiseClone();
            copy.NewPointer();
            copy.Register();
            return copy;
        }

        /// <summary>Gives this fresh copy its own arrays and lists, and points references into the
        /// copied hierarchy at the copies. Transform's own fields are the hierarchy's, set up by
        /// the copy itself.</summary>
        private void CopyFields(Dictionary<Object, Object> map)
        {
            for (var type = GetType(); type != typeof(Object) && type != typeof(Transform); type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsDefined(typeof(NonSerializedAttribute)))
                    {
                        continue;
                    }

                    var value = field.GetValue(this);
                    var copied = CopyValue(value, map);
                    if (!ReferenceEquals(copied, value))
                    {
                        field.SetValue(this, copied);
                    }
                }
            }
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object o:
                    return map.TryGetValue(o, out var mapped) ? mapped : o;
                case UnityEvent unityEvent:
                    return Activator.CreateInstance(unityEvent.GetType(), true);
                case RectOffset offset:
                    return new RectOffset { left = offset.left, right = offset.right, top = offset.top, bottom = offset.bottom };
                case ICopiedArray il2CppArray:
                    return il2CppArray.Copy(item => CopyValue(item, map));
                case Array array when !array.GetType().GetElementType().IsValueType:
                    var newArray = (Array)array.Clone();
                    for (int i = 0; i < newArray.Length; i++)
                    {
                        newArray.SetValue(CopyValue(newArray.GetValue(i), map), i);
                    }

                    return newArray;
                case Array array:
                    return array.Clone();
                case IList list when list.GetType().IsGenericType && list.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var newList = (IList)Activator.CreateInstance(list.GetType(), list.Count);
                    foreach (var item in list)
                    {
                        newList.Add(CopyValue(item, map));
                    }

                    return newList;
                case IEnumerable set when set.GetType().IsGenericType && set.GetType().GetGenericTypeDefinition() == typeof(HashSet<>):
                    var setComparer = set.GetType().GetProperty("Comparer").GetValue(set);
                    return Activator.CreateInstance(set.GetType(), set, setComparer);
                case IDictionary dictionary when dictionary.GetType().IsGenericType && dictionary.GetType().GetGenericTypeDefinition() == typeof(Dictionary<,>):
                    var comparer = dictionary.GetType().GetProperty("Comparer").GetValue(dictionary);
                    var newDictionary = (IDictionary)Activator.CreateInstance(dictionary.GetType(), comparer);
                    foreach (DictionaryEntry entry in dictionary)
                    {
                        newDictionary[entry.Key] = CopyValue(entry.Value, map);
                    }

                    return newDictionary;
                default:
                    return value;
            }
        }

        /// <summary>Live scene objects of the type on active GameObjects, and live objects of the
        /// type that belong to no GameObject.</summary>
        public static Il2CppArrayBase<T> FindObjectsOfType<T>() where T : Object
            => Il2CppArrayBase<T>.Wrap(live.Values.OfType<T>().Where(IsFindable).ToArray());

        public static T FindObjectOfType<T>() where T : Object => live.Values.OfType<T>().FirstOrDefault(IsFindable);

        private static bool IsFindable(Object o) => o switch
        {
            GameObject go => go.activeInHierarchy,
            Component c => c.gameObject is not null && c.gameObject.activeInHierarchy,
            _ => true,
        };

        internal static IEnumerable<T> AllLive<T>() => live.Values.OfType<T>();

        /// <summary>Removes this very object from a list; == would also match any destroyed one.</summary>
        internal static void RemoveReference<T>(List<T> list, T item) where T : class
        {
            int index = IndexOfReference(list, item);
            if (index >= 0)
            {
                list.RemoveAt(index);
            }
        }

        internal static int IndexOfReference<T>(List<T> list, T item) where T : class => list.FindIndex(x => ReferenceEquals(x, item));
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, inactive ones and assets included.</summary>
        public static Il2CppArrayBase<T> FindObjectsOfTypeAll<T>() where T : Object
            => Il2CppArrayBase<T>.Wrap(Object.AllLive<T>().ToArray());
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>The scene a GameObject lives in: the running scene, or the one kept across loads.</summary>
    public readonly struct Scene
    {
        private readonly int handle;

        internal Scene(int handle)
        {
            this.handle = handle;
        }

        public bool IsValid() => handle != 0;
    }
}
