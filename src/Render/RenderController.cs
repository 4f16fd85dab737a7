using System.Text.Json;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using Garrotix.Threads;

namespace Garrotix.Render;

/// <summary>
/// Owns the WebView2: navigation, the theme, and history entries. It implements nothing — it just
/// knows how to draw. Everything it puts on screen is a serialized envelope: renderThread for the
/// open thread, streamStart/stream tokens for a live answer.
/// </summary>
public sealed class RenderController
{
    private const string VirtualHost = "garrotix.assets";
    private const int ThumbMaxDim = 200;
    private readonly WebView2 _web;
    private readonly DispatcherQueue _dispatcher;
    private bool _coreReady, _pageReady, _light;
    private object? _lastFull;
    private bool _streaming;
    private string _streamText = string.Empty;
    private readonly Dictionary<(Guid, int), string> _thumbCache = new();
    private string? _creditBlock;

    public RenderController(WebView2 web, DispatcherQueue dispatcher) { _web = web; _dispatcher = dispatcher; }

    public Action<int>? OnOpenImage { get; set; }
    public Action? OnOpenUrl { get; set; }
    public Action<int, int, int>? OnScrollMetrics { get; set; }   // top, height, client
    public DispatcherQueue Dispatcher => _dispatcher;
    public bool IsPageReady => _pageReady;
    public string CurrentText => _streamText;

    public async Task InitializeAsync(string assetsFolder, bool light)
    {
        await _web.EnsureCoreWebView2Async();
        var core = _web.CoreWebView2;
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.AreBrowserAcceleratorKeysEnabled = false;

        _light = light;
        _web.DefaultBackgroundColor = light ? LightBg : DarkBg;      // native colour — no flash at load
        _injectedThemeScriptId = await core.AddScriptToExecuteOnDocumentCreatedAsync(ThemeInjection(light));

        core.SetVirtualHostNameToFolderMapping(VirtualHost, assetsFolder, CoreWebView2HostResourceAccessKind.Deny);

        core.WebMessageReceived += OnWebMessageReceived;
        _coreReady = true;

        _web.Source = new Uri($"https://{VirtualHost}/index.html");
    }

    // CSS hooks key off this class. The script runs before the document has its <html> element,
    // so it sets the class as soon as that element is inserted, before main.js reads it.
    private static string ThemeInjection(bool light) =>
        $"(function(c){{function s(){{var e=document.documentElement;if(e)e.className=c;return e;}}" +
        $"if(!s())new MutationObserver(function(r,o){{if(s())o.disconnect();}})" +
        $".observe(document,{{childList:true}});}})('{(light ? "light" : "dark")}');";

    public async Task SetThemeAsync(bool light)
    {
        _light = light;
        _web.DefaultBackgroundColor = light ? LightBg : DarkBg;

        // The startup injection hardcodes the theme it was built for. Once it's installed, the
        // only way to change the documentElement class is to replace the injection — otherwise
        // every page load after this one repaints itself with the old theme.
        if (_coreReady)
        {
            var core = _web.CoreWebView2;
            if (_injectedThemeScriptId != null)
                core.RemoveScriptToExecuteOnDocumentCreated(_injectedThemeScriptId);
            _injectedThemeScriptId = await core.AddScriptToExecuteOnDocumentCreatedAsync(ThemeInjection(light));
        }

        if (_pageReady) Post(new { type = "theme", light });
    }

    // ---------- messages ----------

