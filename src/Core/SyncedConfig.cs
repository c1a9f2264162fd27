using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx.Configuration;

namespace PeldeBex.Core
{
    /// <summary>
    /// Settings that the server decides. On the server, and on a machine that has no server value,
    /// an entry is its local config value. A client takes its validated server's values, which the
    /// server sends when the handshake validates that client and again whenever one changes, and
    /// keeps them until it leaves that server.
    /// </summary>
    public sealed class SyncedConfig
    {
        private readonly ModInfo _mod;
        private readonly ConfigFile _file;
        private readonly List<ISyncedEntry> _entries = new List<ISyncedEntry>();
        private string _sent;
        private float _checkAt;

        public SyncedConfig(ModInfo mod, ConfigFile file)
        {
            _mod = mod;
            _file = file;
        }

        internal string RpcName { get { return _mod.RpcName("Config"); } }

        public SyncedEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new SyncedEntry<T>(section + "." + key, _file.Bind(section, key, defaultValue, description));
            _entries.Add(entry);
            return entry;
        }

        /// <summary>On the server, once a second: a changed local value goes to every validated client.</summary>
        public void Tick(float now)
        {
            var znet = ZNet.instance;
            if (znet == null || !znet.IsServer() || now < _checkAt)
            {
                return;
            }

            _checkAt = now + 1f;
            var values = new StringBuilder();
            foreach (var e in _entries) { values.Append(e.Key).Append('=').Append(e.Local).Append('\n'); }
            var text = values.ToString();
            if (text == _sent)
            {
                return;
            }

            _sent = text;
            foreach (var rpc in VersionHandshake.ValidatedPeers) { SendTo(rpc); }
        }

        internal void SendTo(ZRpc rpc)
        {
            var pkg = new ZPackage();
            pkg.Write(_entries.Count);
            foreach (var e in _entries)
            {
                pkg.Write(e.Key);
                pkg.Write(e.Local);
            }
            rpc.Invoke(RpcName, pkg);
        }

        /// <summary>A client takes values from its validated server only.</summary>
        internal void Receive(ZRpc rpc, ZPackage pkg)
        {
            var znet = ZNet.instance;
            var server = znet != null ? znet.GetServerPeer() : null;
            if (znet == null || znet.IsServer() || server == null || server.m_rpc != rpc
                || !VersionHandshake.ConnectedToValidatedServer)
            {
                return;
            }

            try
            {
                for (var n = pkg.ReadInt(); n > 0; n--)
                {
                    var key = pkg.ReadString();
                    var value = pkg.ReadString();
                    var entry = _entries.Find(e => e.Key == key);
                    if (entry != null) { entry.FromServer(value); }
                }
            }
            catch (Exception e)
            {
                Log.Warning("Could not read the server's settings: " + e.Message);
            }
        }

        internal void LeaveServer()
        {
            foreach (var e in _entries) { e.ClearServer(); }
        }
    }

    internal interface ISyncedEntry
    {
        string Key { get; }
        string Local { get; }
        void FromServer(string value);
        void ClearServer();
    }

    public sealed class SyncedEntry<T> : ISyncedEntry
    {
        private readonly ConfigEntry<T> _local;
        private bool _hasServer;
        private T _server;

        internal SyncedEntry(string key, ConfigEntry<T> local)
        {
            Key = key;
            _local = local;
        }

        public string Key { get; }

        /// <summary>The server's value while this client has one, else the local config value.</summary>
        public T Value { get { return _hasServer ? _server : _local.Value; } }

        string ISyncedEntry.Local { get { return Convert.ToString(_local.Value, CultureInfo.InvariantCulture); } }

        void ISyncedEntry.FromServer(string value)
        {
            _server = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), value) : (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
            _hasServer = true;
        }

        void ISyncedEntry.ClearServer()
        {
            _hasServer = false;
        }
    }
}
