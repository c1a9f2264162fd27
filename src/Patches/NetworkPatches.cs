using System;
using HarmonyLib;

namespace PeldeBex.Heimdall.Patches
{
    /// <summary>
    /// Joins Net to the game's network, on every machine: the list RPCs are registered when a
    /// world's network starts, and a peer that disconnects is forgotten.
    /// </summary>
    internal static class NetworkPatches
    {
        public static readonly Type[] All = { typeof(NetworkStarted), typeof(PeerDisconnected) };

        [HarmonyPatch(typeof(ZNet), "Awake")]
        private static class NetworkStarted
        {
            // After ZNet's Awake, which creates ZRoutedRpc.instance.
            private static void Postfix()
            {
                Net.Register();
            }
        }

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Disconnect))]
        private static class PeerDisconnected
        {
            private static void Prefix(ZNetPeer peer)
            {
                if (peer != null) { Net.ForgetPeer(peer.m_uid); }
            }
        }
    }
}
