// Stand-in for the game's Il2Cpp base library (Il2CppSystem): its List, Dictionary, Tuple, delegates and boxed values.
using System.Collections;

namespace Il2CppSystem
{
    /// <summary>A boxed value, as a native variable hands its value out.</summary>
    public class ValueType : Object
    {
        private readonly object value;

        public ValueType(object value)
        {
            this.value = value;
        }

        /// <summary>The boxed value as a <typeparamref name="T"/>; throws when it is no such value.</summary>
        public T Unbox<T>() => value is T same ? same : (T)Convert.ChangeType(value, typeof(T), System.Globalization.CultureInfo.InvariantCulture);

        public override string ToString() => Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
    }

    public class Tuple<T1, T2> : Object
    {
        public Tuple(T1 item1, T2 item2)
        {
            Item1 = item1;
            Item2 = item2;
        }

        public T1 Item1 { get; }
        public T2 Item2 { get; }
    }

    /// <summary>A native delegate: a list of managed calls, combined as a multicast delegate is.</summary>
    public class Delegate : Object
    {
        internal List<System.Delegate> calls = new();

        /// <summary>A delegate of <paramref name="a"/>'s type calling a's calls, then b's.</summary>
        public static Delegate Combine(Delegate a, Delegate b)
        {
            if (a is null)
            {
                return b;
            }

            if (b is null)
            {
                return a;
            }

            // The result takes a's type and never checks b's; System.Delegate.Combine throws
            // ArgumentException when the two delegate types differ.
            var combined = (Delegate)Activator.CreateInstance(a.GetType(), true);
            combined.calls = a.calls.Concat(b.calls).ToList();
            return combined;
        }

        public static Delegate Remove(Delegate source, Delegate value)
        {
            if (source is null || value is null)
            {
                return source;
            }

            var left = (Delegate)Activator.CreateInstance(source.GetType(), true);
            // Every occurrence of every call found anywhere in value is dropped.
            // System.Delegate.Remove takes out only the last run of calls that matches value's
            // whole invocation list, and it returns source unchanged when there is no such run.
            left.calls = source.calls.Where(c => !value.calls.Contains(c)).ToList();
            return left.calls.Count == 0 ? null : left;
        }

        protected void Call(params object[] args)
        {
            foreach (var call in calls.ToList())
            {
                // DynamicInvoke wraps an exception thrown by a call in a
                // TargetInvocationException. A direct delegate call passes the exception itself to
                // the caller.
                call.DynamicInvoke(args);
            }
        }
    }

    public class MulticastDelegate : Delegate
    {
    }

    public class Action : MulticastDelegate
    {
        public void Invoke() => Call();

        public static implicit operator Action(System.Action action)
            => action == null ? null : new Action { calls = { action } };
    }

    public class Action<T> : MulticastDelegate
    {
        public void Invoke(T obj) => Call(obj);

        public static implicit operator Action<T>(System.Action<T> action)
            => action == null ? null : new Action<T> { calls = { action } };
    }

    public class Action<T1, T2> : MulticastDelegate
    {
        public void Invoke(T1 arg1, T2 arg2) => Call(arg1, arg2);

        public static implicit operator Action<T1, T2>(System.Action<T1, T2> action)
            => action == null ? null : new Action<T1, T2> { calls = { action } };
    }

    public class Func<TResult> : MulticastDelegate
    {
        /// <summary>The last call's result, as a multicast delegate gives.</summary>
        public TResult Invoke()
        {
            TResult result = default;
            foreach (var call in calls.ToList())
            {
                // As in Call, an exception thrown here arrives wrapped in a
                // TargetInvocationException rather than as itself.
                result = (TResult)call.DynamicInvoke();
            }

            return result;
        }

        public static implicit operator Func<TResult>(System.Func<TResult> func)
            => func == null ? null : new Func<TResult> { calls = { func } };
    }
}

namespace Il2CppSystem.Collections.Generic
{
    /// <summary>A native list: the managed list operations over the stand-in's own storage.</summary>
    public class List<T> : Object, IList<T>, IReadOnlyList<T>
    {
        private readonly System.Collections.Generic.List<T> items;

        public List()
        {
            items = new System.Collections.Generic.List<T>();
        }

        public List(int capacity)
        {
            items = new System.Collections.Generic.List<T>(capacity);
        }

        public List(IEnumerable<T> collection)
        {
            items = new System.Collections.Generic.List<T>(collection);
        }

        public int Count => items.Count;
        public bool IsReadOnly => false;

        public T this[int index]
        {
            get => items[index];
            set => items[index] = value;
        }

        public void Add(T item) => items.Add(item);
        public void AddRange(IEnumerable<T> collection) => items.AddRange(collection);
        public void Insert(int index, T item) => items.Insert(index, item);
        public bool Remove(T item) => items.Remove(item);
        public void RemoveAt(int index) => items.RemoveAt(index);
        public int RemoveAll(Predicate<T> match) => items.RemoveAll(match);
        public void Clear() => items.Clear();
        public bool Contains(T item) => items.Contains(item);
        public int IndexOf(T item) => items.IndexOf(item);
        public T Find(Predicate<T> match) => items.Find(match);
        public bool Exists(Predicate<T> match) => items.Exists(match);
        public void Sort(Comparison<T> comparison) => items.Sort(comparison);
        public T[] ToArray() => items.ToArray();
        public void CopyTo(T[] array, int arrayIndex) => items.CopyTo(array, arrayIndex);
        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    /// <summary>A native dictionary over a managed one.</summary>
    public class Dictionary<TKey, TValue> : Object, IEnumerable<KeyValuePair<TKey, TValue>>
    {
        private readonly System.Collections.Generic.Dictionary<TKey, TValue> items = new();

        public int Count => items.Count;

        public TValue this[TKey key]
        {
            get => items[key];
            set => items[key] = value;
        }

        public IEnumerable<TKey> Keys => items.Keys;
        public IEnumerable<TValue> Values => items.Values;

        public void Add(TKey key, TValue value) => items.Add(key, value);
        public bool ContainsKey(TKey key) => items.ContainsKey(key);
        public bool TryGetValue(TKey key, out TValue value) => items.TryGetValue(key, out value);
        public bool Remove(TKey key) => items.Remove(key);
        public void Clear() => items.Clear();
        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }
}
