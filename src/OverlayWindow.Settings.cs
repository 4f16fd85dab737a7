using System.Text.RegularExpressions;
using Garrotix.Configuration;
using Garrotix.Hotkeys;
using Garrotix.Theme;
using Garrotix.Threads;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Windows.System;
using Windows.UI.Core;

namespace Garrotix;

/// <summary>
/// The settings view: history, opacity, appearance, answer colour, the default prompt, the
/// send options and the hotkeys card.
/// </summary>
public sealed partial class OverlayWindow
{
    private void BuildSettings()
    {
        NewThreadPerSendToggle.IsOn = LocalSettings.Current.NewThreadPerSend ?? false;
        KeepPromptToggle.IsOn = LocalSettings.Current.KeepPromptAfterSend ?? false;
        PromptOverrideBox.Text = LocalSettings.Current.PromptOverride ?? "";
        PromptOverrideBox.PlaceholderText = RuntimeConfig.Current.ServerPrompt;
        if (_themeSegments.Count == 0) BuildAppearance();
        foreach (var (segment, mode) in _themeSegments) segment.IsChecked = mode == ThemeController.Current.Mode;
        RefreshFontColor();
        if (_hotkeyList is null) BuildHotkeyCard();
        RefreshHotkeyRows();
    }

    private void OnKeepHistoryToggled(object sender, RoutedEventArgs e)
    {
        if (_suppressKeepHistoryChange) return;
        LocalSettings.Current.KeepAiHistory = KeepHistoryToggle.IsOn;
        LocalSettings.Current.Save();
        ThreadSession.Current.SetKeepAiHistory(KeepHistoryToggle.IsOn);
    }

    private void OnNewThreadPerSendToggled(object sender, RoutedEventArgs e)
    {
        LocalSettings.Current.NewThreadPerSend = NewThreadPerSendToggle.IsOn;
        LocalSettings.Current.Save();
    }

    private void OnKeepPromptToggled(object sender, RoutedEventArgs e)
    {
        LocalSettings.Current.KeepPromptAfterSend = KeepPromptToggle.IsOn;
        LocalSettings.Current.Save();
    }

    private void OnOpacitySliderChanged(object sender, RangeBaseValueChangedEventArgs e)
    {
        // InitializeComponent raises a change when it sets the slider's Minimum, before the window
        // exists; that is no user edit and must not overwrite the saved opacity.
        if (!_suppressOpacityChange && _hwnd != IntPtr.Zero) SetOpacity(e.NewValue);
    }

    /// <summary>Blank restores the server's prompt.</summary>
    private void OnPromptOverrideLostFocus(object sender, RoutedEventArgs e)
    {
        var text = PromptOverrideBox.Text.Trim();
        LocalSettings.Current.PromptOverride = text.Length > 0 ? text : null;
        LocalSettings.Current.Save();
    }

    // ---------- appearance ----------

    private void BuildAppearance()
    {
        foreach (var (label, mode) in new[] { ("Light", AppearanceMode.Light), ("Dark", AppearanceMode.Dark), ("System", AppearanceMode.System) })
        {
            var segment = new ToggleButton { Content = label, MinWidth = 72 };
            segment.Click += (_, _) => ThemeController.Current.SetMode(mode);
            _themeSegments.Add((segment, mode));
            ThemeSegmentHost.Children.Add(segment);
        }

        foreach (var (name, hex) in FontColorSwatches)
        {
            var fill = new Ellipse
            {
                Width = 22, Height = 22,
                Fill = hex is null ? DimBrush : new SolidColorBrush(ParseHex(hex)),
                Stroke = ChipBorderBrush, StrokeThickness = 1,
            };
            var ring = new Border
            {
                Width = 30, Height = 30, CornerRadius = new CornerRadius(15), BorderThickness = new Thickness(2),
                Child = fill, Background = HotkeyTransparentBrush,
            };
            ToolTipService.SetToolTip(ring, name);
            ring.Tapped += (_, _) => ApplyTextColor(hex);
            _fontColorRings.Add((ring, hex ?? ""));
            FontColorHost.Children.Add(ring);
        }

        _fontColorHexBox = new TextBox { PlaceholderText = "#RRGGBB", Width = 110 };
        _fontColorHexBox.KeyDown += (_, e) => { if (e.Key == VirtualKey.Enter) { e.Handled = true; ApplyTypedColor(); } };
        var apply = new Button { Content = "Apply" };
        apply.Click += (_, _) => ApplyTypedColor();
        _fontColorError = new TextBlock
        {
            Text = "Use #RRGGBB, for example #22D3EE.", Foreground = HotkeyErrorBrush, FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed,
        };
        FontColorHexHost.Children.Add(_fontColorHexBox);
        FontColorHexHost.Children.Add(apply);
        FontColorHexHost.Children.Add(_fontColorError);
    }

