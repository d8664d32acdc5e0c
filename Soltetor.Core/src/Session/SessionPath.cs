using System.Net.Sockets;

namespace Soltetor.Core.Session;

/// <summary>
/// Which road the screen talked over — what the status line shows.
/// </summary>
public enum SessionPath { Local, Relay, Internet }
