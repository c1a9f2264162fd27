using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PeldeBex.Heimdall
{
    /// <summary>
    /// The bytes of a list request and of its answer, little-endian.
    ///
    /// A request is a ushort count, then each portal id as a long user and a uint id. An answer is
    /// a ShareAll byte, a ushort count, then each tag as a byte length and its UTF-8 bytes, an int
    /// count, a HasPlace byte, a float distance and a float bearing. Decoding refuses anything
    /// truncated, trailing or out of range, and never throws.
    /// </summary>
    internal static class Wire
    {
        /// <summary>2 + 12 × 5000 bytes stays within the 65,536 that Net.TryRead accepts.</summary>
        public const int MaxIds = 5000;

        private static readonly Encoding Strict = new UTF8Encoding(false, true);

        public static byte[] EncodeRequest(IList<PortalId> ids)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            var n = Math.Min(ids.Count, MaxIds);
            w.Write((ushort)n);
            for (var i = 0; i < n; i++)
            {
                w.Write(ids[i].User);
                w.Write(ids[i].Id);
            }
            return ms.ToArray();
        }

        public static bool TryDecodeRequest(byte[] bytes, out List<PortalId> ids)
        {
            ids = null;
            try
            {
                var r = new BinaryReader(new MemoryStream(bytes));
                int n = r.ReadUInt16();
                if (n > MaxIds || bytes.Length != 2 + 12 * n)
                {
                    return false;
                }

                var list = new List<PortalId>(n);
                for (var i = 0; i < n; i++)
                {
                    var id = new PortalId(r.ReadInt64(), r.ReadUInt32());
                    if (!id.IsSet) { return false; }
                    list.Add(id);
                }
                ids = list;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>At most TagList.MaxRows tags, each clipped as the prompt clips it, so at most 21,603 bytes.</summary>
        public static byte[] EncodeAnswer(ListAnswer answer)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            var n = Math.Min(answer.Tags.Count, TagList.MaxRows);
            w.Write(answer.ShareAll);
            w.Write((ushort)n);
            for (var i = 0; i < n; i++)
            {
                var c = answer.Tags[i];
                var tag = Encoding.UTF8.GetBytes(TagList.ForPrompt(c.Tag));
                w.Write((byte)tag.Length);
                w.Write(tag);
                w.Write(c.Count);
                w.Write(c.HasPlace);
                w.Write(c.Distance);
                w.Write(c.Bearing);
            }
            return ms.ToArray();
        }

        public static bool TryDecodeAnswer(byte[] bytes, out ListAnswer answer)
        {
            answer = null;
            try
            {
                var ms = new MemoryStream(bytes);
                var r = new BinaryReader(ms);
                var shareAll = r.ReadByte();
                int n = r.ReadUInt16();
                if (shareAll > 1 || n > TagList.MaxRows)
                {
                    return false;
                }

                var tags = new List<TagCount>(n);
                for (var i = 0; i < n; i++)
                {
                    var length = r.ReadByte();
                    var raw = r.ReadBytes(length);
                    var c = new TagCount { Tag = raw.Length == length ? Strict.GetString(raw) : "" };
                    c.Count = r.ReadInt32();
                    var hasPlace = r.ReadByte();
                    c.HasPlace = hasPlace == 1;
                    c.Distance = r.ReadSingle();
                    c.Bearing = r.ReadSingle();
                    if (c.Tag.Length == 0 || c.Tag.Length > TagList.MaxTagLength || c.Count < 1 || hasPlace > 1
                        || !(c.Distance >= 0f) || float.IsInfinity(c.Distance) || !(c.Bearing >= 0f && c.Bearing < 360f))
                    {
                        return false;
                    }
                    tags.Add(c);
                }

                if (ms.Position != ms.Length)
                {
                    return false;
                }
                answer = new ListAnswer { ShareAll = shareAll == 1, Tags = tags };
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
