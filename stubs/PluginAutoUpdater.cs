// Stand-in for the updater of the maker's companion plugin (soft dependency), which fetches
// releases from a server that can't be had here: it looks for no update. The host side sets
// InstalledPendingRestart to play an update that has arrived.
namespace FMActionLink.Updater
{
    public static class PluginAutoUpdater
    {
        private static string plugin, version;

        /// <summary>The version installed and waiting for a restart; null until the host side sets it.</summary>
        public static string InstalledPendingRestart { get; set; }

        public static void Start(string name, string currentVersion, BepInEx.Logging.ManualLogSource log)
        {
            (plugin, version) = (name, currentVersion);
            log.LogInfo($"[Updater] {plugin} {version}: no update is looked for here");
        }

        public static string RestartNotice(string lang, bool shortForm)
        {
            var v = InstalledPendingRestart;
            if (v == null) return null;
            var code = (lang ?? "").ToLowerInvariant();
            if (code.StartsWith("pt")) return $"Versão {v} instalada: reinicie o jogo";
            if (code.StartsWith("zh")) return $"已安装 {v} 版：请重启游戏";
            return $"Version {v} installed: restart the game";
        }
    }
}
