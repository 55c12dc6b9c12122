/*
 * Runs the application's built-in self-test suite and returns 0 when every check passes or 1 at
 * the first failure. Run first points the data directory at a fresh temporary folder. It then
 * tests pure formatting and colour helpers and builds a MainController over a hand-made scan. It
 * drives that controller through navigation, quota, detail, dialog, hidden-window and resize
 * scenarios. Every check goes through Check, which either appends a PASS line to the shared
 * results list or throws. The list is written to a report file on success, and also on failure
 * after the exception text is added.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace PearlMonitor
{
    internal static class SelfTests
    {
        /// <summary>
        /// Shared by every Check call, including those made by the other test classes that receive
        /// Check as a delegate. It is static and never cleared, so a second Run in the same process
        /// would append to the first run's lines.
        /// </summary>
        private static List<string> results = new List<string>();

        /// <summary>
        /// Imports the Win32 SendMessage function so the tests can ask a window's own window
        /// procedure how it classifies a point. Managed code could not answer that, because it only
        /// sees WPF layout.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SendMessage")] private static extern IntPtr SendMessage(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam);

        /// <summary>
        /// Returns the window's answer to a non-client hit-test query for a point given in screen
        /// pixels. Callers compare the reply with 2 for a draggable caption area and with 1 for
        /// ordinary client area, as their check names state.
        /// </summary>
        private static int NativeHit(Window w, Point p)
        {
            // Packs the point the way the message expects: Y in the high 16 bits and X in the low
            // 16 bits. The ushort cast stops a negative X from sign-extending into the Y half. For
            // example, (300, 40) gives 40 << 16 | 300 = 2621740, and X = -5 becomes 0xFFFB in the
            // low word only. Fractional coordinates are truncated by the short casts.
            int lParam = ((short)p.Y << 16) | (ushort)(short)p.X;
            // The handle comes from WindowInteropHelper, so the window must already have been
            // shown. Otherwise there is no native handle to query.
            return SendMessage(new WindowInteropHelper(w).Handle, 0x84, IntPtr.Zero, new IntPtr(lParam)).ToInt32();
        }

        /// <summary>
        /// Assertion used by every test. The failure message is the check name, so the FAIL line
        /// written by Run identifies which expectation broke.
        /// </summary>
        private static void Check(bool condition, string name)
        {
            // The throw happens before the PASS line is added, so a failing name never appears as
            // PASS. Any checks after it are skipped, because the exception unwinds all the way to
            // Run's catch block.
            if (!condition) throw new Exception(name);
            results.Add("PASS " + name);
        }

        private static void Click(Button button)
        {
            // Raises the routed Click event straight on the button, so its handlers run
            // synchronously without any real mouse input.
            button.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        }

        /// <summary>
        /// Brings the window up to date before a measurement: first a synchronous layout pass, then
        /// a wait for the dispatcher.
        /// </summary>
        private static void Pump(Application app, Window window)
        {
            window.UpdateLayout();
            // Invoke with an empty delegate at Render priority blocks until the dispatcher reaches
            // that priority. Queued work of higher priority, such as pending layout and
            // data-binding updates, runs first, so later reads of sizes and texts see settled
            // values.
            app.Dispatcher.Invoke(DispatcherPriority.Render, new Action(delegate { }));
        }

        /// <summary>
        /// Compares doubles with a tolerance of 0.0001, so transform and layout values can be
        /// matched against exact targets such as 16 or 0.97 without failing on rounding noise.
        /// </summary>
        private static bool Near(double actual, double expected) { return Math.Abs(actual - expected) < 0.0001; }

        /// <summary>
        /// Lets real time pass while the dispatcher keeps running, so WPF animation clocks can tick
        /// and complete. A plain Thread.Sleep would block the dispatcher, and the clocks would
        /// never advance.
        /// </summary>
        private static void AdvanceAnimations(Application app, Window window, int milliseconds)
        {
            // A nested dispatcher frame keeps processing messages until Continue is set to false.
            var frame = new DispatcherFrame();
            var timer = new DispatcherTimer(DispatcherPriority.Background, app.Dispatcher) { Interval = TimeSpan.FromMilliseconds(milliseconds) };
            // The timer fires once after the requested delay, stops itself and ends the nested
            // frame, so PushFrame returns after roughly that many milliseconds.
            timer.Tick += delegate { timer.Stop(); frame.Continue = false; };
            timer.Start();
            // The finally block stops the timer even if PushFrame throws, so a stray later tick
            // cannot end some unrelated frame.
            try { Dispatcher.PushFrame(frame); }
            finally { timer.Stop(); }
            // A final Pump so that values set by the animations that just ran have gone through
            // layout before the caller reads them.
            Pump(app, window);
        }

        /// <summary>
        /// Exercises SoftMotion's overlay switch and button press effects, both instantly and
        /// animated. It checks target transforms, brush colours, layout sizes and whether animation
        /// clocks remain attached. The real OverlayTrack, OverlayThumb and Refresh controls are
        /// used, so their state is captured here and restored in the finally block.
        /// </summary>
        private static void CheckSoftMotion(MainController c, Application app)
        {
            // Waits 30 ms first so that any animation started while the window was opening has a
            // chance to run before the baseline is read.
            AdvanceAnimations(app, c.Window, 30);
            Border track = c.C<Border>("OverlayTrack"); Border thumb = c.C<Border>("OverlayThumb"); Button refresh = c.C<Button>("Refresh");
            // The thumb position is read as on when it is past 8, halfway between the off position
            // 0 and the on position 16 that the checks below expect.
            bool originalOverlay = SoftMotion.GetSwitchPosition(thumb) > 8; bool originalRefreshEnabled = refresh.IsEnabled;
            try
            {
                // The sizes before any change are kept so the test can later prove that switching
                // and pressing move only render transforms, not layout.
                Size trackSize = track.RenderSize, thumbSize = thumb.RenderSize, refreshSize = refresh.RenderSize;
                // Animated requests are expected to create clocks exactly when
                // SystemParameters.ClientAreaAnimation is true. The checks therefore compare
                // against this value rather than assuming animations run on every machine.
                bool reduced = SystemParameters.ClientAreaAnimation;
                // The final false argument asks for an immediate change. The check below requires
                // the exact end position, unit scale, the on track colour and no clocks left
                // behind.
                SoftMotion.SetSwitch(track, thumb, true, false);
                Size switchScale = SoftMotion.GetSwitchScale(thumb);
                Check(Near(SoftMotion.GetSwitchPosition(thumb), 16) && Near(switchScale.Width, 1) && Near(switchScale.Height, 1) && !SoftMotion.HasSwitchAnimationClocks(thumb) && ((SolidColorBrush)track.Background).Color == Color.FromRgb(175, 117, 170), "soft switch direct on has exact position scale and original color without clocks");
                SoftMotion.SetSwitch(track, thumb, false, false);
                Check(Near(SoftMotion.GetSwitchPosition(thumb), 0) && !SoftMotion.IsSwitchAnimating(thumb) && !SoftMotion.HasSwitchAnimationClocks(thumb) && ((SolidColorBrush)track.Background).Color == Color.FromRgb(207, 200, 211), "soft switch direct off has exact position and original color without clocks");
                Pump(app, c.Window);
                // Besides matching the captured sizes, this fixes the track at 34 by 18 DIP and
                // the thumb at 14 by 14 DIP, which the switch positions of 0 and 16 assume.
                Check(track.RenderSize == trackSize && thumb.RenderSize == thumbSize && Near(track.ActualWidth, 34) && Near(track.ActualHeight, 18) && Near(thumb.ActualWidth, 14) && Near(thumb.ActualHeight, 14), "soft switch preserves original layout dimensions");
                SoftMotion.SetSwitch(track, thumb, true, true);
                Check(SoftMotion.IsSwitchAnimating(thumb) == reduced && SoftMotion.HasSwitchAnimationClocks(thumb) == reduced, "soft switch animated request follows system animation preference");
                // The 45 ms waits followed by opposite requests reverse the switch mid-flight
                // twice. The 350 ms wait then lets the last request finish, and the check requires
                // it to end at the latest state with every clock released.
                AdvanceAnimations(app, c.Window, 45);
                SoftMotion.SetSwitch(track, thumb, false, true);
                AdvanceAnimations(app, c.Window, 45);
                SoftMotion.SetSwitch(track, thumb, true, true);
                AdvanceAnimations(app, c.Window, 350);
                switchScale = SoftMotion.GetSwitchScale(thumb);
                Check(Near(SoftMotion.GetSwitchPosition(thumb), 16) && Near(switchScale.Width, 1) && Near(switchScale.Height, 1) && !SoftMotion.IsSwitchAnimating(thumb) && !SoftMotion.HasSwitchAnimationClocks(thumb), "soft switch rapid reversals settle at latest state and release all clocks");
                // An animated request followed straight away by an immediate one. The immediate
                // call must win and cancel the pending animation, not let it resume later.
                SoftMotion.SetSwitch(track, thumb, false, true);
                SoftMotion.SetSwitch(track, thumb, true, false);
                switchScale = SoftMotion.GetSwitchScale(thumb);
                Check(Near(SoftMotion.GetSwitchPosition(thumb), 16) && Near(switchScale.Width, 1) && Near(switchScale.Height, 1) && !SoftMotion.HasSwitchAnimationClocks(thumb), "soft switch immediate update cancels pending animation");

                // Enabled first because the press checks below expect a pressed transform, and a
                // later check shows that disabling forces the rest state.
                refresh.IsEnabled = true;
                // Attaching twice on purpose. The next check requires the surface transform to
                // have exactly two children, so repeated attachment must not stack extra
                // transforms.
                SoftMotion.AttachButton(refresh); SoftMotion.AttachButton(refresh);
                // ApplyTemplate makes sure the template's named Surface element exists before
                // FindName looks it up. Each null check in the chain makes a missing template fail
                // the check below instead of throwing.
                refresh.ApplyTemplate();
                FrameworkElement surface = refresh.Template == null ? null : refresh.Template.FindName("Surface", refresh) as FrameworkElement;
                TransformGroup surfaceTransform = surface == null ? null : surface.RenderTransform as TransformGroup;
                // Requires the scale at index 0 and the translate at index 1, so the squash and
                // the downward offset can be animated separately.
                Check(surfaceTransform != null && surfaceTransform.Children.Count == 2 && surfaceTransform.Children[0] is ScaleTransform && surfaceTransform.Children[1] is TranslateTransform, "soft button template supplies independent scale and offset surface");
                SoftMotion.SetButtonPressed(refresh, true, false);
                Size buttonScale = SoftMotion.GetButtonScale(refresh);
                // A direct press is expected to squash to 0.97 wide and 0.93 high and move down by
                // 1, with no clocks left behind.
                Check(Near(buttonScale.Width, .97) && Near(buttonScale.Height, .93) && Near(SoftMotion.GetButtonOffset(refresh), 1) && !SoftMotion.HasButtonAnimationClocks(refresh), "soft button programmatic direct press reaches squash state without clocks");
                Pump(app, c.Window);
                // The squash is a render transform, so the button's measured size must stay
                // exactly as it was captured before any press.
                Check(refresh.RenderSize == refreshSize, "soft button programmatic press leaves layout size unchanged");
                SoftMotion.SetButtonPressed(refresh, false, false);
                buttonScale = SoftMotion.GetButtonScale(refresh);
                Check(Near(buttonScale.Width, 1) && Near(buttonScale.Height, 1) && Near(SoftMotion.GetButtonOffset(refresh), 0) && !SoftMotion.HasButtonAnimationClocks(refresh), "soft button programmatic direct release restores resting transform");
                SoftMotion.SetButtonPressed(refresh, true, true);
                Check(SoftMotion.IsButtonAnimating(refresh) == reduced && SoftMotion.HasButtonAnimationClocks(refresh) == reduced, "soft button animated request follows system animation preference");
                // Press, release and press again with 35 ms gaps, then one more release with no
                // wait. After the 350 ms settle the button must be back at rest with no clocks
                // left over from the overlapping requests.
                AdvanceAnimations(app, c.Window, 35);
                SoftMotion.SetButtonPressed(refresh, false, true);
                AdvanceAnimations(app, c.Window, 35);
                SoftMotion.SetButtonPressed(refresh, true, true);
                SoftMotion.SetButtonPressed(refresh, false, true);
                AdvanceAnimations(app, c.Window, 350);
                buttonScale = SoftMotion.GetButtonScale(refresh);
                Check(Near(buttonScale.Width, 1) && Near(buttonScale.Height, 1) && Near(SoftMotion.GetButtonOffset(refresh), 0) && !SoftMotion.IsButtonAnimating(refresh) && !SoftMotion.HasButtonAnimationClocks(refresh), "soft button rapid programmatic presses settle without accumulated clocks");
                // Starts an animated press and disables the button at once. The check below
                // requires disabling to cancel it and restore the rest transform immediately,
                // without waiting for the animation.
                SoftMotion.SetButtonPressed(refresh, true, true);
                refresh.IsEnabled = false;
                buttonScale = SoftMotion.GetButtonScale(refresh);
                Check(Near(buttonScale.Width, 1) && Near(buttonScale.Height, 1) && Near(SoftMotion.GetButtonOffset(refresh), 0) && !SoftMotion.IsButtonAnimating(refresh) && !SoftMotion.HasButtonAnimationClocks(refresh), "soft button disabling cancels pending press and immediately restores rest");
                // A button with no template has no Surface to animate, so an animated press must
                // leave it at rest scale and offset and create no clocks.
                Button isolated = new Button { Template = null }; SoftMotion.AttachButton(isolated);
                SoftMotion.SetButtonPressed(isolated, true, true);
                buttonScale = SoftMotion.GetButtonScale(isolated);
                Check(Near(buttonScale.Width, 1) && Near(buttonScale.Height, 1) && Near(SoftMotion.GetButtonOffset(isolated), 0) && !SoftMotion.HasButtonAnimationClocks(isolated), "soft button missing template safely leaves no animation clocks");
            }
            finally { refresh.IsEnabled = originalRefreshEnabled; SoftMotion.SetButtonPressed(refresh, false, false); SoftMotion.SetSwitch(track, thumb, originalOverlay, false); }
        }

        /// <summary>
        /// Walks up the visual tree from an element to the nearest Border whose Tag is the literal
        /// "soft-card-applied". It throws, ending the test run, when no ancestor carries that tag.
        /// </summary>
        private static Border CardHost(DependencyObject child)
        {
            for (DependencyObject current = child; current != null; current = VisualTreeHelper.GetParent(current))
            {
                Border border = current as Border;
                if (border != null && Convert.ToString(border.Tag) == "soft-card-applied") return border;
            }
            throw new Exception("decorated card host missing");
        }

        /// <summary>
        /// Checks that a named metric TextBlock lies inside the window and that its whole text fits
        /// its measured width. Text can be clipped or trimmed while the element itself still sits
        /// inside the window, so both checks are needed.
        /// </summary>
        private static void CheckReadable(MainController c, string name, string context)
        {
            TextBlock block = c.C<TextBlock>(name);
            // Converts the element's local rectangle into window coordinates, so the bounds can be
            // compared with the window's ActualWidth and ActualHeight. A 1 DIP tolerance is
            // allowed on the right and bottom edges.
            Rect bounds = block.TransformToAncestor(c.Window).TransformBounds(new Rect(new Point(), block.RenderSize));
            Check(bounds.X >= 0 && bounds.Y >= 0 && bounds.Right <= c.Window.ActualWidth + 1 && bounds.Bottom <= c.Window.ActualHeight + 1, "visible metric bounds " + name + " " + context);
            // Measures the text with the block's own typeface, size and DPI under the zh-CN
            // culture. The result is the width the full string needs, for comparison with the
            // width layout actually gave it.
            FormattedText text = new FormattedText(block.Text, CultureInfo.GetCultureInfo("zh-CN"), FlowDirection.LeftToRight,
                new Typeface(block.FontFamily, block.FontStyle, block.FontWeight, block.FontStretch), block.FontSize, block.Foreground, VisualTreeHelper.GetDpi(block).PixelsPerDip);
            Check(text.WidthIncludingTrailingWhitespace <= block.ActualWidth + 1, "complete metric digits " + name + " " + context);
        }

        /// <summary>
        /// Returns an element's rectangle in the window's coordinate space. It is shared by the
        /// layout checks so they all compare positions the same way.
        /// </summary>
        private static Rect Bounds(Window window, FrameworkElement element)
        {
            return element.TransformToAncestor(window).TransformBounds(new Rect(new Point(), element.RenderSize));
        }

        /// <summary>
        /// Renders the window at its current size to a PNG in the reports folder, then writes a
        /// UTF-8 caption file beside it. The image comes from WPF rendering, not a screen capture.
        /// </summary>
        private static void SaveSyntheticWindow(MainController c, string reports)
        {
            DpiScale dpi = VisualTreeHelper.GetDpi(c.Window);
            // The pixel size is the DIP size times the monitor scale, and the DPI is 96 times that
            // scale, so the PNG keeps the window's physical size. For example, 1050 DIP at a scale
            // of 1.5 gives 1575 pixels at 144 DPI. Ceiling avoids cutting off a final partial
            // pixel.
            RenderTargetBitmap image = new RenderTargetBitmap((int)Math.Ceiling(c.Window.ActualWidth * dpi.DpiScaleX), (int)Math.Ceiling(c.Window.ActualHeight * dpi.DpiScaleY), 96 * dpi.DpiScaleX, 96 * dpi.DpiScaleY, PixelFormats.Pbgra32);
            image.Render(c.Window);
            PngBitmapEncoder encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(image));
            // The using block closes the file stream once the encoder has written it, so the PNG
            // is complete on disk before the test continues.
            using (FileStream stream = File.Create(Path.Combine(reports, "layout-min-v240-synthetic.png"))) encoder.Save(stream);
            File.WriteAllText(Path.Combine(reports, "layout-min-v240-synthetic.txt"), "合成测试数据，1050×760 DIP 最小窗口的 WPF c.Window 渲染。不是操作系统截图，不含实时账户或聊天数据。", System.Text.Encoding.UTF8);
        }

        /// <summary>
        /// Checks the vertical order of the overview's top area. The quota update line must end
        /// above the card group that holds AccountTotal. The subscription button must lie inside
        /// the window, end above that update line, and be large enough for its label plus padding.
        /// </summary>
        private static void CheckSectionSeparation(MainController c, string context)
        {
            // Uses the tagged card Border around AccountTotal, not the TextBlock itself, so the
            // comparison is against the card's outer edge.
            Border cards = CardHost(c.C<TextBlock>("AccountTotal"));
            Rect cardBounds = Bounds(c.Window, cards);
            Rect updateBounds = Bounds(c.Window, c.C<TextBlock>("QuotaUpdated"));
            Check(updateBounds.Bottom <= cardBounds.Top, "quota update ends above history cards " + context);
            Button subscription = c.C<Button>("Subscription"); Rect subscriptionBounds = Bounds(c.Window, subscription);
            FormattedText label = new FormattedText(Convert.ToString(subscription.Content), CultureInfo.GetCultureInfo("zh-CN"), FlowDirection.LeftToRight,
                new Typeface(subscription.FontFamily, subscription.FontStyle, subscription.FontWeight, subscription.FontStretch), subscription.FontSize, subscription.Foreground,
                VisualTreeHelper.GetDpi(subscription).PixelsPerDip);
            // The button is visible only if its label's measured width plus left and right
            // padding, and its height plus top and bottom padding, fit its actual size within 1
            // DIP. Otherwise the text would be clipped even though the button is on screen.
            bool visible = subscriptionBounds.X >= 0 && subscriptionBounds.Right <= c.Window.ActualWidth + 1 && subscriptionBounds.Bottom <= updateBounds.Top + 1
                && label.WidthIncludingTrailingWhitespace + subscription.Padding.Left + subscription.Padding.Right <= subscription.ActualWidth + 1
                && label.Height + subscription.Padding.Top + subscription.Padding.Bottom <= subscription.ActualHeight + 1;
            Check(visible, "full subscription button visible above update and cards " + context);
        }

        /// <summary>
        /// Opens page 3, which the details checks read through c.Details. It verifies at the
        /// current window size that the panel needs no horizontal scrolling, that each value shows
        /// its whole number, and that the range buttons are on screen and do not overlap. It
        /// returns to page 0 afterwards.
        /// </summary>
        private static void CheckDetailsLayout(MainController c, Application app, string context)
        {
            // Scrolls to the top and pumps so that offsets and extents come from a fresh layout at
            // this size.
            c.SwitchPage(3); c.Details.ScrollToTop(); Pump(app, c.Window);
            // Requires a viewport wider than 500 DIP and content no wider than that viewport plus
            // 1 DIP, so nothing is hidden behind a horizontal scroll.
            Check(c.Details.ViewportWidth > 500 && c.Details.ExtentWidth <= c.Details.ViewportWidth + 1, "details fit width without hidden horizontal overflow " + context);
            TextBlock[] detailValues = { c.Details.TotalValue, c.Details.RateValue, c.Details.InputValue, c.Details.CachedValue, c.Details.UncachedValue, c.Details.OutputValue, c.Details.ReasoningValue, c.Details.AccountValue };
            foreach (TextBlock block in detailValues)
            {
                Rect bounds = Bounds(c.Window, block);
                FormattedText text = new FormattedText(block.Text, CultureInfo.GetCultureInfo("zh-CN"), FlowDirection.LeftToRight,
                    new Typeface(block.FontFamily, block.FontStyle, block.FontWeight, block.FontStretch), block.FontSize, block.Foreground, VisualTreeHelper.GetDpi(block).PixelsPerDip);
                Check(bounds.Left >= 0 && bounds.Right <= c.Window.ActualWidth + 1 && text.WidthIncludingTrailingWhitespace <= block.ActualWidth + 1,
                    "details full number width " + block.Text + " " + context);
            }
            // Rect.Empty marks that no button has been seen yet. The IsEmpty test lets the first
            // button pass the order check, and each later button must start at or after the right
            // edge of the one before.
            Rect previous = Rect.Empty;
            Button[] rangeButtons = { c.Details.RangeToday, c.Details.RangeYesterday, c.Details.RangeHistory };
            for (int i = 0; i < rangeButtons.Length; i++)
            {
                Button button = rangeButtons[i];
                Rect bounds = Bounds(c.Window, button);
                Check(bounds.Left >= 0 && bounds.Right <= c.Window.ActualWidth + 1 && bounds.Top >= 0 && bounds.Bottom <= c.Window.ActualHeight + 1 && (previous.IsEmpty || bounds.Left >= previous.Right),
                    "detail range buttons visible and separate " + button.Content + " " + context);
                previous = bounds;
            }
            c.SwitchPage(0); Pump(app, c.Window);
        }

        /// <summary>
        /// Entry point for the whole suite. It returns 0 when every check passes and 1 when any
        /// check or test step throws, and writes the results list in both cases.
        /// </summary>
        internal static int Run()
        {
            // Sets the data directory variable to a new folder under the temp path, named with a
            // fresh GUID, before anything reads Data. The first check then confirms that Data
            // really resolved to that folder, so saved settings never touch the user's own files.
            Environment.SetEnvironmentVariable("CODEX_PEARL_DATA", Path.Combine(Path.GetTempPath(), "CodexPearlSelfTests-" + Guid.NewGuid().ToString("N")));
            // The reports folder is created before the try block so the results file can still be
            // written if the very first check fails.
            string reports = Path.Combine(Data.Root, "reports"); Directory.CreateDirectory(reports);
            try
            {
                Check(Data.DataDir == Environment.GetEnvironmentVariable("CODEX_PEARL_DATA") && Data.DataDir.Contains("CodexPearlSelfTests-"), "self-tests isolated from real user preferences");
                // A fixed clock at 10:00 makes each reminder result predictable. An expiry 7 days
                // ahead at the same hour gives no warning, while 6 days gives a day-count warning.
                DateTime now = new DateTime(2030, 5, 10, 10, 0, 0);
                Check(MainController.SubscriptionReminder(now.AddDays(7).Date, TimeSpan.FromHours(10), now, "到期日") == "", "subscription 7 days not yet warning");
                Check(MainController.SubscriptionReminder(now.AddDays(6).Date, TimeSpan.FromHours(10), now, "到期日").Contains("6 天"), "subscription less than 7 days warning");
                // An expiry at 09:10 the next day is 23 hours 10 minutes after 10:00. An expiry at
                // 10:28 the same day is 28 minutes away, and one at exactly 10:00 has been
                // reached.
                Check(MainController.SubscriptionReminder(now.Date.AddDays(1), new TimeSpan(9, 10, 0), now, "到期日").Contains("23 小时 10 分钟"), "subscription 23 hours 10 minutes countdown");
                Check(MainController.SubscriptionReminder(now.Date, new TimeSpan(10, 28, 0), now, "到期日").Contains("28 分钟"), "subscription 28 minutes countdown");
                Check(MainController.SubscriptionReminder(now.Date, new TimeSpan(10, 0, 0), now, "到期日").Contains("已到"), "subscription deadline reached");
                // A date with no time must give a prompt to set a time rather than an invented
                // countdown. A null date must give the empty string, meaning no warning.
                Check(MainController.SubscriptionReminder(now.Date, null, now, "到期日").Contains("设置具体时间"), "date only does not fabricate countdown");
                Check(MainController.SubscriptionReminder(null, null, now, "到期日") == "", "unset subscription no warning");
                // The first argument is today and the second is the earlier value. Lower than
                // before gives green, higher gives red, and equal gives a neutral colour. The
                // colours asked for here are the same ones the comparison runs are checked against
                // below.
                Check(MainController.ComparisonColor(1, 2) == Color.FromRgb(46, 140, 99), "usage decrease green");
                Check(MainController.ComparisonColor(2, 1) == Color.FromRgb(194, 81, 89), "usage increase red");
                Check(MainController.ComparisonColor(0, 0) == Color.FromRgb(128, 96, 120), "equal usage neutral");
                // These suites get Check as a delegate, so their passes land in the same results
                // list and their failures stop the run the same way.
                LeanTests.Run(Check); AccountClientTests.Run(Check); EnvironmentTests.Run(Check); OverlayCompatibilityTests.Run(Check); OverlayQuotaTests.Run(Check);
                // OnExplicitShutdown keeps the Application alive when windows or dialogs close.
                // The suite ends it itself with app.Shutdown once the controller is disposed.
                Application app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
                // Compact values: 100,000,000 is exactly one unit of the larger suffix.
                // 128,500,000 is 1.285 units, rounded to 1.29. 163,485 is 16.3485 units of the
                // smaller suffix, rounded to two decimals as 16.35.
                Check(Data.Compact(100000000) == "1 亿", "100 million unit boundary");
                Check(Data.Compact(128500000) == "1.29 亿", "compact rounding");
                Check(Data.Compact(163485) == "16.35 万", "small values preserve two decimals");
                // Percent(0, 0) must return a no-data text instead of dividing by zero.
                // Percent(98, 100) gives one decimal place, 98.0%.
                Check(Data.Percent(0, 0) == "暂无数据", "zero denominator");
                Check(Data.Percent(98, 100) == "98.0%", "cache includes input denominator");

                // Saves a subscription setting before the controller is built, so it starts with a
                // stored date. The dialog tests later overwrite and clear this same file.
                Data.Save("subscription-date.json", new Dictionary<string, object> { { "date", "2031-12-31" }, { "kind", "到期日" } });
                using (MainController c = new MainController(true, false))
                {
                    // The window is shown first, because layout sizes, transforms and native
                    // handles exist only for a shown window.
                    c.Window.Show(); CheckSoftMotion(c, app);
                    // Today's fixture totals are consistent on purpose. Input 100M plus output 28M
                    // makes the total of 128M. Cached input of 98.3M gives a 98.3% cache rate and
                    // 1.7M uncached. Reasoning of 12M is part of the output, not added on top of
                    // it.
                    Dictionary<string, object> totals = new Dictionary<string, object> { { "input_tokens", 100000000 }, { "cached_input_tokens", 98300000 }, { "output_tokens", 28000000 }, { "reasoning_output_tokens", 12000000 }, { "total_tokens", 128000000 } };
                    // This dictionary is shared by reference with the scan and with several
                    // sessions. Later steps change its total_tokens in place and call Display
                    // again to test each comparison case.
                    Dictionary<string, object> yesterday = new Dictionary<string, object> { { "input_tokens", 60000000 }, { "cached_input_tokens", 48000000 }, { "output_tokens", 4000000 }, { "reasoning_output_tokens", 1000000 }, { "total_tokens", 64000000 } };
                    Dictionary<string, object> local = new Dictionary<string, object> { { "input_tokens", 600000000 }, { "cached_input_tokens", 570000000 }, { "output_tokens", 60000000 }, { "reasoning_output_tokens", 30000000 }, { "total_tokens", 660000000 } };
                    Dictionary<string, object> days = new Dictionary<string, object>();
                    // Thirty days of history where the day i days back holds (i + 1) million
                    // tokens: today has 1M and 29 days back has 30M. The trend checks derive their
                    // expected totals from this pattern.
                    for (int i = 0; i < 30; i++) days[Data.DateKey(DateTime.Today.AddDays(-i))] = new Dictionary<string, object> { { "total_tokens", 1000000L * (i + 1) } };
                    // The third session has an empty title and no lastAt. The row count check
                    // expects it to be left out of the grids while the scan data itself is not
                    // changed.
                    object[] sessions = new object[] { new Dictionary<string, object> { { "id", "test-a" }, { "title", "测试聊天甲" }, { "lastAt", DateTime.UtcNow.ToString("o") }, { "totals", totals }, { "today", totals }, { "yesterday", yesterday } },
                        new Dictionary<string, object> { { "id", "test-b" }, { "title", "测试聊天乙" }, { "lastAt", DateTime.UtcNow.AddHours(-1).ToString("o") }, { "totals", yesterday }, { "today", yesterday } },
                        new Dictionary<string, object> { { "id", "hidden" }, { "title", "" }, { "totals", totals } } };
                    Dictionary<string, object> scan = new Dictionary<string, object> { { "today", totals }, { "yesterday", yesterday }, { "totals", local }, { "days", days }, { "sessions", sessions }, { "warnings", new Dictionary<string, object> { { "duplicateEvents", 4 }, { "regressions", 1 }, { "invalid", 2 }, { "unattributed", 3 } } }, { "fileCount", 3 }, { "updatedAt", DateTime.UtcNow.AddSeconds(-40).ToString("o") } };
                    c.Display(scan);
                    Check(c.Rows.Count == 2, "untitled sessions hidden without data deletion");
                    Check(c.C<TextBlock>("TodayValue").Text == "128,000,000", "homepage exact today binding");
                    Check(c.C<TextBlock>("CacheValue").Text == "98.3%", "cache binding");
                    // Today's 128M against yesterday's 64M is an increase of 64M, or +100.0%. The
                    // text must contain both the absolute amount and the percentage.
                    Check(c.C<TextBlock>("Comparison").Text.EndsWith("+100.0%") && c.C<TextBlock>("Comparison").Text.Contains("64,000,000"), "today compared with full yesterday with absolute increase");
                    Run[] compare = c.C<TextBlock>("Comparison").Inlines.OfType<Run>().ToArray();
                    // The comparison is built from two Runs. Only the second, the percentage, gets
                    // a local foreground, and for an increase that is the red from
                    // ComparisonColor.
                    Check(compare.Length == 2 && compare[0].ReadLocalValue(TextElement.ForegroundProperty) == DependencyProperty.UnsetValue && ((SolidColorBrush)compare[1].Foreground).Color == Color.FromRgb(194, 81, 89), "only increased percentage is red");
                    Check(c.C<TextBlock>("YesterdayValue").Text == "64,000,000", "homepage exact yesterday visible");
                    Check(Convert.ToString(c.C<TextBlock>("YesterdayValue").ToolTip).Contains("60,000,000") && Convert.ToString(c.C<TextBlock>("YesterdayValue").ToolTip).Contains("4,000,000"), "yesterday input and output retained");
                    Check(c.C<TextBlock>("LocalTotal").Text == "660,000,000" && c.C<TextBlock>("HistoryInput").Text == "600,000,000" && c.C<TextBlock>("HistoryOutput").Text == "60,000,000", "homepage local total input and output visible");
                    Check(c.C<TextBlock>("CacheDetail").Text.Contains("98,300,000") && c.C<TextBlock>("CacheDetail").Text.Contains("100,000,000"), "homepage exact cache numerator and denominator visible");
                    // Yesterday is raised to 256M, so today's 128M is a decrease of 128M, or
                    // 50.0%, and the percentage Run must turn green.
                    yesterday["total_tokens"] = 256000000;
                    c.Display(scan);
                    Check(c.C<TextBlock>("Comparison").Text.Contains("减少 128,000,000") && c.C<TextBlock>("Comparison").Text.Contains("50.0%"), "comparison decrease has absolute and percentage values");
                    compare = c.C<TextBlock>("Comparison").Inlines.OfType<Run>().ToArray();
                    Check(compare.Length == 2 && compare[0].ReadLocalValue(TextElement.ForegroundProperty) == DependencyProperty.UnsetValue && ((SolidColorBrush)compare[1].Foreground).Color == Color.FromRgb(46, 140, 99), "only decreased percentage is green");
                    yesterday["total_tokens"] = 128000000;
                    c.Display(scan);
                    Check(c.C<TextBlock>("Comparison").Text.Contains("持平") && c.C<TextBlock>("Comparison").Text.Contains("0 Token"), "comparison equal values are neutral");
                    // With a zero prior value the change is still shown as an absolute 128M, but
                    // the percentage is replaced by a no-ratio text instead of dividing by zero.
                    yesterday["total_tokens"] = 0;
                    c.Display(scan);
                    Check(c.C<TextBlock>("Comparison").Text.Contains("128,000,000") && c.C<TextBlock>("Comparison").Text.Contains("暂无可比比例"), "zero prior has absolute change without invalid percentage");
                    yesterday["total_tokens"] = 64000000;
                    c.Display(scan);
                    var manySessions = new List<object>(sessions);
                    // Adds four more named chats, extra-3 to extra-6, last active 3 to 6 hours
                    // ago. Sorted by lastAt the newest four are test-a, test-b, extra-3 and
                    // extra-4, which is what the preview check expects at indexes 0 and 3.
                    for (int i = 3; i <= 6; i++) manySessions.Add(new Dictionary<string, object> { { "id", "extra-" + i }, { "title", "较早聊天第" + i + "项" }, { "lastAt", DateTime.UtcNow.AddHours(-i).ToString("o") }, { "totals", yesterday }, { "today", yesterday }, { "yesterday", yesterday } });
                    scan["sessions"] = manySessions.ToArray();
                    c.Display(scan);
                    Check(c.C<DataGrid>("RecentGrid").Items.Count == 4 && c.C<DataGrid>("FullGrid").Items.Count == 6, "homepage capped at four while full list keeps all named chats");
                    Check(((ChatRow)c.C<DataGrid>("RecentGrid").Items[0]).Id == "test-a" && ((ChatRow)c.C<DataGrid>("RecentGrid").Items[3]).Id == "extra-4", "homepage preview selects most recent four");
                    Check(c.C<DataGrid>("RecentGrid").Columns.Count == 6 && c.C<DataGrid>("RecentGrid").Columns.Any(col => Convert.ToString(col.Header) == "昨日 Token"), "homepage six columns include yesterday");
                    // Searching for a chat outside the first four must still find it. The preview
                    // filters all named chats and caps only the unfiltered list.
                    c.C<TextBox>("OverviewSearch").Text = "第6项"; Check(c.C<DataGrid>("RecentGrid").Items.Count == 1 && ((ChatRow)c.C<DataGrid>("RecentGrid").Items[0]).Id == "extra-6", "homepage search finds chats outside first four");
                    // Clicking ViewAll must carry the overview search text into the chat page's
                    // search box, so the full grid shows the same single match.
                    Click(c.C<Button>("ViewAll")); Check(c.C<Grid>("ChatsPage").Visibility == Visibility.Visible && c.C<TextBox>("ChatSearch").Text == "第6项" && c.C<DataGrid>("FullGrid").Items.Count == 1, "view all preserves preview search");
                    // Both search boxes are cleared and the overview shown again, so later checks
                    // see every row.
                    c.C<TextBox>("ChatSearch").Text = ""; c.C<TextBox>("OverviewSearch").Text = ""; c.SwitchPage(0);
                    c.Details.SelectRange("today");
                    Check(c.Details.TotalValue.Text == "128,000,000" && c.Details.InputValue.Text == "100,000,000" && c.Details.CachedValue.Text == "98,300,000" && c.Details.UncachedValue.Text == "1,700,000", "detail today input breakdown reconciles");
                    Check(c.Details.OutputValue.Text == "28,000,000" && c.Details.ReasoningValue.Text == "12,000,000" && c.Details.RateValue.Text == "98.3%", "detail reasoning belongs to output without double count");
                    Click(c.Details.RangeYesterday);
                    // Yesterday's fixture has 60M input with 48M cached, so the uncached value
                    // shown must be 12M. The range description must contain yesterday's date in
                    // yyyy-MM-dd form.
                    Check(c.Details.SelectedRange == "yesterday" && c.Details.TotalValue.Text == "64,000,000" && c.Details.UncachedValue.Text == "12,000,000" && c.Details.RangeDescription.Text.Contains(DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd")), "detail yesterday complete values and date");
                    Click(c.Details.RangeHistory);
                    Check(c.Details.TotalValue.Text == "660,000,000" && c.Details.InputValue.Text == "600,000,000" && c.Details.ReasoningValue.Text == "30,000,000", "detail local history is separate from today");
                    // A refresh after choosing the history range must keep that range, which the
                    // code calls totals, instead of resetting it to today.
                    c.Display(scan);
                    Check(c.Details.SelectedRange == "totals" && c.Details.TotalValue.Text == "660,000,000", "detail chosen range survives automatic refresh");
                    // A shallow copy of the scan with an empty today dictionary. Every input is
                    // missing, so the rate must show the no-data text while the totals show 0. The
                    // real scan is put back straight after the check.
                    Dictionary<string, object> zeroScan = new Dictionary<string, object>(scan); zeroScan["today"] = new Dictionary<string, object>(); c.Details.SelectRange("today"); c.Details.UpdateScan(zeroScan);
                    Check(c.Details.RateValue.Text == "暂无数据" && c.Details.TotalValue.Text == "0" && c.Details.UncachedValue.Text == "0", "zero input detail remains valid"); c.Details.UpdateScan(scan);
                    // The status text from the last success is saved so the check can prove it
                    // stays visible next to the stale-data marker after a failure.
                    string firstScanStatus = c.Details.ScanStatus.Text; c.Details.SetScanError("fixture failure");
                    Check(c.Details.TotalValue.Text == "128,000,000" && c.Details.ScanStatus.Text.Contains("上次数据") && c.Details.ScanStatus.Text.Contains(firstScanStatus), "scan failure preserves last totals and success time");
                    c.Details.UpdateScan(scan);
                    Check(!c.Details.ScanStatus.Text.Contains("失败"), "scan success clears stale warning");
                    Check(!c.Details.DataChecks.IsExpanded && c.Details.DiagnosticsText.Text.Contains("累计回退  1") && c.Details.DiagnosticsText.Text.Contains("异常事件  2"), "data checks retained in collapsed detail section");
                    // The timestamp is given in UTC and the expected text is its local conversion,
                    // so the check holds in any time zone.
                    DateTime accountTime = new DateTime(2026, 11, 10, 1, 2, 3, DateTimeKind.Utc); string accountExpected = accountTime.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
                    c.Details.UpdateAccount(4512267667, accountTime, "");
                    Check(c.Details.AccountValue.Text == "4,512,267,667" && c.Details.AccountStatus.Text.Contains(accountExpected), "account exact total and independent observed timestamp");
                    c.Details.UpdateAccount(4512267667, accountTime, "fixture failure");
                    Check(c.Details.AccountValue.Text == "4,512,267,667" && c.Details.AccountStatus.Text.Contains("上次数据") && c.Details.AccountStatus.Text.Contains(accountExpected), "account stale state preserves value and actual observation time");
                    // With no value and no time the account field must show a dash and an
                    // unavailable status, never a zero.
                    c.Details.UpdateAccount(null, null, "fixture failure");
                    Check(c.Details.AccountValue.Text == "—" && c.Details.AccountStatus.Text.Contains("暂不可用"), "account unavailable is not fabricated zero");
                    c.Details.UpdateAccount(4512267667, accountTime, "");

                    c.C<TextBox>("OverviewSearch").Text = "甲";
                    Check(c.C<DataGrid>("RecentGrid").Items.Count == 1, "overview title search");
                    c.C<TextBox>("OverviewSearch").Text = "不存在";
                    Check(c.C<DataGrid>("RecentGrid").Items.Count == 0 && c.C<TextBlock>("RecentEmpty").Visibility == Visibility.Visible, "search empty state is visible");
                    c.C<TextBox>("OverviewSearch").Text = "";
                    Check(c.C<DataGrid>("FullGrid").Columns.Count == 9, "full nine detail columns retained");
                    // Title matching ignores whitespace: a title containing a space still resolves
                    // to the stored chat. An unknown title and a text naming two chats must both
                    // resolve to null instead of picking a recent chat.
                    Check(OverlayController.ResolveCurrent(sessions, "测试 聊天甲") != null, "current chat exact normalized title match");
                    Check(OverlayController.ResolveCurrent(sessions, "未知聊天") == null, "unknown current chat never falls back to recent");
                    Check(OverlayController.ResolveCurrent(sessions, "测试聊天甲\n测试聊天乙") == null, "ambiguous current chat rejected");
                    c.C<Button>("NavChats").RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                    Check(c.C<Grid>("ChatsPage").Visibility == Visibility.Visible, "chat button click routed to navigation");
                    c.C<Button>("NavOverview").RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                    Check(c.C<Grid>("OverviewPage").Visibility == Visibility.Visible, "overview button navigation");
                    DataGrid full = c.C<DataGrid>("FullGrid");
                    // A sort description is added directly to the full grid's view. After Display
                    // the same single sort must still apply. Ascending by Today puts a 64M row,
                    // not test-a's 128M, first.
                    full.Items.SortDescriptions.Add(new SortDescription("Today", ListSortDirection.Ascending));
                    c.Display(scan);
                    Check(full.Items.SortDescriptions.Count == 1 && ((ChatRow)full.Items[0]).Today == 64000000L, "sort retained across data refresh");
                    // One quota bucket with a single window that is 90% used, so 10% remains.
                    // 10080 minutes is 7 days.
                    Dictionary<string, object> quotaData = new Dictionary<string, object> { { "buckets", new object[] { new Dictionary<string, object> { { "label", "Codex" }, { "windows", new object[] { new Dictionary<string, object> { { "usedPercent", 90 }, { "windowDurationMins", 10080 }, { "resetsAt", 1800000000 } } } } } } } };
                    c.ShowQuota(quotaData);
                    Check(c.C<TextBlock>("QuotaValue").Text == "10%" && c.C<TextBlock>("QuotaDetail").Text.Contains("即将用光"), "10 percent low quota");
                    // Gets the nested window dictionary itself, so later changes to usedPercent
                    // reach the same object the next ShowQuota call reads.
                    Dictionary<string, object> win = Data.Obj(((object[])Data.Get(Data.Obj(((object[])quotaData["buckets"])[0]), "windows"))[0]);
                    win["usedPercent"] = 100; c.ShowQuota(quotaData);
                    Check(c.C<TextBlock>("QuotaValue").Text == "0%" && c.C<TextBlock>("QuotaDetail").Text.Contains("已用完"), "exhausted quota");
                    win["usedPercent"] = 34; c.ShowQuota(quotaData);
                    // For each used percentage the fill gradient's second stop must equal
                    // QuotaColor of the remaining amount, 100 minus used. This ties the bar colour
                    // to the same function that the endpoint checks below pin down.
                    foreach (int used in new int[] { 0, 25, 50, 52, 69, 70, 75, 89, 90, 100 })
                    {
                        win["usedPercent"] = used; c.ShowQuota(quotaData);
                        Check(((LinearGradientBrush)c.C<Border>("QuotaFill").Background).GradientStops[1].Color == MainController.QuotaColor(100 - used), "quota bar continuous color for used " + used + "%");
                    }
                    Check(MainController.QuotaColor(100) == Color.FromRgb(104, 172, 142) && MainController.QuotaColor(50) == Color.FromRgb(222, 163, 81) && MainController.QuotaColor(0) == Color.FromRgb(205, 70, 78), "quota color endpoints and midpoint");
                    Check(MainController.QuotaColor(48) != MainController.QuotaColor(50) && MainController.QuotaColor(31) != MainController.QuotaColor(30), "quota color changes continuously across former thresholds");
                    // 69% used leaves 31%, so the warning stays hidden. 70% used leaves 30%, so
                    // the warning appears. The warning therefore starts at 30% remaining.
                    win["usedPercent"] = 69; c.ShowQuota(quotaData);
                    Check(c.C<TextBlock>("QuotaWarning").Visibility == Visibility.Collapsed, "quota warning hidden above 30 percent");
                    win["usedPercent"] = 70; c.ShowQuota(quotaData);
                    Check(c.C<TextBlock>("QuotaWarning").Visibility == Visibility.Visible && c.C<TextBlock>("QuotaWarning").Text == "额度即将用完", "quota warning starts at 30 percent");
                    win["usedPercent"] = 100; c.ShowQuota(quotaData);
                    Check(c.C<TextBlock>("QuotaWarning").Text == "额度已用完", "exhausted quota warning");
                    win["usedPercent"] = 34; c.ShowQuota(quotaData);
                    // At the minimum and a middle window size, both warnings are forced visible
                    // with fixed texts. They must stack quota warning, then subscription warning,
                    // then the update line without overlapping, allowing 0.1 and 1 DIP of
                    // tolerance.
                    foreach (Size size in new Size[] { new Size(1050, 760), new Size(1440, 920) })
                    {
                        c.Window.Width = size.Width; c.Window.Height = size.Height;
                        TextBlock quotaWarning = c.C<TextBlock>("QuotaWarning"), dateWarning = c.C<TextBlock>("SubscriptionWarning");
                        quotaWarning.Text = "额度即将用完"; quotaWarning.Visibility = Visibility.Visible;
                        dateWarning.Text = "订阅到期剩余 23 小时 10 分钟"; dateWarning.Visibility = Visibility.Visible;
                        Pump(app, c.Window); Rect firstBounds = Bounds(c.Window, quotaWarning), secondBounds = Bounds(c.Window, dateWarning), updated = Bounds(c.Window, c.C<TextBlock>("QuotaUpdated"));
                        bool stackedFit = firstBounds.Bottom <= secondBounds.Top + .1 && secondBounds.Bottom <= updated.Top + 1;
                        Check(stackedFit, "reminder texts remain separated above update " + size + " quota=" + firstBounds + " sub=" + secondBounds + " update=" + updated);
                        // The date warning is changed to two lines and measured again, so the
                        // stack must still fit when that text grows taller.
                        dateWarning.Text = "订阅到期日为今天\n设置具体时间可显示倒计时"; Pump(app, c.Window);
                        secondBounds = Bounds(c.Window, dateWarning); updated = Bounds(c.Window, c.C<TextBlock>("QuotaUpdated"));
                        bool twoLineStacked = firstBounds.Bottom <= secondBounds.Top + .1 && secondBounds.Bottom <= updated.Top + 1;
                        Check(twoLineStacked, "two-line date reminder fits " + size + " sub=" + secondBounds + " update=" + updated);
                    }
                    // Resets the quota and hides the forced subscription warning so the warnings
                    // added by the loop do not affect later layout checks.
                    win["usedPercent"] = 34; c.ShowQuota(quotaData); c.C<TextBlock>("SubscriptionWarning").Visibility = Visibility.Collapsed;
                    // A 5-hour window, 300 minutes, with 20% used, and a 7-day window with 34%
                    // used. The homepage should default to the 7-day window and show 66%, while
                    // the details list both windows, showing 80% and 66%.
                    Dictionary<string, object> fiveHourWindow = new Dictionary<string, object> { { "usedPercent", 20 }, { "windowDurationMins", 300 }, { "resetsAt", 1800018000 } };
                    Dictionary<string, object> sevenDayWindow = new Dictionary<string, object> { { "usedPercent", 34 }, { "windowDurationMins", 10080 }, { "resetsAt", 1800000000 } };
                    Dictionary<string, object> multiWindowData = new Dictionary<string, object> { { "observedAt", "2026-11-10T02:03:04Z" }, { "buckets", new object[] { new Dictionary<string, object> { { "label", "Codex" }, { "windows", new object[] { fiveHourWindow, sevenDayWindow } } } } } };
                    c.ShowQuota(multiWindowData);
                    Check(Convert.ToString(c.C<Button>("QuotaPeriod").Content).Contains("7 天") && c.C<TextBlock>("QuotaValue").Text == "66%", "homepage explicitly identifies default seven-day quota");
                    Check(c.Details.QuotaRowTexts.Count == 2 && c.Details.QuotaRowTexts.Any(t => t.Contains("5 小时") && t.Contains("80%")) && c.Details.QuotaRowTexts.Any(t => t.Contains("7 天") && t.Contains("66%")), "detail lists all independent quota windows");
                    // Parsing with RoundtripKind keeps the trailing Z as UTC, and ToLocalTime
                    // gives the local time both views are expected to print.
                    DateTime quotaUpdateExpected = DateTime.Parse("2026-11-10T02:03:04Z", null, DateTimeStyles.RoundtripKind).ToLocalTime();
                    Check(c.C<TextBlock>("QuotaUpdated").Text.Contains(quotaUpdateExpected.ToString("MM-dd HH:mm:ss")) && c.Details.QuotaStatus.Text.Contains(quotaUpdateExpected.ToString("yyyy-MM-dd HH:mm:ss")), "quota update uses source observed timestamp");
                    // Clicking the period button moves to the 5-hour window. The label and the 80%
                    // value must change together.
                    Click(c.C<Button>("QuotaPeriod"));
                    Check(Convert.ToString(c.C<Button>("QuotaPeriod").Content).Contains("5 小时") && c.C<TextBlock>("QuotaValue").Text == "80%", "quota switch changes label and remaining value together");
                    // Uses 25% for the 5-hour window, so 75% remains, and puts it second in the
                    // array. Keeping the 5-hour window selected proves the choice is tracked by
                    // window, not by list position.
                    fiveHourWindow["usedPercent"] = 25; Data.Obj(((object[])multiWindowData["buckets"])[0])["windows"] = new object[] { sevenDayWindow, fiveHourWindow }; c.ShowQuota(multiWindowData);
                    Check(Convert.ToString(c.C<Button>("QuotaPeriod").Content).Contains("5 小时") && c.C<TextBlock>("QuotaValue").Text == "75%", "quota selection survives refresh and reordered windows");
                    c.Details.UpdateQuota(QuotaWindow.Parse(multiWindowData), quotaUpdateExpected, "fixture failure");
                    Check(c.Details.QuotaRowTexts.Count == 2 && c.Details.QuotaStatus.Text.Contains("上次数据") && c.Details.QuotaStatus.Text.Contains(quotaUpdateExpected.ToString("yyyy-MM-dd HH:mm:ss")), "quota stale details preserve windows and success time");
                    // An empty window list with no time and an error means there was never any
                    // data, so the status must read as unavailable rather than stale.
                    c.Details.UpdateQuota(new List<QuotaWindow>(), null, "fixture failure");
                    Check(c.Details.QuotaRowTexts.Count == 0 && c.Details.QuotaStatus.Text.Contains("暂不可用"), "quota failure without prior data is unavailable");
                    c.ShowQuota(multiWindowData);
                    // Layout checks at the minimum, a middle and a full HD window size. The
                    // synthetic screenshot is saved only at the minimum size.
                    foreach (Size size in new Size[] { new Size(1050, 760), new Size(1440, 920), new Size(1920, 1080) })
                    {
                        c.SwitchPage(0); c.Window.Width = size.Width; c.Window.Height = size.Height; c.Window.UpdateLayout(); app.Dispatcher.Invoke(DispatcherPriority.Render, new Action(delegate { }));
                        if (size.Width == 1050 && size.Height == 760) SaveSyntheticWindow(c, reports);
                        CheckSectionSeparation(c, size.ToString());
                        // The recent grid must be between 180 and 200 DIP high, and its six column
                        // widths must add up to no more than its own width, so no horizontal
                        // scrollbar is needed.
                        Check(c.C<DataGrid>("RecentGrid").ActualHeight >= 180 && c.C<DataGrid>("RecentGrid").ActualHeight <= 200, "recent table readable with bounded height " + size);
                        Check(c.C<TextBlock>("TodayValue").ActualWidth > 160, "metric width " + size);
                        Check(c.C<DataGrid>("RecentGrid").Columns[1].ActualWidth >= 156, "recent full date column fits " + size);
                        Check(c.C<DataGrid>("RecentGrid").Columns.Sum(col => col.ActualWidth) <= c.C<DataGrid>("RecentGrid").ActualWidth + 1, "recent six columns fit without horizontal scrolling " + size);
                        Check(c.C<TextBlock>("QuotaDetail").ActualWidth > 240, "quota detail width " + size);
                        string[] metrics = { "TodayValue", "YesterdayValue", "LocalTotal", "HistoryInput", "HistoryOutput" }; foreach (string name in metrics) CheckReadable(c, name, size.ToString());
                        // Every listed control must lie fully inside the window, within 1 DIP, at
                        // each size.
                        string[] controls = { "NavOverview", "NavChats", "NavTrends", "NavDetails", "NavSettings", "Refresh", "OverviewSearch", "RecentGrid", "QuotaValue", "QuotaPeriod", "QuotaUpdated", "CacheValue", "TodayValue", "AccountTotal", "AccountUpdated", "LocalTotal", "HistoryInput", "HistoryOutput" };
                        foreach (string name in controls)
                        {
                            FrameworkElement element = c.C<FrameworkElement>(name);
                            Rect bounds = element.TransformToAncestor(c.Window).TransformBounds(new Rect(new Point(), element.RenderSize));
                            bool bounded = bounds.X >= 0 && bounds.Y >= 0 && bounds.Right <= c.Window.ActualWidth + 1 && bounds.Bottom <= c.Window.ActualHeight + 1;
                            Check(bounded, "control bounds " + name + " " + size);
                        }
                    }
                    // Repeats the details layout check at the same three sizes. CheckDetailsLayout
                    // switches to the details page and back for each one.
                    foreach (Size size in new Size[] { new Size(1050, 760), new Size(1440, 920), new Size(1920, 1080) })
                    {
                        c.Window.Width = size.Width; c.Window.Height = size.Height; CheckDetailsLayout(c, app, size.ToString());
                    }
                    // Fixes a known size before the hit tests, because the title-bar probe points
                    // are offsets from its top-left corner.
                    c.Window.Width = 1440; c.Window.Height = 920; c.Window.UpdateLayout(); app.Dispatcher.Invoke(DispatcherPriority.Render, new Action(delegate { }));
                    Check(NativeHit(c.Window, c.C<Grid>("TitleBar").PointToScreen(new Point(250, 30))) == 2, "blank title bar is native draggable caption");
                    Check(NativeHit(c.Window, c.C<Grid>("TitleBar").PointToScreen(new Point(100, 30))) == 2, "brand title is native draggable caption");
                    string[] titleButtons = { "NavOverview", "NavChats", "NavTrends", "NavDetails", "NavSettings", "OverlayToggle", "Minimize", "Maximize", "Close" };
                    // The centre point of each title-bar button must hit-test as client area, so
                    // the native caption region does not take clicks that belong to the button.
                    foreach (string name in titleButtons) { Button b = c.C<Button>(name); Check(NativeHit(c.Window, b.PointToScreen(new Point(b.ActualWidth / 2, b.ActualHeight / 2))) == 1, "native title bar keeps button interactive " + name); }
                    c.C<Button>("NavTrends").RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                    Check(c.C<Grid>("TrendsPage").Visibility == Visibility.Visible && c.C<Grid>("OverviewPage").Visibility == Visibility.Collapsed, "trend page independently navigable");
                    foreach (Size size in new Size[] { new Size(1050, 760), new Size(1440, 920), new Size(1920, 1080) })
                    {
                        c.Window.Width = size.Width; c.Window.Height = size.Height; c.Window.UpdateLayout(); app.Dispatcher.Invoke(DispatcherPriority.Render, new Action(delegate { }));
                        Check(c.C<Grid>("ChartHost").ActualHeight >= 160, "trend chart readable " + size);
                        // The chart's axis maximum must be at least the largest plotted value, so
                        // no bar or point is cut off at any window size.
                        Check(c.Chart.AxisMax >= c.Chart.Values.Max(), "chart axis contains all data " + size);
                        Check(NativeHit(c.Window, c.C<Grid>("TitleBar").PointToScreen(new Point(250, 30))) == 2, "native caption scales with window " + size);
                    }
                    // Clicks each period button; 7 appears again at the end to prove that
                    // switching back from 30 days works. With the day pattern above, the total for
                    // p days is 1M times p(p+1)/2: for 7 days that is 28M, a 4M average and a 7M
                    // peak.
                    foreach (int period in new int[] { 7, 15, 30, 7 })
                    {
                        c.C<Button>("Days" + period).RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                        c.Window.UpdateLayout(); c.Chart.InvalidateVisual(); app.Dispatcher.Invoke(DispatcherPriority.Render, new Action(delegate { }));
                        long total = 1000000L * period * (period + 1) / 2;
                        Check(c.Chart.Count == period && c.Chart.Values.Count == period, "trend period " + period);
                        Check(c.C<TextBlock>("TrendTotal").Text == Data.Compact(total), "period total " + period);
                        Check(c.C<TextBlock>("TrendAverage").Text == Data.Compact(total / period), "period daily average " + period);
                        Check(c.C<TextBlock>("TrendPeak").Text == Data.Compact(1000000L * period), "period peak " + period);
                    }
                    c.SetPeriod(30);
                    // Reflection puts the chart's private hover field at index 29, the last of 30
                    // days. The period is then cut to 7 and the chart redrawn, so that render must
                    // cope with a hover index beyond the new length without throwing.
                    typeof(TrendChart).GetField("hover", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(c.Chart, 29);
                    c.SetPeriod(7); c.Chart.InvalidateVisual(); app.Dispatcher.Invoke(DispatcherPriority.Render, new Action(delegate { }));
                    Check(c.Chart.Values.Count == 7, "hover index safe after shortening period");
                    Click(c.C<Button>("NavDetails"));
                    Check(c.C<Grid>("DetailsHost").Visibility == Visibility.Visible && c.C<Grid>("TrendsPage").Visibility == Visibility.Collapsed, "data detail navigation independent from trends");
                    c.SwitchPage(0); Click(c.C<Button>("ViewDataDetails"));
                    Check(c.C<Grid>("DetailsHost").Visibility == Visibility.Visible, "homepage split link opens data details");
                    c.SwitchPage(1); Check(c.C<Grid>("ChatsPage").Visibility == Visibility.Visible, "chat navigation");
                    c.SwitchPage(4); Check(c.C<ScrollViewer>("SettingsPage").Visibility == Visibility.Visible, "settings navigation");
                    c.SwitchPage(0);
                    // CreateParams is a non-public property of the overlay, read through
                    // reflection. The cast below treats its value as
                    // System.Windows.Forms.CreateParams.
                    PropertyInfo createParams = typeof(OverlayWindow).GetProperty("CreateParams", BindingFlags.Instance | BindingFlags.NonPublic);
                    using (OverlayWindow overlay = new OverlayWindow())
                    {
                        System.Windows.Forms.CreateParams cp = (System.Windows.Forms.CreateParams)createParams.GetValue(overlay, null);
                        // Tests the two extended-style bits that the check name describes as
                        // mouse-transparent and non-activating.
                        Check((cp.ExStyle & 0x20) != 0 && (cp.ExStyle & 0x8000000) != 0, "overlay mouse transparent and nonactivating");
                        overlay.SetText("缓存命中 98.3% · Token 1.28 亿");
                        Check(overlay.RequiredWidth > 150, "overlay text width measured");
                    }
                    // The delegate is queued before the click that opens the dialog. The check
                    // after the click expects the saved file already, so the click returns only
                    // once the dialog is closed. The queued Background delegate runs from the
                    // dispatcher loop while the dialog is open, fills in the fields and presses
                    // save.
                    app.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(
                        delegate
                        {
                            // Single throws if no window, or more than one window, has this title.
                            // That ends the run instead of driving the wrong dialog.
                            Window dialog = app.Windows.Cast<Window>().Single(w => w.Title == "设置订阅日期"); dialog.UpdateLayout();
                            StackPanel panel = (StackPanel)dialog.Content;
                            panel.Children.OfType<DatePicker>().Single().SelectedDate = new DateTime(2030, 5, 20);
                            panel.Children.OfType<TextBox>().Single().Text = "23:10";
                            StackPanel buttons = panel.Children.OfType<StackPanel>().Single();
                            buttons.Children.OfType<Button>().Single(b => Convert.ToString(b.Content) == "保存").RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                        }));
                    c.C<Button>("Subscription").RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                    // The saved date and time are read back from the settings file in the
                    // temporary data folder, not from the UI, so what is checked is what was
                    // actually written.
                    Check(Data.S(Data.Read("subscription-date.json"), "date") == "2030-05-20", "manual subscription date saves in isolated settings");
                    Check(Data.S(Data.Read("subscription-date.json"), "time") == "23:10", "manual subscription time persists");
                    Check(Convert.ToString(c.C<Button>("Subscription").Content).Contains("2030-05-20"), "homepage subscription date preserves year");
                    // Same pattern as the save case, this time pressing cancel. The stored date
                    // must be the one saved just before.
                    app.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(
                        delegate
                        {
                            Window dialog = app.Windows.Cast<Window>().Single(w => w.Title == "设置订阅日期");
                            StackPanel panel = (StackPanel)dialog.Content;
                            panel.Children.OfType<StackPanel>().Single().Children.OfType<Button>().Single(b => Convert.ToString(b.Content) == "取消").RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                        }));
                    c.C<Button>("Subscription").RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                    Check(Data.S(Data.Read("subscription-date.json"), "date") == "2030-05-20", "date dialog cancel preserves setting");
                    // Pressing the clear button must remove every key from the subscription file,
                    // leaving an empty dictionary.
                    app.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(
                        delegate
                        {
                            Window dialog = app.Windows.Cast<Window>().Single(w => w.Title == "设置订阅日期");
                            StackPanel panel = (StackPanel)dialog.Content;
                            panel.Children.OfType<StackPanel>().Single().Children.OfType<Button>().Single(b => Convert.ToString(b.Content) == "清除日期").RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                        }));
                    c.C<Button>("Subscription").RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                    Check(Data.Read("subscription-date.json").Count == 0, "manual date clear");
                    // Selects the first row, then raises a double-click routed event on the grid.
                    // The queued delegate checks the read-only detail dialog and closes it, which
                    // lets the double-click handler return.
                    c.C<DataGrid>("RecentGrid").SelectedItem = c.Rows[0];
                    app.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(
                        delegate
                        {
                            Window dialog = app.Windows.Cast<Window>().Single(w => w.Title == "聊天用量明细"); TextBox box = (TextBox)dialog.Content;
                            Check(box.IsReadOnly && box.Text.Contains("128,000,000") && box.Text.Contains("未缓存输入"), "chat detail dialog exact values and read-only content");
                            dialog.Close();
                        }));
                    c.C<DataGrid>("RecentGrid").RaiseEvent(new MouseButtonEventArgs(System.Windows.Input.Mouse.PrimaryDevice, 0, MouseButton.Left) { RoutedEvent = System.Windows.Controls.Control.MouseDoubleClickEvent });

                    // Records the displayed text, the grid's ItemsSource object and the render
                    // count, so the hidden-window steps can prove nothing was rebuilt while the
                    // window was hidden.
                    string todayBefore = c.C<TextBlock>("TodayValue").Text; object rowsBefore = c.C<DataGrid>("RecentGrid").ItemsSource; int baseRenders = c.RenderCount;
                    Dictionary<string, object> silentScan = new Dictionary<string, object>(scan);
                    // A copy of today's totals with a new total of 129,000,001, so any repaint
                    // would show up in the TodayValue text.
                    Dictionary<string, object> silentTotals = new Dictionary<string, object>(totals); silentTotals["total_tokens"] = 129000001L;
                    silentScan["today"] = silentTotals; c.Window.Hide();
                    c.Display(silentScan);
                    // While hidden, Display must keep the new scan as LastScan but leave the
                    // render count, the visible text and the ItemsSource instance unchanged.
                    Check(ReferenceEquals(c.LastScan, silentScan) && c.RenderCount == baseRenders && c.C<TextBlock>("TodayValue").Text == todayBefore && ReferenceEquals(rowsBefore, c.C<DataGrid>("RecentGrid").ItemsSource), "hidden refresh stores new data without rebuilding controls");
                    AccountSnapshot billing = new AccountSnapshot();
                    billing.Account = new Dictionary<string, object> { { "lifetimeTokens", 9876543210L }, { "observedAt", DateTime.UtcNow.ToString("o") } }; billing.Quota = multiWindowData;
                    c.AcceptBilling(billing, false);
                    // A successful billing snapshot followed by a failing one, both received while
                    // hidden. On restore the account must show the successful total, marked as
                    // stale data.
                    c.AcceptBilling(new AccountSnapshot { AccountError = "fixture later failure", QuotaError = "fixture later failure" }, false);
                    c.UpdateCurrent(); Check(c.RenderCount == baseRenders, "hidden current-chat update does not rebuild pages");
                    c.Window.Show(); Pump(app, c.Window);
                    // Showing the window again must repaint exactly once and display the pending
                    // 129,000,001.
                    Check(c.C<TextBlock>("TodayValue").Text == "129,000,001" && c.RenderCount == baseRenders + 1, "restore immediately paints latest scan once");
                    Check(c.C<TextBlock>("AccountTotal").Text == "9,876,543,210" && c.C<TextBlock>("AccountUpdated").Text.Contains("上次数据"), "hidden billing success followed by failure preserves latest success on restore");
                    string billingStatus = c.C<TextBlock>("AccountUpdated").Text;
                    // A snapshot holding only quota data must not change the account status text
                    // that was set by the earlier failure.
                    c.AcceptBilling(new AccountSnapshot { Quota = multiWindowData }, true);
                    Check(c.C<TextBlock>("AccountUpdated").Text == billingStatus, "partial quota response preserves independent pending account status");
                    Dictionary<string, object> yesterdayScan = new Dictionary<string, object>(silentScan);
                    // The scan is stamped 21:00 on the previous local day. After a deferred paint,
                    // the chart's today, the date label and the status time must follow that
                    // timestamp, not the clock at the time of the paint.
                    DateTime validYesterday = DateTime.Today.AddDays(-1).AddHours(21);
                    yesterdayScan["updatedAt"] = validYesterday.ToUniversalTime().ToString("o");
                    c.Window.Hide(); c.Display(yesterdayScan); c.Window.Show(); Pump(app, c.Window);
                    Check(c.Chart.Today == validYesterday.Date && c.C<TextBlock>("TodayDate").Text == validYesterday.ToString("M月d日 · dddd", CultureInfo.GetCultureInfo("zh-CN")) && c.C<TextBlock>("Status").Text.Contains("21:00:00"), "deferred snapshot retains actual source timestamp and day boundaries");

                    // Minimizing must defer painting in the same way as hiding. Returning to
                    // Normal must paint the pending scan at once.
                    c.Display(scan); baseRenders = c.RenderCount; c.Window.WindowState = WindowState.Minimized; Pump(app, c.Window);
                    c.Display(silentScan); Check(c.RenderCount == baseRenders, "minimized window also defers painting without delaying scans");
                    c.Window.WindowState = WindowState.Normal; Pump(app, c.Window); Check(c.C<TextBlock>("TodayValue").Text == "129,000,001", "restore from minimized immediately paints pending data");

                    c.Display(scan);
                    Stopwatch resizeWatch = Stopwatch.StartNew();
                    // 80 resizes step the window from 1050 by 760 up to 1682 by 918, 8 DIP wider
                    // and 2 DIP taller each time, with a full layout pass on every step. The check
                    // allows 15 seconds for all of them.
                    for (int i = 0; i < 80; i++) { c.Window.Width = 1050 + i * 8; c.Window.Height = 760 + i * 2; c.Window.UpdateLayout(); }
                    resizeWatch.Stop();
                    Check(resizeWatch.ElapsedMilliseconds < 15000, "80 consecutive window resizes under 15 seconds (" + resizeWatch.ElapsedMilliseconds + " ms)");
                    // These suites share the running controller, the Application and Check, so
                    // they run after all state changes above.
                    PublicTests.Run(c, app, Check);
                    OverlayIntegrationTests.Run(c, app, Check);
                    c.Window.Close();
                }
                // Explicit shutdown is needed because the Application was created with
                // OnExplicitShutdown. The results file is written only after the controller has
                // been disposed.
                app.Shutdown();
                File.WriteAllLines(Path.Combine(reports, "self-tests-v259.txt"), results, System.Text.Encoding.UTF8);
                return 0;
            }
            catch (Exception ex)
            {
                // The exception text includes the failing check's name as its message, so the last
                // line of the report shows what failed and where.
                results.Add("FAIL " + ex);
                File.WriteAllLines(Path.Combine(reports, "self-tests-v259.txt"), results, System.Text.Encoding.UTF8);
                return 1;
            }
        }
    }
}
