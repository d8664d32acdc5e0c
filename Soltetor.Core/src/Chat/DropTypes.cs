using Soltetor.Core.Identity;
using Soltetor.Core.Session;

namespace Soltetor.Core.Chat;

public enum DropDirection { Outgoing, Incoming }

/// <summary>A drop this device sends: its files, where they are read from, and how far each has got.</summary>
public sealed class OutgoingDrop(string id, SoltetorId peer, string? peerName)
{
    public OutgoingDrop(string id, SoltetorId peer, string? peerName, List<DropFile> files, DropState state,
        List<string> done) : this(id, peer, peerName)
    {
        Files = files;
        State = state;
        Done.UnionWith(done);
    }

    public string Id { get; } = id;
    public SoltetorId Peer { get; } = peer;
    public string PeerName { get; } = peerName ?? peer.ToString();
    public IReadOnlyList<DropFile> Files { get; set; } = [];
    /// <summary>The path each file is read from, by sha256.</summary>
    public Dictionary<string, string> Sources { get; set; } = [];
    public DropState State { get; set; } = DropState.Preparing;
    public string? Problem { get; set; }
    /// <summary>The end of the last chunk sent, by sha256.</summary>
    public Dictionary<string, long> Sent { get; } = [];
    /// <summary>The files the peer has whole, by sha256.</summary>
    public HashSet<string> Done { get; } = [];
    /// <summary>How many streams have been started for this drop.</summary>
    public int Active { get; set; }
}

/// <summary>A drop offered to this device, from its offer until its files are saved.</summary>
public sealed class IncomingDrop(DropOffer offer, SoltetorId peer)
{
    public DropOffer Offer { get; } = offer;
    public SoltetorId Peer { get; } = peer;
    /// <summary>An offer waits for an answer until it is accepted or declined.</summary>
    public DropState State { get; set; } = DropState.Asking;
    public string? Problem { get; set; }
    /// <summary>The path each saved file was written to, by sha256.</summary>
    public Dictionary<string, string> Saved { get; } = [];
    /// <summary>Bytes received so far, by sha256.</summary>
    public Dictionary<string, long> Received { get; } = [];
    /// <summary>Files already asked for again after arriving damaged.</summary>
    public HashSet<string> Retried { get; } = [];
}

/// <summary>A drop as the app shows it. Progress runs from 0 to 1; Saved maps sha256 to the saved path.</summary>
public sealed record DropView(string Id, SoltetorId Peer, string? PeerName, bool IsOutgoing, DropState State,
    IReadOnlyList<DropFile> Files, float Progress, string? Problem, IReadOnlyDictionary<string, string> Saved)
{
    public DropView() : this("", default, null, false, DropState.Preparing, [], 0f, null,
        new Dictionary<string, string>()) { }

    public string PeerId { get => Peer.Raw; init => Peer = SoltetorId.Parse(value) ?? default; }
    public DropDirection Direction
    {
        get => IsOutgoing ? DropDirection.Outgoing : DropDirection.Incoming;
        init => IsOutgoing = value == DropDirection.Outgoing;
    }
    public long TotalSize => Files.Sum(f => f.Size);
    /// <summary>Still under way: every state up to Moving.</summary>
    public bool IsActive => State <= DropState.Moving;
}
