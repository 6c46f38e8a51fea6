using System;
using UnityEngine;

namespace FMActionLink.Kits
{
    // Checks and destruction of render textures that may already be gone.
    internal static class RenderTextures
    {
        /// <summary>
        /// Unity's null check also covers a destroyed object; a destroyed object may throw here.
        /// </summary>
        public static bool IsAlive(RenderTexture t)
        {
            try { return t != null && t.IsCreated(); }
            catch { return false; }
        }

        /// <summary>
        /// Failures are swallowed so cleanup never aborts its caller.
        /// </summary>
        public static void SafeDestroy(RenderTexture t)
        {
            try { if (t != null) UnityEngine.Object.Destroy(t); }
            catch { }
        }
    }
}
