namespace Soltetor.Core.Internet;

/// <summary>Text messages, both ways, over the inbox connection.</summary>
public interface IInboxSocket
{
    Task SendAsync(string text, CancellationToken ct = default);
    /// <summary>
    /// A null result ends the stream of messages.
    /// </summary>
    Task<string?> ReceiveAsync(CancellationToken ct = default);
    void Close();
}
