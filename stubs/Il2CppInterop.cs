// Stand-in for Il2CppInterop and Il2CppSystem: managed objects reached through a table from
// pointer to object, so that a wrapper made from a pointer reaches the object behind it.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.Injection;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        internal static readonly Dictionary<IntPtr, Il2CppObjectBase> Objects = new();
        private static long _last;

        public IntPtr Pointer { get; }

        public Il2CppObjectBase(IntPtr pointer) => Pointer = pointer;
        public Il2CppObjectBase() : this(NewPointer()) => Objects[Pointer] = this;

        internal static IntPtr NewPointer() => new IntPtr(++_last);

        public T TryCast<T>() where T : Il2CppObjectBase => Objects.TryGetValue(Pointer, out var o) ? o as T : null;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppReferenceArray<T>
    {
        private readonly T[] _items;
        public Il2CppReferenceArray(T[] items) => _items = items;
        public int Length => _items.Length;
        public T this[int i] => _items[i];
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    using Il2CppInterop.Runtime.InteropTypes;

    public class RegisterTypeOptions { public Type[] Interfaces = Array.Empty<Type>(); }

    public static class ClassInjector
    {
        private static readonly Dictionary<Type, Type[]> Registered = new();

        public static void RegisterTypeInIl2Cpp<T>(RegisterTypeOptions options) => Registered[typeof(T)] = options.Interfaces;

        public static IntPtr DerivedConstructorPointer<T>() =>
            Registered.ContainsKey(typeof(T)) ? Il2CppObjectBase.NewPointer() : throw new InvalidOperationException(typeof(T).Name + " was never registered in Il2Cpp");

        public static void DerivedConstructorBody(Il2CppObjectBase o) => Il2CppObjectBase.Objects[o.Pointer] = o;

        // An interface member called through a wrapper: the object behind the pointer must be of a
        // type registered with that interface, and answers with its own member of that name.
        internal static object Call(IntPtr pointer, Type iface, string member)
        {
            Il2CppObjectBase.Objects.TryGetValue(pointer, out var o);
            if (o == null || !Registered.TryGetValue(o.GetType(), out var ifaces) || Array.IndexOf(ifaces, iface) < 0)
                throw new InvalidCastException($"The object at {pointer} does not implement {iface.Name}");
            return o.GetType().GetProperty(member).GetValue(o);
        }
    }
}

namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T> { }
}
