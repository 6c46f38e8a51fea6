using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;

namespace FMActionLink.Kits
{
    [BepInPlugin(Guid, "FM ActionLink - Kits 3D", Version)]
    [BepInDependency("fm.actionlink", BepInDependency.DependencyFlags.SoftDependency)]
    public class KitsPlugin : BasePlugin
    {
        public const string Guid = "fm.actionlink.kits";
        public const string Version = "1.2.0";
        internal static ManualLogSource Logger;

        public override void Load()
        {
            Logger = Log;
            // A failed patch is only logged, so the component and the updater below are still
            // installed.
            try { Harmony.CreateAndPatchAll(typeof(GraphicsPathHook), Guid); }
            catch (Exception e) { Log.LogWarning($"[Kits] graphics folder hook not set: {e.Message}"); }
            // Il2CppInterop requires the type to be registered before AddComponent can attach it.
            ClassInjector.RegisterTypeInIl2Cpp<ClubKits>();
            AddComponent<ClubKits>();
            FMActionLink.Updater.PluginAutoUpdater.Start("FMActionLink.Kits3D", Version, Log);
            Log.LogInfo($"[Kits] {Version} loaded");
        }
    }

    // ------------------------------------------------------------------
    // Where the kit folders' files are, for the game's reads to be
    // redirected to: the <record to="graphics/pictures/team/<club>/
    // kit_textures/<view>"> declarations that say which picture belongs
    // to which view of which club's kit.
    // ------------------------------------------------------------------
    internal static class KitIndex
    {
        /// <summary>
        /// Each watcher event pushes the refresh back by this much, so it runs 1000 ms after the
        /// last event of a burst.
        /// </summary>
        private const int QuietMilliseconds = 1000;
        private static volatile bool built;
        private static bool rebuildAll;
        private static Timer quietTimer;
        private static int revision;

        // Raised every time the index changes.
        public static int Revision => Volatile.Read(ref revision);

        /// <summary>
        /// For example, from="home" to="graphics/pictures/team/123/kit_textures/front" gives key
        /// (123, "front") and file home.png beside that config.xml.
        /// </summary>
        private static readonly Regex Record = new Regex(
            "<record\\s+from=\"([^\"]+)\"\\s+to=\"graphics/pictures/team/(\\d+)/kit_textures/(\\w+)\"",
            RegexOptions.IgnoreCase);

        private static readonly object gate = new object();

        // Everything we read from each config.xml, kept as well as merged, so a
        // change to a folder updates only its own config.xml and rebuilds from
        // those instead of rereading every file that could have changed.
        private static readonly Dictionary<string, Dictionary<(long Club, string Kind), string>> byConfig =
            new Dictionary<string, Dictionary<(long, string), string>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Only ever replaced whole by Merge under gate, never changed in place.
        /// </summary>
        private static Dictionary<(long Club, string Kind), string> files =
            new Dictionary<(long, string), string>();
        private static readonly List<FileSystemWatcher> watchers = new List<FileSystemWatcher>();
        private static readonly HashSet<string> watched = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Every config.xml that has been reported to change since the last
        // refresh.  Watchers call us back once per change, within instants,
        // so we update the settled index once things go quiet for a while,
        // reading only those files.
        private static readonly HashSet<string> changedConfigs =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // The graphics folders the club setups are read from, shared by
        // Build, Merge and Watch.
        private static IEnumerable<string> GraphicsFolders() => GameFolders.Inside("graphics");

        // Every subfolder, skipping those that cannot be read.
        private static readonly System.IO.EnumerationOptions AllFolders = new System.IO.EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            AttributesToSkip = default(FileAttributes),
        };

        // One pass over every config.xml in every graphics folder.
        public static void Build()
        {
            var took = Stopwatch.StartNew();

            // What was read, config.xml by config.xml.
            var found = new Dictionary<string, Dictionary<(long Club, string Kind), string>>(StringComparer.OrdinalIgnoreCase);
            // One unreadable folder is logged and skipped; configs already read from it are kept.
            foreach (var folder in GraphicsFolders())
                try
                {
                    foreach (var config in Directory.EnumerateFiles(folder, "config.xml", AllFolders))
                        found[config] = Read(config);
                }
                catch (Exception e)
                {
                    KitsPlugin.Logger.LogWarning($"[Kits] index: cannot read {folder}: {e.GetType().Name}: {e.Message}");
                }

            // Swapped in under the lock, since Find is called from other threads.
            lock (gate)
            {
                // Cleared first, so a config.xml no longer on disk drops out of the index.
                byConfig.Clear();
                foreach (var (config, entries) in found)
                    byConfig[config] = entries;
                Merge();
            }

            KitsPlugin.Logger.LogInfo($"[Kits] index: {files.Count} kit textures in {took.ElapsedMilliseconds} ms");
            // Until this is set, FoldersChanged does nothing; this Build reads every folder
            // anyway.
            built = true;
            Interlocked.Increment(ref revision);
            // Each later Build adds watchers only for folders not yet watched.
            Watch();
        }

