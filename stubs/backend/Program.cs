// Stand-in for the Garrotix backend, which cannot be had. It keeps its own state: accounts from
// accounts.json beside it, the bearer tokens it issues, per-account token usage against a cap and
// a per-account request rate limit. The model answer is a plain stand-in computed from the
// request. Google sign-in and the web pages are plain stand-ins; billing answers unpaid.
// Start: dotnet run --project stubs/backend -- --urls http://127.0.0.1:5080
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();
var root = builder.Environment.ContentRootPath;
var accounts = JsonSerializer.Deserialize<List<Account>>(File.ReadAllText(Path.Combine(root, "accounts.json")),
    new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
// A rotated token stays good for a short grace, so a request already under way with it, or a
// second verify, still passes.
var tokens = new ConcurrentDictionary<string, (Account Account, DateTime? Expires)>();
var rotationGrace = TimeSpan.FromSeconds(30);
var requests = new ConcurrentDictionary<string, Queue<DateTime>>();
const int RateLimit = 10;
var rateWindow = TimeSpan.FromSeconds(60);
const string DefaultModel = "claude-haiku-4-5-20251001";
var models = new[] { new { id = DefaultModel, name = "Haiku 4.5" }, new { id = "claude-sonnet-4-5", name = "Sonnet 4.5" } };
// Written as a Mac user types them; the app keeps the key and maps it to Ctrl+Shift+Alt.
var hotkeys = new Dictionary<string, string>
{
    ["capture"] = "⌘+⇧+Space", ["capture_stage"] = "⌘+⇧+S", ["toggle"] = "⌘+⇧+H",
    ["opacity_up"] = "⌘+⇧+]", ["opacity_down"] = "⌘+⇧+[", ["clear"] = "⌘+⇧+C",
};

string Issue(Account a)
{
    var t = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
    tokens[t] = (a, null);
    return t;
}

Account? Bearer(HttpRequest r)
{
    var h = r.Headers.Authorization.ToString();
    return h.StartsWith("Bearer ") && tokens.TryGetValue(h[7..], out var t) && (t.Expires is null || t.Expires > DateTime.UtcNow)
        ? t.Account : null;
}

string BaseUrl(HttpRequest r) => $"{r.Scheme}://{r.Host}";

JsonObject Config(Account a, HttpRequest r)
{
    var c = new JsonObject
    {
        ["model"] = DefaultModel,
        ["defaultPrompt"] = "Answer the question on the screen. If there is none, summarize it in a few terse bullet points.",
        ["heartbeatIntervalSeconds"] = 5,
        ["defaultModel"] = DefaultModel,
        ["models"] = JsonSerializer.SerializeToNode(models),
        ["hotkeys"] = JsonSerializer.SerializeToNode(hotkeys),
        ["tokensUsed"] = a.TokensUsed,
        ["tokensRemaining"] = Math.Max(0, a.Remaining),
        ["tokenCap"] = a.TokenCap,
        ["usageWarning75"] = a.TokensUsed >= a.TokenCap * 0.75,
        ["usageWarning90"] = a.TokensUsed >= a.TokenCap * 0.90,
        ["plan"] = a.Plan,
        ["subscriptionStatus"] = a.SubscriptionStatus,
    };
    var adminFile = Path.Combine(root, "admin-message.json");
    if (a.Remaining <= 0)
        c["adminMessage"] = new JsonObject
        {
            ["id"] = "auto_token_cap", ["type"] = "BLOCKING", ["headerText"] = "You're out of credits",
            ["bodyMarkdown"] = $"You have used all {a.TokenCap} tokens of your {a.Plan} plan.",
            ["actionLabel"] = "Upgrade", ["actionUrl"] = BaseUrl(r) + "/account/billing",
        };
    else if (File.Exists(adminFile))
        c["adminMessage"] = JsonNode.Parse(File.ReadAllText(adminFile));
    return c;
}

async Task<JsonElement> Body(HttpRequest r)
{
    try { return (await JsonDocument.ParseAsync(r.Body)).RootElement.Clone(); }
    catch (JsonException) { return default; }
}

string? Str(JsonElement o, string name) =>
    o.ValueKind == JsonValueKind.Object && o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

// PNG keeps width and height, big-endian, in its IHDR chunk at bytes 16 to 24.
string DescribeImage(string? b64)
{
    if (b64 is null) return "no screenshot";
    try
    {
        var bytes = Convert.FromBase64String(b64);
        if (bytes.Length >= 24 && bytes.AsSpan(0, 8).SequenceEqual(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }))
            return $"a {System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(16))}×" +
                   $"{System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(20))} PNG screenshot ({bytes.Length / 1024} KB)";
        return $"an image of {bytes.Length} bytes that is not a PNG";
    }
    catch (FormatException) { return "an image that is not base64"; }
}

