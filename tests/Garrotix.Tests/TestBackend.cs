using System.Collections.Concurrent;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Garrotix.Tests;

/// <summary>
/// A loopback HTTP server standing in for the backend during the tests. Each test registers
/// its own answer under a key the request carries: the bearer token, else the login email.
/// Before any app code runs, it points LocalApplicationData, TEMP and GARROTIX_BACKEND_URL at
/// this test run's own folder and server, so no test touches a real user's settings.
/// </summary>
internal static class TestBackend
{
    public static string Url { get; private set; } = "";
    public static string Root { get; private set; } = "";
    private static readonly ConcurrentDictionary<string, Func<HttpListenerContext, string, Task>> Routes = new();

    [ModuleInitializer]
    internal static void Init()
    {
        Root = Path.Combine(Path.GetTempPath(), "garrotix-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(Root, "temp"));
        Directory.CreateDirectory(Path.Combine(Root, "localappdata"));
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(Root, true); } catch { } };
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "localappdata"));
        Environment.SetEnvironmentVariable("LOCALAPPDATA", Path.Combine(Root, "localappdata"));
        Environment.SetEnvironmentVariable("TEMP", Path.Combine(Root, "temp"));
        var listener = Listen(out var url);
        Url = url;
        Environment.SetEnvironmentVariable("GARROTIX_BACKEND_URL", Url);
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var ctx = await listener.GetContextAsync();
                _ = Task.Run(() => Serve(ctx));
            }
        });
    }

    /// <summary>A listener on a free loopback port.</summary>
    public static HttpListener Listen(out string url)
    {
        while (true)
        {
            var port = FreePort();
            var l = new HttpListener();
            l.Prefixes.Add($"http://127.0.0.1:{port}/");
            try { l.Start(); url = $"http://127.0.0.1:{port}"; return l; }
            catch (HttpListenerException) { l.Close(); }
        }
    }

    public static int FreePort()
    {
        var t = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        t.Start();
        var port = ((IPEndPoint)t.LocalEndpoint).Port;
        t.Stop();
        return port;
    }

    /// <summary>Answers requests whose bearer token (or login email) is the key.</summary>
    public static void On(string key, Func<HttpListenerContext, string, Task> handler) => Routes[key] = handler;

    /// <summary>A fresh key for one test.</summary>
    public static string NewKey() => "k" + Guid.NewGuid().ToString("N");

    private static async Task Serve(HttpListenerContext ctx)
    {
        try
        {
            var body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
            var auth = ctx.Request.Headers["Authorization"];
            string? key = auth?.StartsWith("Bearer ") == true ? auth[7..] : null;
            if (key is null && body.Length > 0)
            {
                using var doc = System.Text.Json.JsonDocument.Parse(body);
                if (doc.RootElement.TryGetProperty("email", out var e)) key = e.GetString();
            }
            if (key is not null && Routes.TryGetValue(key, out var handler)) await handler(ctx, body);
            else ctx.Response.StatusCode = 404;
        }
        catch { ctx.Response.StatusCode = 500; }
        try { ctx.Response.Close(); } catch { }
    }

    public static async Task Write(HttpListenerContext ctx, int status, string body,
        string contentType = "application/json", params (string, string)[] headers)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = contentType;
        foreach (var (k, v) in headers) ctx.Response.Headers[k] = v;
        var bytes = Encoding.UTF8.GetBytes(body);
        await ctx.Response.OutputStream.WriteAsync(bytes);
    }
}
