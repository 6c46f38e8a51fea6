// Stand-in for the game's data bindings (SI.Bindable): a tree of named nodes holding typed values,
// paths that go on through the fields of the records those values hold, and callbacks bound to
// paths. The engine's span-path Bind and Set overloads exist, as in the game, only as native
// method pointers, answered here through IL2CPP.il2cpp_runtime_invoke.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Il2CppInterop.Runtime;

namespace SI.Bindable
{
    /// <summary>A plain data object of the game (a club, a team, a player): a type name and named fields.</summary>
    public sealed class Record : Il2CppSystem.Object
    {
        public Record(string typeName) => TypeName = typeName;
        public string TypeName { get; }
        public readonly Dictionary<string, TypedValue> Fields = new();
        public override Il2CppSystem.Type GetIl2CppType() => new(TypeName);
    }

    public sealed class TypedValue : Il2CppSystem.Object
    {
        private readonly object held;

        /// <summary>A record, an Il2CppSystem list of values, a number or a string.</summary>
        public TypedValue(object held) => this.held = held;

        public bool IsNull => held == null;
        public Il2CppSystem.Object Get() => held as Il2CppSystem.Object;
        public Il2CppSystem.Type DataType => held switch
        {
            null => null,
            Il2CppSystem.Object o => o.GetIl2CppType(),
            _ => new Il2CppSystem.Type(held.GetType()),
        };

        public string AsString() => held switch
        {
            null => null,
            Record r => r.TypeName,
            Il2CppSystem.Collections.Generic.List<TypedValue> list => $"{list.Count} items",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => held.ToString(),
        };

        public static TypedValue CreateCopyFrom(TypedValue value) => new(value.held);

        public override bool Equals(object other) => other is TypedValue v && (ReferenceEquals(held, v.held) || Equals(held, v.held));
        public override int GetHashCode() => held?.GetHashCode() ?? 0;
    }

    public sealed class IReadOnlyNode : Il2CppSystem.Object
    {
        internal readonly List<IReadOnlyNode> Children = new();
        internal IReadOnlyNode Parent;
        internal int Callbacks;

        internal IReadOnlyNode(string name, ulong key) => (Name, Key) = (name, new Bindings.Key(key));

        public string Name { get; }
        public Bindings.Key Key { get; }
        public TypedValue Value { get; internal set; }
        public IReadOnlyNode FirstChild => Children.FirstOrDefault();
        public IReadOnlyNode NextSibling
        {
            get
            {
                var siblings = Parent?.Children;
                var i = siblings?.IndexOf(this) ?? -1;
                return i >= 0 && i + 1 < siblings.Count ? siblings[i + 1] : null;
            }
        }
        public int CallbackCount => Callbacks;
        public Bindings.Key Alias => default;
    }

    public unsafe class Bindings : Il2CppSystem.Object
    {
        public struct Key
        {
            public ulong m_key;
            public Key(ulong key) => m_key = key;
            public bool IsValid() => m_key != 0;
        }

        public sealed class ValueChangedCallback : Il2CppSystem.Delegate
        {
            public ValueChangedCallback(Delegate target) : base(target) { }
            public static implicit operator ValueChangedCallback(Action<Key, TypedValue> action) => new(action);
            public void Invoke(Key key, TypedValue value) => DynamicInvoke(key, value);
        }

        private static readonly IntPtr NativeMethodInfoPtr_Bind_Public_Key_byref_Key_byref_ReadOnlySpan_1_Char_ValueChangedCallback_0 =
            IL2CPP.Method((self, args) => IL2CPP.Box(((Bindings)self).Bind(*(ulong*)args[0], Text(args[1]), Callback(args[2]))));
        private static readonly IntPtr NativeMethodInfoPtr_Bind_Public_Key_byref_ReadOnlySpan_1_Char_ValueChangedCallback_0 =
            IL2CPP.Method((self, args) => IL2CPP.Box(((Bindings)self).Bind(0, Text(args[0]), Callback(args[1]))));
        private static readonly IntPtr NativeMethodInfoPtr_Set_Public_Key_byref_ReadOnlySpan_1_Char_TypedValue_0 =
            IL2CPP.Method((self, args) => IL2CPP.Box(((Bindings)self).Put(Text(args[0]),
                IL2CPP.PointerToObject<TypedValue>((IntPtr)args[1]) ?? throw new ArgumentNullException("value")).m_key));

