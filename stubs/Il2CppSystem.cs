// Stand-in for the Il2CppSystem types (the game's own copy of the .NET base types): not the real ones.
using System;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace Il2CppSystem
{
    public class Object : Il2CppObjectBase
    {
        /// <summary>
        /// This stub wraps a null pointer, whereas Il2CppInterop's generated Object() allocates a
        /// new object in the game's runtime.
        /// </summary>
        public Object() : base(IntPtr.Zero) { }
        public Object(IntPtr pointer) : base(pointer) { }
        public virtual Type GetIl2CppType() => new Type(GetType());
    }

    public class Type : Object
    {
        private readonly string name;
        public Type(System.Type type) => (Managed, name) = (type, type.Name);
        public Type(string name) => this.name = name;
        public System.Type Managed { get; }
        public string Name => name;
    }

    public class Exception : Object
    {
        public Exception(string message) => Message = message;
        public string Message { get; }
    }

    /// <summary>A delegate on the engine's side: holds managed delegates and combines them.</summary>
    public abstract class Delegate : Object
    {
        protected System.Delegate Target;
        protected Delegate(System.Delegate target) => Target = target;
        protected static T Combine<T>(T a, T b) where T : Delegate
        {
            if (a == null) return b;
            if (b == null) return a;
            return (T)Activator.CreateInstance(typeof(T), System.Delegate.Combine(a.Target, b.Target));
        }
        public object DynamicInvoke(params object[] args) => Target?.DynamicInvoke(args);
    }

    public class Action : Delegate
    {
        public Action(System.Delegate target) : base(target) { }
        public static Action operator +(Action a, Action b) => Combine(a, b);
        public void Invoke() => DynamicInvoke();
    }

    public class Action<T> : Delegate
    {
        public Action(System.Delegate target) : base(target) { }
        public static Action<T> operator +(Action<T> a, Action<T> b) => Combine(a, b);
        public void Invoke(T value) => DynamicInvoke(value);
    }

    /// <summary>A boxed ReadOnlySpan: its data is the char pointer and the length.</summary>
    public sealed class ReadOnlySpan<T> : Object where T : unmanaged
    {
        private readonly object holds;

        public unsafe ReadOnlySpan(Il2CppStructArray<T> array) : base(Box(array.Pointer + 4 * IntPtr.Size, array.Length))
            => holds = array;

        internal unsafe ReadOnlySpan(IntPtr data, int length, object holds) : base(Box(data, length)) => this.holds = holds;

        private static unsafe IntPtr Box(IntPtr data, int length)
        {
            var memory = Marshal.AllocHGlobal(4 * IntPtr.Size);
            var fields = (IntPtr*)IL2CPP.il2cpp_object_unbox(memory);
            fields[0] = data;
            fields[1] = new IntPtr(length);
            return memory;
        }

        /// <summary>The text of a span, read from its data as the engine does.</summary>
        public static unsafe string Read(IntPtr data)
        {
            var fields = (IntPtr*)data;
            return new string((char*)fields[0], 0, (int)fields[1]);
        }

        public override unsafe string ToString() => typeof(T) == typeof(char)
            ? Read(IL2CPP.il2cpp_object_unbox(Pointer))
            : $"ReadOnlySpan<{typeof(T).Name}>[{(int)((IntPtr*)IL2CPP.il2cpp_object_unbox(Pointer))[1]}]";
    }

    public static class MemoryExtensions
    {
        public static ReadOnlySpan<char> AsSpan(string text)
        {
            var handle = GCHandle.Alloc(text, GCHandleType.Pinned);
            return new ReadOnlySpan<char>(handle.AddrOfPinnedObject(), text.Length, handle);
        }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Object
    {
        /// <summary>
        /// This stub keeps the items in a managed list, whereas Il2CppSystem's List keeps them in
        /// the game's runtime memory.
        /// </summary>
        private readonly System.Collections.Generic.List<T> items = new();
        public List() { }
        public List(System.Collections.Generic.IEnumerable<T> from) => items.AddRange(from);
        public int Count => items.Count;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public void Add(T item) => items.Add(item);
        public void Clear() => items.Clear();
    }
}
