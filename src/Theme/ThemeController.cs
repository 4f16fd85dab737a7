using Garrotix.Configuration;
using Microsoft.UI.Dispatching;

namespace Garrotix.Theme
{
    // Process-wide appearance. The user chooses Light / Dark / System in
    // Settings; System follows the OS, and that is the one mode that needs
    // the OS's colour-values-changed signal — the other two persist the
    // choice instead. Applied is what the UI actually renders with.
    public sealed class ThemeController
    {
        public static ThemeController Current { get; } = new();

        public AppearanceMode Mode { get; private set; }
        public AppTheme Applied { get; private set; }
        public bool IsLight => Applied == AppTheme.Light;

        public event Action<AppTheme>? ThemeChanged;

        private ThemeController()
        {
            // The persisted appearance ("system" | "light" | "dark", written by
            // the settings page) seeds Mode before any window exists.
            Mode = ParseMode(LocalSettings.Current.Appearance);
            // Applied is resolved once here from the persisted mode; in System mode it can only
            // follow the OS after Initialize has subscribed and supplied a dispatcher.
            Applied = Resolve(Mode);
        }

        // Dispatcher the OS-colour signal is delivered on.
        private DispatcherQueue? _dispatcher;

        // UISettings is what delivers ColorValuesChanged (a WinRT
        // TypedEventHandler). The handler unsubscribes while the mode is
        // explicit, then resubscribes on return to System.
        private readonly global::Windows.UI.ViewManagement.UISettings _ui = new();
        private bool _subscribed;

        public void Initialize(DispatcherQueue dispatcher)
        {
            _dispatcher = dispatcher;
            // Until this runs no ColorValuesChanged handler is attached, so OS theme changes
            // before Initialize are not seen.
            UpdateSubscription();
        }

        // Choosing a mode settles Applied synchronously; from System the
        // colour signal flips it instead.
        public void SetMode(AppearanceMode mode)
        {
            Mode = mode;
            LocalSettings.Current.Appearance =
                mode == AppearanceMode.Light ? "light"
                : mode == AppearanceMode.Dark ? "dark"
                : "system";
            LocalSettings.Current.Save();
            // Subscription is updated before Applied is recomputed, so leaving System detaches the
            // OS signal before the explicit theme is announced.
            UpdateSubscription();

            Applied = Resolve(mode);
            // Raised on every SetMode call, even when Applied does not change, unlike the OS path
            // which skips unchanged themes.
            ThemeChanged?.Invoke(Applied);
        }

        private void UpdateSubscription()
        {
            bool system = Mode == AppearanceMode.System;
            // _subscribed guards against attaching the handler twice when System is chosen
            // repeatedly.
            if (system && !_subscribed)
            {
                _ui.ColorValuesChanged += OnOsColorsChanged;
                _subscribed = true;
            }
            else if (!system && _subscribed)
            {
                _ui.ColorValuesChanged -= OnOsColorsChanged;
                _subscribed = false;
            }
        }

        private void OnOsColorsChanged(global::Windows.UI.ViewManagement.UISettings sender, object args)
        {
            // ColorValuesChanged arrives off the UI thread; the work is marshalled to the
            // dispatcher. With no dispatcher yet, the signal is dropped.
            _dispatcher?.TryEnqueue(() =>
            {
                // Mode is rechecked on the dispatcher because it may have become explicit between
                // the signal and this callback.
                if (Mode != AppearanceMode.System) return;
                var t = Resolve(Mode);
                if (t == Applied) return;
                Applied = t;
                ThemeChanged?.Invoke(t);
            });
        }

        private AppTheme Resolve(AppearanceMode mode) => mode switch
        {
            AppearanceMode.Light => AppTheme.Light,
            AppearanceMode.Dark => AppTheme.Dark,
            _ => OsTheme(),
        };

        // Background colour decides: light mode is near-white, dark mode is
        // near-black. Perceptual brightness over it is clean and curve-free.
        private AppTheme OsTheme()
        {
            var bg = _ui.GetColorValue(global::Windows.UI.ViewManagement.UIColorType.Background);
            // Weights sum to 8, so the range is 0..2040 and 1024 is roughly the midpoint. White
            // (255,255,255) gives 2040, Light; black gives 0, Dark.
            int brightness = (5 * bg.G) + (2 * bg.R) + bg.B;
            return brightness >= 1024 ? AppTheme.Light : AppTheme.Dark;
        }

        private static AppearanceMode ParseMode(string s) => s switch
        {
            "light" => AppearanceMode.Light,
            "dark" => AppearanceMode.Dark,
            _ => AppearanceMode.System,
        };
    }
}
