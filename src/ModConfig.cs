using BepInEx.Configuration;
using PeldeBex.Core;

namespace PeldeBex.Heimdall
{
    /// <summary>
    /// The mod's settings. The only setting the server decides is whether a client gets
    /// every portal tag or only those of the portals it has stood near, which is what
    /// ShareAllTags does.
    /// </summary>
    internal sealed class ModConfig
    {
        public ConfigEntry<bool> Enabled;
        public ConfigEntry<bool> DebugLogging;

        /// <summary>
        /// When true every client gets every portal tag in the world, visited or not. When
        /// false the list shows only the portals that client has stood near, for servers
        /// where bases are private and a tag is itself information. Synced from the server,
        /// which is the only side that acts on it.
        /// </summary>
        public SyncedEntry<bool> ShareAllTags;

        /// <summary>
        /// Show tags that two portals already share, dimmed under the waiting ones. Off shows
        /// only tags still waiting for a partner.
        /// </summary>
        public ConfigEntry<bool> ShowPaired;

        /// <summary>How the two groups inside the list are ordered.</summary>
        public ConfigEntry<SortOrder> Sort;

        public ModConfig(ConfigFile file, SyncedConfig synced)
        {
            // Read only in Plugin.Start, so a change takes a restart.
            Enabled = file.Bind("General", "Enabled", true,
                "Master switch. When false the mod applies no patches and registers no RPCs. Needs a restart.");
            DebugLogging = file.Bind("General", "DebugLogging", false,
                "Write detailed lines to the BepInEx log.");

            // Bound through SyncedConfig, not the plain file. Only RPC_List reads it, so the value
            // that counts is the server's.
            ShareAllTags = synced.Bind("List", "ShareAllTags", true,
                "When true every player's list shows every portal tag in the world. " +
                "When false each player sees only the tags of portals they have stood near, for servers where bases are private. " +
                "The server decides, and only the server acts on it.");
            // A per-machine setting, read each time Show builds the rows.
            ShowPaired = file.Bind("List", "ShowPaired", true,
                "Show tags two portals already share, dimmed under the waiting ones. " +
                "When false the list shows only tags still waiting for a partner.");
            // Nearest is the default. Name sorts by tag instead.
            Sort = file.Bind("List", "Sort", SortOrder.Nearest,
                "Nearest puts the closest waiting portal first. Name sorts the list by tag.");
        }
    }
}
