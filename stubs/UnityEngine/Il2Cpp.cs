// Stand-in for Il2CppInterop and Il2CppSystem: the managed wrapper base with its native pointer
// and TryCast, struct arrays, class injection, and the Il2Cpp collections as plain .NET ones.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Il2CppInterop.Runtime
{
    public static class IL2CPP
    {
        private static long _next = 0x10000;

        // Every native object gets an address of its own.
        public static IntPtr NewObject() => (IntPtr)Interlocked.Add(ref _next, 0x20);
    }
}

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        public Il2CppObjectBase() : this(IL2CPP.NewObject()) { }
        public Il2CppObjectBase(IntPtr pointer) => Pointer = pointer;
        public IntPtr Pointer { get; }
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public sealed class Il2CppStructArray<T> where T : unmanaged
    {
        private readonly T[] _items;
        public Il2CppStructArray(long size) => _items = new T[size];
        private Il2CppStructArray(T[] items) => _items = items;
        public int Length => _items.Length;
        public T this[int index] { get => _items[index]; set => _items[index] = value; }
        public static implicit operator Il2CppStructArray<T>(T[] items) => new Il2CppStructArray<T>(items);
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    // Managed types that Il2Cpp must create, such as a mod's MonoBehaviour, are registered first;
    // adding one that was not registered fails.
    public static class ClassInjector
    {
        private static readonly HashSet<Type> Registered = new HashSet<Type>();
        public static void RegisterTypeInIl2Cpp<T>() => Registered.Add(typeof(T));
        public static bool IsTypeRegisteredInIl2Cpp(Type type) => Registered.Contains(type);
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T> { }
    public class Dictionary<TKey, TValue> : System.Collections.Generic.Dictionary<TKey, TValue> { }
}
