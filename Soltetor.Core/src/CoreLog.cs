namespace Soltetor.Core;

/// <summary>The library's log under the name its files use: <see cref="Log.SoltetorLog"/>.</summary>
public sealed class CoreLog : Log.SoltetorLog
{
    CoreLog() { }
}
