/*
 * Decodes a raw mDNS message into typed PTR, SRV, TXT and address records. Parse skips the 12-byte
 * header and the questions, then reads each remaining record, using ReadName for names;
 * compression pointers index the whole buffer. Any out-of-range read ends parsing and returns the
 * records gathered so far.
 */
using System.Net;
using System.Text;

namespace Soltetor.Core.Nearby;

/// <summary>The slice of DNS-SD we read — PTR / SRV / TXT / address records of mDNS replies,
/// decoded (with compression pointers) off the packet. Never throws.</summary>
public static class MiniDns
{
    public static List<Record> Parse(byte[] m)
    {
        // Big-endian 16-bit read, as DNS stores header and record fields.
        int U16(int at) => (m[at] << 8) | m[at + 1];
        var recs = new List<Record>();
        try
        {
            if (m.Length < 12) return recs;
            // Header counts sit at offsets 4 (questions), 6, 8 and 10; the last three sections
            // share one layout, so one loop reads them.
            int questions = U16(4), answers = U16(6) + U16(8) + U16(10);   // answer+authority+additional
            int p = 12;
            // A question is a name plus 2-byte type and class, hence the skip of 4.
            for (int i = 0; i < questions; i++) { ReadName(m, ref p); p += 4; }
            for (int i = 0; i < answers; i++)
            {
                var name = ReadName(m, ref p);
                // After the name come type (2), class (2), TTL (4) and data length (2): ten bytes
                // before the data.
                int type = U16(p);
                uint ttl = (uint)((m[p + 4] << 24) | (m[p + 5] << 16) | (m[p + 6] << 8) | m[p + 7]);
                int rdlen = U16(p + 8);
                p += 10;
                int rd = p;
                p += rdlen;
                // Stops when a record's declared data runs past the buffer end.
                if (p > m.Length) break;
                switch (type)
                {
                    case 12:
                        { int q = rd; recs.Add(new Ptr(name, TimeSpan.FromSeconds(ttl), ReadName(m, ref q))); break; }
                    // SRV data is priority, weight and port (2 bytes each), then the target.
                    case 33:  // SRV
                        { int q = rd + 6; recs.Add(new Srv(name, TimeSpan.FromSeconds(ttl), ReadName(m, ref q), U16(rd + 4))); break; }
                    case 16:  // TXT
                        {
                            var strs = new List<string>();
                            int q = rd;
                            // TXT data is length-prefixed strings; bytes 03 'a' '=' 'b' give "a=b"
                            // and advance q by 4.
                            while (q < rd + rdlen)
                            {
                                byte l = m[q];
                                strs.Add(Encoding.UTF8.GetString(m, q + 1, Math.Min(l, rd + rdlen - q - 1)));
                                q += 1 + l;
                            }
                            recs.Add(new Txt(name, TimeSpan.FromSeconds(ttl), strs));
                            break;
                        }
                    case 1:   // A
                        if (rdlen == 4) recs.Add(new Address(name, TimeSpan.FromSeconds(ttl), new System.Net.IPAddress(m[rd..(rd + 4)])));
                        break;
                    case 28:  // AAAA
                        if (rdlen == 16) recs.Add(new Address(name, TimeSpan.FromSeconds(ttl), new System.Net.IPAddress(m[rd..(rd + 16)])));
                        break;
                }
            }
        }
        catch { }
        return recs;
    }

    private static string ReadName(byte[] m, ref int pos)
    {
        var labels = new List<string>();
        int q = pos;
        bool jumped = false;
        // The cap counts labels and pointer jumps together, so a pointer cycle ends.
        for (int guard = 0; guard < 64; guard++)
        {
            byte len = m[q];
            if (len == 0) { q++; break; }
            if ((len & 0xC0) == 0xC0)   // pointer
            {
                int ptr = ((len & 0x3F) << 8) | m[q + 1];
                // Only the first pointer sets where the caller resumes: two bytes past it.
                if (!jumped) pos = q + 2;
                jumped = true;
                q = ptr;
            }
            else
            {
                labels.Add(Encoding.UTF8.GetString(m, q + 1, len));
                q += 1 + len;
            }
        }
        // Without a pointer the caller resumes past the terminating zero byte.
        if (!jumped) pos = q;
        return string.Join('.', labels);
    }

    /// <summary>One record we might see in a response.</summary>
    public abstract record Record(string Name, TimeSpan Ttl);
    public sealed record Ptr(string Name, TimeSpan Ttl, string Target) : Record(Name, Ttl);
    public sealed record Srv(string Name, TimeSpan Ttl, string Target, int Port) : Record(Name, Ttl);
    public sealed record Txt(string Name, TimeSpan Ttl, List<string> Strings) : Record(Name, Ttl);
    public sealed record Address(string Name, TimeSpan Ttl, IPAddress Ip) : Record(Name, Ttl);
}