    private static Windows.UI.Color ParseHex(string hex) => ColorHelper.FromArgb(255,
        Convert.ToByte(hex.Substring(1, 2), 16), Convert.ToByte(hex.Substring(3, 2), 16), Convert.ToByte(hex.Substring(5, 2), 16));

    private void ApplyTypedColor()
    {
        var text = _fontColorHexBox!.Text.Trim();
        if (!Regex.IsMatch(text, "^#[0-9A-Fa-f]{6}$"))
        {
            _fontColorError!.Visibility = Visibility.Visible;
            return;
        }
        ApplyTextColor(text.ToUpperInvariant());
    }

    /// <summary>Null is the theme's own colour.</summary>
    private void ApplyTextColor(string? hex)
    {
        LocalSettings.Current.ResponseTextColorHex = hex;
        LocalSettings.Current.Save();
        _render?.SetTextColor(hex!);
        RefreshFontColor();
    }

    private void RefreshFontColor()
    {
        var current = LocalSettings.Current.ResponseTextColorHex ?? "";
        foreach (var (ring, hex) in _fontColorRings)
            ring.BorderBrush = string.Equals(hex, current, StringComparison.OrdinalIgnoreCase) ? CreditBlueBrush : HotkeyTransparentBrush;
        if (_fontColorHexBox is not null) _fontColorHexBox.Text = current;
        if (_fontColorError is not null) _fontColorError.Visibility = Visibility.Collapsed;
    }

    // ---------- hotkeys ----------

