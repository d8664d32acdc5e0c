/*
 * Cuts a packet into frames that each carry a 6-byte header (a 4-byte big-endian split id, the
 * part index and the part count), and joins them back on the other side. Split keeps no state. A
 * Joiner holds partial splits keyed by id until every index from 0 to count-1 has arrived, then
 * concatenates the parts in index order.
 */
namespace Soltetor.Core.Mesh;

using System.Buffers.Binary;
using Chat;

// Frag at the mesh boundary: 6 bytes, random id, index, total.
public static class MeshFrames
{
    public static List<byte[]> Split(byte[] packet, int size, int? frameId = null)
    {
        // A caller-given id lets tests fix it. Otherwise four random bytes are read as the id, so
        // two splits in flight rarely share one.
        var id = frameId ?? BinaryPrimitives.ReadInt32BigEndian(Crypto.RandomBytes(4));
        // Each frame carries size-6 payload bytes, but at least 1. For example, a 1000-byte packet
        // with size 512 gives chunks of 506 and 494 bytes, so frames of 512 and 500 bytes with
        // total 2. An empty packet yields no frames.
        var chunk = Math.Max(size - 6, 1);
        var parts = new List<byte[]>();
        for (var start = 0; start < packet.Length; start += chunk)
            parts.Add(packet[start..Math.Min(start + chunk, packet.Length)]);
        var frames = new List<byte[]>(parts.Count);
        for (var i = 0; i < parts.Count; i++)
        {
            var frame = new byte[6 + parts[i].Length];
            BinaryPrimitives.WriteInt32BigEndian(frame, id);
            frame[4] = (byte)i;
            frame[5] = (byte)parts.Count;
            parts[i].CopyTo(frame, 6);
            frames.Add(frame);
        }
        return frames;
    }

    public sealed class Joiner
    {
        sealed class Pending
        {
            public Pending(int count, long started)
            {
                Count = count;
                Started = started;
                Parts = new Dictionary<int, byte[]>();
            }

            public int Count { get; }
            public long Started { get; }
            public Dictionary<int, byte[]> Parts { get; }
        }

        readonly Dictionary<int, Pending> _pending = new();

        // The full packet once all parts have come; null while waiting or on garbage
        public byte[]? Add(byte[] frame, long? now = null)
        {
            var time = now ?? Rules.NowMs();
            // A frame must carry at least one payload byte after the header.
            if (frame.Length <= 6) return null;
            var id = BinaryPrimitives.ReadInt32BigEndian(frame);
            var index = frame[4];
            var total = frame[5];
            if (total < 1 || index >= total) return null;
            // Incomplete splits do not live forever
            foreach (var key in _pending
                .Where(p => time - p.Value.Started >= 30_000).Select(p => p.Key).ToList())
                _pending.Remove(key);
            // The first frame seen for an id fixes the part count and the start time, and the
            // 30-second expiry counts from that start time.
            if (!_pending.TryGetValue(id, out var entry))
                _pending[id] = entry = new Pending(total, time);
            // A frame whose count disagrees with the first one for this id is dropped, and the
            // pending entry is kept.
            if (entry.Count != total) return null;
            // A repeated index overwrites the earlier part instead of adding a second one.
            entry.Parts[index] = frame[6..];
            // Once the collected parts exceed MaxSize, the whole split is discarded, and later
            // frames for this id start a new entry.
            if (entry.Parts.Values.Sum(p => p.Length) > MeshPacket.MaxSize)
            {
                _pending.Remove(id);
                return null;
            }
            if (entry.Parts.Count < total) return null;
            _pending.Remove(id);
            return Enc.Concat(Enumerable.Range(0, total).Select(i => entry.Parts[i]).ToArray());
        }
    }
}
