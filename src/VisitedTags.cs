using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace PeldeBex.Heimdall
{
    /// <summary>
    /// The portals one player has stood near in one world, each with its tag and place. Its file
    /// holds one portal a line, "user id x z tag", the tag last since it may hold spaces.
    /// </summary>
    public sealed class VisitedTags
    {
        private readonly Dictionary<PortalId, PortalSpot> _spots = new Dictionary<PortalId, PortalSpot>();

        /// <summary>True only when the set changed: a new portal, or a known one with another tag or place.</summary>
        public bool Record(PortalId id, string tag, float x, float z)
        {
            var spot = new PortalSpot(tag ?? "", x, z);
            if (_spots.TryGetValue(id, out var known) && known.Tag == spot.Tag && known.X == x && known.Z == z)
            {
                return false;
            }
            _spots[id] = spot;
            return true;
        }

        public List<PortalId> Ids() { return new List<PortalId>(_spots.Keys); }

        public List<PortalSpot> Spots() { return new List<PortalSpot>(_spots.Values); }

        public string Serialize()
        {
            var text = new StringBuilder();
            foreach (var pair in _spots)
            {
                // A line break in a tag would split its line, so it is written as a space.
                text.Append(pair.Key.User.ToString(CultureInfo.InvariantCulture)).Append(' ')
                    .Append(pair.Key.Id.ToString(CultureInfo.InvariantCulture)).Append(' ')
                    .Append(pair.Value.X.ToString("R", CultureInfo.InvariantCulture)).Append(' ')
                    .Append(pair.Value.Z.ToString("R", CultureInfo.InvariantCulture)).Append(' ')
                    .Append(pair.Value.Tag.Replace('\r', ' ').Replace('\n', ' ')).Append('\n');
            }
            return text.ToString();
        }

        /// <summary>Keeps the readable lines; skipped counts the others. Blank lines are neither.</summary>
        public static VisitedTags Parse(string text, out int skipped)
        {
            var set = new VisitedTags();
            skipped = 0;
            foreach (var line in (text ?? "").Split('\n'))
            {
                if (line.Trim().Length == 0) { continue; }
                var f = line.TrimEnd('\r').Split(new[] { ' ' }, 5);
                long user;
                uint id;
                float x, z;
                if (f.Length == 5
                    && long.TryParse(f[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out user)
                    && uint.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out id) && id != 0
                    && float.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                    && float.TryParse(f[3], NumberStyles.Float, CultureInfo.InvariantCulture, out z))
                {
                    set.Record(new PortalId(user, id), f[4], x, z);
                }
                else
                {
                    skipped++;
                }
            }
            return set;
        }

        /// <summary>
        /// Letters and digits of the world's name, then a hash of the whole name, so names that
        /// differ only in other characters still get their own file, then the world's and the
        /// player's ids.
        /// </summary>
        public static string FileName(string world, long worldUid, long playerId)
        {
            var name = new StringBuilder();
            foreach (var ch in world ?? "")
            {
                if (name.Length < 32) { name.Append(ch < 128 && char.IsLetterOrDigit(ch) ? ch : '_'); }
            }

            uint hash = 2166136261;
            foreach (var b in Encoding.UTF8.GetBytes(world ?? "")) { hash = (hash ^ b) * 16777619; }
            return "visited_" + name + "_" + hash.ToString("x8") + "_" + worldUid.ToString(CultureInfo.InvariantCulture)
                + "_" + playerId.ToString(CultureInfo.InvariantCulture) + ".txt";
        }
    }
}
