using Garrotix.Configuration;
using Garrotix.Hotkeys;
using Garrotix.Interop;
using Garrotix.Threads;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.Graphics;

namespace Garrotix;

/// <summary>The header chrome, the body views' switching, the menu and the help guide.</summary>
public sealed partial class OverlayWindow
{
    private const int HTTOPLEFT = 13, HTTOPRIGHT = 14, HTBOTTOMLEFT = 16, HTBOTTOMRIGHT = 17;

    /// <summary>Shows one body view over the reply area, or none.</summary>
    private void SetBodyOverlay(BodyOverlay view)
    {
        _cancelActiveRename?.Invoke();
        if (_capturingAction is not null) EndHotkeyCapture();
        _bodyOverlay = view;
        BodyHost.Visibility = view == BodyOverlay.None ? Visibility.Collapsed : Visibility.Visible;
        MenuView.Visibility = view == BodyOverlay.Menu ? Visibility.Visible : Visibility.Collapsed;
        HistoryView.Visibility = view == BodyOverlay.History ? Visibility.Visible : Visibility.Collapsed;
        SettingsView.Visibility = view == BodyOverlay.Settings ? Visibility.Visible : Visibility.Collapsed;
        HelpView.Visibility = view == BodyOverlay.Help ? Visibility.Visible : Visibility.Collapsed;
        if (view == BodyOverlay.History) _ = ShowHistoryAsync();
        if (view == BodyOverlay.Settings) BuildSettings();
        if (view == BodyOverlay.Help) BuildHelp();
        if (view == BodyOverlay.None && _visible) _response?.ShowNoActivate();
        SyncResponseRegion();
    }

    private void OnMenuClick(object sender, RoutedEventArgs e)
        => SetBodyOverlay(_bodyOverlay == BodyOverlay.None ? BodyOverlay.Menu : BodyOverlay.None);

    private void OnHideClick(object sender, RoutedEventArgs e) => HideToTray();

    private void BuildMenu()
    {
        void Item(string glyph, string text, Action onClick)
        {
            var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            content.Children.Add(new FontIcon { Glyph = glyph, FontSize = 14 });
            content.Children.Add(new TextBlock { Text = text });
            var b = new Button
            {
                Content = content, HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left, Background = HotkeyTransparentBrush, BorderThickness = new Thickness(0),
            };
            b.Click += (_, _) => onClick();
            MenuList.Children.Add(b);
        }
        Item("\uE81C", "History", () => SetBodyOverlay(BodyOverlay.History));
        Item("\uE713", "Settings", () => SetBodyOverlay(BodyOverlay.Settings));
        Item("\uE897", "Help: hotkeys", () => SetBodyOverlay(BodyOverlay.Help));
        Item("\uE77B", "Account", () => OpenUrl(AppConfig.Current.BackendUrl + "/account"));
        Item("\uE8C7", "Upgrade", () => OpenUrl(AppConfig.Current.BackendUrl + "/account/billing"));
        Item("\uE7E8", "Quit", QuitApp);
    }

    /// <summary>The help guide: each action with its current combo, or "unavailable" when not registered.</summary>
    private void BuildHelp()
    {
        HelpList.Children.Clear();
        HelpList.Children.Add(new TextBlock { Text = "Hotkeys", FontSize = 16, FontWeight = FontWeights.SemiBold });
        foreach (var (action, title, description) in HelpRows)
        {
            var row = new Grid { ColumnSpacing = 10 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var text = new StackPanel();
            text.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold });
            text.Children.Add(new TextBlock { Text = description, Foreground = DimBrush, FontSize = 12, TextWrapping = TextWrapping.Wrap });
            row.Children.Add(text);
            var combo = new Border
            {
                Background = ChipBgBrush, BorderBrush = ChipBorderBrush, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6), Padding = new Thickness(8, 3, 8, 3), VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = ActiveHotkeys.TryGetValue(action, out var c) ? ComboFormatter.Display(c) : "unavailable",
                    Foreground = ChipTextBrush, FontSize = 12,
                },
            };
            Grid.SetColumn(combo, 1);
            row.Children.Add(combo);
            HelpList.Children.Add(row);
        }
    }

    // ---------- position ----------

    /// <summary>Remembers where a move ended; a maximized frame is not a position.</summary>
    private void SavePosition()
    {
        if (_appWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Maximized }) return;
        NativeMethods.GetWindowRect(_hwnd, out var r);
        LocalSettings.Current.WindowX = r.Left;
        LocalSettings.Current.WindowY = r.Top;
        LocalSettings.Current.Save();
        SyncResponseRegion();
    }

    // ---------- corner resize ----------

    private void BuildCornerGrips()
    {
        void Add(int ht, InputSystemCursorShape shape, HorizontalAlignment h, VerticalAlignment v)
        {
            var grip = new CornerGrip(shape) { Width = CornerGripDip, Height = CornerGripDip, HorizontalAlignment = h, VerticalAlignment = v };
            Grid.SetRowSpan(grip, 4);
            grip.PointerPressed += (_, e) =>
            {
                _cornerResizing = true;
                _resizeHt = ht;
                NativeMethods.GetCursorPos(out _resizeStartCursor);
                NativeMethods.GetWindowRect(_hwnd, out _resizeStartRect);
                grip.CapturePointer(e.Pointer);
                e.Handled = true;
            };
            grip.PointerMoved += (_, e) => { if (_cornerResizing) ResizeFromCorner(); };
            grip.PointerReleased += (_, e) => EndCornerResize(grip, e);
            grip.PointerCaptureLost += (_, e) => EndCornerResize(grip, e);
            RootGrid.Children.Add(grip);
        }
        Add(HTTOPLEFT, InputSystemCursorShape.SizeNorthwestSoutheast, HorizontalAlignment.Left, VerticalAlignment.Top);
        Add(HTTOPRIGHT, InputSystemCursorShape.SizeNortheastSouthwest, HorizontalAlignment.Right, VerticalAlignment.Top);
        Add(HTBOTTOMLEFT, InputSystemCursorShape.SizeNortheastSouthwest, HorizontalAlignment.Left, VerticalAlignment.Bottom);
        Add(HTBOTTOMRIGHT, InputSystemCursorShape.SizeNorthwestSoutheast, HorizontalAlignment.Right, VerticalAlignment.Bottom);
    }

    /// <summary>Moves the grabbed corner with the cursor; the opposite corner stays, and the frame never goes below the minimum.</summary>
    private void ResizeFromCorner()
    {
        NativeMethods.GetCursorPos(out var now);
        var dx = now.X - _resizeStartCursor.X;
        var dy = now.Y - _resizeStartCursor.Y;
        var r = _resizeStartRect;
        var minW = (int)(MinWidthDip * Scale());
        var minH = (int)(MinHeightDip * Scale());
        var left = _resizeHt is HTTOPLEFT or HTBOTTOMLEFT;
        var top = _resizeHt is HTTOPLEFT or HTTOPRIGHT;
        var w = Math.Max(minW, (r.Right - r.Left) + (left ? -dx : dx));
        var h = Math.Max(minH, (r.Bottom - r.Top) + (top ? -dy : dy));
        _appWindow.MoveAndResize(new RectInt32(left ? r.Right - w : r.Left, top ? r.Bottom - h : r.Top, w, h));
    }

    private void EndCornerResize(UIElement grip, PointerRoutedEventArgs e)
    {
        if (!_cornerResizing) return;
        _cornerResizing = false;
        grip.ReleasePointerCapture(e.Pointer);
        SavePosition();
    }
}
