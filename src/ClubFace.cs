namespace FMActionLink.Kits;

using System;
using System.Collections.Generic;
using System.Linq;

using FM.UI;
using SI.Bindable;
using static SI.Bindable.Bindings;
using SI.Core;
using UnityEngine;

/// <summary>
/// Which player's head stands for a club: its captain, or else the first player of its squad list who has a head.
/// The answer is read from the game's data nodes that hold the club on screen.
/// </summary>
static class ClubFace
{
	const string CaptainId = "MainTeam.Captain.UniqueId";
	const string SquadList = "MainTeam.Players";

	/// <summary>A request that has not finished in this long is given up.</summary>
	const float GiveUpAfterSeconds = 12f;
	/// <summary>A club left without an answer is asked about again after this long.</summary>
	const float AskAgainAfterSeconds = 30f;
	/// <summary>At most this many nodes holding the club are asked for the captain.</summary>
	const int MaxAnchors = 4;

	/// <summary>The chosen player id per club; 0 when nobody has a head.</summary>
	static readonly Dictionary<long, long> chosen = new();
	/// <summary>When a club was left without an answer.</summary>
	static readonly Dictionary<long, float> unknown = new();

	/// <summary>The request in progress; only one runs at a time.</summary>
	static Request pending;

	/// <summary>
	/// The chosen player, or null while it is not known yet.
	/// </summary>
	public static long? Get(long club)
	{
		// A stored 0 is returned as 0, not null: it means the club was answered with nobody and is
		// never asked about again.
		if (chosen.TryGetValue(club, out var id))
			return id;

		if (pending?.Club == club)
			return null;

		// A club left unknown gets null for 30 s; after that a new request is started.
		if (unknown.TryGetValue(club, out var at) && Time.unscaledTime - at < AskAgainAfterSeconds)
			return null;

		// Only one request runs at a time: one about another club is dropped.
		Finish(pending, null);
		// Finish marks the dropped club unknown, so it waits AskAgainAfterSeconds before it can be
		// asked again.
		try
		{
			Start(club);
		}
		catch (Exception e)
		{
			// Not passed on to the caller; the club is asked about again later.
			unknown[club] = Time.unscaledTime;
			KitsPlugin.Logger.LogWarning(
				$"[Kits] face of club {club}: not asked: {e.GetType().Name}: {e.Message}");
		}
		return null;
	}

	public static void Tick()
	{
		// This runs before the pending check, so it happens on every tick, even with no request.
		NativeBindings.ReleaseDue();

		// One search at a time
		var r = pending;
		if (r == null) return;

		try
		{
			// Callbacks only fill in fields; each tick moves the request on by at most one step.
			if (r.Step == Step.Captain && r.Captain.HasValue)
			{
				// A captain without a head: the squad list is asked instead.
				if (PlayerHeads.Exists(r.Captain.Value))
				{
					Finish(r, r.Captain);
					return;
				}

				KitsPlugin.Logger.LogInfo(
					$"[Kits] captain {r.Captain} of club {r.Club} has no head: looking through the squad");
				AskSquad(r);
			}
			else if (r.Step == Step.Squad && r.Players != null)
				AskIds(r);
			else if (r.Step == Step.Ids && r.Ids.Count == r.Players.Count)
				Choose(r);

			// A request that takes too long is given up with what it has.
			if (ReferenceEquals(pending, r) && Time.unscaledTime - r.Since > GiveUpAfterSeconds)
			{
				KitsPlugin.Logger.LogWarning(
					$"[Kits] face of club {r.Club}: stopped at the {r.Step} step after {GiveUpAfterSeconds} s");
				// In the Ids step, the choice is made from the ids received so far, if any came.
				// Otherwise the captain id is kept if one came; with none, the club becomes unknown.
				if (r.Step == Step.Ids && r.Ids.Count > 0)
					Choose(r);
				else
					Finish(r, r.Step == Step.Ids ? null : r.Captain);
			}
		}
		catch (Exception e)
		{
			KitsPlugin.Logger.LogWarning($"[Kits] face of club {r.Club}: {e.GetType().Name}: {e.Message}");
			Finish(r, r.Captain);
		}
	}

