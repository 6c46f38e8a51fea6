/*
 * Collects candidate game data folders from two sources and publishes them as one array for
 * lookups. One source is the graphics paths the game registers, which arrive through a Harmony
 * postfix on ResourcesSubsystem.RegisterLocalPath. The other is the subfolders of the user's
 * Documents "Sports Interactive" folder whose names start with "Football Manager 26". FromGame
 * adds a new root under the gate lock, rebuilds the array and tells KitIndex. Inside then yields
 * the existing subfolders of a given name under each root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using SI.Core;

namespace FMActionLink.Kits
{
    internal static class GameFolders
    {
        private static readonly object gate = new object();
        private static readonly List<string> fromGame = new List<string>();
        /// <summary>
        /// Replaced as a whole array by Rebuild and never changed in place, so readers see either
        /// the old list or the new one; it stays null until the first Rebuild.
        /// </summary>
        private static volatile string[] folders;

        public static void Resolve()
        {
            Rebuild();
            KitsPlugin.Logger.LogInfo("[Kits] game folders: " +
                (folders.Length == 0 ? "(none)" : string.Join(" ; ", folders)));
        }

        public static void FromGame(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path))
                    return;
                string full = Path.GetFullPath(path.Trim());
                string found = null;
                // Walks upward to the nearest ancestor named "graphics" in any case and takes that
                // folder's parent as the root; for example, C:\Games\FM\graphics\kits gives
                // C:\Games\FM.
                for (DirectoryInfo d = new DirectoryInfo(full); d != null; d = d.Parent)
                {
                    if (string.Equals(d.Name, "graphics", StringComparison.OrdinalIgnoreCase))
                    {
                        found = d.Parent?.FullName;
                        break;
                    }
                }
                if (found == null)
                    return;

                lock (gate)
                {
                    // A root already known, in any letter case, returns early, so repeated
                    // registrations cause no rebuild, log entry or KitIndex notice.
                    if (fromGame.Contains(found, StringComparer.OrdinalIgnoreCase))
                        return;
                    fromGame.Add(found);
                }
                Rebuild();
                KitsPlugin.Logger.LogInfo($"[Kits] the game uses the graphics of {found}");
                KitIndex.FoldersChanged();
            }
            catch (Exception ex)
            {
                KitsPlugin.Logger.LogWarning($"[Kits] graphics path '{path}': {ex.Message}");
            }
        }

        private static void Rebuild()
        {
            var all = new List<string>();
            // The list is copied under the lock so the file system scan below runs without holding
            // gate.
            lock (gate) { all.AddRange(fromGame); }

            try
            {
                string docs = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                    "Sports Interactive");
                if (Directory.Exists(docs))
                    all.AddRange(Directory.GetDirectories(docs, "Football Manager 26*")
                                          .OrderBy(d => d, StringComparer.OrdinalIgnoreCase));
            }
            catch { }

            // Game-reported roots come first in registration order, followed by the sorted
            // Documents folders; case-insensitive duplicates keep their first position.
            folders = all.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        public static IEnumerable<string> Inside(string name)
        {
            // Builds the list lazily when Inside runs before Resolve.
            if (folders == null)
                Rebuild();
            foreach (string root in folders)
            {
                string dir = Path.Combine(root, name);
                if (Directory.Exists(dir))
                    yield return dir;
            }
        }
    }

    [HarmonyPatch(typeof(ResourcesSubsystem), nameof(ResourcesSubsystem.RegisterLocalPath))]
    internal static class GraphicsPathHook
    {
        /// <summary>
        /// Runs after the game's RegisterLocalPath and receives the same path argument.
        /// </summary>
        private static void Postfix(string path)
        {
            GameFolders.FromGame(path);
        }
    }
}
