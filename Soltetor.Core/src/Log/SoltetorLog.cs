namespace Soltetor.Core.Log;

/// <summary>
/// The library's log. Each line goes to <see cref="Sink"/> as (level, tag, message); with no
/// sink set, lines are dropped. <see cref="CoreLog"/> is the same log under its short name.
/// </summary>
public class SoltetorLog
{
    protected SoltetorLog() { }

    /// <summary>Where lines go: the app routes them into its own log file.</summary>
    public static Action<string, string, string>? Sink { get; set; }

    public static void I(string tag, string message) => Write("I", tag, message);

    public static void W(string tag, string message) => Write("W", tag, message);

    public static void E(string tag, string message, Exception? e = null) =>
        Write("E", tag, e == null ? message : message + ": " + e);

    static void Write(string level, string tag, string message)
    {
        try { Sink?.Invoke(level, tag, message); }
        catch (Exception) { }
    }
}
