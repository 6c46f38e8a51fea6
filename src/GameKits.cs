/*
 * Serves licensed kit textures for each pair of club id and kit kind. Each pair sits in one of
 * three stores: ready for loaded textures, loading for pending async handles, or unavailable for
 * pairs given up on. Get starts an async load and keeps returning null until Tick sees the handle
 * finish, moves the texture into ready and increments Revision. Missing ids, exceptions, empty
 * results and timeouts all place the pair in unavailable, and nothing in this class removes it
 * again. Has answers whether a kit exists or could be requested without loading anything, and
 * Diagnose logs how each resolver treats a club, once per club.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FM.Graphics;
using Il2CppInterop.Runtime;
using SI.Core;
using UnityEngine;
using KitMaterials = FM.Graphics.CharacterBuilder.KitCreator.KitMaterials;
using Object = UnityEngine.Object;

namespace FMActionLink.Kits
{
    /// <summary>
    /// Licensed kits as the game serves them: looks up the licensed kit texture of a club
    /// and kit kind, loads it asynchronously from the game's resources and keeps the result.
    /// </summary>
    internal static class GameKits
    {
        /// <summary>
        /// One pending request; Since holds Time.unscaledTime when the request started, and Tick
        /// uses it for the timeout.
        /// </summary>
        private sealed class Loading
        {
            public ResourceHandle<Texture2D> Handle;
            public float Since;
            public string ResourceId;
        }

        /// <summary>
        /// Measured in unscaled seconds, so a paused or slowed timeScale does not stretch the
        /// timeout.
        /// </summary>
        private const float GiveUpAfterSeconds = 15f;

        /// <summary>
        /// Only these three exact, case-sensitive kind strings are understood; any other kind makes
        /// Get return null and Has return false.
        /// </summary>
        private static readonly Dictionary<string, GraphicsUtils.KitType> Types =
            new Dictionary<string, GraphicsUtils.KitType>
            {
                ["home"]  = GraphicsUtils.KitType.HOME,
                ["away"]  = GraphicsUtils.KitType.AWAY,
                ["third"] = GraphicsUtils.KitType.THIRD,
            };

        private static readonly Dictionary<(long club, string kind), Texture2D> ready =
            new Dictionary<(long, string), Texture2D>();
        private static readonly Dictionary<(long club, string kind), Loading> loading =
            new Dictionary<(long, string), Loading>();
        private static readonly HashSet<(long club, string kind)> unavailable =
            new HashSet<(long, string)>();
        /// <summary>
        /// Clubs already logged by Diagnose.
        /// </summary>
        private static readonly HashSet<long> diagnosed = new HashSet<long>();

        /// <summary>
        /// Incremented each time Tick stores a texture, so a caller can compare it with a saved
        /// value to learn that new kits arrived.
        /// </summary>
        public static int Revision { get; private set; }

        public static Texture2D Get(long club, string kind)
        {
            var key = (club, kind);
            // A stored texture that Unity has since destroyed compares equal to null and falls
            // through, so it can be requested again.
            if (ready.TryGetValue(key, out var texture) && texture != null)
                return texture;
            // Keys already loading or given up on return at once, so per-frame calls never queue a
            // second load for the same kit.
            if (unavailable.Contains(key) || loading.ContainsKey(key) ||
                !Types.TryGetValue(kind, out var type))
                return null;

            try
            {
                // When the game reports no licensed id, or an empty one, the pair is marked
                // unavailable for good.
                if (!KitMaterials.TryGetLicensedKitTextureResourceID(club, type, out string resourceId) ||
                    string.IsNullOrEmpty(resourceId))
                {
                    unavailable.Add(key);
                    return null;
                }

                var handle = ResourcesSubsystem.LoadAssetAsync<Texture2D>(resourceId, null, null);
                // Only Tick reads the handle's result; it stays here until completion, failure or
                // timeout.
                loading[key] = new Loading { Handle = handle, Since = Time.unscaledTime, ResourceId = resourceId };
                KitsPlugin.Logger.LogInfo($"[Kits] club {club} {kind}: loading the game's kit '{resourceId}'");
            }
            catch (Exception ex)
            {
                // A thrown lookup or request also marks the pair unavailable, so it is never
                // retried.
                unavailable.Add(key);
                KitsPlugin.Logger.LogWarning($"[Kits] club {club} {kind}: game kit not requested: " +
                                             $"{ex.GetType().Name}: {ex.Message}");
            }
            // Returns null even after starting a load; the texture comes from a later Get call
            // once Tick has moved it to ready.
            return null;
        }

        public static bool Has(long club, string kind)
        {
            var key = (club, kind);
            // A load in progress counts as present, and so does any ready entry, even one whose
            // texture was destroyed.
            if (ready.ContainsKey(key) || loading.ContainsKey(key))
                return true;
            if (unavailable.Contains(key) || !Types.TryGetValue(kind, out var type))
                return false;

            try
            {
                // Only checks the id: it starts no load and caches neither answer.
                return KitMaterials.TryGetLicensedKitTextureResourceID(club, type, out string id) &&
                       !string.IsNullOrEmpty(id);
            }
            catch { return false; }
        }

        public static void Tick()
        {
            // Iterates over a snapshot because finished, timed-out and failed entries are removed
            // from loading during the loop.
            foreach (var pair in loading.ToList())
            {
                var key = pair.Key;
                var item = pair.Value;
                try
                {
                    // A completed handle always leaves loading, going to ready when its result is
                    // non-null and to unavailable otherwise.
                    if (item.Handle.IsCompleted)
                    {
                        loading.Remove(key);
                        var texture = item.Handle.Result;
                        if (texture != null)
                        {
                            ready[key] = texture;
                            Revision++;
                            KitsPlugin.Logger.LogInfo($"[Kits] game kit loaded: '{item.ResourceId}' -> " +
                                $"{texture.name} {texture.width}x{texture.height}");
                        }
                        else
                        {
                            unavailable.Add(key);
                            KitsPlugin.Logger.LogWarning($"[Kits] game kit '{item.ResourceId}' finished empty");
                        }
                    }
                    else if (Time.unscaledTime - item.Since > GiveUpAfterSeconds)
                    {
                        // Gives up once more than 15 s have passed; a request made at 10.0 s is
                        // abandoned on the first Tick after 25.0 s, and its handle is dropped.
                        loading.Remove(key);
                        unavailable.Add(key);
                        KitsPlugin.Logger.LogWarning($"[Kits] game kit '{item.ResourceId}' did not load in " +
                                                     $"{GiveUpAfterSeconds} s");
                    }
                }
                catch (Exception ex)
                {
                    // An exception from the handle ends that entry only; the other entries in the
                    // snapshot are still processed.
                    loading.Remove(key);
                    unavailable.Add(key);
                    KitsPlugin.Logger.LogWarning($"[Kits] game kit '{item.ResourceId}': " +
                                                 $"{ex.GetType().Name}: {ex.Message}");
                }
            }
        }

        public static void Diagnose(long club)
        {
            // HashSet.Add returns false for a club already seen, so each club is logged at most
            // once.
            if (!diagnosed.Add(club))
                return;
            foreach (var pair in Types)
            {
                GraphicsUtils.KitType type = pair.Value;
                string resolved;
                // Each call's failure is turned into text, so one throwing resolver does not stop
                // the remaining lines.
                try { resolved = GraphicsUtils.ResolveKitResourceID(club, type); }
                catch (Exception ex) { resolved = $"error {ex.GetType().Name}: {ex.Message}"; }

                string licensed;
                try { licensed = KitMaterials.TryGetLicensedKitTextureResourceID(club, type, out string id)
                    ? id : "(none)"; }
                catch (Exception ex) { licensed = $"error {ex.GetType().Name}: {ex.Message}"; }

                KitsPlugin.Logger.LogInfo($"[Kits] diagnose club {club} {pair.Key}: " +
                    $"ResolveKitResourceID='{resolved}' licensed='{licensed}'");
            }

            // Fixed probe ids for ResolveResourceID; the results are only logged and never used.
            string[] tries = { "home", "gk_home", "kit_textures/home", "kit_textures/gk_home" };
            foreach (string id in tries)
            {
                string resolved;
                try
                {
                    resolved = GraphicsUtils.ResolveResourceID(GraphicsUtils.ResourceType.Kit, club, id);
                }
                catch (Exception ex)
                {
                    resolved = $"error {ex.GetType().Name}: {ex.Message}";
                }
                KitsPlugin.Logger.LogInfo($"[Kits] diagnose club {club}: ResolveResourceID(Kit, '{id}')='{resolved}'");
            }
        }
    }
}
