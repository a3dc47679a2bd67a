// Stand-in for Il2CppInterop and the game's Il2CppSystem collections: no native side here, so a
// "pointer" is a counter value unique per object, and the arrays and lists wrap managed ones.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace Il2CppInterop.Runtime
{
    // The plug-in imports this namespace; nothing in it is called.
    public static class Placeholder { }
}

namespace Il2CppInterop.Runtime.Attributes
{
    // Marks members the IL2CPP side must not see; has no effect here.
    [AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
    public sealed class HideFromIl2CppAttribute : Attribute { }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        // Managed types need no registration to run here.
        public static void RegisterTypeInIl2Cpp<T>() where T : class { }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _lastPointer;
        internal static IntPtr NextPointer() => new IntPtr(Interlocked.Increment(ref _lastPointer));

        // Stands for the native object's address: the same object always gives the same value.
        public IntPtr Pointer { get; }

        public Il2CppObjectBase() { Pointer = NextPointer(); }
        public Il2CppObjectBase(IntPtr pointer) { Pointer = pointer == IntPtr.Zero ? NextPointer() : pointer; }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppStructArray<T> where T : unmanaged
    {
        private readonly T[] _items;
        public Il2CppStructArray(long length) { _items = new T[length]; }
        public Il2CppStructArray(T[] items) { _items = items ?? throw new ArgumentNullException(nameof(items)); }
        public static implicit operator Il2CppStructArray<T>(T[] items) => items == null ? null : new Il2CppStructArray<T>(items);
        public int Length => _items.Length;
        public T this[int index] { get => _items[index]; set => _items[index] = value; }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : IEnumerable<T>
    {
        private readonly System.Collections.Generic.List<T> _items = new System.Collections.Generic.List<T>();
        public List() { }
        public int Count => _items.Count;
        public T this[int index] { get => _items[index]; set => _items[index] = value; }
        public void Add(T item) => _items.Add(item);
        public void Clear() => _items.Clear();
        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
