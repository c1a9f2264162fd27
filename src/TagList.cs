using System;
using System.Collections.Generic;
using System.Globalization;

namespace PeldeBex.Heimdall
{
    /// <summary>
    /// The whole of the tag list's decisions, kept away from the UI so that every one of them can be
    /// argued with without starting the game.
    /// </summary>
    /// <remarks>
    /// A tag held by exactly one portal is waiting for a partner. A tag held by two or more is paired,
    /// and one held by more than two is marked as such, since only two of them pair.
    /// </remarks>
    public static class TagList
    {
        /// <summary>How long a portal's tag may be.</summary>
        public const int MaxTagLength = 10;

        /// <summary>How many rows the list is willing to draw.</summary>
        public const int MaxRows = 400;

        // Wind directions that someone who has been in a boat for a while would name the same way.
        private static readonly string[] Points =
            { "north", "north-east", "east", "south-east", "south", "south-west", "west", "north-west" };

        /// <summary>
        /// Where each tag stands, counted from the portals that are open.
        /// </summary>
        /// <remarks>
        /// A tag that two or more portals share is left without a place, since measuring to the one we
        /// happened to meet first would name somewhere by luck.
        /// </remarks>
        public static List<TagCount> Count(IEnumerable<PortalSpot> portals, float fromX, float fromZ)
        {
            // Ordinal, so tags that differ only in case are counted apart. The order list keeps
            // the order in which tags were first met, which the dictionary itself does not
            // promise.
            Dictionary<string, TagCount> byTag = new Dictionary<string, TagCount>(StringComparer.Ordinal);
            List<string> order = new List<string>();
            if (portals != null)
            {
                foreach (PortalSpot p in portals)
                {
                    // Portals without a tag are not counted at all.
                    if (string.IsNullOrEmpty(p.Tag)) { continue; }
                    if (byTag.TryGetValue(p.Tag, out TagCount seen))
                    {
                        seen.Count++;
                        // From the second portal on, the tag has no single place, so its distance
                        // and bearing are cleared, as the remarks say.
                        seen.HasPlace = false;
                        seen.Distance = 0f;
                        seen.Bearing = 0f;
                        byTag[p.Tag] = seen;
                    }
                    else
                    {
                        // Only X and Z are measured, so height makes no difference: dx 30 and dz
                        // 40 give a distance of 50.
                        float dx = p.X - fromX;
                        float dz = p.Z - fromZ;
                        byTag[p.Tag] = new TagCount
                        {
                            Tag = p.Tag,
                            Count = 1,
                            HasPlace = true,
                            Distance = (float)Math.Sqrt(dx * dx + dz * dz),
                            Bearing = BearingOf(dx, dz),
                        };
                        // A tag is added to the order only on its first sighting, so the result
                        // follows the order of the portals given.
                        order.Add(p.Tag);
                    }
                }
            }
            List<TagCount> all = new List<TagCount>(order.Count);
            foreach (string t in order)
            {
                all.Add(byTag[t]);
            }
            return all;
        }

        /// <summary>
        /// What the list should show, in the order it should show it.
        /// </summary>
        /// <remarks>
        /// Unpaired tags are first, whichever way the rest are sorted, because that group is what the
        /// player opened this for; a list where it is buried under two hundred finished pairs has not
        /// answered the question.
        /// </remarks>
        public static List<TagRow> Build(IEnumerable<TagCount> counts, string ownTag, bool showPaired, SortOrder sort)
        {
            List<TagRow> unpaired = new List<TagRow>();
            List<TagRow> paired = new List<TagRow>();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            if (counts != null)
            {
                foreach (TagCount c in counts)
                {
                    // Empty tags and counts below one never make a row.
                    if (string.IsNullOrEmpty(c.Tag) || c.Count < 1) { continue; }
                    // The tag equal to ownTag is left out; a null ownTag leaves out nothing.
                    if (ownTag != null && c.Tag == ownTag) { continue; }
                    // A tag that appears twice in counts keeps only its first entry.
                    if (!seen.Add(c.Tag)) { continue; }

                    // Only a count of one keeps a place, so a paired row never shows a direction,
                    // even if its count carries one.
                    TagRow row = new TagRow
                    {
                        Tag = c.Tag,
                        Count = c.Count,
                        Group = c.Count == 1 ? TagGroup.Waiting : TagGroup.Paired,
                        OverPaired = c.Count > 2,
                        HasPlace = c.Count == 1 && c.HasPlace,
                        Distance = c.Distance,
                        Bearing = c.Bearing,
                    };
                    // For example "north-east, 240 m". Rows without a place get an empty string,
                    // not null.
                    row.Where = row.HasPlace ? Compass(row.Bearing) + ", " + DistanceText(row.Distance) : "";
                    // With showPaired off, paired rows are dropped outright; unpaired ones are
                    // always kept.
                    if (row.Group == TagGroup.Waiting) { unpaired.Add(row); }
                    else if (showPaired) { paired.Add(row); }
                }
            }

            // Case is ignored first and then decides ties, so "Home" and "home" always come out in
            // the same order. List.Sort is not stable and would not promise that.
            Comparison<TagRow> byName = (a, b) =>
            {
                int c = string.Compare(a.Tag, b.Tag, StringComparison.OrdinalIgnoreCase);
                return c != 0 ? c : string.CompareOrdinal(a.Tag, b.Tag);
            };
            if (sort == SortOrder.Nearest)
            {
                // Without a direction we do not know how far a portal is, and a tag with nothing under
                // it must not sort as though it were next door, so those go after everything we can
                // measure rather than in front of it.
                unpaired.Sort((a, b) =>
                {
                    if (a.HasPlace != b.HasPlace) { return a.HasPlace ? -1 : 1; }
                    int c = a.HasPlace ? a.Distance.CompareTo(b.Distance) : 0;
                    return c != 0 ? c : byName(a, b);
                });
            }
            else
            {
                unpaired.Sort(byName);
            }
            paired.Sort(byName);
            // Paired rows always follow the unpaired ones, and they are sorted by name under
            // either sort order.
            unpaired.AddRange(paired);
            return unpaired;
        }

