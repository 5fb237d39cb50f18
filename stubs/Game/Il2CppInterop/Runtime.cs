// Stand-in for Il2CppInterop's runtime calls into the native side (IL2CPP, Il2CppClassPointerStore, DelegateSupport), worked over the stand-in's own managed objects.
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime
{
    /// <summary>The native class pointer of <typeparamref name="T"/>: one made-up pointer per managed type.</summary>
    public static class Il2CppClassPointerStore<T>
    {
        public static IntPtr NativeClassPtr = IL2CPP.ClassPointer(typeof(T));
    }

    /// <summary>
    /// The native calls, over managed objects: a class pointer stands for a managed type, an object
    /// pointer for the object whose <see cref="Il2CppObjectBase.Pointer"/> it is, a string pointer
    /// for a managed string, and a field handle for a field or property of a class at an offset no
    /// other field shares. A write through the write barrier at an object's pointer plus a field's offset sets
    /// that managed field.
    /// </summary>
    public static class IL2CPP
    {
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private static readonly Dictionary<Type, IntPtr> classPointers = new();
        private static readonly Dictionary<IntPtr, Type> classes = new();
        private static readonly Dictionary<IntPtr, (Type Owner, MemberInfo Member, uint Offset)> fields = new();
        private static readonly Dictionary<IntPtr, string> strings = new();
        private static readonly Dictionary<IntPtr, WeakReference<Il2CppObjectBase>> objects = new();
        private static readonly Dictionary<IntPtr, object> handles = new();
        private static long lastClass = 0x7000_0000;
        private static long lastField = 0x7800_0000;
        private static long lastString = 0x7C00_0000;
        private static uint lastHandle;

        internal static IntPtr ClassPointer(Type type)
        {
            lock (classPointers)
            {
                if (!classPointers.TryGetValue(type, out var pointer))
                {
                    pointer = (IntPtr)(lastClass += 0x100);
                    classPointers[type] = pointer;
                    classes[pointer] = type;
                }

                return pointer;
            }
        }

        /// <summary>Not the runtime's: makes a plain (non-engine) game object findable by its pointer.
        /// Engine objects are found among the live objects without this.</summary>
        public static void RegisterObject(Il2CppObjectBase obj)
        {
            if (obj is not null)
            {
                objects[obj.Pointer] = new WeakReference<Il2CppObjectBase>(obj);
            }
        }

        /// <summary>Not the runtime's: the object a native pointer stands for, or null.</summary>
        public static Il2CppObjectBase ObjectAt(IntPtr pointer)
        {
            if (pointer == IntPtr.Zero)
            {
                return null;
            }

            if (objects.TryGetValue(pointer, out var weak) && weak.TryGetTarget(out var known) && known.Pointer == pointer)
            {
                // A destroyed engine object is gone from the native side.
                return known is UnityEngine.Object engineObject && engineObject == null ? null : known;
            }

            foreach (var live in UnityEngine.Resources.FindObjectsOfTypeAll<UnityEngine.Object>())
            {
                if (live.Pointer == pointer)
                {
                    RegisterObject(live);
                    return live;
                }
            }

            return null;
        }

        /// <summary>A handle on the class's field (or field-like property) of that name, or zero.</summary>
        public static IntPtr GetIl2CppField(IntPtr clazz, string fieldName)
        {
            if (!classes.TryGetValue(clazz, out var type))
            {
                return IntPtr.Zero;
            }

            foreach (var entry in fields)
            {
                if (entry.Value.Owner == type && entry.Value.Member.Name == fieldName)
                {
                    return entry.Key;
                }
            }

            MemberInfo member = null;
            for (var t = type; t is not null && member is null; t = t.BaseType)
            {
                member = (MemberInfo)t.GetField(fieldName, Members | BindingFlags.DeclaredOnly)
                    ?? t.GetProperty(fieldName, Members | BindingFlags.DeclaredOnly);
            }

            if (member is null)
            {
                return IntPtr.Zero;
            }

            var handle = (IntPtr)(lastField += 0x10);
            uint offset = 0x10 + 8 * (uint)fields.Count;
            fields[handle] = (type, member, offset);
            return handle;
        }

        public static uint il2cpp_field_get_offset(IntPtr field) => fields.TryGetValue(field, out var f) ? f.Offset : 0;

        /// <summary>A native string holding <paramref name="str"/>.</summary>
        public static IntPtr ManagedStringToIl2Cpp(string str)
        {
            if (str is null)
            {
                return IntPtr.Zero;
            }

            var pointer = (IntPtr)(lastString += 0x10);
            strings[pointer] = str;
            return pointer;
        }

        /// <summary>Stores a reference into an object's field: the field at <paramref name="targetAddress"/>
        /// minus the object's pointer gets the string or object that <paramref name="gcObj"/> stands for.</summary>
        public static void il2cpp_gc_wbarrier_set_field(IntPtr obj, IntPtr targetAddress, IntPtr gcObj)
        {
            var target = ObjectAt(obj) ?? throw new AccessViolationException($"No object at 0x{obj:X}.");
            uint offset = (uint)(targetAddress - obj);
            var type = target.GetType();
            var field = fields.Values.FirstOrDefault(f => f.Offset == offset && f.Owner.IsAssignableFrom(type));
            if (field.Member is null)
            {
                throw new AccessViolationException($"No field at offset 0x{offset:X} of {type.Name}.");
            }

            object value = gcObj == IntPtr.Zero ? null : strings.TryGetValue(gcObj, out var s) ? s : ObjectAt(gcObj);
            switch (field.Member)
            {
                case FieldInfo f:
                    f.SetValue(target, value);
                    break;
                case PropertyInfo p:
                    p.SetValue(target, value);
                    break;
            }
        }

        public static IntPtr il2cpp_object_get_class(IntPtr obj)
        {
            var target = ObjectAt(obj);
            return target is null ? IntPtr.Zero : ClassPointer(target.GetType());
        }

        public static bool il2cpp_class_is_assignable_from(IntPtr klass, IntPtr oklass)
            => classes.TryGetValue(klass, out var to) && classes.TryGetValue(oklass, out var from) && to.IsAssignableFrom(from);

        /// <summary>Keeps the string or object alive; returns the handle's number.</summary>
        public static uint il2cpp_gchandle_new(IntPtr obj, bool pinned)
        {
            object held = strings.TryGetValue(obj, out var s) ? s : ObjectAt(obj);
            handles[obj] = held;
            return ++lastHandle;
        }
    }

    public static class DelegateSupport
    {
        /// <summary>A native delegate of type <typeparamref name="TIl2Cpp"/> calling the managed one.</summary>
        public static TIl2Cpp ConvertDelegate<TIl2Cpp>(Delegate @delegate) where TIl2Cpp : Il2CppSystem.Delegate
        {
            if (@delegate is null)
            {
                return null;
            }

            var converted = (TIl2Cpp)Activator.CreateInstance(typeof(TIl2Cpp), true);
            converted.calls.Add(@delegate);
            return converted;
        }
    }
}