	static void Start(long club)
	{
		// Both are reported, so that a failed lookup shows what was missing.
		var screen = ClubOnScreen();
		var bindings = GameSubsystems.Get<BindingSubsystem>();
		if (screen == null || bindings == null)
		{
			unknown[club] = Time.unscaledTime;
			KitsPlugin.Logger.LogWarning(
				$"[Kits] face of club {club}: club record {(screen == null ? "not found" : "ok")}, data system {(bindings == null ? "not found" : "ok")}");
			return;
		}

		var found = NodesHolding(bindings, screen);
		if (found.Count == 0)
		{
			unknown[club] = Time.unscaledTime;
			KitsPlugin.Logger.LogWarning($"[Kits] face of club {club}: no screen node holds the club");
			return;
		}

		var r = new Request { Club = club, Since = Time.unscaledTime };
		pending = r;
		// The nodes come in the order NodesHolding sorts them: site-variables paths first, then
		// shorter paths.
		foreach (var (node, path) in found.Take(MaxAnchors))
		{
			var anchor = node.Key.m_key;
			var callback = Callback(r, value =>
			{
				// The first id that comes in wins, and its node is used for the squad list
				if (r.Captain.HasValue) return;
				if (ParseId(value) is not { } id) return;

				r.Captain = id;
				r.AnsweringAnchor = anchor;
			});
			Keep(r, NativeBindings.Bind(bindings, anchor, CaptainId, callback), callback);
		}
	}

	static void AskSquad(Request r)
	{
		r.Step = Step.Squad;

		// The squad list is read from the node that answered the captain.
		var bindings = GameSubsystems.Get<BindingSubsystem>();
		var callback = Callback(r, value =>
		{
			// Only the first non-null list is taken.
			if (r.Players != null || value.IsNull) return;
			if (value.Get()?.TryCast<Il2CppSystem.Collections.Generic.List<TypedValue>>() is not { } items) return;

			// Each player value is copied out of the list.
			r.Players = Enumerable.Range(0, items.Count)
				.Select(i => TypedValue.CreateCopyFrom(items[i]))
				.ToList();
			KitsPlugin.Logger.LogInfo(
				$"[Kits] squad of club {r.Club}: {r.Players.Count} players");
		});
		Keep(r, NativeBindings.Bind(bindings, r.AnsweringAnchor, SquadList, callback), callback);
	}

	static void AskIds(Request r)
	{
		r.Step = Step.Ids;

		// Each player is set into a node of our own, whose UniqueId is then asked for.
		var bindings = GameSubsystems.Get<BindingSubsystem>();
		for (var index = 0; index < r.Players.Count; index++)
		{
			// The for variable is shared across iterations, so each callback captures its own copy
			// of the index.
			var i = index;
			// For example, "ActionLinkHeads.42.P0". Club and index keep the node names apart.
			var node = $"ActionLinkHeads.{r.Club}.P{i}";
			r.OwnNodes.Add(new Key(NativeBindings.Set(bindings, node, r.Players[i])));

			var callback = Callback(r, value =>
			{
				if (r.Ids.ContainsKey(i)) return;
				if (ParseId(value) is not { } id) return;
				r.Ids[i] = id;
			});
			Keep(r, NativeBindings.Bind(bindings, node + ".UniqueId", callback), callback);
		}
	}

	static void Choose(Request r)
	{
		// The first player of the squad list who has a head.
		foreach (var i in r.Ids.Keys.OrderBy(i => i))
		{
			var id = r.Ids[i];
			if (!PlayerHeads.Exists(id)) continue;

			KitsPlugin.Logger.LogInfo(
				$"[Kits] face of club {r.Club}: player {id}, number {i + 1} of the squad list");
			Finish(r, id);
			return;
		}

		KitsPlugin.Logger.LogInfo(
			$"[Kits] face of club {r.Club}: nobody of {r.Ids.Count} players has a head");
		// 0: answered with "nobody", so the club is not asked about again.
		Finish(r, 0);
	}

	/// <summary>
	/// Wraps a value handler so that it ignores finished requests and never throws into the game.
	/// </summary>
	static ValueChangedCallback Callback(Request r, Action<TypedValue> onValue)
	{
		return new Action<Key, TypedValue>((_, value) =>
		{
			try
			{
				// Values that arrive after Finish are dropped, including any that fire while
				// unbinding.
				if (!r.Done && value != null)
					onValue(value);
			}
			catch
			{
				// Delegate boundary must not unwind into the game.
			}
		});
	}

	static void Keep(Request r, ulong key, ValueChangedCallback callback)
	{
		r.Binds.Add((new Key(key), callback));
	}

	/// <summary>
	/// A player id, which comes as a number or as text depending on the type of its node.
	/// </summary>
	static long? ParseId(TypedValue value)
	{
		if (value == null || value.IsNull) return null;

		if (value.DataType?.Name is not ("DynamicNumber" or "Int32" or "Int64" or "UInt32" or "UInt64" or "String"))
			return null;

		var text = value.AsString() ?? "";
		var digits = new string(text.Where(char.IsDigit).ToArray());

		// Only digits and digit group separators are accepted.
		if (digits.Length == 0 || text.Length != text.Count(c => char.IsDigit(c) || c is ' ' or ',' or '.' or '\u00a0'))
			return null;

		// Zero and values too large for a long give null.
		return long.TryParse(digits, out var id) && id > 0 ? id : null;
	}