        // The file a club's kind has been declared to be, by whichever
        // graphics folder's config.xml says so.
        public static string Find(long club, string kind)
        {
            // Kind must be lower case to match, since Read stores it lowered and the key compares
            // ordinally.
            lock (gate)
                return files.TryGetValue((club, kind), out var f) ? f : null;
        }

        // One config.xml's declarations, read with a regular expression:
        // the format is fixed.
        private static Dictionary<(long Club, string Kind), string> Read(string config)
        {
            var declared = new Dictionary<(long, string), string>();
            string text;
            // An unreadable file counts as declaring nothing, so in Refresh its earlier entries
            // are dropped.
            try { text = File.ReadAllText(config); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return declared; }
            foreach (Match m in Record.Matches(text))
            {
                var file = Path.Combine(Path.GetDirectoryName(config),
                    m.Groups[1].Value + ".png");
                long club;
                // Records whose picture is missing, or whose club number does not fit a long, are
                // skipped; a later record for the same key replaces an earlier one.
                if (File.Exists(file) && long.TryParse(m.Groups[2].Value, out club))
                    declared[(club, m.Groups[3].Value.ToLowerInvariant())] = file;
            }
            return declared;
        }

        /// <summary>
        /// Merges the per-folder declarations into the one file-for-club mapping.
        /// A config.xml in a folder earlier in GraphicsFolders() wins over one in
        /// a later folder, and one outside all of them loses to every other.
        /// </summary>
        private static void Merge()
        {
            var merged = new Dictionary<(long Club, string Kind), string>();
            var folders = GraphicsFolders().ToList();
            // Lowest priority is written first and the highest last, so it wins.
            foreach (var entries in byConfig
                .OrderByDescending(c => PriorityOf(c.Key, folders))
                .Select(c => c.Value))
                foreach (var (key, file) in entries)
                    merged[key] = file;
            // Callers must hold gate.
            files = merged;
        }

