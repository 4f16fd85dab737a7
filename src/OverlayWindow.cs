using System;
using System.IO;
using System.Threading.Tasks;
using Windows.System;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Web.WebView2.Core;
using Garrotix.Threads;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.Imaging;
using Windows.Storage.Pickers;
using Windows.ApplicationModel.DataTransfer;
using WinRT;
using WinRT.Interop;
using UiImage = Microsoft.UI.Xaml.Controls.Image;

namespace Garrotix;

/// <summary>
/// The overlay: header chrome, history, settings and menu overlays, the write box,
/// and the streamed response hosted in an embedded WebView2.
/// </summary>
public sealed partial class OverlayWindow : Window, Microsoft.UI.Xaml.Markup.IComponentConnector
{
    // Scroll-strip thumb brushes — swapped in Rebuild when the response does not
    // overflow, so the strip reads as disabled.
    private static readonly SolidColorBrush ScrollThumbEnabledBrush =
        new(ColorHelper.FromArgb(255, 0x4C, 0x8D, 0xFF));
    /// <summary>
    /// This is the same colour as the chip border, so a strip with nothing to scroll blends into
    /// the chrome.
    /// </summary>
    private static readonly SolidColorBrush ScrollThumbDisabledBrush =
        new(ColorHelper.FromArgb(255, 0x3A, 0x3D, 0x4A));

    /// <summary>30 pushes/sec — a one-DIP thumb move needs reprojection only ~30 times a
    /// second, not on every WebView2 composition frame.</summary>
    private static readonly TimeSpan PillPushInterval = TimeSpan.FromMilliseconds(1000.0 / 30);

    // The credit meter's severity bands — unified blue ≥50%, amber ≥20%, red <20%.

    /// <summary>Credit meter blue (healthy, ≥ 50%) and mini-meter fill.</summary>
    private static readonly SolidColorBrush CreditBlueBrush =
        new(ColorHelper.FromArgb(255, 0x4C, 0x8D, 0xFF));

    /// <summary>Credit meter amber (&lt; 50%).</summary>
    private static readonly SolidColorBrush CreditAmberBrush =
        new(ColorHelper.FromArgb(255, 0xE6, 0xA6, 0x60));

    /// <summary>Credit meter red (&lt; 20%) and the blocked-notice red.</summary>
    private static readonly SolidColorBrush CreditRedBrush =
        new(ColorHelper.FromArgb(255, 0xE5, 0x39, 0x35));

    /// <summary>The idle (not hovered) tint of a row-hover action glyph.</summary>
    private static readonly SolidColorBrush RowActionIdleBrush =
        new(ColorHelper.FromArgb(255, 0x8B, 0x8E, 0x99));

    // The modal message box — center-screen over the scrim.

    /// <summary>Message-box background (#242730).</summary>
    private static readonly SolidColorBrush MsgBoxBgBrush =
        new(ColorHelper.FromArgb(255, 0x24, 0x27, 0x30));

    /// <summary>Message-box border (#353946).</summary>
    private static readonly SolidColorBrush MsgBoxBorderBrush =
        new(ColorHelper.FromArgb(255, 0x35, 0x39, 0x46));

    /// <summary>Message-box secondary-button border (#454A5A).</summary>
    private static readonly SolidColorBrush MsgBoxBorderStrongBrush =
        new(ColorHelper.FromArgb(255, 0x45, 0x4A, 0x5A));

    // The model chip's themed ComboBox surface.

    /// <summary>Chip resting background (#2B2E38).</summary>
    private static readonly SolidColorBrush ChipBgBrush =
        new(ColorHelper.FromArgb(255, 0x2B, 0x2E, 0x38));

    /// <summary>Chip resting border (#3A3D4A).</summary>
    private static readonly SolidColorBrush ChipBorderBrush =
        new(ColorHelper.FromArgb(255, 0x3A, 0x3D, 0x4A));

    /// <summary>Chip text and expanded-list item text.</summary>
    private static readonly SolidColorBrush ChipTextBrush =
        new(ColorHelper.FromArgb(255, 0xE8, 0xE8, 0xEA));

    // Row-hover background for the history rows and the switcher rows.

    /// <summary>Hovered row background — #FFFFFF at ~9 % alpha.</summary>
    private static readonly SolidColorBrush RowHoverBrush =
        new(ColorHelper.FromArgb(24, 0xFF, 0xFF, 0xFF));

    /// <summary>Hotkey-rebind inline-error red.</summary>
    private static readonly SolidColorBrush HotkeyErrorBrush =
        new(ColorHelper.FromArgb(255, 0xE5, 0x53, 0x4B));

    /// <summary>Message-row border state: transparent while all is well.</summary>
    private static readonly SolidColorBrush HotkeyTransparentBrush =
        new(global::Microsoft.UI.Colors.Transparent);

    /// <summary>Blocking-message background (#3A1F26) — red-tinted.</summary>
    private static readonly SolidColorBrush BlockingBg =
        new(ColorHelper.FromArgb(255, 0x3A, 0x1F, 0x26));

    /// <summary>Blocking-message border (#9A3B46).</summary>
    private static readonly SolidColorBrush BlockingBorder =
        new(ColorHelper.FromArgb(255, 0x9A, 0x3B, 0x46));

    /// <summary>Info-message background (#2A2414) — amber-tinted.</summary>
    private static readonly SolidColorBrush InfoBg =
        new(ColorHelper.FromArgb(255, 0x2A, 0x24, 0x14));

    /// <summary>Info-message border (#B8862B).</summary>
    private static readonly SolidColorBrush InfoBorder =
        new(ColorHelper.FromArgb(255, 0xB8, 0x86, 0x2B));

