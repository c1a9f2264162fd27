/*
 * Pins down, through xUnit facts, the pure rules behind the plug-in: how portal spots are counted
 * into tags and built into sorted rows, how compass, distance and prompt texts are rounded or
 * clipped, where the panel goes beside a prompt, how the per-key rate limiter refills and forgets,
 * and how the wire format and visited-tag file round-trip while refusing bad input. Every case
 * uses fixed inputs and literal expected values, so each test stands alone and shares no state
 * with the others.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using PeldeBex.Heimdall;
using Xunit;

namespace Heimdall.Tests
{
    /// <summary>The rules the plug-in rests on: the list's, the panel's place, the rate, the message format and the visited file.</summary>
    public class RuleTests
    {
        [Fact]
        public void CountKeepsTheOrderMetCaseApartAndOnlyALonePortalsPlace()
        {
            // The "b" pair gets count 2 and no place, and the empty tag is dropped. The lone "a"
            // at (0, 10) from the origin gives distance 10 and bearing 0, while "B" at (-10, 0)
            // gives bearing 270, so tags differing only in case stay separate.
            var counts = TagList.Count(new[]
            {
                new PortalSpot("b", 30, 40), new PortalSpot("", 1, 1), new PortalSpot("a", 0, 10),
                new PortalSpot("b", 5, 5), new PortalSpot("B", -10, 0),
            }, 0, 0);
            Assert.Equal(new[] { "b", "a", "B" }, counts.Select(c => c.Tag));
            Assert.Equal((2, false, 0f), (counts[0].Count, counts[0].HasPlace, counts[0].Distance));
            Assert.Equal((1, true, 10f, 0f), (counts[1].Count, counts[1].HasPlace, counts[1].Distance, counts[1].Bearing));
            Assert.Equal(270f, counts[2].Bearing);
            Assert.Empty(TagList.Count(null, 0, 0));
        }

        [Fact]
        public void BuildPutsWaitingTagsFirstAndSortsEachGroup()
        {
            // The own tag, the empty tag and the zero count are all left out of the rows. The row
            // for "near" keeps the first entry's place and no over-paired flag, so the later
            // count-5 "near" does not make a second row.
            var counts = new[]
            {
                new TagCount { Tag = "own", Count = 1 }, new TagCount { Tag = "", Count = 1 }, new TagCount { Tag = "zero", Count = 0 },
                new TagCount { Tag = "far", Count = 1, HasPlace = true, Distance = 500, Bearing = 90 },
                new TagCount { Tag = "near", Count = 1, HasPlace = true, Distance = 20, Bearing = 180 },
                new TagCount { Tag = "Lost", Count = 1 }, new TagCount { Tag = "near", Count = 5 },
                new TagCount { Tag = "pair", Count = 2, HasPlace = true, Distance = 5 }, new TagCount { Tag = "Many", Count = 3 },
            };
            // With paired rows included and Nearest order, measured waiting rows go by distance
            // (20 before 500). Count 3 still waits but is flagged over-paired, and count 2 falls
            // into the Paired group.
            var rows = TagList.Build(counts, "own", true, SortOrder.Nearest);
            // Unmeasured waiting rows go after the measured ones; paired rows never keep a place.
            Assert.Equal(new[] { "near", "far", "Lost", "Many", "pair" }, rows.Select(r => r.Tag));
            Assert.Equal(new[] { "south, 20 m", "east, 500 m", "", "", "" }, rows.Select(r => r.Where));
            Assert.Equal(new[] { false, false, false, true, false }, rows.Select(r => r.OverPaired));
            Assert.Equal(TagGroup.Paired, rows[4].Group);

            // Passing false drops both the count-2 and the count-3 rows. Name order here is
            // case-insensitive, putting "far" before "Lost" before "near".
            Assert.Equal(new[] { "far", "Lost", "near" }, TagList.Build(counts, "own", false, SortOrder.Name).Select(r => r.Tag));
            // On a case-only tie, "Home" precedes "home", and a null own tag is accepted.
            Assert.Equal(new[] { "Home", "home" }, TagList.Build(new[] { new TagCount { Tag = "home", Count = 1 }, new TagCount { Tag = "Home", Count = 1 } }, null, true, SortOrder.Name).Select(r => r.Tag));
        }

        [Fact]
        public void CompassDistanceAndPromptTextsRoundAsTheySay()
        {
            // Sectors are 45 degrees wide with 22.5 tipping to the next one. Negatives and values
            // past 360 wrap (900 becomes 180, south), and NaN reads as north.
            Assert.Equal(new[] { "north", "north-east", "north", "west", "east", "north", "south" },
                new[] { 22.4f, 22.5f, 337.5f, -90f, 100f, float.NaN, 900f }.Select(TagList.Compass));
            // Anything under 10 m, negative or NaN is "here". Metres round to tens with halves to
            // the even ten (25 to 20, 35 to 40), and 995 rounds to 1000, so it switches to
            // kilometres with one decimal.
            Assert.Equal(new[] { "here", "here", "here", "20 m", "40 m", "990 m", "1.0 km", "1.2 km" },
                new[] { 9.9f, -5f, float.NaN, 25f, 35f, 994f, 995f, 1234f }.Select(TagList.DistanceText));
            // Prompts are clipped to ten characters and null becomes empty.
            Assert.Equal(new[] { "abcdefghij", "", "short" }, new[] { "abcdefghijkl", null, "short" }.Select(TagList.ForPrompt));
        }

        /// <summary>
        /// Every placement uses a 1080-high screen and a 300 by 380 panel with the other two
        /// arguments held fixed, returning the chosen rule name and box.
        /// </summary>
        private static (string, Area) Choose(Area prompt, float screenWidth = 1920)
        {
            var c = PanelSpot.Choose(new Area(0, 0, screenWidth, 1080), prompt, 300, 380, 12, 120);
            return (c.Where, c.Box);
        }

        [Fact]
        public void ThePanelGoesRightLeftBelowAboveOrSqueezed()
        {
            // The right box starts at the prompt's right edge plus 12 (660 + 600 + 12 = 1272), and
            // y 270 is the prompt's top 650 minus the panel height.
            Assert.Equal(("right", new Area(1272, 270, 300, 380)), Choose(new Area(660, 430, 600, 220)));
            Assert.Equal(("left", new Area(1188, 270, 300, 380)), Choose(new Area(1500, 430, 400, 220)));
            // The expected boxes put "below" at lower y (600 − 12 − 380 = 208), so y grows upward
            // here; x 810 centres the panel, (1920 − 300) / 2.
            Assert.Equal(("below", new Area(810, 208, 300, 380)), Choose(new Area(100, 600, 1720, 200)));
            // Too little height beside a low prompt skips the first rule.
            Assert.Equal(("above", new Area(810, 112, 300, 380)), Choose(new Area(660, 0, 600, 100)));
            // When nothing fits, the larger gap wins: 300 − 12 = 288 below beats 1080 − 812 = 268
            // above.
            Assert.Equal(("squeezed", new Area(810, 0, 300, 288)), Choose(new Area(0, 300, 1920, 500)));
            Assert.Equal(("squeezed", new Area(810, 712, 300, 368)), Choose(new Area(0, 200, 1920, 500)));
            // A prompt taller than the screen leaves no room either way, so the height stays at 0
            // and y stays at the prompt's bottom minus 12.
            Assert.Equal(("squeezed", new Area(810, -112, 300, 0)), Choose(new Area(0, -100, 1920, 1300)));
            // A list wider than the screen is pinned to its left edge.
            Assert.Equal(("below", new Area(0, 208, 300, 380)), Choose(new Area(0, 600, 200, 200), 200));
        }

        [Fact]
        public void TheLimiterRefillsOncePerSecondPerKeyAndForgets()
        {
            // One token per second per key: the take at 10.6 fails because only 0.6 has refilled
            // since 10, and key 2 has its own bucket.
            var limiter = new RateLimiter(1, 1);
            Assert.True(limiter.TryTake(1, 10));
            Assert.False(limiter.TryTake(1, 10.6));
            Assert.True(limiter.TryTake(1, 11));
            Assert.True(limiter.TryTake(2, 11));
            // A clock that went back adds nothing.
            Assert.False(limiter.TryTake(1, 5));
            limiter.Forget(1);
            Assert.True(limiter.TryTake(1, 5));
            // A first argument of 0.5 and a second of 0 are both refused at construction.
            Assert.Throws<ArgumentOutOfRangeException>(() => new RateLimiter(0.5, 1));
            Assert.Throws<ArgumentOutOfRangeException>(() => new RateLimiter(1, 0));
        }

        [Fact]
        public void TheLimiterDropsQuietKeysAtTheCapOrElseAll()
        {
            var limiter = new RateLimiter(1, 1);
            // Filling to one short of the cap at time 0, then adding a key at 1.8 and another at
            // 2, pushes past the cap. Keys full again by then are dropped, leaving -1 and -2, and
            // -1 still has only 0.2 of a token.
            for (var k = 0; k < RateLimiter.MaxKeys - 1; k++) { limiter.TryTake(k, 0); }
            limiter.TryTake(-1, 1.8);
            limiter.TryTake(-2, 2);
            Assert.Equal(2, limiter.Count);
            Assert.False(limiter.TryTake(-1, 2));

            var busy = new RateLimiter(1, 1);
            // At 0.5 no key has refilled, so going over the cap clears them all. The new key is
            // then the only one, and key 0 starts fresh.
            for (var k = 0; k < RateLimiter.MaxKeys; k++) { busy.TryTake(k, 0); }
            busy.TryTake(-3, 0.5);
            Assert.Equal(1, busy.Count);
            Assert.True(busy.TryTake(0, 0.5));
        }

        private static byte[] With(byte[] bytes, int at, byte value)
        {
            // Each bad case changes a copy, so the encoded bytes stay intact for the next case.
            var copy = (byte[])bytes.Clone();
            copy[at] = value;
            return copy;
        }

        [Fact]
        public void WireReadsBackWhatItWritesAndRefusesEveryMalformedShape()
        {
            var ids = new List<PortalId> { new PortalId(7, 2), new PortalId(-1, 9) };
            var request = Wire.EncodeRequest(ids);
            Assert.True(Wire.TryDecodeRequest(request, out var back));
            Assert.Equal(ids, back);
            // A short buffer, a trailing byte, an id whose second part is zero and null are each
            // refused.
            foreach (var bad in new[] { request[..^1], request.Append((byte)0).ToArray(), Wire.EncodeRequest(new[] { new PortalId(7, 0) }), null })
            {
                Assert.False(Wire.TryDecodeRequest(bad, out _));
            }

            var answer = new ListAnswer { ShareAll = false };
            answer.Tags.Add(new TagCount { Tag = "Mead", Count = 1, HasPlace = true, Distance = 50, Bearing = 36.87f });
            answer.Tags.Add(new TagCount { Tag = "Dock", Count = 2 });
            var bytes = Wire.EncodeAnswer(answer);
            Assert.True(Wire.TryDecodeAnswer(bytes, out var read));
            Assert.False(read.ShareAll);
            Assert.Equal(answer.Tags, read.Tags);

            // One-byte changes at fixed offsets, plus short, long and null buffers, must all fail
            // to decode.
            var refused = new List<byte[]>
            {
                bytes[..^1], bytes.Append((byte)0).ToArray(), null,
                With(bytes, 0, 2), With(bytes, 4, 0xFF), With(bytes, 12, 2), With(With(bytes, 1, 0x91), 2, 1),
            };
            // The encoder writes these entries as given, and the decoder refuses an empty tag, a
            // zero count, a negative or NaN distance and a bearing of 360.
            foreach (var c in new[]
            {
                new TagCount { Tag = "", Count = 1 }, new TagCount { Tag = "x", Count = 0 }, new TagCount { Tag = "x", Count = 1, Distance = -1 },
                new TagCount { Tag = "x", Count = 1, Distance = float.NaN }, new TagCount { Tag = "x", Count = 1, Bearing = 360 },
            })
            {
                var one = new ListAnswer();
                one.Tags.Add(c);
                refused.Add(Wire.EncodeAnswer(one));
            }
            Assert.All(refused, bad => Assert.False(Wire.TryDecodeAnswer(bad, out _)));
            // Eleven characters, which the encoder would have clipped to ten.
            Assert.False(Wire.TryDecodeAnswer(new byte[] { 1, 1, 0, 11 }.Concat(new byte[11 + 13].Select((_, i) => i < 11 ? (byte)'a' : i == 11 ? (byte)1 : (byte)0)).ToArray(), out _));
        }

        [Fact]
        public void WireStaysWithinWhatNetReads()
        {
            // Six thousand ids still encode within 65536 bytes, and decoding yields exactly
            // Wire.MaxIds of them, so the surplus is not carried.
            var request = Wire.EncodeRequest(Enumerable.Range(1, 6000).Select(i => new PortalId(i, (uint)i)).ToList());
            Assert.True(request.Length <= 65536);
            Assert.True(Wire.TryDecodeRequest(request, out var kept));
            Assert.Equal(Wire.MaxIds, kept.Count);

            var answer = new ListAnswer();
            // Five hundred multi-byte tags stay within the same bound, coming back clipped to
            // TagList.MaxRows rows of ten characters.
            for (var i = 0; i < 500; i++) { answer.Tags.Add(new TagCount { Tag = new string('€', 12), Count = 1 }); }
            var bytes = Wire.EncodeAnswer(answer);
            Assert.True(bytes.Length <= 65536);
            Assert.True(Wire.TryDecodeAnswer(bytes, out var read));
            Assert.Equal((TagList.MaxRows, new string('€', 10)), (read.Tags.Count, read.Tags[0].Tag));
        }

        [Fact]
        public void VisitedRecordsOnlyChangesAndItsFilesStayApart()
        {
            var visited = new VisitedTags();
            // Record returns true only when something changes: the repeat is false, while a new
            // tag or a new position is true.
            Assert.True(visited.Record(new PortalId(7, 1), "Home", 1, 2));
            Assert.False(visited.Record(new PortalId(7, 1), "Home", 1, 2));
            Assert.True(visited.Record(new PortalId(7, 1), "Mead", 1, 2));
            Assert.True(visited.Record(new PortalId(7, 1), "Mead", 1, 3));
            visited.Record(new PortalId(-7, 2), "two words", -0.5f, 1e6f);
            visited.Record(new PortalId(7, 3), "", 0, 0);

            // The zero-id line and the unparsable line are counted as skipped. Tags with spaces,
            // empty tags and extreme positions survive the round trip.
            var back = VisitedTags.Parse(visited.Serialize() + "\n7 0 1 1 zero id\nnot a line\n", out var skipped);
            Assert.Equal(2, skipped);
            Assert.Equal(visited.Ids(), back.Ids());
            Assert.Equal(visited.Spots(), back.Spots());

            // Names differ when the slash becomes an underscore or either number changes. Long or
            // non-ASCII names still map to 1 to 100 letters, digits, underscores or dots.
            var names = new[]
            {
                VisitedTags.FileName("a/b", 1, 1), VisitedTags.FileName("a_b", 1, 1), VisitedTags.FileName("a/b", 2, 1),
                VisitedTags.FileName("a/b", 1, 2), VisitedTags.FileName(new string('x', 300) + "ö:*", 1, 1),
            };
            Assert.Equal(names.Length, names.Distinct().Count());
            Assert.All(names, n => Assert.Matches("^[A-Za-z0-9_.]{1,100}$", n));
        }
    }
}