        // The position of the graphics folder a config.xml lies in; one
        // outside all of them comes last.
        private static int PriorityOf(string config, List<string> folders)
        {
            // The separator is appended so a config.xml in "graphics2" does not count as inside
            // "graphics".
            var higher = folders.FindIndex(f =>
                config.StartsWith(f + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
            // For example, with folders [A, B], configs in B are merged before those in A, and
            // outside ones before both.
            return higher < 0 ? int.MaxValue : higher;
        }

        // The set of graphics folders has changed: once the index is built,
        // read them all again.
        public static void FoldersChanged() { if (built) ChangedAll(); }

        // Watches every graphics folder not watched yet for declarations
        // changing in them, so the index follows the disk rather than
        // asking it again on every read the game does.
        private static void Watch()
        {
            lock (gate)
            {
                // A folder counts as watched once listed here, even if its watcher fails below, so
                // it is not tried again.
                var newFolders = GraphicsFolders()
                    .Where(folder => watched.Add(folder))
                    .ToList();
                foreach (var folder in newFolders)
                    try
                    {
                        var w = new FileSystemWatcher(folder, "config.xml")
                        {
                            IncludeSubdirectories = true,
                            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName
                                         | NotifyFilters.Size | NotifyFilters.LastWrite,
                            // A bigger buffer, so a burst of events does not overflow it.
                            InternalBufferSize = 65536,
                        };
                        // Changes, creations and deletions of a config.xml carry
                        // its path; a rename carries the old one too, so both
                        // are read again.
                        w.Changed += (_, e) => Changed(e.FullPath);
                        w.Created += (_, e) => Changed(e.FullPath);
                        w.Deleted += (_, e) => Changed(e.FullPath);
                        // Either name of a rename may not be config.xml; Changed drops such paths.
                        w.Renamed += (_, e) => { Changed(e.OldFullPath); Changed(e.FullPath); };
                        // A watcher that overflowed (or was knocked off the tree)
                        // has lost track of what changed: read every folder's
                        // config.xml again rather than update the map from events.
                        w.Error += (_, _) => ChangedAll();
                        // Enabled only after the handlers are attached, so no early event is lost.
                        w.EnableRaisingEvents = true;
                        watchers.Add(w);
                    }
                    catch (Exception e)
                    {
                        KitsPlugin.Logger.LogWarning($"[Kits] cannot watch {folder}: {e.Message}");
                    }

                // A second watcher per folder, for directories: one renamed or
                // deleted means reading everything again, a new one only when
                // it already holds a config.xml.
                foreach (var folder in newFolders)
                    try
                    {
                        var w = new FileSystemWatcher(folder)
                        {
                            IncludeSubdirectories = true,
                            NotifyFilter = NotifyFilters.DirectoryName,
                        };
                        // Files under a renamed or deleted directory move or vanish without events
                        // of their own.
                        w.Renamed += (_, _) => ChangedAll();
                        w.Deleted += (_, _) => ChangedAll();
                        w.Created += (_, e) =>
                        {
                            // A folder moved in already holding a config.xml raises no file event;
                            // an empty new one needs nothing, since a config.xml created later is
                            // caught by the first watcher.
                            try { if (Directory.Exists(e.FullPath) && Directory.EnumerateFiles(e.FullPath, "config.xml", AllFolders).Any()) ChangedAll(); }
                            catch (Exception ex) { KitsPlugin.Logger.LogWarning($"[Kits] new folder {e.FullPath}: {ex.GetType().Name}: {ex.Message}"); }
                        };
                        w.EnableRaisingEvents = true;
                        watchers.Add(w);
                    }
                    catch { /* a folder already gone before its watcher started */ }
            }
        }

        // A change to one of the declarations marks it as changed and sets
        // the quiet timer going; any other file is not a declaration and
        // does not interest us.
        private static void Changed(string config)
        {
            if (!string.Equals(Path.GetFileName(config), "config.xml", StringComparison.OrdinalIgnoreCase))
                return;
            lock (gate)
            {
                // A set, so repeated events for one file cause a single read.
                changedConfigs.Add(config);
                RestartQuietTimer();
            }
        }

        // What changed is not known: the whole index is rebuilt rather than
        // guessed at.
        private static void ChangedAll()
        {
            lock (gate)
            {
                // Refresh then ignores changedConfigs, since a full Build rereads them.
                rebuildAll = true;
                RestartQuietTimer();
            }
        }

        // Once things have been quiet for a second, the changes are read and
        // merged off the watcher's thread.
        private static void RestartQuietTimer()
        {
            // Created once, under gate, by its only callers. Task.Run moves the work off the
            // timer's thread.
            if (quietTimer == null) quietTimer = new Timer(_ => Task.Run(Refresh));
            // One-shot: each call resets the due time without repeating.
            quietTimer.Change(QuietMilliseconds, Timeout.Infinite);
        }

        // The settled part of the index brought up to date with what the
        // watchers say changed since the last refresh: the files named are
        // read again, the rest of the index is left alone, and the merged
        // mapping is rebuilt from the per-folder ones.  When what changed is
        // not known, the whole tree is read again.
        private static void Refresh()
        {
            try
            {
                List<string> changed;
                bool whole;
                lock (gate)
                {
                    // Taken and cleared under the lock; events that arrive during the read fill a
                    // fresh set and restart the timer.
                    changed = changedConfigs.ToList();
                    changedConfigs.Clear();
                    whole = rebuildAll;
                    rebuildAll = false;
                }

                if (whole)
                {
                    KitsPlugin.Logger.LogInfo("[Kits] kit folders changed: reading them all again");
                    // Build also starts watchers for any new graphics folders.
                    Build();
                    return;
                }
                if (changed.Count == 0) return;

                // Read outside the lock -- null meaning the file has gone.
                var found = changed.ToDictionary(c => c,
                    c => File.Exists(c) ? Read(c) : null, StringComparer.OrdinalIgnoreCase);
                lock (gate)
                {
                    foreach (var (config, entries) in found)
                        if (entries == null) byConfig.Remove(config);
                        else byConfig[config] = entries;
                    Merge();
                    Interlocked.Increment(ref revision);
                }
                KitsPlugin.Logger.LogInfo(
                    $"[Kits] index updated from {changed.Count} changed config.xml: {files.Count} kit textures");
            }
            catch (Exception e) { KitsPlugin.Logger.LogWarning($"[Kits] index update: {e.GetType().Name}: {e.Message}"); }
        }
    }
}
