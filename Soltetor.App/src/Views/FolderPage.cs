using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Soltetor.Core.Chat;
using Soltetor.Core.Group;
using Soltetor.Core.Identity;
using Microsoft.Win32;
using Windows.Networking.Connectivity;

using static Soltetor.Core.Group.FolderTabs;

namespace Soltetor.App.Views;

/// One group's shared folder.
///
/// Nothing here is shipped data, because nothing here is this group's. The people are the
/// group's, and the chain resolves them. The state is the conversation's, and every change
/// lands through it. The rule is the Founder's, and the chain enforces it.
///
/// So a member leaving, a peer arriving, a copy healing and a new head taking over are all
/// one event, answered by Build. This file only draws the answer, because a view that kept
/// its own copy would drift from the one the group holds.
public sealed class FolderPage : Grid
{
    const double TileSide = 132, RowThumbSide = 44, MediaSide = 176;

    // Icon-font code points for the layout switch.
    const string GridGlyph = "\uF0E2";
    const string ListGlyph = "\uE8FD";

    readonly string _g;
    readonly AppServices _app;
    readonly ShellView _shell;
    readonly FolderThumbs _thumbs;       // small picture previews made on this device, shared by the tile, the row and the info panel

    ChatService Chat => _app.Chat;
    Settings Prefs => Settings.Open(_app.DataDir);

    string? _dir;                                                // null is the top level
    Tab _tab;                                                    // Files, Photos or Docs, the info window's tabs
    int _adding;
    string? _shownDir;
    Tab _shownTab;
    bool _built;
    readonly ContentControl _body = new();
    int _shownRevision = -1;
    string _shownTransfers = "";

    /// The progress indicators that are on screen now, by the file they show. A transfer
    /// keeps reporting while its tile is on screen, so each number is pushed at the
    /// indicators it belongs to rather than rebuilding the page to find them.
    readonly List<(string Sha256, Action<float?> Apply)> _progress = [];

    public FolderPage(string g, AppServices app, ShellView shell)
    {
        _g = g;
        _app = app;
        _shell = shell;
        _thumbs = FolderThumbs.For(app.DataDir);
        Background = Ui.Brush("Background");
        Children.Add(_body);
        AllowDrop = true;
        Drop += (_, e) =>
        {
            // Dropped folders and vanished paths are skipped, and nothing is added for a member
            // who can't change the folder.
            if (e.Data.GetData(DataFormats.FileDrop) is string[] paths && Chat.CanChangeFolder(_g))
                Add(paths.Where(File.Exists).ToList());
        };
        Chat.ActiveFolder = g;
        Refresh();
    }

    /// Called by the shell when the user goes somewhere else, so a file already written to
    /// disk is announced rather than held until something else next happens.
    public void Leave()
    {
        // Only clears the active folder if it is still this one, so a page for another folder
        // opened since is not cleared.
        if (Chat.ActiveFolder == _g) Chat.ActiveFolder = null;
    }

    /// Redraw what can have changed. Progress moves every few hundred kilobytes, and the
    /// grid is the expensive part, so a draw that changes nothing is turned into nothing.
    public void Refresh()
    {
        // The key covers which files are moving, which are unavailable, and how many adds are in
        // flight; a transfer only advancing its bytes leaves it unchanged, so that case takes the
        // cheap path below.
        var transfers = string.Join(",", Chat.Transfers.Keys.Order(StringComparer.Ordinal))
                      + "|" + string.Join(",", Chat.UnavailableFiles)
                      + "|" + _adding;

        // Nothing structural changed since the last draw, so only the on-screen progress
        // indicators are pushed their new figures and the page is left as it is.
        if (Chat.Revision == _shownRevision && transfers == _shownTransfers)
        {
            foreach (var (sha, apply) in _progress) apply(Chat.FolderProgress(sha));
            return;
        }
        _shownRevision = Chat.Revision;
        _shownTransfers = transfers;
        Build();
    }

