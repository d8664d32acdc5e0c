namespace Soltetor.Core.Chat;

/// <summary>
/// The zoom steps of the full-size photo viewer. 1 is the picture fitted to the window; it never
/// goes below that, nor past <see cref="MaxZoom"/>.
/// </summary>
public static class PhotoViewer
{
    public const double MaxZoom = 8;

    /// <summary>The zoom a double tap goes to from the fitted picture.</summary>
    public const double TapZoom = 2.5;

    /// <summary>What the person did to the picture.</summary>
    public abstract record Gesture
    {
        /// <summary>Wheel, pinch or Ctrl+plus/minus: multiply the zoom by a factor.</summary>
        public sealed record Scale(double Factor) : Gesture;

        /// <summary>Zoom in from the fitted picture, or back to it from any zoom.</summary>
        public sealed record DoubleTap : Gesture;

        /// <summary>Back to the fitted picture.</summary>
        public sealed record Reset : Gesture;
    }

    public static double Zoom(double current, Gesture gesture) => gesture switch
    {
        Gesture.Scale s => Math.Clamp(current * s.Factor, 1, MaxZoom),
        // A hair above 1 still counts as fitted, so rounding never stops the tap zooming in.
        Gesture.DoubleTap => current > 1.001 ? 1 : TapZoom,
        _ => 1,
    };
}
