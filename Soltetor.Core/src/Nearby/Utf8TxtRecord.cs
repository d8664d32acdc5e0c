using System.Text;
using Makaretu.Dns;

namespace Soltetor.Core.Nearby;

/// <summary>TXT record that reads and writes its strings as UTF-8.</summary>
public sealed class Utf8TxtRecord : ResourceRecord
{
    public List<string> Strings { get; } = new();

    public Utf8TxtRecord() => Type = DnsType.TXT;

    public override void WriteData(WireWriter writer)
    {
        foreach (var s in Strings)
        {
            var bytes = Encoding.UTF8.GetBytes(s);
            // One length byte per token — a character-string tops out at 255 octets.
            writer.WriteByteLengthPrefixedBytes(bytes.Length > 255 ? bytes[..255] : bytes);
        }
    }

    public override void ReadData(WireReader reader, int length)
    {
        // Reads length-prefixed strings until the record's data length is used up.
        var end = reader.Position + length;
        while (reader.Position < end)
            Strings.Add(Encoding.UTF8.GetString(reader.ReadByteLengthPrefixedBytes()));
    }
}
