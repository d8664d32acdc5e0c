using System.Windows;
using System.Windows.Media;
using Soltetor.Core.Chat;
using Microsoft.Win32;

namespace Soltetor.App;

/// <summary>
/// Light and dark, in Soltetor's own voice: slate rather than pure black and
/// white, one accent carried hard, and dark mode that's genuinely a cool
/// night rather than an inversion. High contrast switches to the system's
/// colours outright — inventing palettes for people who've asked the OS for
/// its own is the one way of being wrong here.
///
/// It's done in code rather than by repointing theme dictionaries, because
/// what needs flipping is brushes already frozen into a few hundred places;
/// one table, one Changed event, and everything reads it.
/// </summary>
public static class Theme
{
    public enum Mode
    {
        System,
        Light,
        Dark
    }

    public const string SettingKey = "appearance";

    /// <summary>Slate to white. The off state is the neutral slate from the docs.</summary>
    private static readonly Palette Light = new(
        Bg: "#FFFAFAFB", Panel: "#FFF1F2F5", Raise: "#FFFFFFFF", Line: "#FFE3E5EA",
        Ink: "#FF13151B", Mute: "#FF6A7080",
        Accent: "#FF1F5EFF", AccentSoft: "#FFE8EEFF",
        Wire: "#FFD99A00", Ok: "#FF1E9E6A", Bad: "#FFD6453D",
        SwitchOff: "#FFBCC1CB", Hover: "#99E3E5EA", ChipText: "#FFFFFFFF");

    /// <summary>
    /// Near-black rather than navy, so the blue accent does work instead of
    /// drowning in it.
    /// </summary>
    private static readonly Palette Dark = new(
        Bg: "#FF0F1115", Panel: "#FF171A20", Raise: "#FF1D2129", Line: "#FF272B35",
        Ink: "#FFECEEF3", Mute: "#FF8A91A1",
        Accent: "#FF5B86FF", AccentSoft: "#FF1B2544",
        Wire: "#FFF2B705", Ok: "#FF37C48A", Bad: "#FFF0685F",
        SwitchOff: "#FF434A57", Hover: "#99272B35", ChipText: "#FF0F1115");

    public static Mode Current { get; private set; } = Mode.System;
    public static bool IsDark { get; private set; }
    public static bool IsHighContrast { get; private set; }

    /// <summary>Raised after the brushes on <see cref="Application.Current"/> have been swapped.</summary>
    public static event Action? Changed;

    private static Settings? _settings;
    private static string _palette = "";

    public static void Start(Settings settings)
    {
        _settings = settings;
        // A missing or unparseable stored value falls back to following Windows.
        Current = Enum.TryParse<Mode>(settings.Get(SettingKey, Mode.System.ToString()), out var mode)
            ? mode : Mode.System;
        Apply(raise: false);

        try
        {
            Microsoft.Win32.SystemEvents.UserPreferenceChanged += (_, e) =>
            {
                // SystemEvents raises this event off the UI thread, so Apply is posted to the
                // dispatcher. The null check skips the post once the Application is gone.
                if (e.Category is UserPreferenceCategory.Accessibility or UserPreferenceCategory.Color
                    or UserPreferenceCategory.General or UserPreferenceCategory.VisualStyle)
                    Application.Current?.Dispatcher.BeginInvoke(() => Apply(raise: true));
            };
        }
        catch (Exception exception) { Log.Error("Theme", "Couldn't follow the system theme", exception); }

        SystemParameters.StaticPropertyChanged += (_, e) =>
        {
            // High-contrast toggles are also caught here through WPF, since the SystemEvents
            // subscription above may have failed and been only logged.
            if (e.PropertyName == nameof(SystemParameters.HighContrast))
                Application.Current?.Dispatcher.BeginInvoke(() => Apply(raise: true));
        };
    }

