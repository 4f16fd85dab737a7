using Garrotix.Threads;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.System;

namespace Garrotix;

/// <summary>The history view: saved threads listed, reopened, renamed and deleted; a new thread.</summary>
public sealed partial class OverlayWindow
{
    private async Task ShowHistoryAsync()
    {
        _historySummaries = await ThreadSession.Current.Store.ListAsync();
        HistoryList.Children.Clear();
        if (_historySummaries.Count == 0)
            HistoryList.Children.Add(new TextBlock { Text = "No saved threads yet.", Foreground = DimBrush, Margin = new Thickness(6) });
        foreach (var summary in _historySummaries) HistoryList.Children.Add(HistoryRow(summary));
    }

    private static string TitleOf(ThreadSummary s)
    {
        var title = s.CustomTitle.Length > 0 ? s.CustomTitle : s.Preview;
        return title.Split('\n')[0].Trim();
    }

    private Grid HistoryRow(ThreadSummary s)
    {
        var row = new Grid { Padding = new Thickness(6), ColumnSpacing = 10, CornerRadius = new CornerRadius(6), Background = HotkeyTransparentBrush };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(56) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        FrameworkElement thumb = File.Exists(s.ThumbnailPath)
            ? new Image { Source = new BitmapImage(new Uri(s.ThumbnailPath)), Stretch = Stretch.UniformToFill, Height = 36 }
            : new FontIcon { Glyph = s.Kind == ThreadKind.Ai ? "\uE8BD" : "\uE70B", Foreground = DimBrush };
        row.Children.Add(thumb);

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var title = new TextBlock { Text = TitleOf(s), FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
        text.Children.Add(title);
        text.Children.Add(new TextBlock
        {
            Text = $"{s.Timestamp.LocalDateTime:MMM d, h:mm tt} · {s.Count} {(s.Count == 1 ? "entry" : "entries")}",
            Foreground = DimBrush, FontSize = 11,
        });
        Grid.SetColumn(text, 1);
        row.Children.Add(text);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, Opacity = 0, VerticalAlignment = VerticalAlignment.Center };
        Button Action(string glyph, string tip)
        {
            var b = new Button
            {
                Content = new FontIcon { Glyph = glyph, FontSize = 12, Foreground = RowActionIdleBrush },
                Background = HotkeyTransparentBrush, BorderThickness = new Thickness(0), Padding = new Thickness(6),
            };
            ToolTipService.SetToolTip(b, tip);
            actions.Children.Add(b);
            return b;
        }
        Action("\uE8AC", "Rename").Click += (_, _) => BeginRename(s, title, text);
        Action("\uE74D", "Delete").Click += (_, _) => ConfirmDelete(s);
        Grid.SetColumn(actions, 2);
        row.Children.Add(actions);

        row.PointerEntered += (_, _) => { row.Background = RowHoverBrush; actions.Opacity = 1; };
        row.PointerExited += (_, _) => { row.Background = HotkeyTransparentBrush; actions.Opacity = 0; };
        row.Tapped += async (_, e) =>
        {
            // Taps on the row's buttons or the rename box are theirs.
            for (var d = e.OriginalSource as DependencyObject; d is not null && d != row; d = VisualTreeHelper.GetParent(d))
                if (d is ButtonBase or TextBox) return;
            await OpenThreadAsync(s.Id);
        };
        return row;
    }

    /// <summary>Makes a saved thread the open one and draws it, with the reply area back.</summary>
    private async Task OpenThreadAsync(Guid id)
    {
        if (_editingThreadId is not null) return;
        var thread = await ThreadSession.Current.Store.LoadAsync(id);
        if (thread is null) { await ShowHistoryAsync(); return; }
        _queryCts?.Cancel();
        ThreadSession.Current.LoadThread(thread);
        _render?.InvalidateThumbnails();
        SetBodyOverlay(BodyOverlay.None);
        if (_render is not null) await _render.RenderThreadAsync(thread, ComputeResponsePadding());
    }

    /// <summary>Rename in place: Enter saves (blank restores the first prompt), Escape or leaving cancels.</summary>
    private void BeginRename(ThreadSummary s, TextBlock title, StackPanel text)
    {
        _cancelActiveRename?.Invoke();
        _editingThreadId = s.Id;
        var box = new TextBox { Text = TitleOf(s), FontSize = 13 };
        title.Visibility = Visibility.Collapsed;
        text.Children.Insert(0, box);
        void Restore()
        {
            text.Children.Remove(box);
            title.Visibility = Visibility.Visible;
            _editingThreadId = null;
            _cancelActiveRename = null;
        }
        _cancelActiveRename = Restore;
        box.KeyDown += async (_, e) =>
        {
            if (e.Key == VirtualKey.Escape) { e.Handled = true; Restore(); }
            if (e.Key != VirtualKey.Enter) return;
            e.Handled = true;
            var newTitle = box.Text;
            Restore();
            await ThreadSession.Current.RenameAsync(s.Id, newTitle);
            await ShowHistoryAsync();
        };
        box.LostFocus += (_, _) => { if (_editingThreadId == s.Id) Restore(); };
        box.Loaded += (_, _) => { box.Focus(FocusState.Programmatic); box.SelectAll(); };
    }

    private void ConfirmDelete(ThreadSummary s)
    {
        _pendingDeleteId = s.Id;
        MsgBoxTitle.Text = "Delete this thread?";
        MsgBoxText.Text = $"“{TitleOf(s)}” and its screenshots will be removed for good.";
        MsgBoxOk.Content = "Delete";
        MsgBoxScrim.Visibility = Visibility.Visible;
    }

    private void OnMsgBoxCancelClick(object sender, RoutedEventArgs e)
    {
        _pendingDeleteId = null;
        MsgBoxScrim.Visibility = Visibility.Collapsed;
    }

    private async void OnMsgBoxOkClick(object sender, RoutedEventArgs e)
    {
        MsgBoxScrim.Visibility = Visibility.Collapsed;
        if (_pendingDeleteId is not Guid id) return;
        _pendingDeleteId = null;
        await ThreadSession.Current.Store.DeleteAsync(id);
        // Deleting the open thread starts a new one.
        if (ThreadSession.Current.Thread.Id == id) StartNewThread();
        await ShowHistoryAsync();
    }

    private void StartNewThread()
    {
        _queryCts?.Cancel();
        ThreadSession.Current.NewThread();
        _render?.Reset();
    }

    private void OnNewThreadClick(object sender, RoutedEventArgs e)
    {
        StartNewThread();
        SetBodyOverlay(BodyOverlay.None);
    }
}
