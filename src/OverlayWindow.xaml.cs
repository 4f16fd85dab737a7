using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using Garrotix.Capture;
using Garrotix.Configuration;
using Garrotix.Hotkeys;
using Garrotix.Interop;
using Garrotix.Net;
using Garrotix.Render;
using Garrotix.Session;
using Garrotix.Theme;
using Garrotix.Threads;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Windows.Foundation;
using WinRT.Interop;

namespace Garrotix;

public sealed partial class OverlayWindow : Window
{
    private readonly IntPtr _hwnd;
    private readonly AppWindow _appWindow;
    private readonly ProxyQueryService _proxy = new();

    private const int HeaderHeightDip = 32;
    private const int FrameMarginDip = 8;
    private const int CornerEllipseDip = 12;
    private const int ResizeBorderDip = 6;
    private const int CornerGripDip = 12;
    private const int MinWidthDip = 340;
    private const int MinHeightDip = 460;
    private const int DefaultWidthDip = 624;
    private const int DefaultHeightDip = 744;
    private HotkeyManager? _hotkeys;
    private StackPanel? _hotkeyList;
    private readonly Dictionary<string, HotkeyRowUi> _hotkeyRows = new();
    private string? _capturingAction;
    private bool _awaitingWarnDecision;
    private string? _pendingWarnCombo;
    private RenderController? _render;
    private StreamRenderSink? _sink;
    private CancellationTokenSource? _queryCts;
    private Interop.DragMoveHandler? _drag;
    private ResponseWindow? _response;
    private TrayIcon? _tray;
    private IntPtr _priorForegroundForEdit;
    private bool _visible;
    private double _opacity = OpacityDefault;       // current opacity slider value
    private const double OpacityFloor = 0.35;
    private const double OpacityDefault = 0.88;
    private const double OpacityStep = 0.05;
    private bool _suppressOpacityChange;
    private bool _suppressKeepHistoryChange;
    private CapturedFrame? _stagedFrame;
    private bool _inSync;
    private (int, int, int, int, int, int)? _lastClientGeom;
    private (int, int)? _lastOrigin;
    private int _sbTop;
    private int _sbHeight;
    private int _sbClient;
    private const int ScrollStepPx = 60;
    private const double WheelScale = 0.5;
    private double _pendingPillSlider;
    private DispatcherQueueTimer? _pillPushTimer;
    private DateTime _lastPillPush = DateTime.MinValue;
    private NativeMethods.RECT? _preMaxRect;
    private const int TokensPerCredit = 100;
    private const int UsageAmberThreshold = 80;
    private const int UsageDangerThreshold = 95;
    private BodyOverlay _bodyOverlay;
    private readonly HashSet<string> _collapsedIds = new();
    private IReadOnlyList<ThreadSummary> _historySummaries = Array.Empty<ThreadSummary>();
    private Guid? _pendingDeleteId;
    private Guid? _editingThreadId;
    private Action? _cancelActiveRename;
    private bool _cornerResizing;
    private int _resizeHt;
    private NativeMethods.POINT _resizeStartCursor;
    private NativeMethods.RECT _resizeStartRect;
    private InputNonClientPointerSource? _ncSource;
    private bool _writeEditing;
    private DataTemplate? _modelItemTemplate;
    private bool _suppressModelChange;
    private readonly List<(ToggleButton, AppearanceMode)> _themeSegments = new();
    private readonly List<(Border, string)> _fontColorRings = new();
    private TextBlock? _fontColorError;
    private TextBox? _fontColorHexBox;

    public OverlayWindow()
    {
        InitializeComponent();

        _hwnd = WindowNative.GetWindowHandle(this);
        _appWindow = AppWindow.GetFromWindowId(Win32Interop.GetWindowIdFromWindow(_hwnd));
        ConfigureOverlayStyles();
        InitializeHotkeys();

        // The suppress flag stops the toggle's change handler from treating the saved value as a
        // user edit.
        var keepAi = LocalSettings.Current.KeepAiHistory ?? false;
        _suppressKeepHistoryChange = true;
        KeepHistoryToggle.IsOn = keepAi;
        _suppressKeepHistoryChange = false;
        ThreadSession.Current.SetKeepAiHistory(keepAi);

        ThemeController.Current.Initialize(DispatcherQueue);
        ThemeController.Current.ThemeChanged += OnThemeChanged;

        _tray = new TrayIcon(_hwnd, "Garrotix", ToggleVisibility, QuitApp);

        Closed += (_, _) =>
        {
            _queryCts?.Cancel();
            _hotkeys?.Dispose();
            _drag?.Dispose();
            _tray?.Dispose();
            _response?.Close();
        };
    }