    /// <summary>
    /// The title bar's colours, from the same table as the rest of the
    /// window — so it changes when the theme does rather than sitting on
    /// grey undecorated.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(
        IntPtr hwnd, int attribute, ref int value, int size);

    /// <summary>
    /// Dark title bar with white caption buttons in dark mode and Windows'
    /// own in light. Without it the title strip renders white over a dark
    /// app — which is exactly the flicker you see when a fresh window opens.
    /// </summary>
    public static void ApplyChrome(Window window)
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            var handle = new System.Windows.Interop.WindowInteropHelper(window).Handle;
            if (handle == IntPtr.Zero) return;  // Not shown yet; the next change will do it.
            // DWM takes the flag by reference as a 4-byte int, which is why the size below is
            // sizeof(int).
            var dark = IsDark ? 1 : 0;
            // The return code is ignored, so a failed call leaves the title bar as it was.
            DwmSetWindowAttribute(handle, 20, ref dark, sizeof(int));
        }
        catch (Exception exception) { Log.Error("Theme", "Couldn't set the title bar's colour", exception); }
    }

    public static void SetMode(Mode mode)
    {
        Current = mode;
        // Before Start there are no settings, so the mode still applies but is not saved.
        _settings?.Set(SettingKey, mode.ToString());
        // raise is true, so choosing the mode already in effect changes nothing and raises
        // nothing.
        Apply(raise: true);
    }

    /// <summary>
    /// Any mode other than Light or Dark is shown as following Windows.
    /// </summary>
    public static string Title(Mode mode) => mode switch
    {
        Mode.Light => "Light",
        Mode.Dark => "Dark",
        _ => "Use Windows setting"
    };

    public static bool SystemIsDark()
    {
        if (!OperatingSystem.IsWindows()) return false;
        // 0 is dark: Windows stores "use the light theme apps?", so absence means
        // light and reading failure means we say nothing about it.
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // Only an int value of 0 means dark. A missing key, a missing value or a value of any
            // other type reads as light.
            return key?.GetValue("AppsUseLightTheme") is int light && light == 0;
        }
        catch { return false; }
    }

    private static void Apply(bool raise)
    {
        var highContrast = SystemParameters.HighContrast;
        // High contrast overrides every mode, so IsDark is false under it and ApplyChrome then
        // gives the title bar Windows' own light form.
        var dark = !highContrast && (Current == Mode.Dark ||
            (Current == Mode.System && SystemIsDark()));

        // Remember what we applied, so that a change which leaves the colours on
        // screen as they are neither repaints nor raises Changed.
        var signature = highContrast
            ? $"hc {SystemColors.WindowColor} {SystemColors.WindowTextColor} {SystemColors.HighlightColor} " +
              $"{SystemColors.HighlightTextColor} {SystemColors.HotTrackColor} {SystemColors.GrayTextColor} {SystemColors.ControlColor}"
            : dark ? "dark" : "light";
        var paletteChanged = signature != _palette;
        // The first call, from Start, passes raise false and so always paints. Later calls stop
        // here when the signature matches, which means a Windows event that leaves the on-screen
        // colours alone neither repaints nor raises Changed.
        if (raise && !paletteChanged) return;
        // The signature is stored before the brushes are swapped, so a repeat call made during the
        // swap sees no change.
        _palette = signature;

        IsDark = dark;
        IsHighContrast = highContrast;
        // Apply assumes a running WPF Application and throws if there is none.
        var resources = Application.Current!.Resources;

        if (highContrast) ApplyHighContrast(resources);
        else if (dark) ApplyDark(resources);
        else ApplyLight(resources);

        if (raise) Changed?.Invoke();
    }

    /// <summary>
    /// The same key names the web client and the docs use, so a palette value
    /// can be read straight across one to the other. The old "Deep/Mid/Sky/Pale"
    /// keys are kept and answer together — the blue layer they named really was
    /// the accent wearing different weights — so every surface that still reads
    /// them turns with the theme and nothing that was painted in them has to move.
    /// </summary>
    private static void ApplyPalette(ResourceDictionary resources, Palette p)
    {
        Set(resources, "Bg", Solid(p.Bg));
        Set(resources, "Panel", Solid(p.Panel));
        Set(resources, "Raise", Solid(p.Raise));
        Set(resources, "Line", Solid(p.Line));
        Set(resources, "Mute", Solid(p.Mute));
        Set(resources, "Accent", Solid(p.Accent));
        Set(resources, "AccentSoft", Solid(p.AccentSoft));
        // AccentSoftText is drawn on AccentSoft, so here it is the accent. Under high contrast it
        // becomes the highlight text colour instead.
        Set(resources, "AccentSoftText", Solid(p.Accent));
        Set(resources, "Wire", Solid(p.Wire));
        Set(resources, "Ok", Solid(p.Ok));
        Set(resources, "Bad", Solid(p.Bad));

        // Deep, Mid and Sky all take the accent, so anything painted in any of them follows the
        // theme alike.
        Set(resources, "Deep", Solid(p.Accent));
        Set(resources, "Mid", Solid(p.Accent));
        Set(resources, "Sky", Solid(p.Accent));
        Set(resources, "Pale", Solid(p.AccentSoft));

        Set(resources, "Ink", Solid(p.Ink));
        Set(resources, "Secondary", Solid(p.Mute));
        Set(resources, "Separator", Solid(p.Line));

        // The old glass names, kept so nothing that still reads them breaks.
        Set(resources, "Glass", Solid(p.Raise));
        Set(resources, "GlassEdge", Solid(p.Line));

        Set(resources, "Selection", Solid(p.AccentSoft));
        Set(resources, "Hover", Solid(p.Hover));
        Set(resources, "Incoming", Solid(p.Raise));
        Set(resources, "IncomingEdge", Solid(p.Line));
        Set(resources, "Tile", Solid(p.Panel));
        Set(resources, "Danger", Solid(p.Bad));
        Set(resources, "Online", Solid(p.Ok));
        Set(resources, "ReadTick", Solid(p.Accent));
        // Ticks inside a mine bubble must read against the filled accent, so they
        // keep their own fixed colour rather than following the accent.
        Set(resources, "BubbleReadTick", Solid("#FFB9F6FF"));
        Set(resources, "BubbleText", Solid("#FFFFFFFF"));
        Set(resources, "SwitchTrack", Solid(p.SwitchOff));
        Set(resources, "Sheet", Solid(p.Raise));
        Set(resources, "ChipSelected", Solid(p.Accent));
        Set(resources, "ChipSelectedText", Solid(p.ChipText));
        Set(resources, "Bubble", Solid(p.Accent));   // the old name: always was Deep underneath
        Set(resources, "Background", Solid(p.Bg));
        Set(resources, "PlainBackground", Solid(p.Panel));
        Set(resources, "AvatarFill", Solid(p.AccentSoft));
        Set(resources, "AvatarText", Solid(p.Accent));
        Set(resources, "ScrollThumb", Solid(p.Line));
    }

    private static void ApplyLight(ResourceDictionary r) => ApplyPalette(r, Light);
    private static void ApplyDark(ResourceDictionary r) => ApplyPalette(r, Dark);

    /// <summary>
    /// Under high contrast every colour is the user's own choice and the system
    /// says which is which: border is the text colour, and accent is the "hot track"
    /// (it's the frame you want noticed).
    /// </summary>
    private static void ApplyHighContrast(ResourceDictionary r)
    {
        // These brushes are built afresh on every call because the system colours can change
        // between calls.
        var background = Frozen(new SolidColorBrush(SystemColors.WindowColor));
        var ink = Frozen(new SolidColorBrush(SystemColors.WindowTextColor));
        var accent = Frozen(new SolidColorBrush(SystemColors.HighlightColor));
        var onAccent = Frozen(new SolidColorBrush(SystemColors.HighlightTextColor));
        var outline = Frozen(new SolidColorBrush(SystemColors.HotTrackColor));
        var muted = Frozen(new SolidColorBrush(SystemColors.GrayTextColor));
        var raised = Frozen(new SolidColorBrush(SystemColors.ControlColor));

        Set(r, "Bg", background);
        Set(r, "Panel", background);
        Set(r, "Raise", background);
        Set(r, "Line", ink);
        Set(r, "Mute", muted);
        // Accent maps to the hot-track colour, while AccentSoft, Selection and Bubble map to the
        // highlight colour, so the text on them must be the highlight text colour.
        Set(r, "Accent", outline);
        Set(r, "AccentSoft", accent);
        Set(r, "AccentSoftText", onAccent);
        Set(r, "Wire", outline);
        Set(r, "Ok", outline);
        // Bad and Danger fall back to the text colour, because the system offers no error colour
        // to use.
        Set(r, "Bad", ink);

        Set(r, "Deep", outline);
        Set(r, "Mid", outline);
        Set(r, "Sky", outline);
        Set(r, "Pale", raised);

        Set(r, "Ink", ink);
        Set(r, "Secondary", muted);
        Set(r, "Separator", ink);

        Set(r, "Glass", background);
        Set(r, "GlassEdge", ink);

        Set(r, "Selection", accent);
        Set(r, "Hover", raised);
        Set(r, "Incoming", raised);
        Set(r, "IncomingEdge", ink);
        Set(r, "Tile", raised);
        Set(r, "Danger", ink);
        Set(r, "Online", outline);
        Set(r, "ReadTick", outline);
        Set(r, "BubbleReadTick", onAccent);
        Set(r, "BubbleText", onAccent);
        Set(r, "SwitchTrack", muted);
        Set(r, "Sheet", background);
        Set(r, "ChipSelected", accent);
        Set(r, "ChipSelectedText", onAccent);
        Set(r, "Bubble", accent);
        Set(r, "Background", background);
        Set(r, "PlainBackground", background);
        Set(r, "AvatarFill", accent);
        Set(r, "AvatarText", onAccent);
        Set(r, "ScrollThumb", muted);
    }

    /// <summary>
    /// The values are ARGB hex strings, for example "#99E3E5EA", which is the Line colour at alpha
    /// 0x99 and is used for Hover.
    /// </summary>
    private sealed record Palette(
        string Bg, string Panel, string Raise, string Line, string Ink, string Mute,
        string Accent, string AccentSoft, string Wire, string Ok, string Bad,
        string SwitchOff, string Hover, string ChipText);

    /// <summary>
    /// ColorConverter throws on a malformed hex string, so a bad palette entry fails the whole
    /// Apply.
    /// </summary>
    private static Color ParseColor(string hex) => (Color)ColorConverter.ConvertFromString(hex);

    private static SolidColorBrush Solid(string hex) =>
        Frozen(new SolidColorBrush(ParseColor(hex)));

    /// <summary>
    /// Each brush is frozen before it goes into the dictionary, so the brushes are never changed in
    /// place. A theme change replaces them, and frozen brushes can also be read from any thread.
    /// </summary>
    private static T Frozen<T>(T brush) where T : Brush { brush.Freeze(); return brush; }

    /// <summary>
    /// The indexer adds or replaces the entry, so DynamicResource users pick up the new brush,
    /// while StaticResource users keep the brush they first got.
    /// </summary>
    private static void Set(ResourceDictionary resources, string key, object value)
        => resources[key] = value;
}
