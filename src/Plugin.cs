using System;
using BepInEx;
using UnityEngine;
using UnityEngine.Rendering;
using PeldeBex.Core;
using PeldeBex.Heimdall.Patches;

namespace PeldeBex.Heimdall
{
    /// <summary>
    /// Lists the world's portal tags beside a portal's tag prompt, and says in one line
    /// why the list is only some of the portals.
    ///
    /// The server answers the list; a machine without a screen only answers and shows
    /// nothing.
    /// </summary>
    [BepInPlugin("com.garletor.peldebex.heimdall", "PeldeBex Heimdall", "1.0.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        internal static ModInfo Mod;
        internal static ModConfig Cfg;
        internal static SyncedConfig Synced;
        internal static PatchGroup Handshake;
        internal static PatchGroup Network;
        internal static PatchGroup Prompt;

        /// <summary>Set once the network patches are in: requests are asked and answered.</summary>
        internal static bool Active { get; private set; }

        /// <summary>The list and where it sits, only on a machine that can show it.</summary>
        internal static bool ListShown { get; private set; }

        private void Awake()
        {
            // Created first, since SyncedConfig, ModConfig and the version handshake all take it.
            Mod = new ModInfo("com.garletor.peldebex.heimdall", "PeldeBex Heimdall", "1.0.0");
            Synced = new SyncedConfig(Mod, Config);
            Cfg = new ModConfig(Config, Synced);
            // The lambda reads Cfg on each log call, so Cfg must be set before the first call.
            Log.Init(Logger, () => Cfg.DebugLogging.Value);
        }

        private void Start()
        {
            // Read once here, so toggling it takes a restart.
            if (!Cfg.Enabled.Value)
            {
                Log.Info("Disabled in config. No patches, no RPCs.");
                return;
            }

            VersionHandshake.InitOptional(Mod, Synced);
            Handshake = PatchGroup.Apply(Mod, "Handshake", VersionHandshake.PatchClasses);
            // A failed handshake patch does not stop loading. The network patches still go in.
            if (!Handshake.Applied)
            {
                // No validated server means no request is sent, so lists fall back to the
                // visited portals.
                Log.Warning("The version check could not be patched. Lists show only the portals you have visited.");
            }

            Network = PatchGroup.Apply(Mod, Names.NetworkGroup, NetworkPatches.All);
            if (!Network.Applied)
            {
                Log.Error("The network patches could not be applied. Heimdall stays off; portal tags are typed as in the game.");
                return;
            }

            // Set only after the network patches are in. Both RPC handlers and Synced.Tick check
            // it.
            Active = true;

            // Batch mode or a null graphics device counts as having no screen. Such a machine only
            // answers requests.
            var headless = Application.isBatchMode
                || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
            if (!headless)
            {
                // ListShown is set only when these patches are in, and it gates Tick, LateTick and
                // the save on exit.
                Prompt = PatchGroup.Apply(Mod, Names.PromptGroup, PromptPatches.All);
                if (Prompt.Applied)
                {
                    ListShown = true;
                }
                else
                {
                    Log.Error("The portal prompt could not be patched. No tag list on this machine; portal tags are typed as in the game.");
                }
            }

            Log.Info($"{Mod.Name} {Mod.Version} loaded" + (headless ? " (headless, answering lists)" : "")
                + ". Share all tags " + (Cfg.ShareAllTags.Value ? "on" : "off") + ".");
        }

        private void Update()
        {
            if (Active)
            {
                Synced.Tick(Time.unscaledTime);
            }

            if (ListShown)
            {
                HeimdallControl.Tick();
            }
        }

        private void LateUpdate()
        {
            if (ListShown)
            {
                TagPanel.LateTick();
            }
        }

        private void OnDestroy()
        {
            if (ListShown)
            {
                // Writes a still-pending visited set. A headless machine writes nothing.
                HeimdallControl.SaveVisited();
            }
        }
    }
}
