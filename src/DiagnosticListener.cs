/*
 * Listens for a named cross-process signal and, each time it fires, renders the live main window
 * to a PNG and writes a JSON snapshot of its state next to it. A background thread blocks on the
 * event and hands each capture to the window's dispatcher at idle priority, so all UI access
 * happens on the UI thread. Dispose stops the thread and releases the handle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PearlMonitor {
    sealed class DiagnosticListener : IDisposable {
        private readonly EventWaitHandle signal;
        private Thread worker;
        private volatile bool stop;
        private readonly MainController controller;

        internal DiagnosticListener(MainController c) {
            controller = c;
            // An auto-reset event in the session's Local namespace: any process in the same
            // session that opens this name and sets it wakes one WaitOne, which queues one
            // capture.
            signal = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\CodexUsageMonitorPearlCapture");
            // Each wake-up checks the stop flag before queueing work, which lets Dispose end the
            // loop by setting the flag and then signalling. IsBackground keeps the thread from
            // holding the process open.
            worker = new Thread(() => { while(true){ signal.WaitOne(); if(stop) break; controller.Window.Dispatcher.BeginInvoke((Action)(() => Capture(controller)), DispatcherPriority.ApplicationIdle); } }) { IsBackground = true };
            worker.Start();
        }

        /// <summary>
        /// Also callable directly. Any exception is logged and swallowed, so a failed capture never
        /// reaches the dispatcher.
        /// </summary>
        internal static void Capture(MainController c) {
            try {
                // Forces a layout pass so the ActualWidth and ActualHeight read below are current.
                c.Window.UpdateLayout();
                FrameworkElement root = (FrameworkElement)c.Window.Content;
                var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(root);
                // Converts device-independent units to device pixels, rounding up: an
                // 800-unit-wide window at 1.5 scale gives a 1200-pixel bitmap.
                int w = (int)Math.Ceiling(c.Window.ActualWidth * dpi.DpiScaleX), h = (int)Math.Ceiling(c.Window.ActualHeight * dpi.DpiScaleY);
                // Setting the bitmap DPI to 96 times the scale maps each device-independent unit
                // to the matching pixel count, so the whole window fills the bitmap.
                var bitmap = new RenderTargetBitmap(w, h, 96 * dpi.DpiScaleX, 96 * dpi.DpiScaleY, PixelFormats.Pbgra32);
                bitmap.Render(c.Window);
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                string reportDirectory = Path.Combine(Data.Root, "reports");
                Directory.CreateDirectory(reportDirectory);
                // The file names are fixed, so each capture overwrites the previous PNG and JSON.
                using(var stream = File.Create(Path.Combine(reportDirectory, "live-window.png"))) encoder.Save(stream);
                var diagnostics = new Dictionary<string, object> {
                    { "kind", "WPF live window render (not OS screen capture)" },
                    { "left", c.Window.Left },
                    { "top", c.Window.Top },
                    { "windowState", c.Window.WindowState.ToString() },
                    { "width", c.Window.ActualWidth },
                    { "height", c.Window.ActualHeight },
                    { "dpi", 96 * dpi.DpiScaleX },
                    { "capturedAt", DateTime.Now.ToString("s") },
                    { "source", "live application state" },
                    { "visible", c.Window.IsVisible },
                    { "active", c.Window.IsActive },
                    { "focused", (Keyboard.FocusedElement is FrameworkElement) ? ((FrameworkElement)Keyboard.FocusedElement).Name : "" },
                    { "focusedType", Keyboard.FocusedElement == null ? "" : Keyboard.FocusedElement.GetType().FullName },
                    { "animatedButtons", SoftCards.Walk(c.Window).OfType<Button>().Count(b => SoftMotion.HasButtonAnimationClocks(b)) },
                    { "animatedSwitch", SoftMotion.HasSwitchAnimationClocks(c.C<Border>("OverlayThumb")) },
                    { "renderTier", RenderCapability.Tier >> 16 },
                    { "renderCount", c.RenderCount },
                    { "todayText", c.C<TextBlock>("TodayValue").Text },
                    { "accountText", c.C<TextBlock>("AccountTotal").Text },
                    { "quotaText", c.C<TextBlock>("QuotaValue").Text },
                    { "statusText", c.C<TextBlock>("Status").Text },
                    { "chatEmpty", c.C<TextBlock>("RecentEmpty").Text },
                    { "settingsError", RuntimePaths.SettingsError },
                    { "layoutPasses", c.LayoutPasses },
                    { "overlay", c.Overlay == null ? null : c.Overlay.GetDiagnostics() }
                };
                File.WriteAllText(Path.Combine(reportDirectory, "live-window.json"), new JavaScriptSerializer().Serialize(diagnostics));
            } catch(Exception error) { Entry.Log(error); }
        }

        /// <summary>
        /// Sets the flag before signalling so the woken thread sees it and exits. Join waits at
        /// most one second before the handle is disposed.
        /// </summary>
        public void Dispose() { stop = true; signal.Set(); worker.Join(1000); signal.Dispose(); }
    }
}