    private void OnWebMessageReceived(CoreWebView2 sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
        string? json = null;
        try { json = args.TryGetWebMessageAsString(); } catch { /* non-string messages are ignored */ }
        if (json is null) return;

        // The page cannot receive posts before it signals ready, so this replays every piece of
        // state set while it was loading: theme, pill alphas, text colour, the last full render
        // and any credit block.
        if (json == "ready")
        {
            _pageReady = true;
            Post(new { type = "theme", light = _light });
            Post(PillMessage());
            Post(new { type = "textColor", color = _textColorHex });
            // The replayed envelope may be a streamStart, which leaves the page with the thread
            // and an empty answer card until the next token repost.
            if (_lastFull != null) Post(_lastFull);
            if (_creditBlock != null) Post(new { type = "block", show = true, message = _creditBlock });
            return;
        }

        // All of this is data the page claims — every field is validated before it's used.
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (!root.TryGetProperty("type", out var t)) return;
            switch (t.GetString())
            {
                // A non-integer or out-of-range index fails TryGetInt32, so the case is skipped
                // rather than throwing.
                case "openImage" when root.TryGetProperty("index", out var idx) && idx.TryGetInt32(out var i):
                    OnOpenImage?.Invoke(i);
                    break;
                case "openUrl" when OnOpenUrl != null:
                    OnOpenUrl();
                    break;
                case "scrollmetrics"
                    when root.TryGetProperty("top", out var top) && top.TryGetInt32(out var topV)
                      && root.TryGetProperty("height", out var ch) && ch.TryGetInt32(out var chV)
                      && root.TryGetProperty("client", out var cl) && cl.TryGetInt32(out var clV)
                      && OnScrollMetrics != null:
                    OnScrollMetrics(topV, chV, clV);
                    break;
            }
        }
        catch (JsonException) { /* malformed message from the page — ignored */ }
    }

    // ---------- commands ----------

    public void ScrollTo(int top) => Post(new { type = "scrollTo", top });
    public void RequestMetrics() => Post(new { type = "remetrics" });

    public void Reset()
    {
        // Clears the stored envelope and credit block too, so a later "ready" replays nothing from
        // the previous thread.
        _streaming = false; _streamText = string.Empty; _lastFull = null; _creditBlock = null;
        _thumbCache.Clear();
        Post(new { type = "reset" });
    }

    /// <summary>
    /// Cached thumbnails are keyed only by thread id and screenshot index, so they go stale if the
    /// image at an index changes; callers clear them here.
    /// </summary>
    public void InvalidateThumbnails() => _thumbCache.Clear();

    // ---------- rendering ----------

    /// <summary>The whole history: notes and turns in time order, each with its thumbnail.</summary>
    public async Task RenderThreadAsync(CaptureThread thread, int padBottom)
    {
        // A full render ends any live stream, so tokens that arrive afterwards are accumulated but
        // not posted over the finished thread.
        _streaming = false;
        var entries = await BuildEntriesAsync(thread);
        var env = new { type = "renderThread", entries, padBottom };
        // Stored so a page that reloads or becomes ready later can be repainted with the same
        // content.
        _lastFull = env;
        Post(env);
    }

    /// <summary>Thread until now, then an in-flight user card and streaming answer card.</summary>
    public async Task StreamStartAsync(CaptureThread priorThread, string prompt, DateTimeOffset timestamp,
        Capture.CapturedFrame? thumbFrame, int? thumbIndex, int padBottom)
    {
        // The text is reset before the awaits below, so tokens that arrive during them accumulate
        // in _streamText.
        _streaming = true; _streamText = string.Empty;
        var entries = await BuildEntriesAsync(priorThread);
        var thumb = thumbFrame is null ? null : await Thumbnailer.FromFrameAsync(thumbFrame, ThumbMaxDim);
        var env = new { type = "streamStart", entries,
            turn = new { type = "turn", ts = FormatTs(timestamp), prompt, image = thumb, imageIndex = thumbIndex },
            padBottom };
        _lastFull = env;
        Post(env);
        // Posts any tokens that arrived while entries and the thumbnail were being built, since
        // AppendToken's posts before the streamStart envelope would be wiped by it.
        if (_streamText.Length > 0) Post(new { type = "streamToken", text = _streamText });
    }

    public void AppendToken(string text)
    {
        // Each post carries the whole answer so far rather than the new piece, so a lost or late
        // message is repaired by the next one.
        _streamText += text;
        if (_streaming) Post(new { type = "streamToken", text = _streamText });
    }

    public void Complete() => _streaming = false;

    public void SetPadding(int padBottom) => Post(new { type = "pad", padBottom });

    // Pill alpha at the bottom of the slider's travel; it fades to nothing at the top.
    private const double PillMaxAlpha = 0.72;

    // Code pills never fall below this alpha.
    private const double CodeAlphaFloor = 0.15;

    private double _sliderValue = 1.0;
    private string? _textColorHex;

    public void SetPillAlpha(double sliderValue)
    {
        _sliderValue = sliderValue;
        Post(PillMessage());
    }

    public void SetTextColor(string hex)
    {
        _textColorHex = hex;
        Post(new { type = "textColor", color = hex });
    }

    private object PillMessage()
    {
        // Maps slider values 0.35..1.0 onto 0..1; anything below 0.35 gives full alpha. For
        // example, a value of 0.675 gives fraction 0.5, blockAlpha 0.36 and codeAlpha 0.36, while
        // 1.0 gives blockAlpha 0 and codeAlpha 0.15.
        double fraction = Math.Clamp((_sliderValue - 0.35) / 0.65, 0.0, 1.0);
        double blockAlpha = PillMaxAlpha * (1.0 - fraction);
        double codeAlpha = Math.Max(CodeAlphaFloor, blockAlpha);
        return new { type = "pills", blockAlpha, codeAlpha };
    }

    public void SetCreditBlock(bool show, string? message = null)
    {
        // Kept so the block survives a page reload and is replayed on "ready". An unchanged block
        // is not posted again, so each notice refresh does not scroll the page.
        var block = show ? (message ?? "You're out of credits.") : null;
        if (block == _creditBlock) return;
        _creditBlock = block;
        Post(new { type = "block", show, message = _creditBlock });
    }

    public void ShowServerError(Garrotix.Net.ServerError e)
    {
        _streaming = false;
        // A rate limit with a known reset time names the seconds; other rate limits get a generic
        // wait message. Credit exhaustion and other errors prefer the server's own message.
        string text = e.Kind == Garrotix.Net.ServerErrorKind.RateLimited && e.ResetInSeconds is int s
            ? $"Too many requests. Try again in {s}s."
            : e.Kind == Garrotix.Net.ServerErrorKind.RateLimited
                ? "Too many requests. Please wait a moment."
                : e.Kind == Garrotix.Net.ServerErrorKind.CapExceeded
                    ? (e.Message ?? "You're out of credits.")
                    : (e.Message ?? "The server reported an error.");
        Post(new { type = "error", message = text });
    }

    public void ShowConnectionError(string _)
    {
        _streaming = false;
        Post(new { type = "error", message = "Connection error. Please try again." });
    }

    // ---------- data preparation ----------

    private async Task<List<object>> BuildEntriesAsync(CaptureThread thread)
    {
        // Notes and turns are interleaved by creation time; the sort keeps each entry paired with
        // its timestamp.
        var items = new List<(DateTimeOffset ts, object entry)>();

        foreach (var n in thread.Notes)
        {
            var (image, idx) = await ThumbAsync(thread, n.ScreenshotIndex);
            items.Add((n.CreatedAt, new
            {
                type = "note", ts = FormatTs(n.CreatedAt), text = n.Text, image, imageIndex = idx
            }));
        }
        foreach (var t in thread.Turns)
        {
            var (image, idx) = await ThumbAsync(thread, t.ScreenshotIndex);
            items.Add((t.CreatedAt, new
            {
                type = "turn", ts = FormatTs(t.CreatedAt),
                prompt = t.Prompt, response = t.Response, image, imageIndex = idx
            }));
        }

        items.Sort((a, b) => a.ts.CompareTo(b.ts));
        return items.Select(i => i.entry).ToList();
    }

    private async Task<(string? image, int? index)> ThumbAsync(CaptureThread thread, int? screenshotIndex)
    {
        // No index means no image. An index whose screenshot is missing still returns the index so
        // the page keeps the reference with no image.
        if (screenshotIndex is not int idx) return (null, null);
        var shot = thread.Screenshot(idx);
        if (shot is null) return (null, idx);

        var key = (thread.Id, idx);
        if (_thumbCache.TryGetValue(key, out var cached)) return (cached, idx);

        // An in-memory frame is used when present; otherwise the stored file in the thread's
        // folder is read.
        string? uri = shot.Frame is not null
            ? await Thumbnailer.FromFrameAsync(shot.Frame, ThumbMaxDim)
            : await Thumbnailer.FromFileAsync(
                Path.Combine(ThreadSession.Current!.Store.FolderFor(thread.Id), shot.FileName), ThumbMaxDim);

        // A failed thumbnail is not cached, so it is tried again on the next render.
        if (uri != null) _thumbCache[key] = uri;
        return (uri, idx);
    }

    private static string FormatTs(DateTimeOffset ts) => ts.LocalDateTime.ToString("h:mm tt · MMM d");

    // ---------- transport ----------

    private void Post(object envelope)
    {
        // Messages sent before the core and page are both ready are dropped; callers depend on the
        // "ready" replay instead of a queue.
        if (!_coreReady || !_pageReady) return;
        _web.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(envelope));
    }

    // Must match body.dark/body.light in main.css — a mismatch is a flash of white at load.
    internal static readonly Windows.UI.Color DarkBg  = Windows.UI.Color.FromArgb(0xFF, 0x1C, 0x1E, 0x24);
    internal static readonly Windows.UI.Color LightBg = Windows.UI.Color.FromArgb(0xFF, 0xF7, 0xF5, 0xF0);

    // The injected theme script installed at startup. Tracked so it can be removed before a new
    // one is added — otherwise both the old and new scripts run on the next navigation.
    private string? _injectedThemeScriptId;
}
