namespace PeldeBex.Heimdall
{
    /// <summary>One portal's tag and where it stands on the ground plane.</summary>
    public struct PortalSpot
    {
        public string Tag;
        /// <summary>
        /// Height is left out, so all distances are taken on the ground plane.
        /// </summary>
        public float X;
        public float Z;

        public PortalSpot(string tag, float x, float z)
        {
            Tag = tag;
            X = x;
            Z = z;
        }
    }
}
