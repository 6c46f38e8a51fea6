/*
 * Polls a switch file and a command file from a per-frame tick, runs each command line against the
 * binding subsystem's live node tree, and appends timestamped results to an output file and the
 * plugin log. Tick checks the switch every 5 seconds and the command file every half second,
 * deleting the command file once read so each batch runs once. Commands search the tree with
 * Nodes, print it with Dump and Describe, or bind watch callbacks. Those callbacks live in shared
 * lists with expiry times, and Tick later unbinds them, removes nodes made by PerUid, and runs
 * work that callbacks queued in `later`.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using SI.Bindable;
using SI.Core;
using UnityEngine;

namespace FMActionLink.Kits;

/// <summary>
/// A file-driven console: commands in BepInEx/actionlink_console.txt, results in actionlink_console_out.txt,
/// only while the switch file actionlink_console.on exists (no restart needed). Used to probe the live data tree.
/// </summary>
internal static class LiveConsole
{
    /// <summary>
    /// Each watch expires 15 seconds after binding. On expiry its callback is also passed to
    /// NativeBindings.Forget, so the native side's reference to it is dropped after a further delay
    /// rather than at once.
    /// </summary>
    static readonly List<(Bindings.Key Key, Bindings.ValueChangedCallback Callback, float Until)> watches = new();
    /// <summary>
    /// Holds the Il2Cpp char arrays behind spans built by Span's first way; nothing in this class
    /// removes them.
    /// </summary>
    static readonly List<Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<char>> keepAlive = new();

    /// <summary>
    /// Nodes created by PerUid, removed from the tree by Tick once their time has passed.
    /// </summary>
    static readonly List<(Bindings.Key Key, float Until)> ownNodes = new();

    /// <summary>
    /// Work queued from inside value-changed callbacks, so PerUid's Set and Bind run in the next
    /// Tick rather than during the callback.
    /// </summary>
    static readonly Queue<Action> later = new();

    /// <summary>
    /// Caches whether the switch file existed at the last check. The two times below throttle the
    /// switch and command-file checks in unscaled time, so a paused or slowed game does not stall
    /// the console.
    /// </summary>
    static bool enabled;
    static float nextSwitchCheck;
    static float nextCheck;

    static string InFile => Path.Combine(BepInEx.Paths.BepInExRootPath, "actionlink_console.txt");
    static string Switch => Path.Combine(BepInEx.Paths.BepInExRootPath, "actionlink_console.on");
    static string OutFile => Path.Combine(BepInEx.Paths.BepInExRootPath, "actionlink_console_out.txt");

    static void Say(string text)
    {
        KitsPlugin.Logger.LogInfo("[Kits] console: " + text);
        // A failed file write is swallowed, so the log line above is still kept when the output
        // file is locked.
        try { File.AppendAllText(OutFile, $"{DateTime.Now:HH:mm:ss.fff} {text}{Environment.NewLine}"); } catch { }
    }

    public static void Tick()
    {
        // nextSwitchCheck starts at 0, so the first Tick checks at once; creating or deleting the
        // switch takes effect within 5 seconds.
        if (Time.unscaledTime >= nextSwitchCheck)
        {
            nextSwitchCheck = Time.unscaledTime + 5f;
            enabled = File.Exists(Switch);
        }
        // While disabled, expiring watches, queued work and node removal all wait too; they resume
        // once the switch file returns.
        if (!enabled) return;

        // Bindings only call back when a value changes: expire the watches, and the nodes we made ours.
        foreach (var w in watches.Where(w => Time.unscaledTime > w.Until).ToList())
        {
            // ToList above snapshots the expired entries, so removing them here does not disturb
            // the enumeration. The entry goes first, so a throwing Unbind is not retried every
            // tick.
            watches.Remove(w);
            try
            {
                // Unbind takes the key by ref, so a local copy is passed instead of the tuple
                // field.
                var k = w.Key;
                GameSubsystems.Get<BindingSubsystem>()?.Unbind(ref k, w.Callback);
                NativeBindings.Forget(w.Callback);
            }
            catch { }
            Say("watch ended");
        }

        // Drains everything queued, including work enqueued by these actions; one failure is
        // reported and the rest still run.
        while (later.Count > 0)
        {
            try { later.Dequeue()(); }
            catch (Exception ex) { Say("error: " + ex.GetType().Name + ": " + ex.Message); }
        }

        foreach (var o in ownNodes.Where(o => Time.unscaledTime > o.Until).ToList())
        {
            ownNodes.Remove(o);
            try { var k = o.Key; GameSubsystems.Get<BindingSubsystem>()?.Remove(ref k); }
            catch { }
        }

        if (Time.unscaledTime < nextCheck) return;
        nextCheck = Time.unscaledTime + 0.5f;
        if (!File.Exists(InFile)) return;

        string[] lines;
        try
        {
            lines = File.ReadAllLines(InFile);
            // If reading or deleting throws, nothing runs now and the file is tried again at the
            // next half-second check.
            File.Delete(InFile);
        }
        catch { return; }

        // Blank lines and lines starting with # are skipped; each command is caught separately so
        // one failure doesn't stop the batch.
        foreach (var line in lines.Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")))
        {
            Say("> " + line);
            try { Run(line); }
            catch (Exception ex) { Say("error: " + ex.GetType().Name + ": " + ex.Message); }
        }
    }

    static void Run(string line)
    {
        // At most three parts: command, first argument, then the rest with its spaces kept, e.g.
        // "list Club Players 5" gives ["list","Club","Players 5"]. A missing first argument makes
        // parts[1] throw, which Tick reports.
        var parts = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        var bindings = GameSubsystems.Get<BindingSubsystem>();
        switch (parts[0])
        {
            // Prints at most 40 nodes named Club, in depth-first order.
            case "anchors":
                // Show where each node named Club leads.
                foreach (var (node, path) in Nodes(bindings, n => n.Name == "Club").Take(40))
                    Say("  " + path + " = " + Describe(node));
                break;

            case "tree":
                // Optional third word is the depth: "tree Club 2" dumps two levels, and a missing
                // or non-numeric word gives 3.
                var treeDepth = parts.Length > 2 && int.TryParse(parts[2], out var td) ? td : 3;
                // Dumps the first five nodes whose path contains the text, each capped at 150
                // lines by Dump.
                foreach (var (node, path) in Nodes(bindings, _ => true).Where(x => x.Path.Contains(parts[1])).Take(5))
                    Dump(bindings, node, path, treeDepth);
                break;

            case "bind":
            {
                // The first node (depth-first) whose path contains parts[1] is the root; parts[2]
                // is a path relative to it, empty when absent.
                var needle = parts.Length > 2 ? parts[2] : "";
                var match = Nodes(bindings, _ => true).FirstOrDefault(x => x.Path.Contains(parts[1]));
                if (match.Node == null) { Say("no node matches"); return; }
                Bindings.ValueChangedCallback cb = Watcher(match.Path + " + " + needle);
                Bindings.Key key = new(NativeBindings.Bind(bindings, match.Node.Key.m_key, needle, cb));
                Say("bound at " + bindings.GetPathDebug(ref key));
                watches.Add((key, cb, Time.unscaledTime + 15f));
                break;
            }

            case "bindabs":
            {
                // Binds an absolute path; anything after it on the line is ignored.
                Bindings.ValueChangedCallback cb = Watcher(parts[1]);
                Bindings.Key key = new(NativeBindings.Bind(bindings, parts[1], cb));
                Say("bound at " + bindings.GetPathDebug(ref key));
                watches.Add((key, cb, Time.unscaledTime + 15f));
                break;
            }

            case "list":
            case "peruid":
            {
                // `peruid`: bind the list itself and, once it holds items, give each of the first few its own node and watch its UniqueId.
                var rest = parts.Length > 2 ? parts[2] : "";
                var words = rest.Split(' ');
                var relative = words[0];
                // "peruid Club Players 5" gives relative "Players" and 5 items; howMany defaults
                // to 3 and only limits peruid, as "list" prints up to 30.
                var howMany = words.Length > 1 && int.TryParse(words[1], out var given) ? given : 3;
                var perUid = parts[0] == "peruid";
                var match = Nodes(bindings, _ => true).Where(x => x.Path.Contains(parts[1])).FirstOrDefault();
                if (match.Node == null) { Say("no node matches"); return; }
                // Captured by the callback so the list is reported once, from the first value that
                // casts to a list; null or non-list values leave it unset.
                var done = false;
                Bindings.ValueChangedCallback cb = new Action<Bindings.Key, TypedValue>((_, value) =>
                {
                    try
                    {
                        if (done || value == null || value.IsNull) return;
                        var list = value.Get()?.TryCast<Il2CppSystem.Collections.Generic.List<TypedValue>>();
                        if (list == null) { Say("  not a list yet: " + Describe(value)); return; }
                        done = true;
                        Say($"  {list.Count} items");
                        for (var n = 0; n < list.Count && n < (perUid ? howMany : 30); n++)
                        {
                            Say($"  [{n}] {Describe(list[n])}");
                            if (!perUid) continue;
                            var path = $"ActionLinkConsole.P{n}";
                            // Items go to fixed paths P0, P1 and so on, so running peruid again
                            // reuses the same paths.
                            var item = TypedValue.CreateCopyFrom(list[n]);
                            later.Enqueue(() => PerUid(bindings, path, item));
                        }
                    }
                    catch (Exception ex) { Say("  list: " + ex.GetType().Name + ": " + ex.Message); }
                });
                Bindings.Key key = new(NativeBindings.Bind(bindings, match.Node.Key.m_key, relative, cb));
                watches.Add((key, cb, Time.unscaledTime + 15f));
                Say("bound at " + bindings.GetPathDebug(ref key));
                break;
            }

            case "span":
                // Passes everything after the five characters "span " to Span with both ways
                // reported; "span" alone passes empty text.
                Span(line.Length > 5 ? line[5..] : "", report: true);
                break;

            default:
                Say("unknown command");
                break;
        }
    }

    /// <summary>A list item copied into its own node, its UniqueId watched for a while.</summary>
    static void PerUid(BindingSubsystem bindings, string path, TypedValue item)
    {
        // The node made here is removed by Tick after 15 seconds, the same lifetime as its
        // UniqueId watch.
        Bindings.Key created = new(NativeBindings.Set(bindings, path, item));
        ownNodes.Add((created, Time.unscaledTime + 15f));
        Bindings.ValueChangedCallback cb = Watcher(path + ".UniqueId");
        Bindings.Key key = new(NativeBindings.Bind(bindings, path + ".UniqueId", cb));
        watches.Add((key, cb, Time.unscaledTime + 15f));
    }

    static Bindings.ValueChangedCallback Watcher(string label)
    {
        // Each watcher has its own counter, so a watch prints at most 20 changes and later ones
        // are dropped silently.
        var count = 0;
        return new Action<Bindings.Key, TypedValue>((_, value) => { if (count++ < 20) Say("  [" + label + "] -> " + Describe(value)); });
    }

    /// <summary>Two ways to make the engine's ReadOnlySpan over the text: the first that reads back unchanged is used.</summary>
    static Il2CppSystem.ReadOnlySpan<char> Span(string text, bool report = false)
    {
        // Nullable so that "no way matched yet" differs from holding a span.
        Il2CppSystem.ReadOnlySpan<char>? working = null;
        for (var attempt = 0; attempt < 2; attempt++)
        {
            try
            {
                Il2CppSystem.ReadOnlySpan<char> span;
                if (attempt == 0) // 1) managed array: keep alive.
                {
                    var array = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<char>(text.ToCharArray());
                    // Keeps the Il2Cpp array referenced after this method returns, since the span
                    // points into it.
                    keepAlive.Add(array);
                    span = new Il2CppSystem.ReadOnlySpan<char>(array);
                }
                else // 2) the engine's AsSpan over the string.
                {
                    span = Il2CppSystem.MemoryExtensions.AsSpan(text);
                }

                var rendered = span.ToString();
                if (report) Say($"  way {attempt}: '{rendered}'");
                // The first way whose ToString equals the text is kept, but both ways still run so
                // a report shows each.
                if (working is null && rendered == text) working = span;
            }
            catch (Exception ex) { if (report) Say($"  way {attempt}: {ex.GetType().Name}: {ex.Message}"); }
        }

        return working ?? Il2CppSystem.MemoryExtensions.AsSpan(text); // nothing usable: still return something.
    }

    /// <summary>Depth-first over the live tree.</summary>
    static IEnumerable<(IReadOnlyNode Node, string Path)> Nodes(BindingSubsystem bindings, Func<IReadOnlyNode, bool> accept)
    {
        // Entries are node, dotted path and depth; the root's path is empty so top-level children
        // get no leading dot.
        var stack = new Stack<(IReadOnlyNode, string, int)>();
        stack.Push((bindings.RootNode, "", 0));
        var visited = 0;
        // Stops after 50000 popped nodes; children are pushed in sibling order, so the last
        // sibling is visited first.
        while (stack.Count > 0 && visited++ < 50000)
        {
            var (node, path, depth) = stack.Pop();
            var hit = false;
            // A predicate that throws counts as no match.
            try { hit = accept(node); } catch { }
            if (hit) yield return (node, path);
            if (depth >= 40) continue;
            for (var child = node.FirstChild; child != null; child = child.NextSibling)
                stack.Push((child, path.Length == 0 ? child.Name : path + "." + child.Name, depth + 1));
        }
    }

    static void Dump(BindingSubsystem bindings, IReadOnlyNode root, string rootPath, int maxDepth)
    {
        var stack = new Stack<(IReadOnlyNode, string, int)>();
        stack.Push((root, rootPath, 0));
        var lines = 0;
        // At most 150 nodes are printed; maxDepth counts from the given root, and nodes at that
        // depth are printed but not expanded.
        while (stack.Count > 0 && lines++ < 150)
        {
            var (node, path, depth) = stack.Pop();
            Say($"  {path} = {Describe(node)} (callbacks {node.CallbackCount}, alias {(node.Alias.IsValid() ? "yes" : "no")})");
            if (depth >= maxDepth) continue;
            for (var child = node.FirstChild; child != null; child = child.NextSibling)
                stack.Push((child, path + "." + child.Name, depth + 1));
        }
    }

    static string Describe(IReadOnlyNode node)
    {
        // Reading Value can throw; that shows as "? " plus the exception type.
        try { return Describe(node.Value); }
        catch (Exception ex) { return "? " + ex.GetType().Name; }
    }

    static string Describe(TypedValue v)
    {
        if (v == null) return "(no data)";
        // Both cases add the data type name in brackets; a null value prints "(null)" instead of
        // its text.
        try { return v.IsNull ? "(null) [" + v.DataType?.Name + "]" : v.AsString() + " [" + v.DataType?.Name + "]"; }
        catch (Exception ex) { return "? " + ex.GetType().Name; }
    }
}