        private static string Text(void* span) => Il2CppSystem.ReadOnlySpan<char>.Read((IntPtr)span);
        private static ValueChangedCallback Callback(void* pointer) =>
            IL2CPP.PointerToObject<ValueChangedCallback>((IntPtr)pointer) ?? throw new ArgumentNullException("callback");

        private readonly Dictionary<ulong, IReadOnlyNode> nodes = new();
        private readonly List<(IReadOnlyNode Node, string[] Fields, ValueChangedCallback Callback)> bound = new();
        private ulong lastKey;

        public Bindings() => RootNode = NewNode("", null);

        public IReadOnlyNode RootNode { get; }

        private IReadOnlyNode NewNode(string name, IReadOnlyNode parent)
        {
            var node = new IReadOnlyNode(name, ++lastKey) { Parent = parent };
            parent?.Children.Add(node);
            nodes[node.Key.m_key] = node;
            return node;
        }

        private IReadOnlyNode Node(ulong key) =>
            nodes.TryGetValue(key, out var node) ? node : throw new KeyNotFoundException($"no node {key}");

        /// <summary>Walks the child nodes by name, making the missing ones; where a node holds a
        /// record, the rest of the path (unless a node is wanted) is the record's fields.</summary>
        private (IReadOnlyNode Node, string[] Fields) Resolve(IReadOnlyNode node, string path, bool nodesOnly)
        {
            var names = path.Split('.', StringSplitOptions.RemoveEmptyEntries);
            var i = 0;
            for (; i < names.Length; i++)
            {
                var child = node.Children.Find(c => c.Name == names[i]);
                if (child == null && !nodesOnly && node.Value?.Get() is Record) break;
                node = child ?? NewNode(names[i], node);
            }
            return (node, names[i..]);
        }

        private static TypedValue ValueAt(IReadOnlyNode node, string[] fields)
        {
            var value = node.Value;
            foreach (var field in fields)
                value = value?.Get() is Record r && r.Fields.TryGetValue(field, out var next) ? next : null;
            return value;
        }

        private ulong Bind(ulong root, string path, ValueChangedCallback callback)
        {
            var (node, fields) = Resolve(root == 0 ? RootNode : Node(root), path, false);
            bound.Add((node, fields, callback));
            node.Callbacks++;
            var value = ValueAt(node, fields);
            if (value != null) callback.Invoke(node.Key, value);
            return node.Key.m_key;
        }

        /// <summary>Makes or replaces the node at the path and calls back those bound to it: the
        /// engine's Set, which the host side also uses to build the tree.</summary>
        public Key Put(string path, TypedValue value)
        {
            var (node, _) = Resolve(RootNode, path, true);
            node.Value = value;
            foreach (var (_, fields, callback) in bound.Where(b => b.Node == node).ToList())
                if (ValueAt(node, fields) is { } v) callback.Invoke(node.Key, v);
            return node.Key;
        }

        public void Unbind(ref Key key, ValueChangedCallback callback)
        {
            var k = key.m_key;
            foreach (var b in bound.Where(b => b.Node.Key.m_key == k && b.Callback == callback).ToList())
            {
                bound.Remove(b);
                b.Node.Callbacks--;
            }
        }

        public void Remove(ref Key key)
        {
            var node = Node(key.m_key);
            node.Parent?.Children.Remove(node);
            void Drop(IReadOnlyNode n)
            {
                nodes.Remove(n.Key.m_key);
                bound.RemoveAll(b => b.Node == n);
                n.Children.ForEach(Drop);
            }
            Drop(node);
        }

        public string GetPathDebug(ref Key key)
        {
            if (!nodes.TryGetValue(key.m_key, out var node)) return null;
            var names = new List<string>();
            for (; node?.Parent != null; node = node.Parent) names.Insert(0, node.Name);
            return string.Join(".", names);
        }
    }

    public sealed class BindingSubsystem : Bindings { }
}
