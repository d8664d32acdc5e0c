/*
 * Holds a call connection's settings, whether video is on and which ICE servers to use, plus an
 * exception that carries only a message.
 */
using SIPSorceryMedia.Abstractions;
using Soltetor.Core.Chat;
using Soltetor.Core.Identity;
using Soltetor.Core.Internet;
using Soltetor.Core.Session;

namespace Soltetor.Core.Calls;

public sealed record CallConnectionOptions(bool Video, IReadOnlyList<IceServer> IceServers);
public sealed class CallMediaException : Exception { public CallMediaException(string message) : base(message) { } }
