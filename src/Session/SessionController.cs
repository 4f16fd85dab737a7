using System.Text.Json;
using Garrotix.Auth;
using Garrotix.Configuration;
using Garrotix.Notification;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace Garrotix.Session
{
    // Owns the login lifecycle: login → overlay → heartbeat → invalid →
    // teardown → login. The overlay is revealed after authentication and
    // reset on logout.
    public sealed class SessionController
    {
        private readonly OverlayWindow _overlay;
        private readonly Action _exitApp;
        private LoginWindow? _login;
        private HeartbeatService? _heartbeat;
        private bool _transitioning;

        // id of the server-injected notification card currently resident in
        // the rail, so the next heartbeat can update or remove exactly that
        // card. Null when none.
        private string? _lastServerAdminId;

        // Force-update gate: when the server sends adminMessage with id
        // "auto_app_version", anchors an N-minute deadline and keeps the
        // notification card showing the remaining time until the client
        // must update.
        private readonly ForceUpdateGate _forceUpdate;

        public SessionController(OverlayWindow overlay, Action exitApp)
        {
            _overlay = overlay;
            _exitApp = exitApp;
            // The gate's timer runs on the overlay's dispatcher, so its ticks and this refresh
            // callback stay on the UI thread.
            _forceUpdate = new ForceUpdateGate(overlay.DispatcherQueue, () => _overlay.RefreshNotifications());
        }

        // Test-only accessors; not part of the production session flow.
        internal IReadOnlyDictionary<string, string> OverlayHotkeys => _overlay.ActiveHotkeys;
        internal DispatcherQueue Dispatcher => _overlay.DispatcherQueue;
        internal void TestApplyNotifications(JsonElement config) => ApplyServerNotifications(config);

        public void Start() => ShowLogin();

        private void ShowLogin()
        {
            Diagnostics.Log("session: showing login");
            _login = new LoginWindow(_overlay.ActiveHotkeys);
            _login.Authenticated += OnAuthenticated;
            // Closing the login window without authenticating exits the app.
            _login.Closed += (_, _) =>
            {
                // Closed also fires after a successful login, because OnAuthenticated closes the
                // window; the session is set before Close, so the app does not exit.
                if (!SessionManager.Current.IsAuthenticated) _exitApp();
            };
            _login.Activate();
        }

        internal void OnAuthenticated(string token, JsonElement config)
        {
            // Session state is set before the window closes so that the Closed handler sees
            // IsAuthenticated as true.
            SessionManager.Current.Set(token, config);
            _overlay.ApplyServerConfig(config);
            SessionManager.Current.SetUsage(UsageState.Parse(config));
            ApplyServerNotifications(config);
            _overlay.ShowOverlay(); // overlay revealed
            _login?.Close();
            _login = null;
            StartHeartbeat();
            Diagnostics.Log("session: authenticated -> overlay revealed, heartbeat started");
        }

        // Updates the notification card rail from the server-config blob:
        // the forced-update deadline card, a generic adminMessage card, and
        // removal of the cap card once tokens remain.
        private void ApplyServerNotifications(JsonElement config)
        {
            // The gate runs first and owns the force_update card; the generic path below must
            // ignore the trigger id or both would manage it.
            _forceUpdate.Apply(config);

            // Generic admin notice — skips the force_update card.
            var msg = NotificationMessage.FromServerConfig(config);
            // Nulling the trigger message here also removes any earlier generic card, since msg is
            // then null.
            if (msg?.Id == ForceUpdateGate.TriggerId) msg = null;

            // Remove the previously-shown server card if its id is gone from the
            // config, so the rail never keeps a dismissed notice.
            if (_lastServerAdminId is not null &&
                (msg is null || msg.Id != _lastServerAdminId))
            {
                NotificationCenter.Current.Remove(_lastServerAdminId);
            }

            if (msg is not null)
            {
                NotificationCenter.Current.Upsert(msg);
                _lastServerAdminId = msg.Id;
            }
            else
            {
                _lastServerAdminId = null;
            }

            var usage = UsageState.Parse(config);
            // The cap card is only removed, never added here; a cap of 0 means no cap data and
            // leaves the card alone.
            if (usage.TokenCap > 0 && usage.TokensRemaining > 0)
            {
                NotificationCenter.Current.Remove(NotificationMessage.CapId);
            }

            _overlay.RefreshNotifications();
        }
        private void StartHeartbeat()
        {
            // The previous heartbeat is stopped so that re-authentication never leaves two pollers
            // running.
            _heartbeat?.Stop();
            _heartbeat = new HeartbeatService(
                AppConfig.Current.BackendUrl,
                () => _overlay.ActiveHotkeys,
                config =>
                {
                    // Heartbeat callbacks arrive off the UI thread; all config and rail updates
                    // are marshalled to the overlay dispatcher.
                    Dispatcher.TryEnqueue(() =>
                    {
                        _overlay.ApplyServerConfig(config);
                        SessionManager.Current.SetUsage(UsageState.Parse(config));
                        _overlay.RefreshUsage();
                        ApplyServerNotifications(config);
                    });
                },
                () => Dispatcher.TryEnqueue(HandleSessionInvalid));
            _heartbeat.Start();
        }

        private void HandleSessionInvalid()
        {
            // Guards against re-entering teardown while it is running. The flag is cleared before
            // ShowLogin, so a later invalid signal starts a fresh teardown.
            if (_transitioning) return;
            _transitioning = true;
            Diagnostics.Log("session: INVALID -> teardown");

            _heartbeat?.Stop();
            _heartbeat = null;
            _overlay.ResetForLogout();
            // Session is cleared after the overlay reset and before login is shown, so the new
            // login window's Closed handler sees an unauthenticated state.
            SessionManager.Current.Clear();

            _transitioning = false;
            ShowLogin(); // re-show login → re-authenticate → re-show overlay
        }
    }
}
