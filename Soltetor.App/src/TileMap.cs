using System.Net.Http;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Soltetor.Core.Chat;
using Soltetor.Core.Group;

namespace Soltetor.App;

/// <summary>A pannable, zoomable raster tile map with no chrome: mouse drag, double-click zoom, wheel, keyboard and touch. Touch flicks carry on with
/// their own momentum; touching a moving map stops it where it is.</summary>
internal sealed class TileMap : FrameworkElement
{
    /// <summary>The fill painted under tiles that haven't been drawn yet. Frozen, since nothing here mutates it.</summary>
    static readonly Brush Placeholder = Frozen(new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE8, 0xEC, 0xF1)));

    /// <summary>The translucent sheen laid over a tile that hasn't arrived yet.</summary>
    static readonly Brush Shimmer = Frozen(new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x14, 0x0D, 0x5C, 0xD1)));

    const double KeyPanPixels = 80;

    public double Lat { get; private set; } = MapCamera.WideLat;
    public double Lon { get; private set; }
    public double Zoom { get; private set; } = MapCamera.WideZoom;

    public bool GestureActive { get; private set; }

    /// <summary>Fires on every move, physically animating or not — the wrapping pin must track pixel-by-pixel.</summary>
    public event Action? CameraChanged;
    public event Action? CameraSettled;
    /// <summary>True while the pointer or fingers hold the map; false once released, including when a flick goes on decelerating by itself.</summary>
    public event Action<bool>? GestureChanged;

    readonly DispatcherTimer _wheelSettle = new() { Interval = TimeSpan.FromMilliseconds(220) };

    public TileMap()
    {
        ClipToBounds = true;
        Focusable = true;
        IsManipulationEnabled = true;
        // Aliased edges keep neighbouring tiles from blending into faint seams.
        RenderOptions.SetEdgeMode(this, EdgeMode.Aliased); // tile rects land on whole device pixels, so no seams
        _wheelSettle.Tick += (_, _) =>
        {
            _wheelSettle.Stop();
            Settle();
        };
    }

    static Brush Frozen(Brush brush)
    {
        brush.Freeze();
        return brush;
    }

    /// <summary>Flag only — the running flick decides how to stop (<see cref="OnManipulationDelta"/>), so the stop is identical on a touchpad fling and a touchscreen one.</summary>
    bool _stopFling;
    /// <summary>A decelerating flick — the map is animating, not grabbed, so <see cref="GestureActive"/> is off.</summary>
    bool _flinging;

    public void SetCamera(double lat, double lon, double zoom)
    {
        // NaN survives Math.Clamp, so non-finite input falls back to the origin.
        Lat = Math.Clamp(double.IsFinite(lat) ? lat : 0, -MapCamera.MaxLat, MapCamera.MaxLat); // the Mercator pole: scaled beyond it, every world-pixel is a non-finite number
        Lon = double.IsFinite(lon) ? lon : 0;
        Zoom = MapCamera.ClampZoom(zoom);
        InvalidateVisual();
        CameraChanged?.Invoke();
    }

    /// <summary>Teleports, discarding any in-progress gesture state — for external focus changes (selecting a chat), which shouldn't carry
    /// mid-gesture inertia into the new view.</summary>
    public void JumpTo(double lat, double lon, double zoom)
    {
        StopFling();
        SetCamera(lat, lon, zoom);
    }

    /// <summary>Ends an in-progress inertial fling at its current animated position, holding (not jumping) the camera there.</summary>
    public void StopFling()
    {
        if (!_flinging) return;
        _flinging = false;
        _stopFling = true;
    }

    public void ZoomBy(int levels)
    {
        // Zooming starts from the settled level, so a fractional wheel zoom plus one lands on a
        // whole level.
        SetCamera(Lat, Lon, MapCamera.Settled(Zoom) + levels);
        Settle();
    }

    void Settle()
    {
        int rung = MapCamera.Settled(Zoom);
        // The tolerance avoids a redundant redraw and event when the zoom is already whole.
        if (Math.Abs(rung - Zoom) > 1e-9) SetCamera(Lat, Lon, rung);
        CameraSettled?.Invoke();
    }

    void Gesture(bool active)
    {
        if (GestureActive == active) return;
        GestureActive = active;
        GestureChanged?.Invoke(active);
    }

    void Pan(double dx, double dy)
    {
        var (lat, lon) = MapCamera.Panned(Lat, Lon, Zoom, dx, dy);
        SetCamera(lat, lon, Zoom);
    }

    protected override void OnRender(DrawingContext dc)
    {
        double width = ActualWidth, height = ActualHeight;
        if (width <= 0 || height <= 0) return;

        dc.DrawRectangle(Placeholder, null, new Rect(0, 0, width, height));
        var (tz, scale) = MapCamera.TileLevel(Zoom);
        double rendered = MapTiles.TileSize * scale;
        var (worldX, worldY) = MapTiles.WorldPixel(Lat, Lon, tz);
        int tiles = 1 << tz;
        // Tile-space coordinates of the view's top-left, at level tz, before scaling.
        double originX = worldX - width / 2 / scale, originY = worldY - height / 2 / scale;
        int first = (int)Math.Floor(originX / MapTiles.TileSize), last = (int)Math.Floor((originX + width / scale) / MapTiles.TileSize);
        // Rows are clamped to the map because latitude does not wrap; columns are not, since
        // longitude repeats.
        int firstRow = Math.Max(0, (int)Math.Floor(originY / MapTiles.TileSize)), lastRow = Math.Min(tiles - 1, (int)Math.Floor((originY + height / scale) / MapTiles.TileSize));
        bool native = Math.Abs(scale - 1) < 1e-9;
        for (int row = firstRow; row <= lastRow; row++)
        {
            for (int col = first; col <= last; col++)
            {
                // Wraps any column, negative included, into 0..tiles-1: with 4 tiles, -1 maps to
                // 3.
                int x = (col % tiles + tiles) % tiles;
                // At native scale the rect is snapped to whole pixels; scaled tiles overlap by
                // half a pixel instead.
                double left = (col * MapTiles.TileSize - originX) * scale, top = (row * MapTiles.TileSize - originY) * scale;
                // +0.5 overlap and aliased edges rule out hairline seams between neighbours.
                var rect = native
                    ? new Rect(Math.Round(left), Math.Round(top), MapTiles.TileSize, MapTiles.TileSize)
                    : new Rect(left, top, rendered + 0.5, rendered + 0.5);
                var tile = MapSnapshots.Tile(tz, x, row, InvalidateVisual);
                if (tile is not null) dc.DrawImage(tile, rect);
                else if (!DrawFromOtherLevel(dc, tz, x, row, rect)) // until this level's own arrives, show what's already on disk for it
                    dc.DrawRectangle(Shimmer, null, new Rect(rect.X + 1, rect.Y + 1, Math.Max(0, rect.Width - 2), Math.Max(0, rect.Height - 2)));
            }
        }
    }

    /// <summary>Covers a tile that hasn't been fetched with whatever is cached for the same place at another level — an ancestor
    /// scaled up, or up to four descendants scaled down into quadrants. Returns false when nothing could be drawn.</summary>
    static bool DrawFromOtherLevel(DrawingContext dc, int z, int x, int y, Rect rect)
    {
        // Looks at most three levels up and never above level 2; the nearest cached ancestor wins.
        for (int up = 1; up <= 3 && z - up >= MapCamera.MinZoom; up++)
        {
            int ancestorZ = z - up, ax = x >> up, ay = y >> up;
            var ancestor = MapSnapshots.CachedTile(ancestorZ, ax, ay);
            if (ancestor is null) continue;
            int factor = 1 << up;
            double cell = 256.0 / factor;
            double dx = (x - (ax << up)) * cell, dy = (y - (ay << up)) * cell;
            dc.PushClip(new RectangleGeometry(rect));
            // The ancestor is drawn factor times larger and shifted so that only this tile's
            // sub-cell shows through the clip. At up=1 the child's quadrant is half of it.
            dc.DrawImage(ancestor, new Rect(rect.X - dx * rect.Width / cell, rect.Y - dy * rect.Height / cell, rect.Width * factor, rect.Height * factor));
            dc.Pop();
            return true;
        }
        // 19 is taken as the deepest level, so nothing below it is looked up.
        if (z + 1 > MapCamera.MaxZoom) return false;
        bool any = false;
        double half = rect.Width / 2, halfH = rect.Height / 2;
        for (int dy = 0; dy < 2; dy++)
            for (int dx = 0; dx < 2; dx++)
            {
                var child = MapSnapshots.CachedTile(z + 1, x * 2 + dx, y * 2 + dy);
                if (child is null) continue;
                dc.DrawImage(child, new Rect(rect.X + dx * half, rect.Y + dy * halfH, half + 0.5, halfH + 0.5));
                any = true;
            }
        return any;
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        Focus();
        // A double-click ends any drag that its first click started, then zooms.
        if (e.ClickCount == 2) { EndDrag(); ZoomBy(1); e.Handled = true; return; }
        _dragFrom = e.GetPosition(this);
        CaptureMouse();
        Cursor = Cursors.SizeAll;
        Gesture(true);
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        // Moves without a press, or after capture was lost, are ignored.
        if (_dragFrom is not { } from || !IsMouseCaptured) return;
        var at = e.GetPosition(this);
        // Each move pans by the change since the last event, not since the press.
        _dragFrom = at;
        Pan(at.X - from.X, at.Y - from.Y);
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (_dragFrom is null) return;
        EndDrag();
        e.Handled = true;
    }

    protected override void OnLostMouseCapture(MouseEventArgs e) => EndDrag(); // alt-tab/lock mid-drag shouldn't leave the map "held"

    void EndDrag()
    {
        if (_dragFrom is null) return;
        _dragFrom = null;
        if (IsMouseCaptured) ReleaseMouseCapture();
        Cursor = null;
        Gesture(false);
        Settle();
    }

    protected override void OnMouseRightButtonDown(MouseButtonEventArgs e)
    {
        if (e.ClickCount == 2) { ZoomBy(-1); e.Handled = true; }
    }

    System.Windows.Point? _dragFrom;

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        // One wheel notch (120) is one zoom level; snapping waits until the wheel has rested for
        // 220 ms.
        SetCamera(Lat, Lon, Zoom + e.Delta / 120.0);
        _wheelSettle.Stop();
        _wheelSettle.Start();
        e.Handled = true;
    }

    /// <summary>Arrows pan by <see cref="KeyPanPixels"/>; +/= and numpad + zoom in, - and numpad - zoom out.</summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        switch (e.Key)
        {
            // Positive dx moves the content right, which shows land to the west.
            case Key.Left: Pan(KeyPanPixels, 0); break;
            case Key.Right: Pan(-KeyPanPixels, 0); break;
            case Key.Up: Pan(0, KeyPanPixels); break;
            case Key.Down: Pan(0, -KeyPanPixels); break;
            // Zoom keys return before the settle timer starts, because ZoomBy already settles.
            case Key.OemPlus or Key.Add: ZoomBy(1); return;
            case Key.OemMinus or Key.Subtract: ZoomBy(-1); return;
            default: return;
        }
        e.Handled = true;
        _wheelSettle.Stop();
        _wheelSettle.Start();
    }

    /// <summary>Touch gestures — pinch-zoom and pan, plus flick momentum: the OS's own inertia runs (<see cref="OnManipulationInertiaStarting"/> sets its
    /// deceleration, and <see cref="OnManipulationDelta"/> calls <see cref="SetCamera"/> on every frame, dragged or flung) without settling, so a fling can pass
    /// through fractional zoom and snaps to a level once its motion stops (<see cref="OnManipulationCompleted"/>). A new touch on a flicking map stops the fling
    /// at once. Mouse still uses <see cref="OnMouseLeftButtonDown"/>/<see cref="OnMouseMove"/>, entirely unaffected.</summary>
    protected override void OnManipulationStarting(ManipulationStartingEventArgs e)
    {
        e.ManipulationContainer = this;
        e.Mode = ManipulationModes.Translate | ManipulationModes.Scale;
        // Clearing both flags drops a pending stop, so an old flick cannot cut short this new
        // gesture.
        _flinging = _stopFling = false; // a fresh touchdown cancels whatever flick this gesture is replacing
        Gesture(true);
        e.Handled = true;
    }

    protected override void OnManipulationDelta(ManipulationDeltaEventArgs e)
    {
        if (e.IsInertial && _stopFling)
        {
            // A new touchdown landed while this flick was still playing on the OS's own clock — stop it right where it is rather than
            // waiting out the rest of its deceleration.
            _stopFling = false;
            e.Complete();
            e.Handled = true;
            return;
        }
        var d = e.DeltaManipulation;
        // Scale is turned into levels through log2, so a pinch to double size adds one;
        // non-positive scales are ignored.
        double zoom = Zoom + (!e.IsInertial && d.Scale.X > 0 ? Math.Log2(d.Scale.X) : 0); // the fling's last scale frame would double-apply on top of its own inertial continuation
        (double lat, double lon) = MapCamera.Panned(Lat, Lon, Zoom, d.Translation.X, d.Translation.Y);
        SetCamera(lat, lon, zoom);
        e.Handled = true;
    }

    protected override void OnManipulationInertiaStarting(ManipulationInertiaStartingEventArgs e)
    {
        // The deceleration is given in DIPs per ms², as WPF manipulation inertia uses.
        e.TranslationBehavior.DesiredDeceleration = 0.00096;
        e.ExpansionBehavior.DesiredDeceleration = 1.0;
        _flinging = true;
        Gesture(false); // the map is still moving on its own now, but nothing holds it
        e.Handled = true; // ManipulationCompleted still fires once both finish, and is what actually settles the fractional zoom back to a real level
    }

    protected override void OnManipulationCompleted(ManipulationCompletedEventArgs e)
    {
        // Runs after a drag, a flick or an early Complete, so every path ends on a whole zoom
        // level.
        _flinging = _stopFling = false;
        Gesture(false);
        Settle();
        e.Handled = true;
    }
}
