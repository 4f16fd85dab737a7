using System.Diagnostics;
using Garrotix.Capture;
using Garrotix.Configuration;
using Garrotix.Interop;
using Garrotix.Net;
using Garrotix.Notification;
using Garrotix.Pipeline;
using Garrotix.Render;
using Garrotix.Session;
using Garrotix.Threads;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Windows.System;

namespace Garrotix;

/// <summary>Capture and send: the hotkeys, the write box and the streamed query.</summary>
public sealed partial class OverlayWindow
{
    private CapturedFrame? CaptureScreen()
    {
        try { return ScreenCapture.CaptureMonitorOf(_hwnd); }
        catch (Exception ex) { Diagnostics.Log("capture failed: " + ex.Message); return null; }
    }

    /// <summary>The write box's text, else the user's default prompt, else the server's.</summary>
    private string PromptOrDefault()
    {
        var typed = WriteBox.Text.Trim();
        return typed.Length > 0 ? typed : RuntimeConfig.Current.PromptOverride ?? RuntimeConfig.Current.ServerPrompt;
    }

    private void CaptureAndSend()
    {
        if (!SessionManager.Current.IsAuthenticated) return;
        var frame = CaptureScreen();
        _ = SendAsync(PromptOrDefault(), frame);
    }

    private void StageCapture()
    {
        if (!SessionManager.Current.IsAuthenticated) return;
        _stagedFrame = CaptureScreen() ?? _stagedFrame;
        StagedChip.Visibility = _stagedFrame is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OnDiscardStagedClick(object sender, RoutedEventArgs e)
    {
        _stagedFrame = null;
        StagedChip.Visibility = Visibility.Collapsed;
    }

    private async void OnSendClick(object sender, RoutedEventArgs e) => await SendFromWriteBoxAsync();

    /// <summary>
    /// Send: the typed text with the staged frame if any; a staged frame alone takes the default
    /// prompt. While sending is blocked nothing is sent, so the staged frame stays.
    /// </summary>
    private async Task SendFromWriteBoxAsync()
    {
        if (NotificationCenter.Current.HasBlocking || WriteBox.Text.Trim().Length == 0 && _stagedFrame is null) return;
        var frame = _stagedFrame;
        var prompt = PromptOrDefault();
        _stagedFrame = null;
        StagedChip.Visibility = Visibility.Collapsed;
        EndWriteEditing();
        await SendAsync(prompt, frame);
    }

    // The overlay takes the keyboard only while the user writes, and hands it back after.

    private void OnWriteBoxPointerEntered(object sender, PointerRoutedEventArgs e)
    {
        if (_writeEditing) return;
        var foreground = NativeMethods.GetForegroundWindowInfo().Item1;
        if (foreground != _hwnd) _priorForegroundForEdit = foreground;
    }

    private void OnWriteBoxGotFocus(object sender, RoutedEventArgs e) => _writeEditing = true;

    private async void OnWriteBoxKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == VirtualKey.Enter) { e.Handled = true; await SendFromWriteBoxAsync(); }
        else if (e.Key == VirtualKey.Escape) { e.Handled = true; EndWriteEditing(); }
    }

    private void EndWriteEditing()
    {
        if (!_writeEditing) return;
        _writeEditing = false;
        if (_priorForegroundForEdit != IntPtr.Zero) NativeMethods.SetForegroundWindow(_priorForegroundForEdit);
        _priorForegroundForEdit = IntPtr.Zero;
    }

    /// <summary>
    /// One query: the thread so far and the in-flight card drawn, the prompt (with the kept turns
    /// as context) and the screenshot streamed through the proxy; on done the turn is recorded,
    /// the usage updated and telemetry sent. A new query cancels the one before it.
    /// </summary>
    private async Task SendAsync(string prompt, CapturedFrame? frame)
    {
        if (_render is null || NotificationCenter.Current.HasBlocking || SessionManager.Current.Token is not { } token) return;
        _queryCts?.Cancel();
        var cts = _queryCts = new CancellationTokenSource();
        var timer = new PipelineTimer();
        var clock = Stopwatch.StartNew();
        var startedAt = DateTimeOffset.UtcNow;
        timer.Mark("send", frame is null ? "no image" : $"image {frame.Width}x{frame.Height}");

        var session = ThreadSession.Current;
        if (LocalSettings.Current.NewThreadPerSend == true && session.Thread.Notes.Count + session.Thread.Turns.Count > 0)
            session.NewThread();
        var thread = session.Thread;
        var model = ModelCatalog.Selected ?? RuntimeConfig.Current.Model;
        var sent = session.PromptWithContext(thread, prompt);
        if (LocalSettings.Current.KeepPromptAfterSend != true) WriteBox.Text = "";

        // The in-flight card's screenshot opens under the index that RecordTurnAsync will give it.
        await _render.StreamStartAsync(thread, prompt, startedAt, frame,
            frame is null ? null : thread.NextScreenshotIndex, ComputeResponsePadding());
        string? image = null;
        if (frame is not null)
        {
            try
            {
                image = Convert.ToBase64String(await Thumbnailer.PngAsync(frame));
                timer.Mark("encoded", $"{image.Length / 1024} KB base64");
            }
            catch (Exception ex) { Diagnostics.Log("png encode failed: " + ex.Message); }
        }
        if (cts.IsCancellationRequested) return;

        var usageBefore = SessionManager.Current.Usage;
        var sink = new StreamRenderSink(_render, OnQueryServerError, usage =>
        {
            SessionManager.Current.SetUsage(SessionManager.Current.Usage.After(usage));
            RefreshUsage();
        }) { Timer = timer };
        sink.OnCompleted = async text =>
        {
            try { await session.RecordTurnAsync(thread, prompt, frame, text, startedAt); }
            catch (Exception ex) { Diagnostics.Log("record turn failed: " + ex.Message); }
        };
        sink.OnDoneUsage = usage => QueryTelemetry.Fire(SessionManager.Current.Token ?? "", QueryTelemetry.Build(
            model, sent, image is not null, clock.Elapsed.TotalMilliseconds,
            sink.FirstTokenAt is { } first ? (first - startedAt).TotalMilliseconds : 0, usage, usageBefore));
        _sink = sink;
        await _proxy.QueryAsync(sent, model, image, token, sink, cts.Token, timer);
    }

    /// <summary>
    /// A note stays on this machine: the write box's text, with the staged screenshot if any, is
    /// saved on the open thread and the thread redrawn. A blocking notice does not stop it.
    /// </summary>
    private async void OnNoteClick(object sender, RoutedEventArgs e)
    {
        var text = WriteBox.Text.Trim();
        if (text.Length == 0 && _stagedFrame is null) return;
        var frame = _stagedFrame;
        _stagedFrame = null;
        StagedChip.Visibility = Visibility.Collapsed;
        WriteBox.Text = "";
        try
        {
            await ThreadSession.Current.AddNoteAsync(text, frame);
            if (_render is not null) await _render.RenderThreadAsync(ThreadSession.Current.Thread, ComputeResponsePadding());
        }
        catch (Exception ex) { Diagnostics.Log("add note failed: " + ex.Message); }
    }

    /// <summary>A rate limit or server message is shown in the answer; the cap also blocks sending.</summary>
    private void OnQueryServerError(ServerError e)
    {
        _render?.ShowServerError(e);
        if (e.Kind != ServerErrorKind.CapExceeded) return;
        NotificationCenter.Current.Upsert(new NotificationMessage(NotificationMessage.CapId, NotificationKind.Blocking,
            "You're out of credits", e.Message ?? "Upgrade your plan to keep sending.", "Upgrade",
            AppConfig.Current.BackendUrl + "/account/billing"));
        SessionManager.Current.SetUsage(SessionManager.Current.Usage with { TokensRemaining = 0 });
        RefreshUsage();
        RefreshNotifications();
    }
}
