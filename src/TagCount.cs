using System.Collections.Generic;

namespace PeldeBex.Heimdall
{
    /// <summary>One tag, how many portals hold it, and where it lies when only one does.</summary>
    public struct TagCount
    {
        public string Tag;
        public int Count;
        public bool HasPlace;
        public float Distance;
        public float Bearing;
    }

    /// <summary>The server's answer to a list request.</summary>
    public sealed class ListAnswer
    {
        /// <summary>False when the tags were kept to the portals the asker visited.</summary>
        public bool ShareAll;
        public List<TagCount> Tags = new List<TagCount>();
    }

    /// <summary>The box PanelSpot chose, and which rule gave it.</summary>
    public struct PanelChoice
    {
        public Area Box;
        public string Where;
    }
}