    public IReadOnlyDictionary<string, string> ActiveHotkeys
        => _hotkeys?.ActiveHotkeys ?? new Dictionary<string, string>();

    public void ApplyServerConfig(JsonElement config)
    {
        if (_hotkeys is null) { return; }
        ConfigService.Apply(config, _hotkeys);
        RefreshCaptureHint();
        RefreshModelChip();
    }

    public void ShowOverlay()
    {
        // The current foreground window is captured before showing, so focus can be given back if
        // showing the overlay takes it.
        var priorForeground = NativeMethods.GetForegroundWindowInfo().Item1;
        _appWindow.Show(false);
        if (_response is null)
        {
            _response = new ResponseWindow();
            _response.SetOwner(_hwnd);
            _response.SetBackdrop(ThemeBg(ThemeController.Current.Applied));
            _response.ShowNoActivate();
            InitializeRenderAsync();
            // The handler is attached once, when the response window is first created, so resizes
            // never stack duplicate handlers.
            ResponsePlaceholder.SizeChanged += (_, _) =>
            {
                SyncResponseRegion();
                _render?.SetPadding(ComputeResponsePadding());
            };
            SetOpacity(_opacity);
        }
        else
        {
            _response.ShowNoActivate();
        }
        // Focus goes back to the prior window, so the overlay appears without interrupting typing
        // in the other app.
        NativeMethods.RestoreForegroundIfStolen(_hwnd, priorForeground);
        SyncResponseRegion();
        RefreshUsage();
        CheckHotkeyCollisions();
        RefreshNotifications();
        RefreshActionButtons();
        RefreshCaptureHint();
        _visible = true;
    }

    private void RefreshCaptureHint()
    {
        var combo = ActiveHotkeys.TryGetValue("capture", out var bound) ? bound : "a shortcut (unavailable)";
        CaptureHint.Text = "Tip: press " + combo + " anywhere to capture & send.";
    }

    public void ResetForLogout()
    {
        _queryCts?.Cancel();
        _render?.Reset();
        _response?.HideWindow();
        _appWindow.Hide();
        _visible = false;
        _collapsedIds.Clear();
    }

    public void ToggleVisibility()
    {
        // Hotkey and tray toggles do nothing until a session is authenticated.
        if (!SessionManager.Current.IsAuthenticated) { return; }
        if (_visible)
        {
            HideToTray();
            return;
        }
        var priorForeground = NativeMethods.GetForegroundWindowInfo().Item1;
        _appWindow.Show(false);
        _response?.ShowNoActivate();
        NativeMethods.RestoreForegroundIfStolen(_hwnd, priorForeground);
        SyncResponseRegion();
        _visible = true;
    }

    private void HideToTray()
    {
        _response?.HideWindow();
        _appWindow.Hide();
        _visible = false;
    }

    public void QuitApp()
    {
        _tray?.Dispose();
        _tray = null;
        SessionManager.Current.Clear();
        _response?.Close();
        Application.Current.Exit();
    }

