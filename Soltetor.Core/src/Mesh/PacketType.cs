namespace Soltetor.Core.Mesh;

/// <summary>The packet types by what the far path carries in them.</summary>
public static class PacketType
{
    /// <summary>A far card announces keys.</summary>
    public const int FarCard = MeshPacket.Announce;

    /// <summary>A far message is sealed to one reader.</summary>
    public const int FarMessage = MeshPacket.Private;
}