    // The Help guide: each hotkey action with its title and description.
    private static readonly (string Action, string Title, string Description)[] HelpRows =
    {
        ("capture", "Capture & send", "Screenshot the screen and get an answer."),
        ("capture_stage", "Capture (no send)", "Grab a screenshot and stage it without sending."),
        ("toggle", "Show / hide", "Show or hide the overlay."),
        ("opacity_up", "More opaque", "Make the overlay more solid."),
        ("opacity_down", "More transparent", "Make the overlay more see-through."),
        ("clear", "Clear", "Reserved — no action."),
    };

    // Font-colour swatches (None = theme default) for the Appearance grid.
    private static readonly (string Name, string? Hex)[] FontColorSwatches =
    {
        ("Theme default", null),
        ("White", "#FFFFFF"),
        ("Near-black", "#15171C"),
        ("Green", "#3DDC84"),
        ("Cyan", "#22D3EE"),
        ("Blue", "#2F80ED"),
        ("Violet", "#C77DFF"),
        ("Magenta", "#FF4FD8"),
        ("Amber", "#FFB020"),
    };

    /// <summary>Primary font brush — chrome text (#E8E8F0).</summary>
    private static readonly SolidColorBrush LightBrush =
        new(ColorHelper.FromArgb(255, 0xE8, 0xE8, 0xF0));

    /// <summary>Dim font brush — secondary chrome text (#8B8E99).</summary>
    private static readonly SolidColorBrush DimBrush =
        new(ColorHelper.FromArgb(255, 0x8B, 0x8E, 0x99));

    /// <summary>
    /// A corner-resize handle: a transparent hit area whose cursor is the given shape.
    /// </summary>
    private sealed class CornerGrip : Microsoft.UI.Xaml.Controls.Grid
    {
        public CornerGrip(InputSystemCursorShape shape)
        {
            // A transparent brush, unlike a null background, makes the empty grip hit-testable, so
            // it receives pointer input and shows its cursor.
            Background = new SolidColorBrush(global::Microsoft.UI.Colors.Transparent);
            // ProtectedCursor is protected on UIElement, which is why the grip is a subclass
            // rather than a plain Grid.
            ProtectedCursor = InputSystemCursor.Create(shape);
        }
    }

    /// <summary>One row of the hotkeys card: its controls and the recording pulse.</summary>
    private sealed class HotkeyRowUi
    {
        /// <summary>
        /// Every field is assigned when the row is built; the null-forgiving initialisers assume no
        /// row is used before that.
        /// </summary>
        public StackPanel Container = null!;
        public Grid Row = null!;
        public TextBlock Label = null!;
        public Button Chip = null!;
        public TextBlock ChipText = null!;
        public Button ResetBtn = null!;
        public TextBlock Message = null!;
        public StackPanel WarnButtons = null!;
        public Storyboard Pulse = null!;
        /// <summary>
        /// Action holds the hotkey key, matching the first column of HelpRows such as "capture" or
        /// "opacity_up".
        /// </summary>
        public string Action = "";
    }

    /// <summary>
    /// Windows' own shortcuts, with the feature each one triggers.
    /// </summary>
    private static class SystemShortcuts
    {
        private static readonly (string Combo, string Feature)[] Known =
        {
            ("Win+L", "Lock screen"),
            ("Win+D", "Show desktop"),
            ("Win+E", "File Explorer"),
            ("Win+R", "Run dialog"),
            ("Win+S", "Search"),
            ("Win+Tab", "Task view"),
            ("Alt+Tab", "Switch windows"),
            ("Alt+Space", "Window menu"),
        };

        /// <summary>Resolve a combo against the list.</summary>
        public static bool TryDescribe(string combo, out string feature)
        {
            foreach (var (known, name) in Known)
            {
                // The first matching entry wins; matching goes through CombosSame, so the listed
                // spelling does not have to match the caller's text exactly.
                if (CombosSame(known, combo)) { feature = name; return true; }
            }
            // On no match the feature is the empty string rather than null, so callers can use it
            // without a null check.
            feature = "";
            return false;
        }
    }

    /// <summary>Saves a PNG snapshot of the response WebView2 to the temp folder.</summary>
    private async Task SavePreviewAsync(string name)
    {
        // Any failure, including a WebView2 whose core is not yet initialised, is logged and
        // swallowed, so a snapshot never interrupts the overlay.
        try
        {
            // When TEMP is unset, the snapshot falls back to the process's current directory
            // rather than failing.
            var temp = Environment.GetEnvironmentVariable("TEMP") ?? ".";
            var path = System.IO.Path.Combine(temp, name);
            using var ms = new Windows.Storage.Streams.InMemoryRandomAccessStream();
            // The capture is written into an in-memory stream first, so the PNG length is known
            // before the file is written and a failure partway leaves no half-written file on
            // disk.
            await _response.Web.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, ms);
            // The stream size is narrowed to uint because DataReader.LoadAsync takes a uint count;
            // a snapshot over 4 GB would wrap, far beyond any window-sized PNG.
            var size = (uint)ms.Size;
            var bytes = new byte[size];
            // The reader starts at position 0 because CapturePreviewAsync leaves the stream
            // position at its end; reading from the current position would load nothing.
            var reader = new Windows.Storage.Streams.DataReader(ms.GetInputStreamAt(0));
            try
            {
                await reader.LoadAsync(size);
                reader.ReadBytes(bytes);
            }
            finally { reader.Dispose(); }
            // An existing file of the same name is overwritten, so repeated saves under one name
            // keep only the latest snapshot.
            File.WriteAllBytes(path, bytes);
            Diagnostics.Log($"proof: preview saved {path} ({bytes.Length} bytes)");
        }
        catch (Exception ex) { Diagnostics.Log("proof preview failed: " + ex.Message); }
    }
}
