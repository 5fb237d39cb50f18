// Stand-in for the Il2Cpp interop roots every engine and game object stands on: Il2CppObjectBase, Il2CppSystem.Object and Type, and the Il2Cpp array wrappers.
using System.Collections;

namespace Il2CppInterop.Runtime.InteropTypes
{
    /// <summary>The managed side of a native object. Here the managed object is the native one, so
    /// each gets a unique Pointer of its own, and type checks are plain managed casts.</summary>
    public class Il2CppObjectBase
    {
        private static long lastPointer = 0x10000000;

        public Il2CppObjectBase()
        {
            Pointer = NextPointer();
        }

        public IntPtr Pointer { get; private set; }

        /// <summary>A wrapper goes stale only when its native object is freed; here the object and
        /// its wrapper are one, so it never does while anything can still reach it.</summary>
        public bool WasCollected => false;

        /// <summary>This object as a <typeparamref name="T"/>, or null when it isn't one.</summary>
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;

        /// <summary>This object as a <typeparamref name="T"/>; throws when it isn't one.</summary>
        public T Cast<T>() where T : Il2CppObjectBase
            => this as T ?? throw new InvalidCastException($"Can't cast object of type {GetType().Name} to type {typeof(T).Name}");

        /// <summary>Gives a member-wise copy its own identity.</summary>
        internal void NewPointer() => Pointer = NextPointer();

        private static IntPtr NextPointer() => (IntPtr)Interlocked.Add(ref lastPointer, 16);
    }
}

namespace Il2CppSystem
{
    /// <summary>The root of every Il2Cpp class: engine objects and game objects alike.</summary>
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public Type GetIl2CppType() => Type.For(GetType());
    }

    /// <summary>An Il2Cpp class, named as the game names it.</summary>
    public class Type : Object
    {
        private static readonly Dictionary<System.Type, Type> known = new();

        private Type(System.Type type)
        {
            ManagedType = type;
        }

        private System.Type ManagedType { get; }

        public string Name => ManagedType.Name;
        public string FullName => ManagedType.FullName;

        internal static Type For(System.Type type)
        {
            lock (known)
            {
                if (!known.TryGetValue(type, out var found))
                {
                    found = new Type(type);
                    known[type] = found;
                }

                return found;
            }
        }

        public override string ToString() => FullName;
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => Il2CppSystem.Type.For(typeof(T));
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    /// <summary>An array that Object.Instantiate copies element by element.</summary>
    internal interface ICopiedArray
    {
        object Copy(Func<object, object> copyItem);
    }

    /// <summary>A native array: fixed length, indexable, enumerable, copied out to a managed array
    /// on conversion.</summary>
    public class Il2CppArrayBase<T> : Il2CppObjectBase, IList<T>, IReadOnlyList<T>, ICopiedArray
    {
        private protected T[] items;

        private protected Il2CppArrayBase(T[] items)
        {
            this.items = items ?? throw new ArgumentNullException(nameof(items));
        }

        public int Length => items.Length;
        public int Count => items.Length;
        public bool IsReadOnly => false;

        public T this[int index]
        {
            get => items[index];
            set => items[index] = value;
        }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
        public bool Contains(T item) => Array.IndexOf(items, item) >= 0;
        public int IndexOf(T item) => Array.IndexOf(items, item);
        public void CopyTo(T[] array, int arrayIndex) => items.CopyTo(array, arrayIndex);
        void ICollection<T>.Add(T item) => throw new NotSupportedException();
        void ICollection<T>.Clear() => throw new NotSupportedException();
        bool ICollection<T>.Remove(T item) => throw new NotSupportedException();
        void IList<T>.Insert(int index, T item) => throw new NotSupportedException();
        void IList<T>.RemoveAt(int index) => throw new NotSupportedException();

        public static implicit operator T[](Il2CppArrayBase<T> array) => array == null ? null : (T[])array.items.Clone();

        /// <summary>A new array of the same kind holding copies of the items.</summary>
        object ICopiedArray.Copy(Func<object, object> copyItem)
        {
            var copy = (Il2CppArrayBase<T>)MemberwiseClone();
            copy.NewPointer();
            copy.items = items.Select(item => (T)copyItem(item)).ToArray();
            return copy;
        }

        /// <summary>Wraps a fresh managed array, as the engine hands out a new array per call.</summary>
        internal static Il2CppArrayBase<T> Wrap(T[] items) => new(items);
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(long size) : base(new T[size]) { }
        public Il2CppStructArray(T[] items) : base((T[])items.Clone()) { }

        public static implicit operator Il2CppStructArray<T>(T[] items) => items == null ? null : new Il2CppStructArray<T>(items);
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        public Il2CppReferenceArray(long size) : base(new T[size]) { }
        public Il2CppReferenceArray(T[] items) : base((T[])items.Clone()) { }

        public static implicit operator Il2CppReferenceArray<T>(T[] items) => items == null ? null : new Il2CppReferenceArray<T>(items);
    }
}
