using System;
using System.Collections.Generic;
using UnityEngine;
using PeldeBex.Core;

namespace PeldeBex.Heimdall
{
    /// <summary>
    /// Asks the server for the portal tags of the world, and answers such requests on the
    /// server. A client sends the ids of the portals it has visited; when the server does
    /// not share all tags, those ids decide which tags it gets back.
    /// </summary>
    internal static class Net
    {
        // Rate limits are here and not in a sleep: one slow client must not hold the
        // server's main thread, and every request walks the whole portal list.
        static readonly RateLimiter Limiter = new RateLimiter(1.0, 1.0);
        /// <summary>
        /// The tags last sent to each peer, overwritten on each answer. Emptied on Register and by
        /// ForgetPeer.
        /// </summary>
        internal static readonly Dictionary<long, List<string>> LastSentTo =
            new Dictionary<long, List<string>>();

        internal static int AnswersSent;

        public static void Register()
        {
            // A new session starts with no counts or records from the last one.
            AnswersSent = 0;
            LastSentTo.Clear();
            var rpc = ZRoutedRpc.instance;
            if (rpc == null)
            {
                return;
            }

            rpc.Register<ZPackage>(Plugin.Mod.RpcName(Names.ListRpc), RPC_List);
            rpc.Register<ZPackage>(Plugin.Mod.RpcName(Names.AnswerRpc), RPC_Answer);
        }

        /// <summary>
        /// Ask for the list of the world you are standing in.
        ///
        /// Returns false without sending when there is no route to a server, so a caller can
        /// fall back to the visited set at once instead of waiting out the timeout.
        /// </summary>
        public static bool SendRequest(IList<PortalId> visited)
        {
            try
            {
                var znet = ZNet.instance;
                // A host asks through the same routed RPC and answers itself in RPC_List.
                if (ZRoutedRpc.instance == null || znet == null)
                {
                    return false;
                }

                // No server peer, nothing to ask.
                if (!znet.IsServer() && znet.GetServerPeer() == null)
                {
                    return false;
                }

                // Nothing is asked of a server this client has not validated.
                if (!znet.IsServer() && !VersionHandshake.ConnectedToValidatedServer)
                {
                    return false;
                }

                var pkg = new ZPackage();
                // TryRead on the far side expects this shape: an int length, then that many bytes.
                pkg.Write(Wire.EncodeRequest(visited));
                ZRoutedRpc.instance.InvokeRoutedRPC(
                    Plugin.Mod.RpcName(Names.ListRpc), new object[] { pkg });
                return true;
            }
            catch (Exception e)
            {
                Log.Debug("Could not ask for the list: " + e.Message);
                return false;
            }
        }

        private static bool FromServer(long sender)
        {
            var znet = ZNet.instance;
            if (znet == null)
            {
                return false;
            }

            if (znet.IsServer())
            {
                // The host's own request carries its own session id.
                return sender == ZDOMan.GetSessionID();
            }

            var peer = znet.GetServerPeer();
            // Only the server peer's uid is accepted.
            return peer != null && peer.m_uid == sender;
        }

        // A client ignores anything that is sent by something other than the server, or
        // that is too large or malformed.
        private static void RPC_Answer(long sender, ZPackage pkg)
        {
            try
            {
                if (!Plugin.Active || !FromServer(sender))
                {
                    return;
                }

                // Ignore an answer that lands while the connection is still not validated.
                if (!ZNet.instance.IsServer()
                    && !VersionHandshake.ConnectedToValidatedServer)
                {
                    return;
                }

                byte[] bytes;
                ListAnswer answer;
                // Both the size checks in TryRead and the decode must pass before anything is
                // shown.
                if (!TryRead(pkg, out bytes) || !Wire.TryDecodeAnswer(bytes, out answer))
                {
                    Log.Debug("Dropped a malformed list answer.");
                    return;
                }

                HeimdallControl.OnAnswer(answer);
            }
            catch (Exception e)
            {
                Log.Debug("Dropped a list answer: " + e.Message);
            }
        }

