using Garrotix.Capture;
using Garrotix.Threads;
using Xunit;

namespace Garrotix.Tests;

public class ThreadTests
{
    /// <summary>
    /// The store is shared by every test, so assertions filter rows by thread Id rather than
    /// counting all rows.
    /// </summary>
    private static readonly ThreadStore Store = ThreadSession.Current.Store;
    private static readonly DateTimeOffset T0 = new(2026, 5, 1, 9, 0, 0, TimeSpan.Zero);

    [Fact]
    public async Task A_thread_saved_loads_back_equal()
    {
        var t = new CaptureThread();
        t.AddNote("a note", T0, null);
        t.AddTurn("why?", "because", T0.AddMinutes(1), null, keepAiHistory: true);
        await Store.SaveAsync(t);
        var back = (await Store.LoadAsync(t.Id))!;
        Assert.Equal(t.Id, back.Id);
        Assert.Equal(t.Notes, back.Notes);
        Assert.Equal(t.Turns, back.Turns);
        Assert.Null(await Store.LoadAsync(Guid.NewGuid()));
    }

    [Fact]
    public async Task The_manifest_lists_threads_newest_first_with_previews_and_titles()
    {
        var session = ThreadSession.Current;
        var older = new CaptureThread();
        older.AddNote("first note", T0.AddDays(-2), null);
        older.AddNote("second note", T0.AddDays(-1), null);
        await Store.SaveAsync(older);
        await Store.SaveAsync(new CaptureThread());                 // empty: not listed
        var open = session.NewThread();
        await session.RecordTurnAsync(open, "second prompt", null, "r2", T0.AddHours(2));
        // Inserted at index 0 with an earlier time, so the preview comes from this turn rather
        // than the one recorded first; Count 3 is these two turns plus the note.
        open.Turns.Insert(0, new ThreadTurn("first prompt", "r1", T0.AddHours(1), null, false));
        // The note goes to the thread NewThread made current, and it does not change that thread's
        // kind from Ai.
        await session.AddNoteAsync("note on an ai thread");

        // Surrounding spaces are trimmed, leaving "My title".
        await session.RenameAsync(open.Id, "  My title ");
        await session.RenameAsync(older.Id, "Old one");
        var rows = (await Store.ListAsync()).Where(r => r.Id == open.Id || r.Id == older.Id).ToList();
        // The entries in open (T0 plus hours) are newer than those in older (T0 minus days), so
        // open comes first.
        Assert.Equal(new[] { open.Id, older.Id }, rows.Select(r => r.Id));
        Assert.Equal((ThreadKind.Ai, "first prompt", 3, "My title"), (rows[0].Kind, rows[0].Preview, rows[0].Count, rows[0].CustomTitle));
        Assert.Equal((ThreadKind.Note, "first note", 2, "Old one"), (rows[1].Kind, rows[1].Preview, rows[1].Count, rows[1].CustomTitle));
        // The row timestamp is the latest entry, T0 minus one day, not the first note.
        Assert.Equal(T0.AddDays(-1), rows[1].Timestamp);

        // A blank or null title clears to "".
        await session.RenameAsync(open.Id, " ");
        await session.RenameAsync(older.Id, null);
        Assert.All((await Store.ListAsync()).Where(r => r.Id == open.Id || r.Id == older.Id), r => Assert.Equal("", r.CustomTitle));

        await Store.DeleteAsync(older.Id);
        Assert.DoesNotContain(await Store.ListAsync(), r => r.Id == older.Id);
        Assert.False(Directory.Exists(Store.FolderFor(older.Id)));
    }

    [Fact]
    public async Task A_note_written_by_hand_lists_as_a_note_thread()
    {
        var session = ThreadSession.Current;
        var open = session.NewThread();
        await session.AddNoteAsync("remember the port");
        var row = (await Store.ListAsync()).Single(r => r.Id == open.Id);
        Assert.Equal((ThreadKind.Note, "remember the port", 1), (row.Kind, row.Preview, row.Count));
    }

    [Fact]
    public async Task A_thread_whose_screenshot_file_is_missing_still_loads()
    {
        var t = new CaptureThread();
        var shot = t.AddScreenshot(new CapturedFrame(new byte[16], 2, 2));
        t.AddTurn("look", "ok", T0, shot.Index, false);
        // The PNG is already there, so saving writes only the JSON.
        Directory.CreateDirectory(Store.FolderFor(t.Id));
        var png = Path.Combine(Store.FolderFor(t.Id), shot.FileName);
        File.WriteAllBytes(png, new byte[] { 1 });
        await Store.SaveAsync(t);
        // The thumbnail is the screenshot file inside the thread folder.
        Assert.Equal(png, (await Store.ListAsync()).Single(r => r.Id == t.Id).ThumbnailPath);
        File.Delete(png);

        var back = (await Store.LoadAsync(t.Id))!;
        var s = back.Screenshot(0)!;
        Assert.Equal((shot.FileName, (CapturedFrame?)null), (s.FileName, s.Frame));
        // An index with no screenshot gives null.
        Assert.Null(back.Screenshot(1));
        Assert.Equal(0, back.Turns[0].ScreenshotIndex);
    }

    [Fact]
    public void Kept_turns_are_carried_as_context_only_while_history_is_kept()
    {
        var session = ThreadSession.Current;
        var t = new CaptureThread();
        // Added out of time order: the context lists kept turns by timestamp, q1 before q2, and
        // drops q0.
        t.AddTurn("q2", "a2", T0.AddMinutes(2), null, keepAiHistory: true);
        t.AddTurn("q0", "not kept", T0, null, keepAiHistory: false);
        t.AddTurn("q1", "a1", T0.AddMinutes(1), null, keepAiHistory: true);
        session.SetKeepAiHistory(true);
        Assert.Equal("Earlier in this conversation:\n\nUser: q1\nAssistant: a1\n\nUser: q2\nAssistant: a2\n\nNow: next",
            session.PromptWithContext(t, "next"));
        Assert.Equal("next", session.PromptWithContext(new CaptureThread(), "next"));
        // Keeping history is session-wide state; turning it off hides even kept turns.
        session.SetKeepAiHistory(false);
        Assert.Equal("next", session.PromptWithContext(t, "next"));
    }
}