    private void BuildHotkeyCard()
    {
        _hotkeyList = new StackPanel { Spacing = 6 };
        foreach (var (action, title, _) in HelpRows)
        {
            var ui = new HotkeyRowUi { Action = action };
            ui.Row = new Grid { ColumnSpacing = 8, Padding = new Thickness(6, 4, 6, 4), CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(1) };
            ui.Row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            ui.Row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            ui.Row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            ui.Label = new TextBlock { Text = title, VerticalAlignment = VerticalAlignment.Center };
            ui.ChipText = new TextBlock { Foreground = ChipTextBrush, FontSize = 12 };
            ui.Chip = new Button
            {
                Content = ui.ChipText, Background = ChipBgBrush, BorderBrush = ChipBorderBrush, MinWidth = 120,
                CornerRadius = new CornerRadius(6),
            };
            ui.Chip.Click += (_, _) => BeginHotkeyCapture(action);
            ui.Chip.PreviewKeyDown += (_, e) => OnHotkeyCaptureKey(action, e);
            // Space and Enter are recorded keys here, so their key-up must not click the chip again.
            ui.Chip.PreviewKeyUp += (_, e) => e.Handled = e.Key is VirtualKey.Space or VirtualKey.Enter;
            ui.ResetBtn = new Button { Content = "Reset", FontSize = 12 };
            ui.ResetBtn.Click += (_, _) => ResetHotkey(action);
            Grid.SetColumn(ui.Chip, 1);
            Grid.SetColumn(ui.ResetBtn, 2);
            ui.Row.Children.Add(ui.Label);
            ui.Row.Children.Add(ui.Chip);
            ui.Row.Children.Add(ui.ResetBtn);
            ui.Message = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed, Margin = new Thickness(6, 0, 6, 0) };
            ui.WarnButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Visibility = Visibility.Collapsed, Margin = new Thickness(6, 0, 6, 0) };
            var useAnyway = new Button { Content = "Use anyway" };
            useAnyway.Click += (_, _) => { if (_pendingWarnCombo is { } combo) KeepHotkey(action, combo); };
            var cancel = new Button { Content = "Cancel" };
            cancel.Click += (_, _) => EndHotkeyCapture();
            ui.WarnButtons.Children.Add(useAnyway);
            ui.WarnButtons.Children.Add(cancel);
            var pulse = new DoubleAnimation { From = 1, To = 0.45, Duration = TimeSpan.FromMilliseconds(600), AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever };
            Storyboard.SetTarget(pulse, ui.Chip);
            Storyboard.SetTargetProperty(pulse, "Opacity");
            ui.Pulse = new Storyboard();
            ui.Pulse.Children.Add(pulse);
            ui.Container = new StackPanel { Spacing = 4 };
            ui.Container.Children.Add(ui.Row);
            ui.Container.Children.Add(ui.Message);
            ui.Container.Children.Add(ui.WarnButtons);
            _hotkeyRows[action] = ui;
            _hotkeyList.Children.Add(ui.Container);
        }
        HotkeysCard.Children.Add(_hotkeyList);
    }

    /// <summary>Each row: its effective combo, Reset only when overridden, and a registration failure.</summary>
    private void RefreshHotkeyRows()
    {
        foreach (var ui in _hotkeyRows.Values)
        {
            var effective = HotkeyStore.EffectiveFor(ui.Action);
            ui.ChipText.Text = effective is null ? "Not set" : ComboFormatter.Display(effective);
            ui.ResetBtn.Visibility = HotkeyStore.IsOverridden(ui.Action) ? Visibility.Visible : Visibility.Collapsed;
            ui.WarnButtons.Visibility = Visibility.Collapsed;
            var failed = effective is not null && !ActiveHotkeys.ContainsKey(ui.Action);
            ShowRowMessage(ui, failed ? "Couldn't register this shortcut: another app holds it." : null);
        }
    }

    private void ShowRowMessage(HotkeyRowUi ui, string? message, bool error = true)
    {
        ui.Message.Text = message ?? "";
        ui.Message.Foreground = error ? HotkeyErrorBrush : DimBrush;
        ui.Message.Visibility = message is null ? Visibility.Collapsed : Visibility.Visible;
        ui.Row.BorderBrush = message is not null && error ? HotkeyErrorBrush : HotkeyTransparentBrush;
    }

    /// <summary>Records the next combo on the chip; the hotkeys are off meanwhile so they can be pressed.</summary>
    private void BeginHotkeyCapture(string action)
    {
        if (_capturingAction is not null && _capturingAction != action) EndHotkeyCapture();
        _capturingAction = action;
        _awaitingWarnDecision = false;
        _pendingWarnCombo = null;
        _hotkeys?.Suspend();
        var ui = _hotkeyRows[action];
        ui.ChipText.Text = "Press keys… (Esc cancels)";
        ShowRowMessage(ui, null);
        ui.WarnButtons.Visibility = Visibility.Collapsed;
        ui.Pulse.Begin();
    }

    private static bool IsDown(VirtualKey key) =>
        InputKeyboardSource.GetKeyStateForCurrentThread(key).HasFlag(CoreVirtualKeyStates.Down);

    private void OnHotkeyCaptureKey(string action, KeyRoutedEventArgs e)
    {
        if (_capturingAction != action || _awaitingWarnDecision) return;
        e.Handled = true;
        var ui = _hotkeyRows[action];
        if (e.Key == VirtualKey.Escape) { EndHotkeyCapture(); return; }
        if (ComboFormatter.IsModifier(e.Key)) return;
        var combo = ComboFormatter.Build(IsDown(VirtualKey.Control), IsDown(VirtualKey.Menu), IsDown(VirtualKey.Shift),
            IsDown(VirtualKey.LeftWindows) || IsDown(VirtualKey.RightWindows), ComboFormatter.KeyToken(e.Key));
        if (combo is null || !ComboParser.TryParse(combo, out _, out _))
        {
            ShowRowMessage(ui, "Use a modifier (Ctrl, Alt, Shift or Win) with a letter, digit, F-key, arrow or bracket.");
            return;
        }
        foreach (var (other, title, _) in HelpRows)
        {
            if (other != action && HotkeyStore.EffectiveFor(other) is { } held && CombosSame(held, combo))
            {
                ShowRowMessage(ui, $"{ComboFormatter.Display(combo)} is already used by {title}.");
                return;
            }
        }
        if (SystemShortcuts.TryDescribe(combo, out var feature))
        {
            _awaitingWarnDecision = true;
            _pendingWarnCombo = combo;
            ui.Pulse.Stop();
            ui.ChipText.Text = ComboFormatter.Display(combo);
            ShowRowMessage(ui, $"Windows uses {ComboFormatter.Display(combo)} for {feature}. Use it anyway?", error: false);
            ui.WarnButtons.Visibility = Visibility.Visible;
            return;
        }
        KeepHotkey(action, combo);
    }

    /// <summary>Saves the combo (none when it is the baseline's) and registers the effective set.</summary>
    private void KeepHotkey(string action, string combo)
    {
        if (HotkeyStore.BaselineFor(action) is { } baseline && CombosSame(baseline, combo)) HotkeyStore.RemoveOverride(action);
        else HotkeyStore.SetOverride(action, combo);
        EndHotkeyCapture();
    }

    private void ResetHotkey(string action)
    {
        if (_capturingAction is not null) EndHotkeyCapture();
        HotkeyStore.RemoveOverride(action);
        _hotkeys?.ApplyCombos(HotkeyStore.Effective());
        AfterHotkeysChanged();
    }

    /// <summary>Ends recording, or cancels it, and re-registers the effective combos.</summary>
    private void EndHotkeyCapture()
    {
        if (_capturingAction is { } action && _hotkeyRows.TryGetValue(action, out var ui)) ui.Pulse.Stop();
        _capturingAction = null;
        _awaitingWarnDecision = false;
        _pendingWarnCombo = null;
        _hotkeys?.ApplyCombos(HotkeyStore.Effective());
        AfterHotkeysChanged();
    }

    private void AfterHotkeysChanged()
    {
        RefreshHotkeyRows();
        RefreshCaptureHint();
        CheckHotkeyCollisions();
    }
}
