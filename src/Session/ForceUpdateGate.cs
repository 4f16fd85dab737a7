/*
 * Turns a server config blob into a countdown notification card for a forced update. Apply is
 * called with each config: without the trigger it clears the card and timer; with it, it stores
 * the card text, anchors a deadline once and renders. A one-second dispatcher timer re-renders,
 * and the card is only rewritten, and _onChanged only called, when the visible countdown line
 * changes. _anchoredId, _deadlineUtc and _lastLine are shared between Apply, the tick and Clear.
 */
using System.Text.Json;
using Garrotix.Notification;
using Microsoft.UI.Dispatching;

namespace Garrotix.Session
{
    // Force-update gate: when config.adminMessage has id "auto_app_version",
    // anchors an N-minute deadline and keeps a notification card showing the
    // remaining time until the client must update.
    internal sealed class ForceUpdateGate
    {
        public const string TriggerId = "auto_app_version";
        public const string CardId = "force_update";

        private readonly DispatcherQueue _dispatcher;
        private readonly Action _onChanged;

        private DispatcherQueueTimer? _timer;
        private string? _anchoredId;
        private DateTime _deadlineUtc;
        private string? _actionLabel;
        private string? _actionUrl;
        private string? _lastLine;
        private string _header = "";
        private string _bodyMarkdown = "";

        public ForceUpdateGate(DispatcherQueue dispatcher, Action onChanged)
        {
            _dispatcher = dispatcher;
            _onChanged = onChanged;
        }

        public void Apply(JsonElement config)
        {
            if (!TryRead(config, out var id, out var minutes, out var header, out var body, out var label, out var url))
            {
                Clear();
                return;
            }

            _header = header;
            _bodyMarkdown = body;
            _actionLabel = label;
            _actionUrl = url;

            // TryRead only succeeds with id equal to TriggerId, so the deadline is set only on the
            // first Apply after start or after Clear. Later configs update the text but keep the
            // original deadline, even if they carry a different minute count.
            if (_anchoredId != id)
            {
                _anchoredId = id;
                // A missing or non-integer forceUpdateInMinutes gives 0, so the deadline is now
                // and the first render already shows the expired, Blocking card.
                _deadlineUtc = DateTime.UtcNow.AddMinutes(minutes);
                StartTimer();
            }

            // Forgetting the last line makes the next render upsert the card even when the
            // countdown text is unchanged, so new header, body or action values are shown.
            _lastLine = null;
            RenderCard(refresh: false);
        }

        private void StartTimer()
        {
            // Stopping the old timer first keeps two tick handlers from rendering the same card.
            _timer?.Stop();
            _timer = _dispatcher.CreateTimer();
            _timer.Interval = TimeSpan.FromSeconds(1);
            _timer.Tick += (_, _) => RenderCard(refresh: true);
            _timer.Start();
        }

        private void RenderCard(bool refresh)
        {
            var remaining = _deadlineUtc - DateTime.UtcNow;
            bool expired = remaining <= TimeSpan.Zero;

            string line;
            if (expired)
            {
                line = "Update required now — sending is blocked until you update.";
            }
            else
            {
                // Rounding up keeps the count from reaching zero early. For example, 4 minutes 10
                // seconds left shows 5 minutes, and 40 seconds left gives 1, which shows the
                // under-a-minute line.
                int minutesLeft = (int)Math.Ceiling(remaining.TotalMinutes);
                line = minutesLeft <= 1
                    ? "Update required in under a minute."
                    : $"Update required in {minutesLeft} minutes.";
            }

            // Ticks come every second, but the text usually changes about once a minute, so most
            // ticks stop here without touching the card or calling _onChanged.
            if (line == _lastLine) return;
            _lastLine = line;

            // Once expired the line can no longer change, so the timer stops; the Blocking card
            // stays until the trigger disappears.
            if (expired) _timer?.Stop();

            var kind = expired ? NotificationKind.Blocking : NotificationKind.Informational;

            // Blank line between configured body and live line.
            var combined = string.IsNullOrEmpty(_bodyMarkdown)
                ? line
                : _bodyMarkdown + "\n\n" + line;

            // The fixed CardId makes each render replace the same card rather than add a new one.
            NotificationCenter.Current.Upsert(new NotificationMessage(
                CardId, kind, _header, combined, _actionLabel, _actionUrl));

            // Only timer ticks pass true; Apply renders with false and leaves any refresh to its
            // caller.
            if (refresh) _onChanged();
        }

        // Remove the force-update card when the trigger goes away. Only acts
        // when a trigger was previously anchored — heartbeat polls that don't
        // carry force_update (most of them) shouldn't round-trip the rail.
        private void Clear()
        {
            // Without an anchored trigger there is no card or timer to remove, so configs lacking
            // the trigger cost nothing.
            if (_anchoredId == null) return;
            _anchoredId = null;
            _lastLine = null;
            _timer?.Stop();
            _timer = null;
            NotificationCenter.Current.Remove(CardId);
        }

        private static bool TryRead(
            JsonElement config,
            out string id,
            out int minutes,
            out string header,
            out string body,
            out string? label,
            out string? url)
        {
            id = "";
            minutes = 0;
            header = "";
            body = "";
            label = null;
            url = null;

            if (config.ValueKind != JsonValueKind.Object ||
                !config.TryGetProperty("adminMessage", out var adminMessage) ||
                adminMessage.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            string? actualId = Str(adminMessage, "id");
            if (actualId != TriggerId) return false;

            id = TriggerId;
            // A value that is not a number or does not fit in an int yields 0.
            minutes = adminMessage.TryGetProperty("forceUpdateInMinutes", out var mEl) &&
                      mEl.ValueKind == JsonValueKind.Number &&
                      mEl.TryGetInt32(out int m) ? m : 0;
            header = Str(adminMessage, "headerText") ?? "";
            body = Str(adminMessage, "bodyMarkdown") ?? "";
            label = Str(adminMessage, "actionLabel");
            url = Str(adminMessage, "actionUrl");
            return true;
        }

        /// <summary>
        /// Returns null when the property is missing or is not a JSON string.
        /// </summary>
        private static string? Str(JsonElement o, string n) =>
            o.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    }
}
