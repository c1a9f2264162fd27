using System;
using HarmonyLib;

namespace PeldeBex.Heimdall.Patches
{
    /// <summary>
    /// Joins the list to the game, only on a machine that shows it: the list opens with a portal's
    /// tag prompt, the game's periodic portal update records the portals the player stands near,
    /// and leaving the world saves the visited set and clears the list.
    /// </summary>
    internal static class PromptPatches
    {
        public static readonly Type[] All = { typeof(PromptOpened), typeof(PortalUpdated), typeof(WorldLeft) };

        [HarmonyPatch(typeof(TextInput), nameof(TextInput.RequestText))]
        private static class PromptOpened
        {
            // Other signs use the same prompt; only a portal opens the list.
            private static void Postfix(TextReceiver sign)
            {
                if (sign is TeleportWorld portal) { HeimdallControl.Open(portal); }
            }
        }

        [HarmonyPatch(typeof(TeleportWorld), "UpdatePortal")]
        private static class PortalUpdated
        {
            private static void Postfix(TeleportWorld __instance)
            {
                HeimdallControl.NoticeNear(__instance);
            }
        }

        [HarmonyPatch(typeof(ZNet), "OnDestroy")]
        private static class WorldLeft
        {
            private static void Prefix()
            {
                HeimdallControl.Reset();
            }
        }
    }
}
