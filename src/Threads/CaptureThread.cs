using System.Text.Json.Serialization;
using Garrotix.Capture;

namespace Garrotix.Threads;

public sealed record ThreadNote(string Text, DateTimeOffset CreatedAt, int? ScreenshotIndex);

/// <summary>KeepAiHistory: the turn was sent while earlier turns were carried forward as context.</summary>
public sealed record ThreadTurn(string Prompt, string Response, DateTimeOffset CreatedAt, int? ScreenshotIndex, bool KeepAiHistory);

/// <summary>A screenshot of the thread; Frame is held only in memory, so it is null once loaded from disk.</summary>
public sealed record ThreadScreenshot(int Index, string FileName)
{
    [JsonIgnore] public CapturedFrame? Frame { get; init; }
}

/// <summary>One thread: the notes, turns and screenshots of a session, saved as one JSON file.</summary>
public sealed class CaptureThread
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string? CustomTitle { get; set; }
    public List<ThreadNote> Notes { get; init; } = new();
    public List<ThreadTurn> Turns { get; init; } = new();
    public List<ThreadScreenshot> Screenshots { get; init; } = new();

    /// <summary>Set when the thread was reopened from the history view.</summary>
    [JsonIgnore] public bool LoadedFromHistory { get; set; }

    public ThreadScreenshot? Screenshot(int index) => Screenshots.FirstOrDefault(s => s.Index == index);

    /// <summary>The index the next screenshot added will get.</summary>
    public int NextScreenshotIndex => Screenshots.Count == 0 ? 0 : Screenshots.Max(s => s.Index) + 1;

    public ThreadScreenshot AddScreenshot(CapturedFrame frame)
    {
        var index = NextScreenshotIndex;
        var shot = new ThreadScreenshot(index, $"shot-{index}.png") { Frame = frame };
        Screenshots.Add(shot);
        return shot;
    }

    public void AddNote(string text, DateTimeOffset createdAt, int? screenshotIndex)
        => Notes.Add(new ThreadNote(text, createdAt, screenshotIndex));

    public void AddTurn(string prompt, string response, DateTimeOffset createdAt, int? screenshotIndex, bool keepAiHistory)
        => Turns.Add(new ThreadTurn(prompt, response, createdAt, screenshotIndex, keepAiHistory));
}