    /// <summary>
    /// Keeps the click-through region and the response window's screen bounds in step with the
    /// placeholder. The _inSync guard stops re-entry, because moving the child window can raise
    /// layout events that call back in here. When nothing has changed, the cached geometry and
    /// origin make this a no-op.
    /// </summary>
    private void SyncResponseRegion()
    {
        if (_response is null || _inSync) { return; }
        _inSync = true;
        try
        {
            // While a body overlay covers the reply area the whole frame is made solid and the
            // scroll strip is hidden, so the response window is not realigned.
            if (_bodyOverlay != BodyOverlay.None)
            {
                ApplySolidRegion();
                ResponseScrollStrip.Visibility = Visibility.Collapsed;
                return;
            }

            // Layout works in DIPs and the region in physical pixels. At 144 DPI the scale is 1.5,
            // so the 8 DIP margin becomes 12 px.
            var scale = NativeMethods.GetDpiForWindow(_hwnd) / 96.0;
            if (scale <= 0) { scale = 1; }
            var margin = (int)(FrameMarginDip * scale);
            var corner = (int)(CornerEllipseDip * scale);

            var placeholderOrigin = ResponsePlaceholder.TransformToVisual(Content).TransformPoint(new Point(0, 0));
            var placeholderTop = (int)(placeholderOrigin.Y * scale);
            var placeholderHeight = (int)(ResponsePlaceholder.ActualHeight * scale);

            NativeMethods.GetClientRect(_hwnd, out var clientRect);
            var clientWidth = clientRect.Right;
            var clientHeight = clientRect.Bottom;

            var left = margin;
            var right = clientWidth - margin;
            var top = placeholderTop + margin;
            var bottom = placeholderTop + placeholderHeight - margin;

            ResponseScrollStrip.Visibility = Visibility.Visible;
            var stripOrigin = ResponseScrollStrip.TransformToVisual(Content).TransformPoint(new Point(0, 0));
            var stripLeft = (int)(stripOrigin.X * scale);
            var stripGap = (int)(2 * scale);
            var stripWidth = (int)(20 * scale);
            // The reply area ends just before the scroll strip, less a 2 DIP gap. If the strip has
            // no usable position yet, its 20 DIP width is taken off the right margin instead.
            right = stripLeft > left ? stripLeft - stripGap : clientWidth - margin - stripWidth;

            // A collapsed or inverted rectangle would give an empty region, so the last good
            // geometry stays in place.
            if (right - left <= 0 || bottom - top <= 0) { return; }

            var geom = (clientWidth, clientHeight, left, top, right, bottom);
            NativeMethods.GetWindowRect(_hwnd, out var windowRect);
            var windowOrigin = (windowRect.Left, windowRect.Top);

            // A plain move only changes the origin. The region is relative to the window, so it is
            // rebuilt only when the geometry changes, while the child window is repositioned on
            // either change.
            var geomChanged = _lastClientGeom != geom;
            var originChanged = _lastOrigin != windowOrigin;
            if (!geomChanged && !originChanged) { return; }

            if (geomChanged)
            {
                var clientOrigin = new NativeMethods.POINT { X = 0, Y = 0 };
                NativeMethods.ClientToScreen(_hwnd, ref clientOrigin);
                // The region is measured from the window's top-left corner, not the client area's,
                // so the client area's offset inside the frame is passed along.
                NativeMethods.SetOverlayRegion(_hwnd,
                    clientOrigin.X - windowRect.Left, clientOrigin.Y - windowRect.Top,
                    clientWidth, clientHeight, left, top, right, bottom, corner);
                UpdateNonClientRegions(clientWidth, clientHeight);
                _lastClientGeom = geom;
            }

            var responseTopLeft = new NativeMethods.POINT { X = left, Y = top };
            NativeMethods.ClientToScreen(_hwnd, ref responseTopLeft);
            _response.SetBounds(responseTopLeft.X, responseTopLeft.Y, right - left, bottom - top);
            _lastOrigin = windowOrigin;

            // Metrics are requested only after the new bounds are applied, so the renderer
            // measures the new viewport size.
            if (geomChanged)
            {
                _render?.RequestMetrics();
            }
        }
        finally
        {
            _inSync = false;
        }
    }

    private void WireScrollStrip()
    {
        ScrollUpBtn.Click += (_, _) => ScrollByPx(-ScrollStepPx);
        ScrollDownBtn.Click += (_, _) => ScrollByPx(ScrollStepPx);
        ResponseScrollStrip.PointerWheelChanged += (s, e) =>
        {
            // If the content fits, the wheel event is left unhandled so it can bubble.
            if (Math.Max(0, _sbHeight - _sbClient) <= 0) { return; }
            var wheelDelta = e.GetCurrentPoint((UIElement)s).Properties.MouseWheelDelta;
            // One standard wheel notch (120) scrolls 60 px at the 0.5 scale. The sign is flipped
            // because a positive delta means scroll up.
            ScrollByPx((int)Math.Round(-wheelDelta * WheelScale));
            e.Handled = true;
        };
        ScrollThumb.ManipulationMode = ManipulationModes.TranslateY;
        ScrollThumb.ManipulationDelta += (_, e) =>
        {
            // The thumb's position is mapped linearly onto the scroll range. With 200 px of travel
            // and a 1000 px scroll range, a thumb at 50 px scrolls to 250.
            var travel = ScrollTrack.ActualHeight - ScrollThumb.ActualHeight;
            var maxScroll = Math.Max(0, _sbHeight - _sbClient);
            if (travel <= 0 || maxScroll <= 0) { return; }
            var thumbY = Math.Clamp(ScrollThumbTransform.Y + e.Delta.Translation.Y, 0, travel);
            _render?.ScrollTo((int)Math.Round(thumbY / travel * maxScroll));
            ScrollThumbTransform.Y = thumbY;
        };
    }

