namespace Soltetor.Core.Mesh;

using Chat;
using Identity;

// A peer learned from its announce (soltetor-noise.md).
public sealed record MeshPeer(SoltetorId Id, byte[] PublicKey, byte[] AgreementKey,
    string Name, long LastSeen, int Hops);
