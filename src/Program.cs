/*
 * Starts the app: it creates the overlay window and a session controller that receives the app's
 * Exit method, then starts the controller. Environment variables can then switch on optional probe
 * routines. Unhandled exceptions are logged instead of being handled further.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using WinRT;

namespace Garrotix
{
    public partial class App : Microsoft.UI.Xaml.Application
    {
        private OverlayWindow? _overlay;
        private Session.SessionController? _controller;

        public App()
        {
            this.InitializeComponent();   // loads App.xaml (ms-appx:///App.xaml)
            // Writes the full exception text to the log; Handled is not set here.
            this.UnhandledException += (_, e) => Diagnostics.Log($"UnhandledException: {e.Exception}");
        }

        protected override void OnLaunched(LaunchActivatedEventArgs args)
        {
            // Reading the property and discarding the value makes its getter run before the
            // overlay and controller are created.
            _ = Threads.ThreadSession.Current;
            _overlay = new OverlayWindow();
            // Passing this.Exit gives the controller a way to shut the app down.
            _controller = new Session.SessionController(_overlay, this.Exit);
            _controller.Start();

            // Each probe runs only when its variable is exactly "1"; several can be active
            // together. The task from RunAsync is not awaited.
            if (Environment.GetEnvironmentVariable("GARROTIX_TEST_PROBE") == "1")
                Net.TransportProbe.RunAsync();
            if (Environment.GetEnvironmentVariable("GARROTIX_TEST_SESSION") == "1")
                Auth.SessionProbe.Run(_controller);
            if (Environment.GetEnvironmentVariable("GARROTIX_TEST_OAUTH") == "1")
                Auth.AuthProbe.RunOAuthListener();
            if (Environment.GetEnvironmentVariable("GARROTIX_TEST_CHROME") == "1")
                Auth.ChromeProbe.Run(_controller, _overlay!);
            if (Environment.GetEnvironmentVariable("GARROTIX_TEST_TRAY") == "1")
                Auth.TrayProbe.Run(_controller, _overlay!);
        }
    }
}