	static void Finish(Request? r, long? id)
	{
		if (r == null) return;
		// When a request that was already replaced is finished, the newer pending request is left
		// in place.
		if (ReferenceEquals(pending, r)) pending = null;

		// This is set before unbinding, so callbacks that fire during cleanup do nothing.
		r.Done = true;
		if (id.HasValue)
		{
			chosen[r.Club] = id.Value;
			KitsPlugin.Logger.LogInfo(
				$"[Kits] face of club {r.Club}: {(id == 0 ? "none" : id.ToString())} ({Time.unscaledTime - r.Since:0.00} s)");
		}
		else
			unknown[r.Club] = Time.unscaledTime;

		BindingSubsystem? bindings = null;
		try { bindings = GameSubsystems.Get<BindingSubsystem>(); } catch { }
		// Without the subsystem, there is nothing to unbind or remove from.
		if (bindings == null) return;

		foreach (var (key, callback) in r.Binds)
		{
			try
			{
				// A foreach variable is read-only and cannot be passed by ref, hence the copy.
				var k = key;
				bindings.Unbind(ref k, callback);
				NativeBindings.Forget(callback);
			}
			catch { }
		}

		foreach (var key in r.OwnNodes)
		{
			try
			{
				var k = key;
				bindings.Remove(ref k);
			}
			catch { }
		}
	}

	/// <summary>
	/// The club reference among the arguments of the last three panels of the history, newest first.
	/// </summary>
	static TypedValue? ClubOnScreen()
	{
		var history = ManualSingleton<PanelHistoryManagerModule>.Instance?.PanelHistoryManager;
		var list = history?.m_history;
		// This is clamped to the last entry. It is -1 with no history, and then the loop does not
		// run. For example, current 5 reads panels 5, 4 and 3.
		var current = Math.Min(history?.m_current.Value ?? -1, (list?.Count ?? 0) - 1);
		for (var i = current; i >= Math.Max(0, current - 2); i--)
		{
			var arguments = list![i].Arguments;
			for (var j = 0; arguments != null && j < arguments.Count; j++)
			{
				string? type;
				try { type = arguments[j].Value?.Get()?.GetIl2CppType()?.Name; }
				// Some values cannot be inspected; they are skipped.
				catch { continue; }

				if (type == "ClubReference")
					return arguments[j].Value;
			}
		}
		return null;
	}

	/// <summary>
	/// The data nodes named "Club" that hold the given club, with their paths, found by walking the tree from the root node.
	/// </summary>
	static List<(IReadOnlyNode Node, string Path)> NodesHolding(BindingSubsystem bindings, TypedValue club)
	{
		var stopwatch = System.Diagnostics.Stopwatch.StartNew();
		var found = new List<(IReadOnlyNode Node, string Path)>();
		var stack = new Stack<(IReadOnlyNode, int)>();
		stack.Push((bindings.RootNode, 0));

		var visited = 0;
		// The walk stops after 50,000 nodes or 8 matches, and it never goes deeper than 40 levels.
		while (stack.Count > 0 && visited++ < 50_000 && found.Count < 8)
		{
			var (node, depth) = stack.Pop();

			// A node that cannot be read is skipped.
			try
			{
				if (node.Name == "Club" && node.Value is { IsNull: false } value && value.Equals(club))
				{
					var path = node.Key;
					found.Add((node, bindings.GetPathDebug(ref path) ?? node.Name));
				}
			}
			catch { }

			if (depth < 40)
				for (var child = node.FirstChild; child != null; child = child.NextSibling)
					stack.Push((child, depth + 1));
		}
		KitsPlugin.Logger.LogInfo(
			$"[Kits] face: {visited} data nodes read in {stopwatch.ElapsedMilliseconds} ms, {found.Count} hold the club");

		// Paths starting with IGE are left out; site-variables paths come first, then the shorter ones.
		return found
			.Where(f => !f.Path.StartsWith("IGE", StringComparison.Ordinal))
			.OrderByDescending(f => f.Path.Contains("site-variables", StringComparison.OrdinalIgnoreCase))
			.ThenBy(f => f.Path.Length)
			.ToList();
	}

	/// <summary>One request. Everything the callbacks share for it, and what is removed after it is done.</summary>
	sealed class Request
	{
		public long Club;
		public float Since;
		public Step Step;
		public bool Done;

		public ulong AnsweringAnchor;
		public long? Captain;

		public List<TypedValue>? Players;
		public readonly Dictionary<int, long> Ids = new();

		public readonly List<(Key, ValueChangedCallback)> Binds = new();
		public readonly List<Key> OwnNodes = new();
	}

	enum Step { Captain, Squad, Ids }
}
