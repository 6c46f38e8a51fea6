using System;
using System.Collections.Generic;
using System.Reflection;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using SI.Bindable;

namespace FMActionLink.Kits;

/// <summary>
/// The engine's Bindings.Bind overloads that take a ReadOnlySpan path, called through their native method pointers.
/// </summary>
internal static partial class NativeBindings
{
    // Native method pointers, read once from the Bindings class's static fields and cached.

    static readonly Dictionary<string, IntPtr> methods = new();

    // Every callback we bind stays referenced; Forget hands it over, and ReleaseDue lets it go after a delay.

    static readonly HashSet<Il2CppObjectBase> keepAlive = new(ReferenceEqualityComparer.Instance);

    /// <summary>
    /// Callbacks waiting for their delay to pass before leaving keepAlive.
    /// </summary>
    static readonly List<(Il2CppObjectBase Callback, float Until)> forgetting = new();

    const float ForgetAfterSeconds = 5f;

    public static void Forget(Il2CppObjectBase callback) =>
        forgetting.Add((callback, UnityEngine.Time.unscaledTime + ForgetAfterSeconds));

    public static void ReleaseDue()
    {
        // Walking backwards keeps RemoveAt from shifting entries that are not yet checked.
        for (var i = forgetting.Count - 1; i >= 0; i--)
            if (UnityEngine.Time.unscaledTime >= forgetting[i].Until)
            {
                keepAlive.Remove(forgetting[i].Callback);
                forgetting.RemoveAt(i);
            }
    }

    static IntPtr Method(string field)
    {
        if (methods.TryGetValue(field, out var ptr)) return ptr;
        // The pointer sits in a private static field of Bindings. A missing field or a zero
        // pointer throws and is not cached, so the next call retries.
        var pointer = (IntPtr?)(typeof(Bindings).GetField(field, BindingFlags.Static | BindingFlags.NonPublic)?.GetValue(null))
                      ?? throw new MissingFieldException("Bindings", field);
        if (pointer == IntPtr.Zero) throw new InvalidOperationException("no native method for " + field);
        methods[field] = pointer;
        return pointer;
    }

    public static ulong Bind(Bindings bindings, ulong root, string relativePath, Bindings.ValueChangedCallback callback)
    {
        // The callback is referenced before the native call, so it stays alive even if binding
        // throws.
        keepAlive.Add(callback);
        return Invoke("NativeMethodInfoPtr_Bind_Public_Key_byref_Key_byref_ReadOnlySpan_1_Char_ValueChangedCallback_0",
            bindings, (ulong?)root, relativePath, IL2CPP.Il2CppObjectBaseToPtrNotNull(callback));
    }

    public static ulong Bind(Bindings bindings, string path, Bindings.ValueChangedCallback callback)
    {
        keepAlive.Add(callback);
        return Invoke("NativeMethodInfoPtr_Bind_Public_Key_byref_ReadOnlySpan_1_Char_ValueChangedCallback_0",
            bindings, null, path, IL2CPP.Il2CppObjectBaseToPtrNotNull(callback));
    }
}
