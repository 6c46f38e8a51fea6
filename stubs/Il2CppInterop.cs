// Stand-in for Il2CppInterop and the Il2CppSystem types it wraps: not the real runtime.
// Each object gets its own non-zero Pointer, found again through IL2CPP; struct arrays live in
// unmanaged memory laid out as IL2CPP lays them out (a four-word header, then the elements).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long next = 0x7F00_0000_0000;
        internal static readonly Dictionary<IntPtr, WeakReference<Il2CppObjectBase>> Live = new();

        public IntPtr Pointer { get; }

        public Il2CppObjectBase(IntPtr pointer)
        {
            Pointer = pointer != IntPtr.Zero ? pointer : new IntPtr(Interlocked.Add(ref next, 16));
            lock (Live) Live[Pointer] = new WeakReference<Il2CppObjectBase>(this);
        }

        public T TryCast<T>() where T : Il2CppObjectBase => this as T;

        internal static Il2CppObjectBase At(IntPtr pointer)
        {
            lock (Live) return Live.TryGetValue(pointer, out var w) && w.TryGetTarget(out var o) ? o : null;
        }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Fields
{
    /// <summary>A field of an injected class kept on the native side.</summary>
    public sealed class Il2CppValueField<T> where T : unmanaged { }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public abstract class Il2CppArrayBase<T> : Il2CppObjectBase, IEnumerable<T>
    {
        protected Il2CppArrayBase(IntPtr pointer) : base(pointer) { }
        public abstract int Length { get; }
        public abstract T this[int index] { get; set; }
        public IEnumerator<T> GetEnumerator() { for (var i = 0; i < Length; i++) yield return this[i]; }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Its memory is kept for the life of the process: nothing reads it after it is let go.</summary>
    public sealed class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        private static readonly int Header = 4 * IntPtr.Size;
        private readonly int length;

        public unsafe Il2CppStructArray(long length) : base(Allocate(length)) => this.length = (int)length;

        public unsafe Il2CppStructArray(T[] items) : this(items.Length)
        {
            for (var i = 0; i < items.Length; i++) this[i] = items[i];
        }

        private static unsafe IntPtr Allocate(long length)
        {
            var size = (int)(Header + length * sizeof(T));
            var memory = Marshal.AllocHGlobal(Math.Max(size, 1));
            new Span<byte>((void*)memory, size).Clear();
            return memory;
        }

        public override int Length => length;

        public override unsafe T this[int index]
        {
            get => ((T*)(Pointer + Header))[Check(index)];
            set => ((T*)(Pointer + Header))[Check(index)] = value;
        }

        private int Check(int index) => (uint)index < (uint)length ? index : throw new IndexOutOfRangeException();

        public T[] ToArray() { var a = new T[length]; for (var i = 0; i < length; i++) a[i] = this[i]; return a; }

        public static implicit operator Il2CppStructArray<T>(T[] items) => items == null ? null : new Il2CppStructArray<T>(items);
    }

    public sealed class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        private readonly T[] items;
        public Il2CppReferenceArray(T[] items) : base(IntPtr.Zero) => this.items = items;
        public override int Length => items.Length;
        public override T this[int index] { get => items[index]; set => items[index] = value; }
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => new Il2CppSystem.Type(typeof(T));
    }

    public static class DelegateSupport
    {
        /// <summary>Wraps a managed delegate in the Il2CppSystem delegate type asked for.</summary>
        public static T ConvertDelegate<T>(Delegate @delegate) where T : Il2CppSystem.Delegate =>
            (T)Activator.CreateInstance(typeof(T), @delegate);
    }

    public class Il2CppException : Exception
    {
        public Il2CppException(string message) : base(message) { }

        public static void RaiseExceptionIfNecessary(IntPtr exception)
        {
            if (exception == IntPtr.Zero) return;
            throw new Il2CppException((Il2CppObjectBase.At(exception) as Il2CppSystem.Exception)?.Message ?? "native exception");
        }
    }

    /// <summary>The calls into the engine's native side that the plugin makes.</summary>
    public static unsafe class IL2CPP
    {
        /// <summary>What a native method pointer does: (object, arguments) to a boxed result.</summary>
        public delegate IntPtr NativeMethod(Il2CppObjectBase self, void** args);

        private static readonly Dictionary<IntPtr, NativeMethod> methods = new();
        private static long nextMethod = 0x7E00_0000_0000;

        /// <summary>Gives a native method pointer for the engine's side to answer (the host's own use).</summary>
        public static IntPtr Method(NativeMethod body)
        {
            var pointer = new IntPtr(Interlocked.Add(ref nextMethod, 16));
            lock (methods) methods[pointer] = body;
            return pointer;
        }

        public static IntPtr il2cpp_runtime_invoke(IntPtr method, IntPtr obj, void** param, ref IntPtr exc)
        {
            NativeMethod body;
            lock (methods) methods.TryGetValue(method, out body);
            try
            {
                if (body == null) throw new InvalidOperationException("no such method");
                return body(Il2CppObjectBase.At(obj), param);
            }
            catch (Exception e)
            {
                exc = new Il2CppSystem.Exception(e.GetType().Name + ": " + e.Message).Pointer;
                return IntPtr.Zero;
            }
        }

        /// <summary>The data of a boxed value type, just past its two-word object header.</summary>
        public static IntPtr il2cpp_object_unbox(IntPtr obj) => obj + 2 * IntPtr.Size;

        /// <summary>A value boxed as IL2CPP boxes it (the host's own use).</summary>
        public static IntPtr Box<T>(T value) where T : unmanaged
        {
            var memory = Marshal.AllocHGlobal(2 * IntPtr.Size + sizeof(T));
            *(T*)il2cpp_object_unbox(memory) = value;
            return memory;
        }

        public static IntPtr Il2CppObjectBaseToPtrNotNull(Il2CppObjectBase obj) => obj.Pointer;

        /// <summary>The object behind a pointer (the host's own use).</summary>
        public static T PointerToObject<T>(IntPtr pointer) where T : Il2CppObjectBase => Il2CppObjectBase.At(pointer) as T;
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        internal static readonly HashSet<Type> Registered = new();

        public static void RegisterTypeInIl2Cpp<T>() where T : class { lock (Registered) Registered.Add(typeof(T)); }

        public static bool IsRegistered(Type type) { lock (Registered) return Registered.Contains(type); }
    }
}