    void Build()
    {
        // Every indicator registered by the previous draw belongs to elements about to be
        // replaced; without clearing, stale closures would keep being called and the list would
        // grow with each Build.
        _progress.Clear();

        if (!Chat.Groups.TryGetValue(_g, out var chain))
        {
            // _built is reset so that, if the folder comes back, the next draw replaces the whole
            // page instead of reusing this message's content.
            _body.Content = Ui.Page("Folder", "This folder isn't shared with you any more.");
            _built = false;
            return;
        }

        var files = Chat.FolderFiles(_g);
        var dirs = Chat.FolderDirs(_g);
        var folders = Folder.AllDirs(files, dirs);
        // A folder that vanished (renamed, removed) walks the view up one level at a time to its
        // nearest surviving parent, ending at the top level; "a/b/c" tries "a/b", then "a", then
        // null.
        while (_dir is not null && !folders.Contains(_dir))
            _dir = _dir.Contains('/') ? _dir[.._dir.LastIndexOf('/')] : null;

        var (subfolders, here) = Folder.Listing(files, _dir, dirs);
        var canChange = Chat.CanChangeFolder(_g);
        AutoFetchPhotos(files);

        // The crumbs always name the folder, and show where the user is below it.
        var crumbs = new WrapPanel { Margin = new(0, 14, 0, 0) };
        crumbs.Children.Add(Ui.Button("‹ Shared", () => _shell.Select(new Item.Shared()), "PlainButton"));
        if (_dir is not null)
        {
            crumbs.Children.Add(Ui.Button(chain.Latest.Name, () => { _dir = null; Build(); }, "PlainButton"));
            var parts = _dir.Split('/');
            for (var i = 0; i < parts.Length; i++)
            {
                // Each crumb captures its own prefix; for "a/b/c" the crumbs go to "a", "a/b" and
                // "a/b/c".
                var path = string.Join('/', parts.Take(i + 1));
                crumbs.Children.Add(Ui.Text("›", "Caption"));
                crumbs.Children.Add(Ui.Button(parts[i], () => { _dir = path; Build(); }, "PlainButton"));
            }
        }

        var layout = LayoutHere(here);
        var onFiles = _tab == Tab.Files;

        // The layout switch tracks the files space. It switches the layout only, and the
        // info window's tabs switch everything shown below.
        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        var toggle = layout == FolderPreview.Layout.Grid
            ? Ui.IconButton(ListGlyph, "Show as list", () => SetLayout(FolderPreview.Layout.List), 18)
            : Ui.IconButton(GridGlyph, "Show as grid", () => SetLayout(FolderPreview.Layout.Grid), 18);
        // The tooltip text doubles as the accessible name, so an icon-only button is still
        // announced by a screen reader.
        AutomationProperties.SetName(toggle, toggle.ToolTip as string);
        toggle.Margin = new(0, 0, 8, 0);
        if (onFiles) actions.Children.Add(toggle);

        // The people and the add buttons are the folder's whatever tab is showing. The
        // switcher sits right above the tab body, not up here.
        actions.Children.Add(Ui.Button("People", () => Dialogs.GroupInfo(Window.GetWindow(this), _g, _app), "GlassButton"));

        // The add buttons are there only for a member who can change the folder. A member
        // who cannot still gets the page, the tiles and the saving.
        if (canChange)
        {
            var newFolder = Ui.IconButton("\uE8F4", "New Folder", NewFolder, 18);
            newFolder.Margin = new(8, 0, 4, 0);
            actions.Children.Add(newFolder);
            actions.Children.Add(Ui.Button("Add Files", PickFiles, "ProminentButton"));
        }

        var ordered = here.OrderBy(f => f.File.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        var media = ordered.Where(f => FolderPreview.IsMedia(FolderPreview.KindOf(f.File.Mime))).ToList();

        // The folder space's own order: folders, then the files themselves.
        var rest = new List<UIElement>();
        foreach (var dir in subfolders)
        {
            var path = Folder.Path(_dir, dir);
            // The count includes everything below the subfolder, not just its direct files; the
            // "/" suffix keeps "a/bc" from counting as inside "a/b".
            var count = files.Count(f => f.Dir == path || (f.Dir?.StartsWith(path + "/", StringComparison.Ordinal) ?? false));
            var note = $"{count} {(count == 1 ? "item" : "items")}";

            FrameworkElement tile = layout == FolderPreview.Layout.Grid
                ? Tile(Ui.Icon("\uE8B7", 40, Ui.Brush("Mid")), dir, $"{dir}, folder, {note}", () => { _dir = path; Build(); })
                : Ui.Row(dir, note, "\uE8B7", () => { _dir = path; Build(); });
            if (canChange) tile.ContextMenu = Menu(
                ("Rename…", () => RenameFolder(path)),
                ("Remove Folder…", () => RemoveFolder(path)));
            rest.Add(tile);
        }
        if (_adding > 0)
            rest.Add(layout == FolderPreview.Layout.Grid
                ? Tile(Ui.Icon("\uE823", 32, Ui.Brush("Mid")), "Adding…", "Adding…")
                : Ui.Row("Adding…", null, "\uE823"));
        foreach (var file in ordered)
            rest.Add(layout == FolderPreview.Layout.Grid ? FileTile(file, canChange, media) : FileRow(file, canChange, media));

        // The body itself, and the one place a folder can be empty and look finished: no
        // files to show yet gets a line saying so, rather than a space that reads as broken.
        // The switcher and the add buttons stay above whichever empty state it is.
        FrameworkElement body;
        if (_tab == Tab.Media) body = MediaTab(files, canChange);
        else if (_tab == Tab.Docs) body = DocsTab(files, canChange);
        else if (rest.Count == 0)
            body = Ui.Empty("\uE8B7", "No files yet",
                canChange ? "Add files or drop them here; members get them device to device."
                          : "Files members add appear here.");
        else if (layout == FolderPreview.Layout.Grid)
        {
            var grid = new WrapPanel { Margin = new(0, 0, 0, 22) };
            foreach (var element in rest) grid.Children.Add(element);
            body = grid;
        }
        else
            body = Ui.Section(null, null, [.. rest]);

        var page = (ScrollViewer)Ui.Page(_dir?.Split('/').Last() ?? chain.Latest.Name,
                           canChange ? "Drop files here to share them with everyone in the folder."
                                     : "You can look at and download files here; only some members can add.",
                           actions, body);

        // The switcher goes above the tab, below the intro line. The crumbs sit below it and
        // only in the files space.
        var content = (StackPanel)page.Content;
        // Index 0 holds the page's title block; the tabs go directly beneath it, and the crumbs
        // beneath the tabs only on the Files tab.
        content.Children.Insert(1, Tabs());
        if (onFiles) content.Children.Insert(2, crumbs);

        // The folder space is wider than a usual page: the grid tiles at 132 and the media
        // grid at 176 need room across, so the column is widened here, and only here, so
        // the tiles fit and nothing is clipped.
        page.MaxWidth = double.PositiveInfinity;
        ((FrameworkElement)page.Content).MaxWidth = WideColumn;

        // Swapping inside the same ScrollViewer keeps the scroll position: a transfer
        // refreshing progress and a member arriving are what this does most.
        if (_built && _dir == _shownDir && _tab == _shownTab && _body.Content is ScrollViewer scroll)
        {
            // The content must be detached from the new page before it can be given to the old
            // ScrollViewer, since a WPF element can have only one logical parent.
            var old = page.Content;
            page.Content = null;
            scroll.Content = old;
        }
        else _body.Content = page;
        _built = true;
        _shownDir = _dir;
        _shownTab = _tab;
    }

    /// Wide enough for a media row's full 176px tiles: the grid is the widest thing the
    /// page holds, so its column is what this is sized for.
    const double WideColumn = 760;

    /// The three-way switcher above a folder's body: Files keeps files-and-folders where it
    /// always was, Photos is every picture and video, Docs is everything else.
    FrameworkElement Tabs()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, 12, 0, 2) };
        foreach (var tab in Enum.GetValues<Tab>())
        {
            var on = tab == _tab;
            var caption = new TextBlock
            {
                Text = Title(tab),
                FontSize = 12.5,
                FontWeight = FontWeights.Medium,
                VerticalAlignment = VerticalAlignment.Center
            };
            caption.SetResourceReference(TextBlock.ForegroundProperty, on ? "ChipSelectedText" : "Ink");

            var inner = new Border
            {
                CornerRadius = new(15),
                Height = 30,
                Padding = new(14, 0, 14, 0),
                BorderThickness = new(1),
                Child = caption
            };
            inner.SetResourceReference(Border.BackgroundProperty, on ? "ChipSelected" : "Raise");
            inner.SetResourceReference(Border.BorderBrushProperty, on ? "ChipSelected" : "Line");

            var button = new Button { Style = Ui.Res<Style>("PlainButton"), Content = inner, Padding = new(0), Margin = new(0, 0, 6, 0) };
            AutomationProperties.SetName(button, Title(tab) + (on ? ", selected" : ""));
            button.Click += (_, _) =>
            {
                if (_tab == tab) return;
                _tab = tab;
                Build();
            };
            row.Children.Add(button);
        }
        return row;
    }

    /// The heading over one month's files in the Photos and Docs tabs.
    static TextBlock MonthHeading(string title, bool first) => new()
    {
        Text = title,
        FontSize = 12.5,
        FontWeight = FontWeights.SemiBold,
        Foreground = Ui.Brush("Secondary"),
        Margin = new(2, first ? 4 : 18, 0, 8)
    };

    /// Photos/Videos: every picture and video in the folder tree, by the month it landed,
    /// rendered WITHOUT a nested ScrollViewer. The outer page scrolls; a second one here
    /// fights it. `files` is the FULL token set (not just the current directory's) so a
    /// media file stays here no matter where it was added.
    FrameworkElement MediaTab(IReadOnlyCollection<FolderFile> files, bool canChange)
    {
        var months = Media(files);
        if (months.Count == 0)
            return Ui.Empty("\uEB9F", "No photos or videos",
                "Photos and videos added to this folder or its subfolders appear here.");

        var media = months.SelectMany(m => m.Files).ToList();
        var column = new StackPanel { Margin = new(0, 6, 0, 22) };
        foreach (var month in months)
        {
            column.Children.Add(MonthHeading(month.Title, first: column.Children.Count == 0));
            var grid = new WrapPanel();
            foreach (var file in month.Files)
            {
                var label = Label(file);
                var tile = Tile(Picture(file, MediaSide), name: null, label,
                    () => Open(file, media));

                // Square: the tile's column is as wide as the picture.
                tile.Margin = new(0, 0, 8, 8);
                ((FrameworkElement)tile.Content).Width = MediaSide;

                tile.ContextMenu = Menu(FileMenu(file, canChange, media).ToArray());
                grid.Children.Add(tile);
            }
            column.Children.Add(grid);
        }
        return column;
    }

    /// Docs: everything in the folder tree that is not a photo or a video, by the month it
    /// landed, as a row list. Same "no nested ScrollViewer" rule as the media grid.
    FrameworkElement DocsTab(IReadOnlyCollection<FolderFile> files, bool canChange)
    {
        var months = Docs(files);
        if (months.Count == 0)
            return Ui.Empty("\uE8A5", "No documents",
                "Other files added to this folder or its subfolders appear here.");

        var column = new StackPanel { Margin = new(0, 6, 0, 0) };
        var none = new List<FolderFile>();
        foreach (var month in months)
        {
            column.Children.Add(MonthHeading(month.Title, first: column.Children.Count == 0));
            column.Children.Add(Ui.Section(null, null,
                [.. month.Files.Select(f => FileRow(f, canChange, none, docs: true))]));
        }
        return column;
    }

    /// Loads every picture and video in the folder that is not here yet, before anyone
    /// clicks one, so opening one is instant. Which ones is decided by what the member
    /// chose to allow, and the decision itself is Core's.
    void AutoFetchPhotos(IEnumerable<FolderFile> files)
    {
        var allow = FolderPreview.SettingOf(Prefs.Get<string>("folders.autoDownloadPhotos"));
        // Off skips the check of the connection and the folder entirely.
        if (allow == FolderPreview.AutoDownloadSetting.Off) return;

        foreach (var file in FolderPreview.AutoFetch(files, allow, !IsMetered(),
                                                     Chat.Content.HasFile,      // already here
                                                     Chat.IsDownloading,        // already in hand
                                                     Chat.UnavailableFiles.Contains))
            Chat.Download(file, _g);
    }

    /// Whether this connection is metered right now. Unknown counts as free: a laptop
    /// with no profile must not be opted out of downloading its own folder.
    static bool IsMetered()
    {
        try
        {
            var cost = NetworkInformation.GetInternetConnectionProfile()?.GetConnectionCost();
            // No profile or no cost information counts as unmetered; any cost type other than
            // Unrestricted counts as metered.
            return cost is not null && cost.NetworkCostType != NetworkCostType.Unrestricted;
        }
        catch { return false; }
    }

    /// This folder's layout: the member's own choice when they have made one, otherwise
    /// a guess from what is actually here. A folder of photos opens as a grid the first
    /// time anyone sees it; switching costs one tap and is remembered per folder.
    FolderPreview.Layout LayoutHere(IEnumerable<FolderFile> here) =>
        Prefs.Get<string>(FolderPreview.LayoutKey(_g)) switch
        {
            "grid" => FolderPreview.Layout.Grid,
            "list" => FolderPreview.Layout.List,
            _ => FolderPreview.DefaultLayout(here.Select(f => FolderPreview.KindOf(f.File.Mime))),
        };

    void SetLayout(FolderPreview.Layout layout)
    {
        Prefs.Set(FolderPreview.LayoutKey(_g), layout == FolderPreview.Layout.Grid ? "grid" : "list");
        Build();
    }

    /// A file's preview: the image when there is one, or the kind of file it stands
    /// for when there is not.
    FrameworkElement Picture(FolderFile file, double side)
    {
        var sha = file.File.Sha256;
        var here = Chat.Content.HasFile(sha);
        var kind = FolderPreview.KindOf(file.File.Mime);
        var frame = new Grid { Width = side, Height = side };

        var picture = new Border
        {
            CornerRadius = new(side > 60 ? 10 : 8),
            Background = Ui.Brush("Tile")
        };
        frame.Children.Add(picture);

        // What stands in until a picture is shown: the kind of file, and for anything
        // that is not a photo or a video, its extension.
        var placeholder = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        placeholder.Children.Add(Ui.Icon(
            kind switch
            {
                FolderPreview.Kind.Photo => "\uEB9F",
                FolderPreview.Kind.Video => "\uE714",
                FolderPreview.Kind.Audio => "\uE767",
                _ => "\uE8A5"
            }, side > 60 ? 30 : 16, Ui.Brush("Mid")));
        if (kind is not (FolderPreview.Kind.Photo or FolderPreview.Kind.Video))
        {
            var extension = Ui.Text(FolderPreview.ExtensionLabel(file.File.Name), "Caption",
                Ui.Brush("Secondary"), side > 60 ? 12 : 9, false);
            extension.FontWeight = FontWeights.SemiBold;
            extension.HorizontalAlignment = HorizontalAlignment.Center;
            placeholder.Children.Add(extension);
        }
        frame.Children.Add(placeholder);

        // A preview is shown first and a full load replaces it, so the tile is
        // never blank while a large image decodes.
        void Show(ImageSource image, bool blurred)
        {
            picture.Background = new ImageBrush(image) { Stretch = Stretch.UniformToFill };
            picture.Effect = blurred ? new System.Windows.Media.Effects.BlurEffect
            {
                // In proportion to the tile: the same blur that reads at 176px turns a
                // 44px row thumbnail into a muddy square.
                Radius = Math.Max(4, side / 10)
            } : null;
            placeholder.Visibility = Visibility.Collapsed;
        }

        // A thumbnail already made on this device is used directly and nothing else is requested
        // for this tile.
        var local = here ? _thumbs.Local(file) : null;
        if (local is not null) Show(local, blurred: false);
        else
        {
            // The drawing is on the operation, so the preview appears straight away from a
            // still-running transfer, blurred because the picture behind it has not landed.
            if (FolderThumbs.FromOp(file) is { } op) Show(op, blurred: !here);

            // Once the file is on disk a full thumbnail is made and replaces the blurred or
            // placeholder preview when ready.
            if (here)
                _thumbs.Make(Chat, file, image => Show(image, blurred: false));
        }

        if (kind is FolderPreview.Kind.Video)
        {
            var play = new Border
            {
                Width = side > 60 ? 34 : 20,
                Height = side > 60 ? 34 : 20,
                CornerRadius = new(side > 60 ? 17 : 10),
                Background = new SolidColorBrush(Color.FromArgb(0x88, 0, 0, 0)),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Child = Ui.Icon("\uE768", side > 60 ? 14 : 9, Brushes.White)
            };
            frame.Children.Add(play);

            // The length shows only on the larger tiles; the play mark on its own is the
            // hint in a row.
            if (file.Op.Dur is { } seconds && side > 60)
                frame.Children.Add(new Border
                {
                    Background = new SolidColorBrush(Color.FromArgb(0x88, 0, 0, 0)),
                    CornerRadius = new(4),
                    Padding = new(5, 1, 5, 1),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Margin = new(6),
                    Child = new TextBlock
                    {
                        Text = FolderPreview.Duration(seconds),
                        Foreground = Brushes.White,
                        FontSize = 11
                    }
                });
        }

        // A file coming down shows how far it has got, so it never looks stalled.
        if (!here && Chat.IsDownloading(sha))
            frame.Children.Add(Ring(sha, Chat.FolderProgress(sha), side > 60 ? 36 : 22));

        return frame;
    }

    /// A ring that fills from the top as bytes arrive, so a big video visibly grows
    /// instead of reading as stalled. With no figure yet it spins the usual way.
    Grid Ring(string sha, float? done, double size)
    {
        var grid = new Grid { Width = size, Height = size, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        grid.Children.Add(new System.Windows.Shapes.Ellipse { Fill = new SolidColorBrush(Color.FromArgb(0x66, 0, 0, 0)) });

        var track = new System.Windows.Shapes.Ellipse
        {
            Stroke = new SolidColorBrush(Color.FromArgb(0x55, 0xFF, 0xFF, 0xFF)),
            StrokeThickness = 3,
            Margin = new(2)
        };
        grid.Children.Add(track);

        // The arc ellipse is inset by a 2px margin on each side and drawn with a 3px stroke, and
        // WPF dash lengths are measured in stroke thicknesses, hence the division by 3. At size 36
        // this gives π·29/3, about 30.4 units.
        var circumference = Math.PI * (size - 4 - 3) / 3;
        var arc = new System.Windows.Shapes.Ellipse
        {
            Stroke = Brushes.White,
            StrokeThickness = 3,
            Margin = new(2),
            StrokeDashCap = PenLineCap.Round,
            RenderTransformOrigin = new(0.5, 0.5)
        };
        var turn = new System.Windows.Media.RotateTransform(-90);
        arc.RenderTransform = turn;

        var spinning = false;
        void Spin(bool on)
        {
            // Calling BeginAnimation again would restart the rotation from -90, so a repeated
            // request for the same state is ignored.
            if (on == spinning) return;
            spinning = on;
            if (on) turn.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty,
                new System.Windows.Media.Animation.DoubleAnimation(-90, 270, System.TimeSpan.FromSeconds(1.2))
                {
                    RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever
                });
            else turn.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, null);
        }

        void Draw(float? now)
        {
            done = now;
            // A thin sliver either side of empty tells "waiting" from "stalled".
            var fraction = now is { } f ? Math.Clamp(f, 0.02, 1) : 0.25;
            arc.StrokeDashArray = [fraction * circumference, circumference];
            // The spin starts only once the ring is on screen; before that the Loaded handler
            // decides, using the value Draw last stored in done.
            Spin(now is null && grid.IsLoaded);
        }

        Draw(done);
        // Unloading stops the animation so a ring scrolled or rebuilt away does not keep
        // animating.
        grid.Loaded += (_, _) => Spin(done is null);
        grid.Unloaded += (_, _) => Spin(false);
        _progress.Add((sha, Draw));
        grid.Children.Add(arc);
        return grid;
    }

    /// A grid tile: the picture above the name. The whole tile opens the item, and a
    /// picture that is not square already is framed in a square of its own.
    static Button Tile(FrameworkElement picture, string? name, string label, Action? onClick = null)
    {
        var stack = new StackPanel { Width = TileSide, Orientation = Orientation.Vertical };

        // An unsized element has a Width of NaN; it is centred inside a fixed TileSide square so
        // every tile in the grid lines up.
        if (double.IsNaN(picture.Width))          // not sized: icons that stand in for a picture
        {
            picture.HorizontalAlignment = HorizontalAlignment.Center;
            picture.VerticalAlignment = VerticalAlignment.Center;
            picture = new Border
            {
                Width = TileSide, Height = TileSide,
                CornerRadius = new(10),
                Background = Ui.Brush("Tile"),
                Child = picture
            };
        }
        stack.Children.Add(picture);

        if (name is not null)
            stack.Children.Add(new TextBlock
            {
                Text = name,
                FontSize = 12,
                Foreground = Ui.Brush("Ink"),
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextAlignment = TextAlignment.Center,
                Margin = new(2, 4, 2, 0)
            });

        var button = new Button
        {
            Style = Ui.Res<Style>("RowButton"),
            Content = stack,
            Margin = new(0, 0, 10, 12),
            ToolTip = label,
            Focusable = true,
            IsTabStop = true
        };
        AutomationProperties.SetName(button, label);
        if (onClick is not null) button.Click += (_, _) => onClick();
        return button;
    }

    string Label(FolderFile file) =>
        FolderPreview.AccessibilityLabel(file.File.Name, file.File.Mime,
                                         Format.Size(file.File.Size), file.Op.Dur);

    /// One file in the grid, by how it will look.
    FrameworkElement FileTile(FolderFile file, bool canChange, List<FolderFile> media)
    {
        // Media is known by its picture, so its tile shows no name; the label still says
        // what it is.
        var isMedia = FolderPreview.IsMedia(FolderPreview.KindOf(file.File.Mime));
        var sha = file.File.Sha256;

        // A picture missing from disk is named as such in the label, so a tap that goes
        // nowhere is never a surprise: the hint says what will happen. There is no
        // separate overlay on the thumbnail; the blur and the download ring already say
        // the same thing, and two did not add information.
        var label = Label(file);
        // The waiting hint is appended only when the file is neither here nor downloading but
        // marked unavailable, matching the row's own status.
        if (!Chat.Content.HasFile(sha)
            && FolderFetch.StatusOf(false, Chat.IsDownloading(sha), Chat.UnavailableFiles.Contains(sha))
                == FolderFetch.Status.Waiting)
            label += ". " + FolderFetch.Waiting(file.File.Mime);

        // A single click opens the tile.
        var tile = Tile(Picture(file, TileSide), isMedia ? null : file.File.Name, label,
            () => Open(file, media));
        tile.ContextMenu = Menu(FileMenu(file, canChange, media).ToArray());
        return tile;
    }

    /// One file in the list: a thumbnail on the left, who added it, and its state on the
    /// right.
    FrameworkElement FileRow(FolderFile file, bool canChange, List<FolderFile> media, bool docs = false)
    {
        // whoAdded is read from the file itself, with no look-up of a member, which is what
        // keeps this working on a device with nothing shipped for it.
        var sha = file.File.Sha256;
        var here = Chat.Content.HasFile(sha);
        // The user's own additions read "You"; a null MyId never matches, so everyone is then
        // shown by member name.
        var who = file.AddedBy == Chat.MyId?.Raw ? "You" : Chat.MemberName(file.AddedBy, _g);

        // One of the three things a file can be: here, coming down, or waiting on
        // another member's device.
        FrameworkElement status;
        switch (FolderFetch.StatusOf(here, Chat.IsDownloading(sha), Chat.UnavailableFiles.Contains(sha)))
        {
            case FolderFetch.Status.Here:
                status = new TextBlock();
                break;

            case FolderFetch.Status.Getting:
                status = Chat.FolderProgress(sha) is { } have ? Bar(sha, have) : Ui.Text("Getting it…", "Caption");
                break;

            case FolderFetch.Status.Waiting:
                status = WaitingStatus(file);
                break;

            default:
                status = Ui.Icon("\uE896", 16);
                break;
        }

        var duration = file.Op.Dur is { } seconds ? $" · {FolderPreview.Duration(seconds)}" : "";

        // A document's meta line carries only its size and the date it landed; its folder
        // is shown under it instead.
        var meta = docs
            ? $"{Format.Size(file.File.Size)}{duration} · {Format.Short(file.AddedAt)}"
            : $"{Format.Size(file.File.Size)}{duration} · {(file.IsUpdate ? "Updated" : "Added")} by {who} · {Format.Short(file.AddedAt)}";

        var content = new DockPanel { Margin = new(0, 8, 0, 8) };

        // The picture, or the kind of file it stands for until it lands.
        var thumb = Picture(file, RowThumbSide);
        thumb.Margin = new(0, 0, 12, 0);
        DockPanel.SetDock(thumb, Dock.Left);
        content.Children.Add(thumb);

        DockPanel.SetDock(status, Dock.Right);
        content.Children.Add(status);

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(Ui.Text(file.File.Name, "Body", trim: true));
        text.Children.Add(Ui.Text(meta, "Caption", trim: true));

        // Docs groups by month only, so a row says where it lives instead.
        if (docs && file.Dir is { } folder)
        {
            var where = Ui.Text(folder.Replace("/", " › "), "Caption", Ui.Brush("Secondary"), 11.5, trim: true);
            where.Opacity = 0.85;
            text.Children.Add(where);
        }

        content.Children.Add(text);
        var button = new Button { Style = Ui.Res<Style>("RowButton"), Content = content };
        AutomationProperties.SetName(button, Label(file));
        button.Click += (_, _) => Open(file, media);
        button.ContextMenu = Menu(FileMenu(file, canChange, media).ToArray());
        return button;
    }

    /// One file's progress as a bar in its row's height, kept moving by Refresh.
    ProgressBar Bar(string sha, float done)
    {
        var bar = new ProgressBar { Value = done, Maximum = 1, Width = 80, VerticalAlignment = VerticalAlignment.Center };
        // A null figure leaves the bar where it was rather than emptying it.
        _progress.Add((sha, now => { if (now is { } f) bar.Value = f; }));
        return bar;
    }

    List<(string Title, Action Do)> FileMenu(FolderFile file, bool canChange, List<FolderFile> media)
    {
        var here = Chat.Content.HasFile(file.File.Sha256);
        var list = new List<(string, Action)>();

        if (here)
        {
            list.Add(("Open", () => Open(file, media)));
            list.Add(("Open with…", () =>
            {
                if (Chat.OpenableFile(file.File) is { } path) FileOpen.OpenWith(Window.GetWindow(this), path, Adder(file));
            }));
            list.Add(("Show in Folder", () =>
            {
                if (Chat.OpenableFile(file.File) is { } path) FileOpen.ShowInFolder(path);
            }));
            list.Add(("Save As…", () => SaveAs(file)));
        }
        else list.Add(("Download", () => Chat.Download(file, _g)));

        if (canChange)
        {
            list.Add(("Upload New Version…", () =>
            {
                var open = new OpenFileDialog { Title = $"New version of {file.File.Name}" };
                if (open.ShowDialog(Window.GetWindow(this)) == true) Add([open.FileName], file);
            }));
            list.Add(("Rename…", () => RenameFile(file)));
            list.Add(("Remove from Folder…", () =>
            {
                if (Dialogs.Confirm(Window.GetWindow(this), $"Remove {file.File.Name}?",
                    "It's removed from every member's device, unless they saved a copy elsewhere.",
                    "Remove", destructive: true))
                    Chat.RemoveFromFolder(_g, file);
            }));
        }

        return list;
    }

    static ContextMenu Menu(params (string Title, Action Do)[] items)
    {
        var menu = new ContextMenu();
        foreach (var (title, action) in items)
        {
            var item = new MenuItem { Header = title };
            item.Click += (_, _) => action();
            menu.Items.Add(item);
        }
        return menu;
    }

    FrameworkElement WaitingStatus(FolderFile file)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

        // Wrapped against its own cap; the row absorbs the growth.
        var label = Ui.Text(FolderFetch.Waiting(file.File.Mime), "Caption");
        label.TextWrapping = TextWrapping.Wrap;
        label.MaxWidth = 220;
        label.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(label);

        var again = Ui.Button("Try again", () => Chat.Download(file, _g), "PlainButton");
        again.Margin = new(8, 0, 0, 0);
        row.Children.Add(again);
        return row;
    }

    void Open(FolderFile file, List<FolderFile> media)
    {
        // Only files in the media list open in the viewer, which then steps through that list from
        // this file; Docs rows pass an empty list, so they always go to the operating system.
        var first = media.FindIndex(f => f.Id == file.Id);
        if (first >= 0)
        {
            // "Open in Messages" reaches for the thread this folder came from, so the
            // viewer is given a way back to that thread rather than a pointer into it.
            var conversation = MessageStore.GroupConversation(_g);
            new FolderMediaViewer(Window.GetWindow(this), Chat, _g, media, first,
                () => _shell.Select(new Item.Chat(conversation))).Show();
            return;
        }
        Open(file);
    }

    /// Hands the file to the operating system, the way a chat file is opened there. A
    /// file still coming down from another member is asked for instead, so the press
    /// that wanted the file is never the one that fails.
    void Open(FolderFile file)
    {
        // A file not yet on this device starts downloading instead of opening, and the press does
        // nothing more.
        if (!Chat.Content.HasFile(file.File.Sha256))
        {
            Chat.Download(file, _g);
            return;
        }
        if (Chat.OpenableFile(file.File) is not { } path) return;
        // Everything in a folder arrived over the wire, so all of it is opened the careful
        // way: a Mark of the Web for whatever Windows does not trust by itself.
        FileOpen.Open(Window.GetWindow(this), path, Adder(file));
    }

    /// Who brought this file to the device that is opening it, for the trust prompt. The
    /// person's own file names no one.
    string? Adder(FolderFile file) =>
        file.AddedBy == Chat.MyId?.Raw ? null : Chat.MemberName(file.AddedBy, _g);

    void SaveAs(FolderFile file)
    {
        var save = new SaveFileDialog { FileName = file.File.Name, Title = $"Save {file.File.Name}" };
        if (save.ShowDialog(Window.GetWindow(this)) != true) return;
        // The file is looked up after the dialog closes, so a file gone in the meantime ends the
        // save quietly.
        if (Chat.Content.File(file.File.Sha256) is not { } here) return;
        try
        {
            File.Copy(here, save.FileName, overwrite: true);
            // The copy is marked as from the internet so Windows applies its usual trust checks to
            // the saved file too.
            Soltetor.Core.Chat.FileSafety.MarkFromInternet(save.FileName);
        }
        catch (Exception error) { Log.Error("Folder", "Couldn't save", error); }
    }

    void PickFiles()
    {
        var open = new OpenFileDialog { Multiselect = true, Title = "Add files to the shared folder" };
        if (open.ShowDialog(Window.GetWindow(this)) == true) Add([.. open.FileNames]);
    }

    /// Each file is prepared first and added as what it is; several at once are added one
    /// after another, so each shows where it is in the grid as it lands.
    async void Add(List<string> files, FolderFile? replacing = null)
    {
        foreach (var file in files)
        {
            // The counter and a rebuild show an "Adding…" tile for each file while it is prepared;
            // files are added one at a time because each waits for the previous one.
            _adding++;
            Build();

            var info = await MediaPrep.FolderPreviewAsync(file);
            // A new version goes into the directory of the file it replaces, not necessarily the
            // one being viewed.
            var outcome = await Chat.AddToFolder(_g, file, replacing, replacing is not null ? replacing.Dir : _dir, info);
            _adding--;

            // A duplicate or a failure is said to the member: a picker closing is not an
            // acknowledgement.
            switch (outcome)
            {
                case ChatService.FolderAddResult.Duplicate dup:
                    Dialogs.Message(Window.GetWindow(this), "Already in the folder",
                        $"{Path.GetFileName(file)} is already in the folder, as {dup.Name}.");
                    break;

                case ChatService.FolderAddResult.Failed:
                    Dialogs.Message(Window.GetWindow(this), "Couldn't add",
                        $"{Path.GetFileName(file)} couldn't be added.");
                    break;
            }
        }
        // A last rebuild after the loop removes the "Adding…" tile once the count is back to zero.
        Build();
    }

    async void NewFolder()
    {
        var name = Dialogs.Ask(Window.GetWindow(this), "New Folder", "Name", "Create");
        if (name is null) return;
        if (!await Chat.CreateFolder(_g, Folder.Path(_dir, name.Trim())))
            Dialogs.Message(Window.GetWindow(this), "New Folder", "That name can't be used for a folder here.");
    }

    async void RenameFolder(string path)
    {
        // The last path segment is the folder's current name; for "a/b" it is "b", and a top-level
        // path is its own name.
        var old = path.Contains('/') ? path[(path.LastIndexOf('/') + 1)..] : path;
        var name = Dialogs.Ask(Window.GetWindow(this), "Rename Folder", "Name", "Rename", old);
        // An unchanged name, or a cancelled dialog, does nothing.
        if (name is null || name.Trim() == old) return;

        // The parent stays the same, so a rename moves the folder only within its own directory; a
        // top-level folder has a null parent.
        var parent = path.Contains('/') ? path[..path.LastIndexOf('/')] : null;
        if (!await Chat.MoveFolder(_g, path, Folder.Path(parent, name.Trim())))
            Dialogs.Message(Window.GetWindow(this), "Rename Folder", "That name can't be used here.");
    }

    void RemoveFolder(string path)
    {
        if (!Dialogs.Confirm(Window.GetWindow(this), "Remove this folder?",
            "It and everything in it are removed from every member's device, unless they saved a copy elsewhere.",
            "Remove", destructive: true)) return;
        Chat.DeleteFolder(_g, path);
    }

    async void RenameFile(FolderFile file)
    {
        var name = Dialogs.Ask(Window.GetWindow(this), "Rename", "Name", "Rename", file.File.Name);
        if (name is null || name.Trim() == file.File.Name) return;

        // The name is trimmed and run through Rules.SanitizedName before the move, and the file
        // keeps its directory.
        if (!await Chat.MoveInFolder(_g, file, Folder.Path(file.Dir, Rules.SanitizedName(name.Trim()))))
            Dialogs.Message(Window.GetWindow(this), "Rename", "That name can't be used here.");
    }
}
