using Microsoft.AspNetCore.Builder;

namespace Soltetor.Core.Tests;

/// <summary>The inbox stand-in, started in-process on 127.0.0.1 for the tests that share it.</summary>
public sealed class Inbox : IAsyncLifetime
{
    WebApplication? _app;

    public Uri Url { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        _app = await Stubs.InboxServer.StartAsync("http://127.0.0.1:0");
        Url = new Uri(_app.Urls.First());
    }

    public async Task DisposeAsync()
    {
        if (_app != null) await _app.DisposeAsync();
    }
}

[CollectionDefinition("inbox")]
public sealed class InboxCollection : ICollectionFixture<Inbox>;
