// Stand-in for the game's own types that the plugin calls: resources, subsystems, kits, language,
// images and panels. They hold what the host side (the example, the tests) puts in them.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using FM.Graphics;

namespace SI.Core
{
    public sealed class ResourceHandle<T> where T : class
    {
        private readonly string id;
        private readonly int frame = UnityEngine.Time.frameCount;
        internal ResourceHandle(string id) => this.id = id;

        /// <summary>Complete from a later frame on, unless the asset is held back (the host's choice).</summary>
        public bool IsCompleted => UnityEngine.Time.frameCount > frame && !ResourcesSubsystem.HeldBack.Contains(id);
        public T Result => IsCompleted && ResourcesSubsystem.Assets.TryGetValue(id, out var asset) ? asset as T : null;
    }

    public sealed class ResourcesSubsystem
    {
        /// <summary>The assets the game holds, by resource id (the host's to fill).</summary>
        public static readonly Dictionary<string, object> Assets = new();
        /// <summary>Ids whose load never finishes (the host's to fill).</summary>
        public static readonly HashSet<string> HeldBack = new();

        /// <summary>What the game calls when it adds a graphics folder.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RegisterLocalPath(string path) { }

        public static ResourceHandle<T> LoadAssetAsync<T>(string id, object parent, object label) where T : class => new(id);
    }

    public static class GameSubsystems
    {
        private static readonly Dictionary<Type, object> subsystems = new();
        public static void Set<T>(T subsystem) where T : class => subsystems[typeof(T)] = subsystem;
        public static T Get<T>() where T : class => subsystems.TryGetValue(typeof(T), out var s) ? (T)s : null;
    }

    public static class ManualSingleton<T> where T : class
    {
        public static T Instance { get; set; }
    }
}

namespace SI.Translation
{
    public static class TranslationManager
    {
        private static string language;

        /// <summary>The game's language code; reading it before the game has one throws.</summary>
        public static string CurrentLanguage
        {
            get => language ?? throw new InvalidOperationException("no language loaded");
            set => language = value;
        }
    }
}

namespace SI.UI
{
    /// <summary>The game's image element, which names the picture it loads.</summary>
    public class Image : UnityEngine.UIElements.Image
    {
        public string m_imageAddressableID;
    }
}

namespace FM.UI
{
    public sealed class PanelArgument
    {
        public SI.Bindable.TypedValue Value;
    }

    public sealed class Panel : Il2CppSystem.Object
    {
        public Il2CppSystem.Collections.Generic.List<PanelArgument> Arguments = new();
    }

    public sealed class PanelIndex
    {
        public int Value = -1;
    }

    public sealed class PanelHistoryManager
    {
        public Il2CppSystem.Collections.Generic.List<Panel> m_history = new();
        public PanelIndex m_current = new();
    }

    public sealed class PanelHistoryManagerModule
    {
        public PanelHistoryManager PanelHistoryManager { get; } = new();
    }
}

namespace FM.Graphics
{
    public static class GraphicsUtils
    {
        public enum KitType { HOME, AWAY, THIRD }
        public enum ResourceType { Kit }

        public static string ResolveKitResourceID(long club, KitType type) => $"kits/team/{club}/{type.ToString().ToLowerInvariant()}";
        public static string ResolveResourceID(ResourceType type, long club, string id) => $"{type.ToString().ToLowerInvariant()}s/team/{club}/{id}";
    }
}

namespace FM.Graphics.CharacterBuilder
{
    public static class KitCreator
    {
        public static class KitMaterials
        {
            /// <summary>The licensed kits the game holds (the host's to fill).</summary>
            public static readonly HashSet<(long Club, GraphicsUtils.KitType Type)> Licensed = new();

            public static bool TryGetLicensedKitTextureResourceID(long club, GraphicsUtils.KitType type, out string id)
            {
                id = Licensed.Contains((club, type)) ? "licensed/" + GraphicsUtils.ResolveKitResourceID(club, type) : null;
                return id != null;
            }
        }
    }
}
