namespace PeldeBex.Core
{
    /// <summary>
    /// Who the mod is. Every RPC name and Harmony id is formed from its guid, so no other mod's
    /// clash with them, and the two kinds carry different prefixes, so they never clash with
    /// each other.
    /// </summary>
    public sealed class ModInfo
    {
        private readonly string _guid;

        public ModInfo(string guid, string name, string version)
        {
            _guid = guid;
            Name = name;
            Version = version;
        }

        public string Name { get; }
        public string Version { get; }

        public string RpcName(string name) { return _guid + ".rpc." + name; }

        public string HarmonyId(string name) { return _guid + ".patch." + name; }
    }
}
