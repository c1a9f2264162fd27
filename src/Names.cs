/*
 * Holds the short names of the two RPCs and the two patch groups. All yields each of them in the
 * full form that ModInfo's RpcName and HarmonyId build from it.
 */
using System.Collections.Generic;
using PeldeBex.Core;

namespace PeldeBex.Heimdall
{
    internal static class Names
    {
        /// <summary>
        /// Net registers and invokes both RPCs under RpcName of these strings, so client and server
        /// must agree on them.
        /// </summary>
        public const string ListRpc = "List";
        public const string AnswerRpc = "ListAnswer";

        /// <summary>
        /// Plugin passes these two strings to PatchGroup.Apply as the names of the network and
        /// prompt groups.
        /// </summary>
        public const string NetworkGroup = "the server's tag list";
        public const string PromptGroup = "the tag list beside the portal prompt";

        public static IEnumerable<string> All(ModInfo mod)
        {
            yield return mod.RpcName(ListRpc);
            yield return mod.RpcName(AnswerRpc);
            yield return mod.HarmonyId(NetworkGroup);
            yield return mod.HarmonyId(PromptGroup);
        }
    }
}