        /// <summary>Which way a portal lies, in degrees clockwise from north (+Z), with east at 90.</summary>
        public static float BearingOf(float dx, float dz)
        {
            if (dx == 0f && dz == 0f) { return 0f; }
            // Atan2 with dx first measures clockwise from +Z: dx 1, dz 0 gives 90; dx -1, dz 0
            // gives -90, which becomes 270.
            double b = Math.Atan2(dx, dz) * 180.0 / Math.PI;
            if (b < 0) { b += 360.0; }
            // A tiny negative plus 360 can round to exactly 360. That is folded back to 0 so the
            // result stays at least 0 and below 360.
            if (b >= 360.0) { b -= 360.0; }
            return (float)b;
        }

        /// <summary>A bearing in degrees as one of eight points.</summary>
        /// <remarks>
        /// Forty-five degrees each, centred on north, so 22.5 degrees is already north-east and
        /// 337.5 degrees is north again.
        /// </remarks>
        public static string Compass(float bearing)
        {
            // NaN or an infinity reads as north rather than reaching the array with a bad index.
            if (float.IsNaN(bearing) || float.IsInfinity(bearing)) { return Points[0]; }
            // The % operator keeps the sign, so -90 stays -90 here and becomes 270, west, on the
            // next line.
            double b = bearing % 360.0;
            if (b < 0) { b += 360.0; }
            // Half a slot is added before dividing: 22.5 gives slot 1, north-east; 337.5 gives 8,
            // which % 8 turns back into 0, north; 100 gives 2, east.
            int slot = (int)Math.Floor((b + 22.5) / 45.0) % 8;
            return Points[slot];
        }

        /// <summary>A distance rounded so that a list of many of them can be read.</summary>
        /// <remarks>
        /// Ten metres at a time below 995 metres, kilometres with one decimal beyond that, and "here"
        /// for anything under ten metres.
        /// </remarks>
        public static string DistanceText(float meters)
        {
            // Negative distances also read as "here".
            if (float.IsNaN(meters) || meters < 10f) { return "here"; }
            if (meters < 995f)
            {
                // Math.Round rounds halves to even, so 25 m shows as 20 m and 35 m as 40 m; 994 m
                // shows as 990 m.
                return ((int)(Math.Round(meters / 10.0) * 10.0)).ToString(CultureInfo.InvariantCulture) + " m";
            }
            // 995 m would round to "1000 m", so from there on the text is in kilometres: 995 gives
            // 1.0 km and 1234 gives 1.2 km. Invariant culture keeps the decimal mark a point.
            return (meters / 1000.0).ToString("0.0", CultureInfo.InvariantCulture) + " km";
        }

        /// <summary>A tag clipped to the ten characters the game keeps, so the prompt and the label they are joined through agree about what the tag is.</summary>
        public static string ForPrompt(string tag)
        {
            if (string.IsNullOrEmpty(tag)) { return ""; }
            // A twelve-character tag keeps its first ten characters.
            return tag.Length <= MaxTagLength ? tag : tag.Substring(0, MaxTagLength);
        }
    }
}
