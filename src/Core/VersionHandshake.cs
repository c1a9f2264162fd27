/*
 * Tracks which connected peers run the same mod version, using static state shared by Harmony
 * patches on ZNet. InitOptional has to run before the first connection, because the connection
 * patch reads both _mod and _synced. Each new connection registers the version and synced-config
 * handlers on the peer's ZRpc, then sends its own version. The reply lands in RPC_Version, which
 * adds the peer to Validated. A disconnect removes that one peer, and ZNet's OnDestroy clears the
 * set and leaves the server, so no validation outlives the session.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;

namespace PeldeBex.Core
{
    /// <summary>
    /// An optional version check. On each new connection both sides send their mod version over
    /// the peer's ZRpc: the server validates a client that sent its own version, and a client
    /// marks its server validated when the server's version is the same. A peer without the mod,
    /// or with another version, stays connected and is only not validated.
    /// </summary>
    public static class VersionHandshake
    {
        /// <summary>
        /// Keyed by the ZRpc object itself. Being a set, a repeated version message from the same
        /// peer adds nothing.
        /// </summary>
        private static readonly HashSet<ZRpc> Validated = new HashSet<ZRpc>();
        private static ModInfo _mod;
        private static SyncedConfig _synced;

        public static readonly Type[] PatchClasses = { typeof(Connected), typeof(Disconnected), typeof(Left) };

        public static bool ConnectedToValidatedServer { get; private set; }

        /// <summary>
        /// Returns a copy, so callers can iterate it while peers connect or disconnect.
        /// </summary>
        internal static List<ZRpc> ValidatedPeers { get { return new List<ZRpc>(Validated); } }

        internal static string RpcName { get { return _mod.RpcName("Version"); } }

        public static void InitOptional(ModInfo mod, SyncedConfig synced)
        {
            _mod = mod;
            _synced = synced;
        }

        public static bool IsValidated(ZRpc rpc)
        {
            return rpc != null && Validated.Contains(rpc);
        }

        /// <summary>
        /// A package that cannot be read yields null, which is handled like a mismatch and logged
        /// as unreadable.
        /// </summary>
        private static void RPC_Version(ZRpc rpc, ZPackage pkg)
        {
            string version;
            try { version = pkg.ReadString(); }
            catch (Exception) { version = null; }

            var znet = ZNet.instance;
            var server = znet != null ? znet.GetServerPeer() : null;
            if (znet == null || version != _mod.Version)
            {
                Log.Warning("A peer runs " + _mod.Name + " " + (version ?? "(unreadable)") + ", not " + _mod.Version + "; it stays unvalidated.");
                return;
            }

            // On the server, any client with the same version counts and is sent the synced config
            // at once. On a client, only the server's own ZRpc can validate, so a matching version
            // from any other rpc is ignored.
            if (znet.IsServer())
            {
                Validated.Add(rpc);
                _synced.SendTo(rpc);
                Log.Debug("Validated a client running " + _mod.Name + " " + version + ".");
            }
            else if (server != null && server.m_rpc == rpc)
            {
                Validated.Add(rpc);
                ConnectedToValidatedServer = true;
                Log.Debug("The server runs " + _mod.Name + " " + version + ".");
            }
        }

        private static void LeaveServer()
        {
            ConnectedToValidatedServer = false;
            _synced.LeaveServer();
        }

        [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
        private static class Connected
        {
            /// <summary>
            /// Both handlers are registered before the version goes out, so the far end's reply can
            /// be handled. A peer without the mod never replies and stays unvalidated.
            /// </summary>
            private static void Postfix(ZNetPeer peer)
            {
                peer.m_rpc.Register<ZPackage>(RpcName, RPC_Version);
                peer.m_rpc.Register<ZPackage>(_synced.RpcName, _synced.Receive);
                var pkg = new ZPackage();
                pkg.Write(_mod.Version);
                peer.m_rpc.Invoke(RpcName, pkg);
            }
        }

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Disconnect))]
        private static class Disconnected
        {
            /// <summary>
            /// As a prefix it runs before ZNet's own Disconnect, while the peer can still be
            /// compared with the server peer.
            /// </summary>
            private static void Prefix(ZNet __instance, ZNetPeer peer)
            {
                if (peer == null) { return; }
                Validated.Remove(peer.m_rpc);
                if (!__instance.IsServer() && __instance.GetServerPeer() == peer) { LeaveServer(); }
            }
        }

        [HarmonyPatch(typeof(ZNet), "OnDestroy")]
        private static class Left
        {
            /// <summary>
            /// This covers leaving the world even when no Disconnect was seen for each peer.
            /// </summary>
            private static void Prefix()
            {
                Validated.Clear();
                LeaveServer();
            }
        }
    }
}
