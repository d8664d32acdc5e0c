namespace Soltetor.App;

/// <summary>The sound of a buzz: Windows' own exclamation sound.</summary>
public static class BuzzSound
{
    public static void Play() => System.Media.SystemSounds.Exclamation.Play();
}