string Answer(string prompt, string model, string image)
{
    var asked = prompt.Split('\n', StringSplitOptions.RemoveEmptyEntries).Last().Trim();
    var words = asked.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
    return $"Stand-in answer from `{model}`: you asked {words} words with {image}.\n\n" +
           $"```\n{asked}\n```\n\nThe whole prompt was {prompt.Length} characters long.";
}

app.MapPost("/api/auth/app-login", async (HttpRequest r) =>
{
    var b = await Body(r);
    var a = accounts.FirstOrDefault(x => string.Equals(x.Email, Str(b, "email"), StringComparison.OrdinalIgnoreCase)
                                         && x.Password == Str(b, "password"));
    if (a is null) return Results.Json(new { error = "Incorrect email or password." }, statusCode: 401);
    Console.WriteLine($"login: {a.Email} from {Str(b, "osVersion")} {Str(b, "cpuArch")}");
    return Results.Json(new { token = Issue(a), config = Config(a, r) });
});

app.MapPost("/api/auth/app-verify", (HttpRequest r) =>
{
    var a = Bearer(r);
    if (a is null) return Results.Json(new { error = "Session expired." }, statusCode: 401);
    var old = r.Headers.Authorization.ToString()[7..];
    tokens[old] = (a, tokens[old].Expires ?? DateTime.UtcNow + rotationGrace);
    return Results.Json(new { token = Issue(a), config = Config(a, r) });
});

app.MapPost("/api/proxy/query", async (HttpContext ctx) =>
{
    var a = Bearer(ctx.Request);
    if (a is null) { ctx.Response.StatusCode = 401; return; }

    int? reset = null;
    lock (a)
    {
        var q = requests.GetOrAdd(a.Email, _ => new Queue<DateTime>());
        var now = DateTime.UtcNow;
        while (q.Count > 0 && now - q.Peek() >= rateWindow) q.Dequeue();
        if (q.Count >= RateLimit) reset = (int)Math.Ceiling((rateWindow - (now - q.Peek())).TotalSeconds);
        else q.Enqueue(now);
    }
    if (reset is int s)
    {
        ctx.Response.Headers["x-ratelimit-reset"] = s.ToString();
        await Results.Json(new { error = "Too many requests.", resetInSeconds = s }, statusCode: 429).ExecuteAsync(ctx);
        return;
    }
    if (a.Remaining <= 0)
    {
        await Results.Json(new { error = "You're out of credits.", tokensRemaining = 0, usageWarning75 = true, usageWarning90 = true },
            statusCode: 429).ExecuteAsync(ctx);
        return;
    }

    var b = await Body(ctx.Request);
    var prompt = Str(b, "prompt") ?? "";
    var model = Str(b, "model") ?? DefaultModel;
    ctx.Response.ContentType = "text/event-stream";
    ctx.Response.Headers.CacheControl = "no-cache";
    async Task Send(string text) { await ctx.Response.WriteAsync(text); await ctx.Response.Body.FlushAsync(); }
    async Task Frame(object data) => await Send("data: " + JsonSerializer.Serialize(data) + "\n\n");

    await Send(": connected\n\n");
    if (string.IsNullOrWhiteSpace(prompt))
    {
        await Frame(new { type = "error", message = "The prompt is empty." });
        return;
    }
    var answer = Answer(prompt, model, DescribeImage(Str(b, "imageBase64")));
    var words = answer.Split(' ');
    var per = Math.Max(1, words.Length / 8);
    for (var i = 0; i < words.Length; i += per)
    {
        await Frame(new { type = "chunk", text = string.Join(' ', words.Skip(i).Take(per)) + (i + per < words.Length ? " " : "") });
        await Send(": heartbeat\n\n");
        await Task.Delay(60);
    }
    // About four characters a token, as models count them; an image costs a flat 800.
    var used = (prompt.Length + answer.Length) / 4 + (Str(b, "imageBase64") is null ? 0 : 800);
    lock (a) { a.TokensUsed += used; a.Queries++; }
    await Frame(new
    {
        type = "done", tokensUsed = used, tokensRemaining = Math.Max(0, a.Remaining),
        usageWarning75 = a.TokensUsed >= a.TokenCap * 0.75, usageWarning90 = a.TokensUsed >= a.TokenCap * 0.90,
        usedFallback = false, blurResponses = false, lifetimeQueryCount = a.Queries, overCap = a.Remaining <= 0,
    });
});

