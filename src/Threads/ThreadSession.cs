using System;
using System.Text;
using System.Threading.Tasks;

using Garrotix.Capture;

namespace Garrotix.Threads;

/// <summary>
/// Process-wide working state. Holds the one thread being edited right now and the
/// store that persists every thread.
/// </summary>
public sealed class ThreadSession
{
    public static ThreadSession Current { get; } = new();

    private readonly ThreadStore _store = new();

    private ThreadSession()
    {
        Thread = new CaptureThread();
    }

    /// <summary>The thread currently being edited.</summary>
    public CaptureThread Thread { get; private set; }

    public ThreadStore Store => _store;

    /// <summary>
    /// Whether prompts should carry conversation context forward.
    /// </summary>
    public bool KeepAiHistory { get; private set; }

    public void SetKeepAiHistory(bool on) => KeepAiHistory = on;

    /// <summary>
    /// The prompt as sent: while KeepAiHistory is on, the thread's earlier turns that were kept
    /// as conversation go ahead of it as context.
    /// </summary>
    public string PromptWithContext(CaptureThread thread, string prompt)
    {
        var earlier = KeepAiHistory ? thread.Turns.Where(t => t.KeepAiHistory).OrderBy(t => t.CreatedAt).ToList() : new();
        if (earlier.Count == 0) return prompt;
        var sb = new StringBuilder("Earlier in this conversation:\n");
        foreach (var t in earlier) sb.Append("\nUser: ").Append(t.Prompt).Append("\nAssistant: ").Append(t.Response).Append('\n');
        return sb.Append("\nNow: ").Append(prompt).ToString();
    }

    /// <summary>Starts a fresh thread, discarding the one in progress.</summary>
    public CaptureThread NewThread()
    {
        // The old thread is not saved here, so anything not already saved is lost.
        Thread = new CaptureThread();
        return Thread;
    }

    /// <summary>Makes a stored thread the one in progress, so it can be continued.</summary>
    public CaptureThread LoadThread(CaptureThread thread)
    {
        // Marks the thread so its earlier turns can be told apart from ones added in this session.
        thread.LoadedFromHistory = true;
        Thread = thread;
        return Thread;
    }

    /// <summary>
    /// Sets a thread's user-chosen title; pass null or blank to restore the first
    /// prompt as the title.
    /// </summary>
    public async Task RenameAsync(Guid id, string? title)
    {
        // Whitespace-only titles become null, which restores the first prompt as the title; other
        // titles are stored trimmed.
        var custom = string.IsNullOrWhiteSpace(title) ? null : title.Trim();

        // The open thread is saved whole from memory, because a title-only store update would be
        // overwritten by its next save.
        if (Thread.Id == id)
        {
            Thread.CustomTitle = custom;
            await _store.SaveAsync(Thread);
        }
        else
        {
            await _store.SetCustomTitleAsync(id, custom);
        }
    }

    /// <summary>Adds a note written by hand, with an optional screenshot to anchor it to.</summary>
    public async Task AddNoteAsync(string text, CapturedFrame? screenshot = null)
    {
        // The screenshot is added first so the note can refer to its index; without one the note
        // is unanchored.
        int? screenshotIndex = screenshot is null ? null : Thread.AddScreenshot(screenshot).Index;
        Thread.AddNote(text, DateTimeOffset.UtcNow, screenshotIndex);
        await _store.SaveAsync(Thread);
    }

    /// <summary>Records one completed turn and persists the thread.</summary>
    public async Task RecordTurnAsync(
        CaptureThread thread,
        string prompt,
        CapturedFrame? screenshot,
        string response,
        DateTimeOffset createdAt)
    {
        // Uses the thread passed in rather than Current's, so a reply that arrives after NewThread
        // or LoadThread still lands on the thread that sent the prompt.
        int? screenshotIndex = screenshot is null ? (int?)null : thread.AddScreenshot(screenshot).Index;
        thread.AddTurn(prompt, response, createdAt, screenshotIndex, KeepAiHistory);
        await _store.SaveAsync(thread);
    }
}
