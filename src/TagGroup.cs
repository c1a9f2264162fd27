namespace PeldeBex.Heimdall
{
    /// <summary>How the list is ordered.</summary>
    public enum SortOrder
    {
        /// <summary>Closest first.</summary>
        Nearest,
        /// <summary>Tag A to Z.</summary>
        Name,
    }

    /// <summary>
    /// Assigned from how many portals carry the tag: none is New, one is Waiting, two is Paired,
    /// and more is Over.
    /// </summary>
    public enum TagGroup
    {
        /// <summary>Exactly one portal: it is waiting for a partner.</summary>
        Waiting,
        /// <summary>No portal has this tag yet.</summary>
        New,
        /// <summary>More than two portals share it.</summary>
        Over,
        /// <summary>Two portals already share it.</summary>
        Paired,
    }

    public sealed class TagRow
    {
        public string Tag;
        public TagGroup Group;
        public int Count;
        public bool OverPaired;
        public bool HasPlace;
        public float Distance;
        public float Bearing;
        public string Where;
    }

    /// <summary>
    /// A portal's ZDOID as plain numbers, so it can be written to a file and sent.
    /// </summary>
    public struct PortalId
    {
        public long User;
        public uint Id;

        public PortalId(long user, uint id)
        {
            User = user;
            Id = id;
        }

        /// <summary>
        /// An Id of 0 counts as unset, whatever User holds.
        /// </summary>
        public bool IsSet { get { return Id != 0; } }
    }
}