var telemetry = new ConcurrentQueue<string>();
app.MapPost("/api/telemetry/query", async (HttpRequest r) =>
{
    var a = Bearer(r);
    if (a is null) return Results.StatusCode(401);
    var body = (await Body(r)).GetRawText();
    telemetry.Enqueue(body);
    Console.WriteLine($"telemetry #{telemetry.Count} from {a.Email}: {body}");
    return Results.Json(new { ok = true });
});

// ---------- pages (plain stand-ins) ----------

IResult Page(string title, string body) => Results.Content(
    $"<!doctype html><meta charset=\"utf-8\"><title>{WebUtility.HtmlEncode(title)}</title>" +
    $"<body style=\"font-family:sans-serif;max-width:32em;margin:3em auto\"><h1>{WebUtility.HtmlEncode(title)}</h1>{body}</body>",
    "text/html; charset=utf-8");

bool Loopback(string? url) => Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme == "http" && u.IsLoopback;

app.MapGet("/auth/google/start", (string? redirect_uri) => !Loopback(redirect_uri)
    ? Page("Google sign-in", "<p>Missing or non-loopback redirect_uri.</p>")
    : Page("Google sign-in (stand-in)",
        "<p>This stand-in signs in an existing account by its email.</p><form method=\"post\" action=\"/auth/google/complete\">" +
        $"<input type=\"hidden\" name=\"redirect_uri\" value=\"{WebUtility.HtmlEncode(redirect_uri)}\">" +
        "<input name=\"email\" type=\"email\" placeholder=\"you@example.com\" required> <button>Continue</button></form>"));

app.MapPost("/auth/google/complete", async (HttpRequest r) =>
{
    var form = await r.ReadFormAsync();
    var redirect = form["redirect_uri"].ToString();
    var a = accounts.FirstOrDefault(x => string.Equals(x.Email, form["email"], StringComparison.OrdinalIgnoreCase));
    if (!Loopback(redirect)) return Page("Google sign-in", "<p>Non-loopback redirect_uri.</p>");
    if (a is null) return Results.Redirect(redirect + "?error=no_account");
    return Results.Redirect(redirect + "?token=" + Uri.EscapeDataString(Issue(a)));
});

app.MapGet("/forgot-password", () => Page("Reset your password", "<p>Password resets are not sent by this stand-in.</p>"));
app.MapGet("/signup", () => Page("Create an account", "<p>Accounts are listed in accounts.json beside this stand-in.</p>"));
app.MapGet("/account", () => Page("Your account", "<ul>" + string.Concat(accounts.Select(a =>
    $"<li>{WebUtility.HtmlEncode(a.Email)}: {a.Plan}, {a.TokensUsed} of {a.TokenCap} tokens used</li>")) + "</ul>"));
app.MapGet("/account/billing", () => Page("Billing", "<p>Status: unpaid. No payment can be made in this stand-in.</p>"));

app.Run();

sealed class Account
{
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
    public string Plan { get; set; } = "free";
    public string SubscriptionStatus { get; set; } = "none";
    public int TokenCap { get; set; }
    public int TokensUsed { get; set; }
    public int Queries { get; set; }
    public int Remaining => TokenCap - TokensUsed;
}
