using System;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SI.Bindable;

namespace FMActionLink.Kits;

internal static partial class NativeBindings
{
    /// <summary>Sets a value at the path through the engine's Set overload that takes a ReadOnlySpan path; the key of the node it sets.</summary>
    public static ulong Set(Bindings bindings, string path, TypedValue value) =>
        Invoke("NativeMethodInfoPtr_Set_Public_Key_byref_ReadOnlySpan_1_Char_TypedValue_0",
            bindings, null, path, IL2CPP.Il2CppObjectBaseToPtrNotNull(value));

    /// <summary>
    /// Calls the engine's method as Il2CppInterop's wrappers do: the root key by reference when
    /// given, the path as the engine's span, then the last argument; the boxed key that comes back
    /// is unboxed.
    /// </summary>
    static unsafe ulong Invoke(string field, Bindings bindings, ulong? root, string path, IntPtr last)
    {
        var method = Method(field);
        // The span is built over an engine array of the path, which stays referenced until the
        // call has returned.
        var chars = new Il2CppStructArray<char>(path.ToCharArray());
        var span = new Il2CppSystem.ReadOnlySpan<char>(chars);
        var key = root ?? 0;
        var args = stackalloc void*[3];
        var count = 0;
        if (root.HasValue) args[count++] = &key;
        args[count++] = (void*)IL2CPP.il2cpp_object_unbox(span.Pointer);
        args[count] = (void*)last;
        var exception = IntPtr.Zero;
        var result = IL2CPP.il2cpp_runtime_invoke(method, IL2CPP.Il2CppObjectBaseToPtrNotNull(bindings), args, ref exception);
        GC.KeepAlive(chars);
        GC.KeepAlive(span);
        Il2CppException.RaiseExceptionIfNecessary(exception);
        return *(ulong*)IL2CPP.il2cpp_object_unbox(result);
    }
}