        private static void RPC_List(long sender, ZPackage pkg)
        {
            try
            {
                var znet = ZNet.instance;
                // Only the server answers. A client that receives this RPC does nothing.
                if (!Plugin.Active || znet == null || !znet.IsServer() || ZDOMan.instance == null)
                {
                    return;
                }

                // A routed RPC is delivered from any peer, not only from validated clients, so
                // an unvalidated or older-version sender must be turned away here.
                if (!SameVersion(sender))
                {
                    Log.Debug("Dropped a list request from " + sender
                        + ": not validated with this version of Heimdall.");
                    return;
                }

                // Checked after the version check, so only validated senders get a bucket, and
                // before decoding, so malformed requests also spend tokens.
                if (!Limiter.TryTake(sender, Time.unscaledTime))
                {
                    Log.Debug("Dropped a list request from " + sender + ": too many requests.");
                    return;
                }

                byte[] bytes;
                List<PortalId> visited;
                if (!TryRead(pkg, out bytes) || !Wire.TryDecodeRequest(bytes, out visited))
                {
                    Log.Debug("Dropped a malformed list request from " + sender + ".");
                    return;
                }

                // Distances are measured from the asking player, so a peer that cannot give
                // a position is not answered at all.
                Vector3 pos;
                // An unanswered client times out and shows its visited set.
                if (!AskerPosition(sender, out pos))
                {
                    Log.Debug("Dropped a list request from " + sender + ": no such player.");
                    return;
                }

                // The server's own value, never the asker's.
                var shareAll = Plugin.Cfg.ShareAllTags.Value;
                var answer = Answer(ZDOMan.instance.GetPortalList(), visited, shareAll, pos);

                var keys = new List<string>(answer.Tags.Count);
                foreach (var c in answer.Tags) { keys.Add(c.Tag); }
                LastSentTo[sender] = keys;

                var answerPkg = new ZPackage();
                answerPkg.Write(Wire.EncodeAnswer(answer));
                // Sent only to the peer that asked.
                ZRoutedRpc.instance.InvokeRoutedRPC(sender,
                    Plugin.Mod.RpcName(Names.AnswerRpc), new object[] { answerPkg });
                AnswersSent++;
                Log.Debug("Sent " + answer.Tags.Count + " tags to " + sender
                    + (shareAll ? "." : " (visited only)."));
            }
            catch (Exception e)
            {
                Log.Debug("Dropped a list request from " + sender + ": " + e.Message);
            }
        }

        /// <summary>
        /// What one request is answered with: every tag counted from <c>from</c>, kept to the
        /// tags of the visited portals unless all tags are shared.
        /// </summary>
        internal static ListAnswer Answer(List<ZDO> portals, List<PortalId> visited,
            bool shareAll, Vector3 from)
        {
            var spots = new List<PortalSpot>(portals.Count);
            foreach (var zdo in portals)
            {
                if (zdo == null) { continue; }
                var p = zdo.GetPosition();
                spots.Add(new PortalSpot(zdo.GetString(ZDOVars.s_tag, ""), p.x, p.z));
            }

            // Counted over every portal before filtering, so a kept tag's count still includes
            // portals with that tag the asker never visited.
            var counts = TagList.Count(spots, from.x, from.z);
            if (!shareAll)
            {
                var seen = new HashSet<ZDOID>();
                // The ids are taken as the client sent them. An id that matches no portal adds
                // nothing.
                foreach (var id in visited) { seen.Add(new ZDOID(id.User, id.Id)); }

                var keep = new HashSet<string>(StringComparer.Ordinal);
                foreach (var zdo in portals)
                {
                    if (zdo != null && seen.Contains(zdo.m_uid))
                    {
                        keep.Add(zdo.GetString(ZDOVars.s_tag, ""));
                    }
                }

                // Filtered by tag, so one visited portal brings in every portal that shares its
                // tag.
                counts.RemoveAll(c => !keep.Contains(c.Tag));
            }

            return new ListAnswer { ShareAll = shareAll, Tags = counts };
        }

        private static bool SameVersion(long sender)
        {
            // The host is always treated as running this version.
            if (sender == ZDOMan.GetSessionID())
            {
                return true;
            }

            // GetPeer is null once the connection is gone.
            var peer = ZNet.instance.GetPeer(sender);
            // The peer must be validated by the version handshake.
            return peer != null && peer.m_rpc != null && VersionHandshake.IsValidated(peer.m_rpc);
        }

        /// <summary>
        /// Where to measure distances from: the host's own player when the host asks, else
        /// the asking peer's reference position.
        /// </summary>
        private static bool AskerPosition(long sender, out Vector3 pos)
        {
            pos = Vector3.zero;
            if (sender == ZDOMan.GetSessionID())
            {
                if (Player.m_localPlayer == null)
                {
                    return false;
                }
                pos = Player.m_localPlayer.transform.position;
                return true;
            }

            var peer = ZNet.instance.GetPeer(sender);
            if (peer == null)
            {
                return false;
            }
            // Uses the reference position the server holds for that peer.
            pos = peer.GetRefPos();
            return true;
        }

        public static void ForgetPeer(long uid)
        {
            // A peer that reconnects starts with a full bucket and no record of what it was sent.
            Limiter.Forget(uid);
            LastSentTo.Remove(uid);
        }

        private static bool TryRead(ZPackage pkg, out byte[] data)
        {
            data = null;
            if (pkg == null)
            {
                return false;
            }

            var size = pkg.Size();
            // At least 4 bytes for the length int and at most 4 + 65536 = 65540 bytes.
            if (size < 4 || size > 65540)
            {
                return false;
            }

            var len = pkg.ReadInt();
            // The length must also fit in the bytes left after the int.
            if (len < 1 || len > 65536 || len > pkg.Size() - pkg.GetPos())
            {
                return false;
            }

            data = pkg.ReadByteArray(len);
            // A short read is rejected.
            return data != null && data.Length == len;
        }
    }
}
