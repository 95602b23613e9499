/*
 * Edits the crop and the trim of one library clip, with a video preview and live output on the
 * desktop. The constructor copies the item's shared crop, per-screen crops and trim into fields,
 * then builds the pickers, the crop overlay and the timeline. Loaded starts playback, and Closed
 * stops it and, unless Save ran, sends the host `play` for the item. Crops live in 0–1 UV
 * coordinates of the frame and become canvas pixels through VideoRect. User edits call QueuePush,
 * which restarts a 120 ms timer, so a burst of changes sends one `edit` message. A 100 ms timer
 * keeps a playing preview inside the trim range and redraws the timeline.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Alvemex.Core.App;
using Alvemex.Core.Desktop;
using Alvemex.Core.Library;
using Alvemex.Core.Rendering;

namespace Alvemex.App;

/// <summary>
/// Crop and trim for one clip.
///
/// The crop is kept as a rectangle in UV space of the source frame
/// (<see cref="CropRect"/>).
///
/// The crop can differ per connected screen. The edit is applied live on the desktop
/// (the host's `edit` message), so what one sees is what lands on the desktop.
/// </summary>
public partial class ClipEditor : Window
{
    /// <summary>
    /// Gives the clip's file path in Start and stores the edited item in Save_Click.
    /// </summary>
    private readonly WallpaperLibrary _library;
    private readonly LibraryItem _item;
    /// <summary>
    /// Fills both pickers: one entry per screen for editing, and one "Match" aspect entry per
    /// screen.
    /// </summary>
    private readonly IReadOnlyList<MonitorInfo> _monitors;

    /// <summary>Which screen's crop is being edited. Null = the shared one.</summary>
    private string? _editingMonitor;

    /// <summary>
    /// Applies to every screen that has no entry in _perMonitor, which is keyed by
    /// MonitorInfo.StableId.
    /// </summary>
    private CropRect _sharedCrop;
    /// <summary>
    /// A copy of the item's per-screen crops, so changes reach the item only through Save_Click.
    /// </summary>
    private readonly Dictionary<string, CropRect> _perMonitor;

    /// <summary>
    /// Trim bounds in seconds of the clip.
    /// </summary>
    private double _trimStart;
    /// <summary>
    /// PositiveInfinity means "to the end of the clip" until Preview_MediaOpened replaces it with
    /// the duration.
    /// </summary>
    private double _trimEnd;
    /// <summary>
    /// Stays 0 until the media opens, and also when it has no time span; many methods return early
    /// on 0.
    /// </summary>
    private double _duration;
    /// <summary>0 = free.</summary>
    private double _aspectLock;

    /// <summary>
    /// Set by Preview_MediaOpened. OnPlayheadTick does nothing before that.
    /// </summary>
    private bool _loaded;

    /// <summary>True once the user clicked Save. The window discards the edit
    /// otherwise.</summary>
    public bool Saved { get; private set; }

    /// <summary>
    /// Keeps a playing preview inside the trim range and moves the play-head line.
    /// </summary>
    private readonly DispatcherTimer _playhead = new() { Interval = TimeSpan.FromMilliseconds(100) };
    /// <summary>
    /// A debounce: QueuePush restarts it on every edit, and its tick stops it, so it fires once,
    /// 120 ms after the last edit.
    /// </summary>
    private readonly DispatcherTimer _pushToDesktop = new() { Interval = TimeSpan.FromMilliseconds(120) };

    /// <summary>
    /// Assigned in BuildCropHandles, which the constructor calls.
    /// </summary>
    private Rectangle _cropBox = null!;
    private System.Windows.Shapes.Path _dimOutside = null!;
    /// <summary>
    /// Same order as HandleKinds; DrawCrop indexes both with the same i.
    /// </summary>
    private readonly List<Thumb> _handles = new();
    /// <summary>
    /// Last pointer position in CropLayer coordinates, updated on every move so each delta is
    /// incremental.
    /// </summary>
    private Point _dragFrom;
    private bool _dragging;

    /// <summary>
    /// Created in BuildTimeline; none of these three take hits, so mouse input reaches Timeline
    /// itself.
    /// </summary>
    private Rectangle _track = null!;
    private Rectangle _kept = null!;
    private Line _head = null!;
    private Thumb _inHandle = null!;
    private Thumb _outHandle = null!;
    /// <summary>
    /// True only while Timeline holds mouse capture from a left-button scrub.
    /// </summary>
    private bool _scrubbing;
    /// <summary>
    /// Tracks whether Play or Pause was last called on Preview, through SetPlaying.
    /// </summary>
    private bool _playing;

    public ClipEditor(Window owner,
        WallpaperLibrary library,
        LibraryItem item,
        IReadOnlyList<MonitorInfo> monitors)
    {
        // Must run first, because the named elements used below (pickers, Preview, CropLayer,
        // Timeline) come from it.
        InitializeComponent();
        Owner = owner;
        _library = library;
        _item = item;
        _monitors = monitors;

        // A null crop means the whole frame.
        _sharedCrop = (item.Crop ?? CropRect.WholeFrame).Sanitised();
        // ToDictionary builds a new dictionary, so the item's own map is not touched while
        // editing.
        _perMonitor = item.CropByMonitor.ToDictionary(kv => kv.Key, kv => kv.Value.Sanitised());
        // A null start means 0 s and a null end means the full clip.
        _trimStart = item.TrimStart ?? 0;
        _trimEnd = item.TrimEnd ?? double.PositiveInfinity;
        Title = "Crop and trim — " + item.Title;

        BuildPickers();
        BuildCropHandles();
        BuildTimeline();

        _playhead.Tick += (_, _) => OnPlayheadTick();
        _pushToDesktop.Tick += (_, _) =>
        {
            // Stopped first, so it fires once per burst of edits.
            _pushToDesktop.Stop();
            // Not awaited; the tick handler only starts the push.
            _ = PushToDesktopAsync();
        };
        // Start needs the loaded window; Stop on Closed releases the media and may restore the
        // desktop.
        Loaded += (_, _) => Start();
        Closed += (_, _) => Stop();
    }

    // ---- Lifecycle ----

    private void Start()
    {
        var path = _library.PathOf(_item);
        // A missing file shows the message, disables Save through ShowPreviewProblem, and skips
        // playback and the timer.
        if (!File.Exists(path))
        {
            ShowPreviewProblem("The file is missing:\n" + path);
            return;
        }
        // Opening is asynchronous; the duration and the video size arrive in Preview_MediaOpened.
        Preview.Source = new Uri(path);
        SetPlaying(true);
        _playhead.Start();
        // Shows the banner at once if the host already reports a flash problem.
        RefreshFlashBanner();
    }

    private void Stop()
    {
        // Timers stop before the media is closed, so no tick reads a closed Preview.
        _playhead.Stop();
        _pushToDesktop.Stop();
        Preview.Stop();
        Preview.Close();
        Preview.Source = null;

        // A closed window without a save sends the host `play` for the item, replacing the live
        // `edit` preview with the stored settings.
        if (!Saved)
            _ = RestoreDesktopAsync();
    }

    // ---- Screen and aspect pickers ----

    private void BuildPickers()
    {
        // Tag null selects the shared crop in MonitorPicker_SelectionChanged.
        MonitorPicker.Items.Add(new ComboBoxItem
        {
            Content = "All screens",
            Tag = null,
        });
        foreach (var m in _monitors)
        {
            var orientation = m.IsPortrait ? "portrait" : "landscape";
            MonitorPicker.Items.Add(new ComboBoxItem
            {
                Content = $"{m.DeviceName.Replace(@"\\.\", "")} — {m.Width}×{m.Height} {orientation}"
                          + (m.IsPrimary ? " (main)" : "")
                          + (_perMonitor.ContainsKey(m.StableId) ? " ✓" : ""),
                Tag = m.StableId,
            });
        }
        MonitorPicker.SelectedIndex = 0;

        // Each Tag is a width/height ratio, and 0 means free. For example, 16:9 is about 1.778.
        AspectPicker.Items.Add(new ComboBoxItem { Content = "Free", Tag = 0.0 });
        AspectPicker.Items.Add(new ComboBoxItem { Content = "16:9", Tag = 16.0 / 9 });
        AspectPicker.Items.Add(new ComboBoxItem { Content = "4:3", Tag = 4.0 / 3 });
        AspectPicker.Items.Add(new ComboBoxItem { Content = "Square", Tag = 1.0 });
        foreach (var m in _monitors)
        {
            // Ratio from the screen's pixel size, e.g. a 1080×1920 portrait screen gives 0.5625.
            AspectPicker.Items.Add(new ComboBoxItem
            {
                Content = $"Match {m.DeviceName.Replace(@"\\.\", "")} ({m.Width}×{m.Height})",
                Tag = (double)m.Width / m.Height,
            });
        }
        AspectPicker.SelectedIndex = 0;
    }

    // ---- Zoom and pan ----

    /// <summary>Largest zoom of the preview. <see cref="ApplyZoom"/> keeps the pan
    /// inside the preview so nothing past its edge is ever shown.</summary>
    private const double MaxZoom = 8;
    /// <summary>
    /// Zoom stays between 1 and MaxZoom; _pan is the translation applied after scaling, in
    /// PreviewHost pixels.
    /// </summary>
    private double _zoom = 1;
    private Vector _pan;
    /// <summary>
    /// Window coordinates, so pan deltas are not changed by PreviewHost's own transform as it
    /// moves.
    /// </summary>
    private Point _panFrom;
    private bool _panning;

    /// <summary>
    /// At zoom z the content is w·z wide, so the translation must stay between w·(1−z) and 0 for
    /// the scaled content to cover the host. Example: w=800, z=2 gives pan.X in [−800, 0]. DrawCrop
    /// then rescales the crop line and the handles.
    /// </summary>
    private void ApplyZoom()
    {
        var w = PreviewHost.ActualWidth;
        var h = PreviewHost.ActualHeight;
        _pan.X = Math.Clamp(_pan.X, w * (1 - _zoom), 0);
        _pan.Y = Math.Clamp(_pan.Y, h * (1 - _zoom), 0);
        PreviewHost.RenderTransform = new MatrixTransform(new Matrix(_zoom, 0, 0, _zoom, _pan.X, _pan.Y));

        ZoomText.Text = $"{_zoom:P0}";
        // The 0.001 margins absorb rounding after repeated multiplying and dividing by 1.25 or
        // 1.5.
        ZoomOut.IsEnabled = _zoom > 1.001;
        ZoomFit.IsEnabled = _zoom > 1.001;
        ZoomIn.IsEnabled = _zoom < MaxZoom - 0.001;
        PreviewHost.Cursor = _zoom > 1.001 ? Cursors.Hand : null;
        DrawCrop();
    }

    /// <summary>
    /// Keeps the content point `about`, given in PreviewHost's untransformed coordinates, at the
    /// same spot on screen: p·z+pan stays constant, so pan grows by p·(old−new). Example: 1→2 about
    /// (400,300) moves pan from (0,0) to (−400,−300), and 400·2−400 is still 400.
    /// </summary>
    private void ZoomAbout(double zoom, Point about)
    {
        zoom = Math.Clamp(zoom, 1, MaxZoom);
        _pan += (Vector)about * (_zoom - zoom);
        _zoom = zoom;
        // Back at 100 % the view snaps to exactly 1 with no pan.
        if (_zoom <= 1.001)
        {
            _zoom = 1;
            _pan = default;
        }
        ApplyZoom();
    }

    private Point Middle() => new(PreviewHost.ActualWidth / 2, PreviewHost.ActualHeight / 2);

    private void PreviewHost_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Each wheel notch scales by 1.25, e.g. 1 → 1.25 → 1.5625, clamped to MaxZoom.
        ZoomAbout(_zoom * (e.Delta > 0 ? 1.25 : 1 / 1.25), e.GetPosition(PreviewHost));
        e.Handled = true;
    }

    /// <summary>
    /// Buttons step by 1.5 about the host's middle; Fit returns to 1.
    /// </summary>
    private void ZoomIn_Click(object sender, RoutedEventArgs e) => ZoomAbout(_zoom * 1.5, Middle());
    private void ZoomOut_Click(object sender, RoutedEventArgs e) => ZoomAbout(_zoom / 1.5, Middle());
    private void ZoomFit_Click(object sender, RoutedEventArgs e) => ZoomAbout(1, Middle());

    /// <summary>Right-drag moves the view, so the edges of a zoomed crop can be checked.
    /// Left-drag still draws the crop.</summary>
    private void PreviewHost_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // At 100 % the pan is clamped to 0 anyway, so right-drag does nothing.
        if (_zoom <= 1.001) return;
        _panFrom = e.GetPosition(this);
        // Panning starts only if the capture succeeded.
        _panning = PreviewHost.CaptureMouse();
        e.Handled = true;
    }

    private void PreviewHost_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_panning) return;
        var p = e.GetPosition(this);
        // ApplyZoom clamps this translation, so dragging past an edge just stops.
        _pan += p - _panFrom;
        _panFrom = p;
        ApplyZoom();
    }

    private void PreviewHost_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_panning) return;
        _panning = false;
        PreviewHost.ReleaseMouseCapture();
        e.Handled = true;
    }

    /// <summary>
    /// The rectangle the video occupies inside the preview, in canvas pixels, after
    /// letterboxing to keep its aspect ratio. The crop is drawn over this rectangle.
    /// </summary>
    private Rect VideoRect()
    {
        double cw = PreviewHost.ActualWidth, ch = PreviewHost.ActualHeight;
        int vw = Preview.NaturalVideoWidth, vh = Preview.NaturalVideoHeight;
        // Before the video size is known, the whole host (at least 0×0) stands in for the video.
        if (cw <= 0 || ch <= 0 || vw <= 0 || vh <= 0) return new Rect(0, 0, Math.Max(0, cw), Math.Max(0, ch));

        // Fit inside the host, centred. Example: host 800×600 with 1920×1080 video gives scale
        // 0.4167, a rect 800×450 at (0, 75).
        double scale = Math.Min(cw / vw, ch / vh);
        double rw = vw * scale, rh = vh * scale;
        return new Rect((cw - rw) / 2, (ch - rh) / 2, rw, rh);
    }

    /// <summary>
    /// MonitorPicker_SelectionChanged adds an entry for a newly chosen screen, so the shared
    /// fallback normally applies only under "All screens".
    /// </summary>
    private CropRect CurrentCrop =>
        _editingMonitor is not null && _perMonitor.TryGetValue(_editingMonitor, out var c)
            ? c
            : _sharedCrop;

    /// <summary>
    /// The one path for crop changes: it sanitises the crop, stores it for the screen being edited
    /// or as shared, redraws, and queues a desktop push.
    /// </summary>
    private void SetCurrentCrop(CropRect crop)
    {
        crop = crop.Sanitised();
        if (_editingMonitor is not null)
            _perMonitor[_editingMonitor] = crop;
        else
            _sharedCrop = crop;
        DrawCrop();
        QueuePush();
    }

    /// <summary>Edge directions and cursors of the eight crop handles, in the order of
    /// <see cref="_handles"/>.</summary>
    private static readonly (int dx, int dy, Cursor cursor)[] HandleKinds =
    {
        (-1, -1, Cursors.SizeNWSE), (0, -1, Cursors.SizeNS), (1, -1, Cursors.SizeNESW),
        (-1, 0, Cursors.SizeWE),                              (1, 0, Cursors.SizeWE),
        (-1, 1, Cursors.SizeNESW),  (0, 1, Cursors.SizeNS),  (1, 1, Cursors.SizeNWSE),
    };

    private void BuildCropHandles()
    {
        // Children are added dim, box, then handles, so the handles draw on top. The dim layer
        // takes no hits, so clicks go through to CropLayer.
        _dimOutside = new System.Windows.Shapes.Path
        {
            Fill = new SolidColorBrush(Color.FromArgb(150, 0, 0, 0)),
            IsHitTestVisible = false,
        };
        CropLayer.Children.Add(_dimOutside);

        // The transparent fill makes the whole interior clickable for moving the box.
        _cropBox = new Rectangle
        {
            Stroke = Brushes.White,
            StrokeThickness = 1.5,
            Fill = Brushes.Transparent,
            Cursor = Cursors.SizeAll,
        };
        _cropBox.MouseLeftButtonDown += CropBox_MouseLeftButtonDown;
        _cropBox.MouseMove += CropBox_MouseMove;
        _cropBox.MouseLeftButtonUp += CropBox_MouseLeftButtonUp;
        CropLayer.Children.Add(_cropBox);

        foreach (var (dx, dy, cursor) in HandleKinds)
        {
            var handle = new Thumb
            {
                Width = 12, Height = 12,
                Cursor = cursor,
                Tag = (dx, dy, cursor),
                Template = HandleTemplate(),
            };
            handle.DragDelta += Handle_DragDelta;
            _handles.Add(handle);
            CropLayer.Children.Add(handle);
        }
    }

    /// <summary>
    /// A white rounded square with a black border, used by both the crop handles and the trim
    /// handles.
    /// </summary>
    private static ControlTemplate HandleTemplate()
    {
        var square = new FrameworkElementFactory(typeof(Rectangle));
        square.SetValue(Shape.FillProperty, Brushes.White);
        square.SetValue(Shape.StrokeProperty, Brushes.Black);
        square.SetValue(Shape.StrokeThicknessProperty, 1.0);
        square.SetValue(Rectangle.RadiusXProperty, 2.0);
        square.SetValue(Rectangle.RadiusYProperty, 2.0);
        return new ControlTemplate(typeof(Thumb)) { VisualTree = square };
    }

    private void DrawCrop()
    {
        var video = VideoRect();
        if (video.Width <= 0 || video.Height <= 0) return;

        var crop = CurrentCrop;
        // UV to canvas. Example: video rect (0,75,800,450) with crop (0.25, 0.1, 0.5, 0.5) gives
        // left 200, top 120, size 400×225.
        double left = video.X + crop.X * video.Width;
        double top = video.Y + crop.Y * video.Height;
        double w = crop.Width * video.Width;
        double h = crop.Height * video.Height;

        Canvas.SetLeft(_cropBox, left);
        Canvas.SetTop(_cropBox, top);
        _cropBox.Width = w;
        _cropBox.Height = h;

        // Whole layer minus the crop box, which darkens everything outside it.
        var outer = new RectangleGeometry(new Rect(0, 0, CropLayer.ActualWidth, CropLayer.ActualHeight));
        var inner = new RectangleGeometry(new Rect(left, top, w, h));
        _dimOutside.Data = new CombinedGeometry(GeometryCombineMode.Exclude, outer, inner);

        // Divided by the zoom factor, e.g. 1.5 at 100 % and 0.75 at 200 %; the handles below use
        // the same scaling.
        _cropBox.StrokeThickness = 1.5 / _zoom;

        // Handles at the rectangle's corners and edge midpoints.
        for (var i = 0; i < _handles.Count; i++)
        {
            var (dx, dy, _) = HandleKinds[i];
            var handle = _handles[i];
            double size = 12 / _zoom;
            handle.Width = handle.Height = size;
            // (d+1)/2 maps −1, 0, 1 to 0, ½, 1 of the extent, and −size/2 centres the handle
            // there. For dx=1, w=400 this is left+400−6 at 100 %.
            Canvas.SetLeft(handle, left + (dx + 1) / 2.0 * w - size / 2);
            Canvas.SetTop(handle, top + (dy + 1) / 2.0 * h - size / 2);
        }

        StatusText.Text = (crop.IsWholeFrame
            ? "Showing the whole frame."
            : $"Showing {crop.Width:P0} × {crop.Height:P0} of the frame.") +
              (_zoom > 1.001 ? "  Zoomed in — drag with the right mouse button to move around." : "");
    }

    private void Handle_DragDelta(object sender, DragDeltaEventArgs e)
    {
        // Ignores any sender that is not a crop handle carrying the edge tuple.
        if (sender is not Thumb { Tag: (int dx, int dy, _) }) return;

        var video = VideoRect();
        if (video.Width <= 0 || video.Height <= 0) return;

        var crop = CurrentCrop;
        double left = crop.X, top = crop.Y, right = crop.Right, bottom = crop.Bottom;
        // Pixels to UV: 40 px over an 800-px-wide video is 0.05.
        double du = e.HorizontalChange / video.Width;
        double dv = e.VerticalChange / video.Height;

        // Only the dragged edges move; the opposite ones stay.
        if (dx < 0) left += du;
        else if (dx > 0) right += du;
        if (dy < 0) top += dv;
        else if (dy > 0) bottom += dv;

        // Keep at least 2 % in each direction so the rectangle never collapses. Math.Max keeps the
        // upper bound at 0 or more when a right or bottom edge is dragged past the frame's left or
        // top; Math.Clamp throws when max < min.
        left = Math.Clamp(left, 0, Math.Max(0, right - 0.02));
        top = Math.Clamp(top, 0, Math.Max(0, bottom - 0.02));
        // Example: left 0.3 with right dragged to 0.01: left clamps to [0, 0] so it becomes 0, and
        // right becomes 0.02.
        right = Math.Clamp(right, left + 0.02, 1);
        bottom = Math.Clamp(bottom, top + 0.02, 1);

        var candidate = new CropRect((float)left, (float)top,
            (float)(right - left), (float)(bottom - top));

        // The aspect lock is applied after the clamps, so it can only narrow what the drag
        // produced.
        if (_aspectLock > 0)
            candidate = ApplyAspect(candidate, dx, dy);

        SetCurrentCrop(candidate);
    }

    /// <summary>Resizes one extent so the rectangle keeps the chosen aspect ratio, in
    /// UV space. The ratio is in screen pixels, so the frame's aspect ratio is folded
    /// in.</summary>
    private CropRect ApplyAspect(CropRect c, int movingX, int movingY)
    {
        var video = VideoRect();
        if (video.Width <= 0 || video.Height <= 0 || _aspectLock <= 0) return c;

        // Falls back to 1 when the video size is not known yet.
        double frameAspect = Preview.NaturalVideoWidth > 0 && Preview.NaturalVideoHeight > 0
            ? (double)Preview.NaturalVideoWidth / Preview.NaturalVideoHeight
            : 1.0;
        // Example: a 16:9 lock on a 4:3 frame gives 1.778/1.333 ≈ 1.333, so the UV box must be
        // 1.333 times as wide as it is tall.
        double uvAspect = _aspectLock / frameAspect;   // require Width/Height == uvAspect

        double w = c.Width, h = c.Height;
        // Only the larger extent is shrunk, so the box never grows past its current size. Example:
        // 0.5×0.5 at uvAspect 1.333 becomes 0.5×0.375.
        if (w / h > uvAspect) w = h * uvAspect;
        else h = w / uvAspect;

        // A dragged left or top edge keeps the right or bottom edge anchored; otherwise the left
        // or top stays put.
        double left = movingX < 0 ? c.Right - w : c.X;
        double top = movingY < 0 ? c.Bottom - h : c.Y;

        // Corner drag: keep the opposite corner fixed. Edge drag: centre the box.
        if (movingX == 0) left = c.X + (c.Width - w) / 2;
        if (movingY == 0) top = c.Y + (c.Height - h) / 2;

        return new CropRect((float)left, (float)top, (float)w, (float)h);
    }

    // Move the whole rectangle.
    private void CropBox_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Handling the press stops it bubbling to CropLayer_MouseLeftButtonDown, which would start
        // a new rectangle.
        _dragFrom = e.GetPosition(CropLayer);
        _dragging = _cropBox.CaptureMouse();
        e.Handled = true;
    }

    private void CropBox_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_dragging) return;
        var video = VideoRect();
        if (video.Width <= 0 || video.Height <= 0) return;

        var p = e.GetPosition(CropLayer);
        var crop = CurrentCrop;
        // The pixel delta becomes UV. The clamps below keep the size and the frame edges, e.g.
        // width 0.5 allows left from 0 to 0.5.
        double left = crop.X + (p.X - _dragFrom.X) / video.Width;
        double top = crop.Y + (p.Y - _dragFrom.Y) / video.Height;
        // Reset each move because the crop has already moved by the previous delta.
        _dragFrom = p;

        SetCurrentCrop(new CropRect(
            (float)Math.Clamp(left, 0, 1 - crop.Width),
            (float)Math.Clamp(top, 0, 1 - crop.Height),
            crop.Width, crop.Height));
    }

    private void CropBox_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_dragging) return;
        _dragging = false;
        _cropBox.ReleaseMouseCapture();
    }

    /// <summary>Clicking the video outside the rectangle starts a new quarter-size one
    /// there.</summary>
    private void CropLayer_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Clicks in the letterbox bars outside the video are ignored.
        var video = VideoRect();
        if (video.Width <= 0 || video.Height <= 0) return;

        var p = e.GetPosition(CropLayer);
        if (!video.Contains(p)) return;

        double left = Math.Clamp((p.X - video.X) / video.Width, 0, 1);
        double top = Math.Clamp((p.Y - video.Y) / video.Height, 0, 1);
        // The box shrinks near the right or bottom edge: a click at u=0.9 gives width 0.1.
        SetCurrentCrop(new CropRect((float)left, (float)top,
            (float)Math.Min(0.25, 1 - left), (float)Math.Min(0.25, 1 - top)));
    }

    // ---- Timeline ----

    private void BuildTimeline()
    {
        _track = new Rectangle { Height = 8, RadiusX = 4, RadiusY = 4, IsHitTestVisible = false };
        _track.SetResourceReference(Shape.FillProperty, "Track");
        Timeline.Children.Add(_track);

        _kept = new Rectangle { Height = 8, RadiusX = 4, RadiusY = 4, IsHitTestVisible = false };
        _kept.SetResourceReference(Shape.FillProperty, "Accent");
        Timeline.Children.Add(_kept);

        _head = new Line { StrokeThickness = 2, Stroke = Brushes.White, IsHitTestVisible = false };
        Timeline.Children.Add(_head);

        // A position chosen through the Timeline control scrubs the preview the same way a click
        // does.
        Timeline.PositionRequested += seconds => ScrubTo(seconds);

        // Added last, so the trim handles sit above the track and the kept range.
        _inHandle = TimelineHandle(start: true);
        _outHandle = TimelineHandle(start: false);
        Timeline.Children.Add(_inHandle);
        Timeline.Children.Add(_outHandle);
    }

    private Thumb TimelineHandle(bool start)
    {
        var handle = new Thumb
        {
            Width = 12, Height = 30,
            Cursor = Cursors.SizeWE,
            Template = HandleTemplate(),
        };
        handle.DragDelta += (_, e) =>
        {
            if (_duration <= 0 || Timeline.ActualWidth <= 0) return;
            // Pixels to seconds: 30 px on a 600-px timeline over a 60 s clip is 3 s. An open end
            // counts as the duration.
            double seconds = e.HorizontalChange / Timeline.ActualWidth * _duration;
            double end = double.IsInfinity(_trimEnd) ? _duration : _trimEnd;

            // The start stays at least 0.2 s before the end, and the end at least 0.2 s after the
            // start and no later than the clip.
            if (start) _trimStart = Math.Clamp(_trimStart + seconds, 0, end - 0.2);
            else _trimEnd = Math.Clamp(end + seconds, _trimStart + 0.2, _duration);

            // Seeks to the edge being moved so the preview shows that frame; this also pauses
            // playback.
            ScrubTo(start ? _trimStart : _trimEnd);
            SyncTrimBoxes();
            QueuePush();
        };
        return handle;
    }

    private void DrawTimeline()
    {
        double w = Timeline.ActualWidth, h = Timeline.ActualHeight;
        if (w <= 0 || h <= 0) return;
        // Top of the 8-px-tall track and kept range, centred vertically.
        double mid = h / 2 - 4;

        Canvas.SetLeft(_track, 0);
        Canvas.SetTop(_track, mid);
        _track.Width = w;

        double duration = _duration > 0 ? _duration : 1;
        double startFrac = _duration > 0 ? _trimStart / duration : 0;
        // Example: duration 60, trim 15–45, w 600 gives a kept range from 150 to 450 px and handle
        // lefts at 144 and 444.
        double endFrac = _duration > 0
            ? Math.Min(double.IsInfinity(_trimEnd) ? _duration : _trimEnd, _duration) / duration
            : 1;

        Canvas.SetLeft(_kept, startFrac * w);
        Canvas.SetTop(_kept, mid);
        _kept.Width = Math.Max(0, (endFrac - startFrac) * w);

        Canvas.SetLeft(_inHandle, startFrac * w - 6);
        Canvas.SetTop(_inHandle, h / 2 - 15);
        Canvas.SetLeft(_outHandle, endFrac * w - 6);
        Canvas.SetTop(_outHandle, h / 2 - 15);

        // The line is clamped to the track even when the position falls outside the clip.
        double headFrac = _duration > 0 ? Preview.Position.TotalSeconds / _duration : 0;
        _head.X1 = _head.X2 = Math.Clamp(headFrac, 0, 1) * w;
        _head.Y1 = h / 2 - 17;
        _head.Y2 = h / 2 + 17;

        // Hands the position and length to the Timeline control as well.
        Timeline.Position = Preview.Position.TotalSeconds;
        Timeline.Length = _duration;
    }

    private void Timeline_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (_duration <= 0 || Timeline.ActualWidth <= 0) return;
        // Focus makes the arrow-key handling in Timeline_KeyDown work after a click.
        Timeline.Focus();
        _scrubbing = Timeline.CaptureMouse();
        ScrubTo(e.GetPosition(Timeline).X / Timeline.ActualWidth * _duration);
    }

    private void Timeline_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_scrubbing || _duration <= 0 || Timeline.ActualWidth <= 0) return;
        ScrubTo(e.GetPosition(Timeline).X / Timeline.ActualWidth * _duration);
    }

    private void Timeline_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_scrubbing) return;
        _scrubbing = false;
        Timeline.ReleaseMouseCapture();
    }

    /// <summary>Arrow keys on the timeline move the play-head. Left and Right step by a
    /// tenth of a second, Ctrl + Left/Right by a full second, Home and End jump to the
    /// ends of the full clip, Space toggles the preview.</summary>
    private void Timeline_KeyDown(object sender, KeyEventArgs e)
    {
        double step = (e.KeyboardDevice.Modifiers & ModifierKeys.Control) != 0 ? 1.0 : 0.1;
        double pos = Preview.Position.TotalSeconds;
        switch (e.Key)
        {
            case Key.Left: ScrubTo(pos - step); break;
            case Key.Right: ScrubTo(pos + step); break;
            case Key.Home: ScrubTo(0); break;
            // End goes to the end of the full clip, not to the trim end.
            case Key.End: ScrubTo(_duration); break;
            case Key.Space: SetPlaying(!_playing); break;
            default: return;
        }
        e.Handled = true;
    }

    /// <summary>
    /// A 2-px accent outline on the track shows keyboard focus.
    /// </summary>
    private void Timeline_FocusChanged(object sender, KeyboardFocusChangedEventArgs e)
    {
        var focused = Timeline.IsKeyboardFocused;
        _track.Stroke = focused ? (Brush)FindResource("Accent") : null;
        _track.StrokeThickness = focused ? 2 : 0;
    }

    /// <summary>
    /// Runs every 100 ms from _playhead.
    /// </summary>
    private void OnPlayheadTick()
    {
        if (!_loaded) return;

        // SeekTo returns a target only when the position has left the range. Otherwise the preview
        // keeps playing where it is. Only a playing preview is sent back: a paused play-head stays
        // where Home, End or a scrub put it, even outside the range.
        var range = new TrimRange(_trimStart, _trimEnd);
        if (_playing && range.SeekTo(Preview.Position.TotalSeconds, _duration) is { } to)
            Preview.Position = TimeSpan.FromSeconds(to);

        UpdateTimeText();
        DrawTimeline();
    }

    private void UpdateTimeText()
    {
        // Shows the current position and the full clip length.
        TimeText.Text = $"{Format(Preview.Position.TotalSeconds)} / {Format(_duration)}";
    }

    private static string Format(double seconds)
    {
        if (seconds < 0 || double.IsNaN(seconds)) return "0:00.0";
        // Rounded to the tenth shown first, so 119.97 s shows as "2:00.0" rather than "1:60.0".
        seconds = Math.Round(seconds, 1, MidpointRounding.AwayFromZero);
        // m:ss.s
        int minutes = (int)(seconds / 60);
        // Example: 75.34 rounds to 75.3 and shows as "1:15.3".
        return $"{minutes}:{seconds % 60:00.0}";
    }

    // ---- Apply live ----

    private void QueuePush()
    {
        // Restarting the timer delays the push until 120 ms after the latest edit.
        _pushToDesktop.Stop();
        _pushToDesktop.Start();
    }

    private async Task PushToDesktopAsync()
    {
        // Only the crop being edited, shared or for the chosen screen, is sent. The "R" format
        // with InvariantCulture gives round-trip text with a dot separator, and an open end is
        // sent as an empty string.
        var c = CurrentCrop;
        var args = HostLink.Args(
            ("cropX", c.X.ToString("R", CultureInfo.InvariantCulture)), ("cropY", c.Y.ToString("R", CultureInfo.InvariantCulture)),
            ("cropW", c.Width.ToString("R", CultureInfo.InvariantCulture)), ("cropH", c.Height.ToString("R", CultureInfo.InvariantCulture)),
            ("trimStart", _trimStart.ToString("R", CultureInfo.InvariantCulture)),
            ("trimEnd", double.IsInfinity(_trimEnd) ? "" : _trimEnd.ToString("R", CultureInfo.InvariantCulture)));
        await HostLink.SendAsync("edit", args);
        // The host may re-evaluate the flash check after an edit, so the banner is refreshed.
        RefreshFlashBanner();
    }

    private async Task RestoreDesktopAsync()
    {
        await HostLink.SendAsync("play", HostLink.Args(("id", _item.Id)));
    }

    /// <summary>
    /// Not awaited by its callers. The banner shows only when the status call succeeds and reports
    /// flashViolated as true.
    /// </summary>
    private async void RefreshFlashBanner()
    {
        var response = await HostLink.SendAsync("status");
        bool violated = response.Ok && response.Data is { } data && HostLink.Bool(data, "flashViolated");
        FlashBanner.Visibility = violated ? Visibility.Visible : Visibility.Collapsed;
    }

    // ---- Playback controls ----

    private void Preview_MediaOpened(object sender, RoutedEventArgs e)
    {
        _loaded = true;
        // Without a time span the duration stays 0. A stored end beyond the clip is cut back, e.g.
        // 90 s on a 60 s clip becomes 60.
        _duration = Preview.NaturalDuration.HasTimeSpan ? Preview.NaturalDuration.TimeSpan.TotalSeconds : 0;
        if (double.IsInfinity(_trimEnd) || _trimEnd > _duration) _trimEnd = _duration;
        SyncTrimBoxes();
        DrawCrop();
        DrawTimeline();
    }

    private void Preview_MediaFailed(object sender, ExceptionRoutedEventArgs e)
    {
        // The message ends empty when no exception is attached.
        ShowPreviewProblem("This clip could not be previewed:\n" + e.ErrorException?.Message);
    }

    private void ShowPreviewProblem(string message)
    {
        PreviewProblem.Text = message;
        PreviewProblem.Visibility = Visibility.Visible;
        // Hiding the crop layer and disabling Save leaves only Cancel; no edit can be stored for a
        // clip that cannot be shown.
        CropLayer.Visibility = Visibility.Collapsed;
        SaveButton.IsEnabled = false;
    }

    /// <summary>
    /// A new host size changes both the pan limits and the video rectangle, so zoom and crop are
    /// redone.
    /// </summary>
    private void PreviewHost_SizeChanged(object sender, SizeChangedEventArgs e) => ApplyZoom();

    private void Timeline_SizeChanged(object sender, SizeChangedEventArgs e) => DrawTimeline();

    private void PlayPause_Click(object sender, RoutedEventArgs e)
    {
        SetPlaying(!_playing);
    }

    /// <summary>
    /// Keeps the button's glyph and tooltip in step with the play state.
    /// </summary>
    private void SetPlaying(bool play)
    {
        _playing = play;
        if (play) Preview.Play(); else Preview.Pause();
        PlayPause.Content = play ? "\uE769" : "\uE768";
        PlayPause.ToolTip = play ? "Pause preview" : "Play preview";
    }

    private void ScrubTo(double seconds)
    {
        // Scrubbing always pauses, so the tick does not pull the position back into the trim
        // range.
        if (_playing) SetPlaying(false);
        // Math.Max keeps the clamp range valid when the duration is still 0, so the position
        // becomes 0.
        Preview.Position = TimeSpan.FromSeconds(Math.Clamp(seconds, 0, Math.Max(0, _duration)));
        UpdateTimeText();
        DrawTimeline();
    }

    // ---- Picker handlers ----

    private void MonitorPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (MonitorPicker.SelectedItem is not ComboBoxItem item) return;
        // A screen picked for the first time starts from a copy of the shared crop. The push then
        // shows that screen's crop on the desktop.
        _editingMonitor = item.Tag as string;
        if (_editingMonitor is not null && !_perMonitor.ContainsKey(_editingMonitor))
            _perMonitor[_editingMonitor] = _sharedCrop;
        UseSharedCrop.Visibility = _editingMonitor is null ? Visibility.Collapsed : Visibility.Visible;
        DrawCrop();
        QueuePush();
    }

    private void UseSharedCrop_Click(object sender, RoutedEventArgs e)
    {
        // Dropping the entry and going back to "All screens" runs the selection handler, which
        // redraws and pushes the shared crop.
        if (_editingMonitor is not null) _perMonitor.Remove(_editingMonitor);
        MonitorPicker.SelectedIndex = 0;
    }

    private void AspectPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // "Free" (0) only unlocks. Any other ratio refits the current crop at once, centred both
        // ways.
        if (AspectPicker.SelectedItem is not ComboBoxItem { Tag: double ratio }) return;
        _aspectLock = ratio;
        if (_aspectLock > 0) SetCurrentCrop(ApplyAspect(CurrentCrop, 0, 0));
    }

    private void ResetCrop_Click(object sender, RoutedEventArgs e)
    {
        SetCurrentCrop(CropRect.WholeFrame);
    }

    private void ResetTrim_Click(object sender, RoutedEventArgs e)
    {
        // Back to the full clip; with a known duration Save_Click then stores no trim.
        _trimStart = 0;
        _trimEnd = _duration;
        SyncTrimBoxes();
        DrawTimeline();
        QueuePush();
    }

    private void SyncTrimBoxes()
    {
        // One decimal in the current culture, which is also how CommitTrimBoxes parses it back.
        TrimStartBox.Text = _trimStart.ToString("0.0");
        TrimEndBox.Text = (double.IsInfinity(_trimEnd) ? _duration : _trimEnd).ToString("0.0");
    }

    private void TrimBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        CommitTrimBoxes();
    }

    private void TrimBox_LostFocus(object sender, RoutedEventArgs e) => CommitTrimBoxes();

    private void CommitTrimBoxes()
    {
        // Text that does not parse is ignored for that field, and SyncTrimBoxes then shows the
        // last valid value again.
        // The start stays 0.2 s before the end of the clip, so the end's range below is never empty.
        if (double.TryParse(TrimStartBox.Text, out var start))
            _trimStart = Math.Clamp(start, 0, Math.Max(0, _duration - 0.2));
        if (double.TryParse(TrimEndBox.Text, out var end))
            _trimEnd = Math.Clamp(end, _trimStart + 0.2, Math.Max(0.2, _duration));
        SyncTrimBoxes();
        DrawTimeline();
        QueuePush();
    }

    private async void PlayAnyway_Click(object sender, RoutedEventArgs e)
    {
        // This is deliberate, so the guard comes off for good.
        var (settings, _) = Settings.Load();
        // `with` copies the settings and their Accessibility part, changing only FlashGuard.
        var off = settings with { Accessibility = settings.Accessibility with { FlashGuard = false } };
        var problem = Settings.TrySave(off);
        // If saving fails, the message is shown and the guard, banner and host stay as they were.
        if (problem is not null)
        {
            StatusText.Text = problem;
            return;
        }
        (Owner as MainWindow)?.ShowFlashGuardOff();

        // The host is asked to reload after the setting is written, then the banner is hidden
        // without waiting for a new status.
        await HostLink.SendAsync("reload");
        FlashBanner.Visibility = Visibility.Collapsed;
        StatusText.Text = "Flash guard turned off. Settings → Accessibility puts it back.";
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Text typed but not yet committed in the trim boxes still counts.
        CommitTrimBoxes();

        // A whole-frame shared crop is stored as null.
        var shared = _sharedCrop.IsWholeFrame ? (CropRect?)null : _sharedCrop;
        // Screens whose crop equals the shared one are dropped, since they would match the
        // fallback anyway.
        var perMonitor = _perMonitor
            .Where(kv => kv.Value != _sharedCrop)
            .ToDictionary(kv => kv.Key, kv => kv.Value);
        // Trim within 1 ms of the start and 50 ms of the end counts as none; e.g. 0–59.97 on a 60
        // s clip stores both as null.
        bool noTrim = _trimStart <= 0.001 && (_duration <= 0 || _trimEnd >= _duration - 0.05);

        var edited = _item with
        {
            Crop = shared,
            CropByMonitor = perMonitor,
            TrimStart = noTrim ? null : _trimStart,
            TrimEnd = noTrim ? null : _trimEnd,
            // The flash guard has to measure the clip again, with the edits applied.
            FlashedAt = null,
            FlashPeakPerSecond = 0,
        };

        if (!_library.Update(edited))
        {
            // The window stays open with Saved false, so closing later still restores the desktop.
            StatusText.Text = "Could not save; the library index was not written.";
            return;
        }
        // Set before Close, so Stop does not send the restoring `play`.
        Saved = true;
        Close();
    }
}
