// Stand-in for the Windows registry (Microsoft.Win32.Registry, RegistryKey): an in-memory tree of keys and values, so the game's scripts run here.
using System;
using System.Collections.Generic;

namespace Microsoft.Win32
{
    public static class Registry
    {
        /// <summary>Starts with the keys that Windows gives every user (no values): the Run key.</summary>
        public static readonly RegistryKey CurrentUser = new RegistryKey(new RegistryKey.Node(), true);

        static Registry() => CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true);
    }

    /// <summary>
    /// An open key. Sub-key paths are separated by '\'; key and value names ignore case. Writing
    /// through a key opened read-only throws UnauthorizedAccessException, as on Windows.
    /// </summary>
    public sealed class RegistryKey : IDisposable
    {
        internal sealed class Node
        {
            public readonly Dictionary<string, Node> Children = new Dictionary<string, Node>(StringComparer.OrdinalIgnoreCase);
            public readonly Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        }

        private readonly Node _node;
        private readonly bool _writable;

        internal RegistryKey(Node node, bool writable)
        {
            _node = node;
            _writable = writable;
        }

        /// <summary>The sub-key at <paramref name="name"/>, or null when it does not exist.</summary>
        public RegistryKey OpenSubKey(string name, bool writable)
        {
            Node node = _node;
            foreach (string part in name.Split('\\', StringSplitOptions.RemoveEmptyEntries))
                if (!node.Children.TryGetValue(part, out node)) return null;
            return new RegistryKey(node, writable);
        }

        /// <summary>Opens the sub-key at <paramref name="name"/>, creating the missing keys on the way.</summary>
        public RegistryKey CreateSubKey(string name, bool writable)
        {
            Node node = _node;
            foreach (string part in name.Split('\\', StringSplitOptions.RemoveEmptyEntries))
            {
                if (!node.Children.TryGetValue(part, out Node child))
                {
                    CheckWritable();
                    node.Children[part] = child = new Node();
                }
                node = child;
            }
            return new RegistryKey(node, writable);
        }

        public object GetValue(string name) => _node.Values.TryGetValue(name ?? "", out object v) ? v : null;

        public void SetValue(string name, object value)
        {
            CheckWritable();
            _node.Values[name ?? ""] = value ?? throw new ArgumentNullException(nameof(value));
        }

        public void DeleteValue(string name, bool throwOnMissingValue)
        {
            CheckWritable();
            if (!_node.Values.Remove(name ?? "") && throwOnMissingValue)
                throw new ArgumentException($"No value named '{name}'");
        }

        public void Dispose() { }

        private void CheckWritable()
        {
            if (!_writable) throw new UnauthorizedAccessException("The registry key was opened read-only");
        }
    }
}
