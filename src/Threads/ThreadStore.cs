using System.Text.Json;
using Garrotix.Render;

namespace Garrotix.Threads;

/// <summary>
/// Threads on disk under LocalApplicationData/Garrotix/threads: one folder per thread holding
/// thread.json and its screenshots as PNG files. The history manifest is read from them.
/// </summary>
public sealed class ThreadStore
{
    private const string ThreadFile = "thread.json";
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private readonly string _root = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Garrotix", "threads");

    public string FolderFor(Guid id) => Path.Combine(_root, id.ToString("N"));

    public async Task SaveAsync(CaptureThread thread)
    {
        var folder = FolderFor(thread.Id);
        Directory.CreateDirectory(folder);
        // Screenshots never change once taken, so each PNG is written only once.
        foreach (var shot in thread.Screenshots)
        {
            var path = Path.Combine(folder, shot.FileName);
            if (shot.Frame is not null && !File.Exists(path)) await Thumbnailer.WritePngAsync(shot.Frame, path);
        }
        var tmp = Path.Combine(folder, ThreadFile + ".tmp");
        await File.WriteAllTextAsync(tmp, JsonSerializer.Serialize(thread, Json));
        File.Move(tmp, Path.Combine(folder, ThreadFile), overwrite: true);
    }

    /// <summary>The saved thread, or null when it is missing or unreadable.</summary>
    public async Task<CaptureThread?> LoadAsync(Guid id)
    {
        try
        {
            var path = Path.Combine(FolderFor(id), ThreadFile);
            return File.Exists(path) ? JsonSerializer.Deserialize<CaptureThread>(await File.ReadAllTextAsync(path)) : null;
        }
        catch (Exception ex) { Diagnostics.Log($"threads: load {id} failed: {ex.Message}"); return null; }
    }

    public async Task SetCustomTitleAsync(Guid id, string? title)
    {
        var thread = await LoadAsync(id);
        if (thread is null) return;
        thread.CustomTitle = title;
        await SaveAsync(thread);
    }

    public Task DeleteAsync(Guid id)
    {
        try { if (Directory.Exists(FolderFor(id))) Directory.Delete(FolderFor(id), recursive: true); }
        catch (Exception ex) { Diagnostics.Log($"threads: delete {id} failed: {ex.Message}"); }
        return Task.CompletedTask;
    }

    /// <summary>The history manifest: one row per saved thread, newest activity first.</summary>
    public async Task<IReadOnlyList<ThreadSummary>> ListAsync()
    {
        var rows = new List<ThreadSummary>();
        if (!Directory.Exists(_root)) return rows;
        foreach (var dir in Directory.EnumerateDirectories(_root))
        {
            if (!Guid.TryParseExact(Path.GetFileName(dir), "N", out var id)) continue;
            var t = await LoadAsync(id);
            if (t is null || t.Notes.Count + t.Turns.Count == 0) continue;
            var kind = t.Turns.Count > 0 ? ThreadKind.Ai : ThreadKind.Note;
            var preview = kind == ThreadKind.Ai
                ? t.Turns.MinBy(x => x.CreatedAt)!.Prompt
                : t.Notes.MinBy(x => x.CreatedAt)!.Text;
            var latest = t.Turns.Select(x => x.CreatedAt).Concat(t.Notes.Select(x => x.CreatedAt)).Max();
            var first = t.Screenshots.OrderBy(s => s.Index).FirstOrDefault();
            rows.Add(new ThreadSummary(t.Id, kind, preview, latest, t.Notes.Count + t.Turns.Count,
                first is null ? "" : Path.Combine(dir, first.FileName), t.CustomTitle ?? ""));
        }
        return rows.OrderByDescending(r => r.Timestamp).ToList();
    }
}