    private void ScrollByPx(int delta)
    {
        var maxScroll = Math.Max(0, _sbHeight - _sbClient);
        if (maxScroll <= 0) { return; }
        _render?.ScrollTo(Math.Clamp(_sbTop + delta, 0, maxScroll));
    }

    private void UpdateScrollThumb(int top, int height, int client)
    {
        _sbTop = top;
        _sbHeight = height;
        _sbClient = client;

        var track = ScrollTrack.ActualHeight;
        if (track <= 0) { return; }

        // The thumb takes the full track and the buttons are dimmed when the content fits or the
        // height is zero.
        var scrollable = height > client && height > 0;
        ScrollThumb.Background = scrollable ? ScrollThumbEnabledBrush : ScrollThumbDisabledBrush;
        ScrollUpBtn.IsEnabled = scrollable;
        ScrollDownBtn.IsEnabled = scrollable;
        ScrollUpBtn.Opacity = scrollable ? 1 : OpacityFloor;
        ScrollDownBtn.Opacity = scrollable ? 1 : OpacityFloor;
        if (!scrollable)
        {
            ScrollThumb.Height = track;
            ScrollThumbTransform.Y = 0;
            return;
        }

        // The thumb is sized in proportion to the visible fraction, with a 24 px minimum so it can
        // still be grabbed, and capped at the track length.
        var thumbHeight = Math.Max(24, track * client / height);
        if (thumbHeight > track) { thumbHeight = track; }
        var maxScroll = height - client;
        var travel = track - thumbHeight;
        // The division is guarded for maxScroll of zero, and the fraction is clamped because a
        // stale top can go past a shrunken range.
        var fraction = maxScroll > 0 ? Math.Clamp((double)top / maxScroll, 0, 1) : 0;
        ScrollThumb.Height = thumbHeight;
        ScrollThumbTransform.Y = travel * fraction;
    }

    /// <summary>
    /// Maps 0 to 1 onto 0 to 255, so 0.88 gives 224.
    /// </summary>
    private static byte ToAlpha(double v) => (byte)Math.Round(Math.Clamp(v, 0, 1) * 255);

    private void SetOpacity(double v)
    {
        // The value is clamped to at least 0.35 so the window never becomes too faint to find.
        v = Math.Clamp(v, OpacityFloor, 1);
        _opacity = v;
        // Setting the slider raises its change event. The flag lets that handler ignore this
        // programmatic update instead of calling back in here.
        _suppressOpacityChange = true;
        OpacitySlider.Value = v;
        _suppressOpacityChange = false;
        _response?.SetOpacityAlpha(ToAlpha(v));
        PushPillAlphaThrottled(v);
        LocalSettings.Current.Opacity = v;
        LocalSettings.Current.Save();
    }

    /// <summary>
    /// Limits how often the pill alpha is sent to the renderer. The first change in an interval is
    /// sent at once, and later ones only update the pending value. A single one-shot timer then
    /// sends the latest value when the interval ends, so the final slider position is never
    /// dropped.
    /// </summary>
    private void PushPillAlphaThrottled(double v)
    {
        _pendingPillSlider = v;
        var sinceLast = DateTime.Now - _lastPillPush;
        if (sinceLast >= PillPushInterval)
        {
            _lastPillPush = DateTime.Now;
            _render?.SetPillAlpha(v);
            return;
        }
        // A timer is already pending and will pick up the newest value from _pendingPillSlider.
        if (_pillPushTimer is not null) { return; }

        _pillPushTimer = DispatcherQueue.CreateTimer();
        _pillPushTimer.Interval = PillPushInterval - sinceLast;
        _pillPushTimer.IsRepeating = false;
        _pillPushTimer.Tick += (timer, _) =>
        {
            timer.Stop();
            _pillPushTimer = null;
            _lastPillPush = DateTime.Now;
            _render?.SetPillAlpha(_pendingPillSlider);
        };
        _pillPushTimer.Start();
    }
}
