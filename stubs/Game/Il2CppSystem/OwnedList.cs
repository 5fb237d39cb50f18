// Stand-in for the native lists that engine objects hold: a copy of the object (Object.Instantiate) gets lists of its own, as Unity copies serialized lists.
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppSystem.Collections.Generic
{
    /// <summary>
    /// Gives an engine object's native list to that object alone. Object.Instantiate copies an
    /// object member by member, which would leave a copy sharing its original's native lists; the
    /// list is tied to its holder's pointer (which a copy doesn't share), and a copy gets a list of
    /// its own, with the same items, the first time it reaches it.
    /// </summary>
    internal static class OwnedList
    {
        public static List<T> Own<T>(Il2CppObjectBase holder, ref List<T> list, ref IntPtr owner)
        {
            if (list == null || owner != holder.Pointer)
            {
                list = list == null ? new List<T>() : new List<T>(list);
                owner = holder.Pointer;
            }

            return list;
        }

        public static void Set<T>(Il2CppObjectBase holder, ref List<T> list, ref IntPtr owner, List<T> value)
        {
            list = value;
            owner = holder.Pointer;
        }
    }
}
