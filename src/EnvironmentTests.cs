/*
 * Self-checks for path resolution, executable discovery, settings storage, account error wording,
 * overlay window rules, and a guard that stops an older monitor build. Each Run method takes a
 * callback that receives a pass flag and a description, so the caller decides how results are
 * reported. EnvironmentTests builds a throwaway folder tree under the temp directory and changes a
 * dictionary-backed environment lookup step by step, so later checks depend on earlier
 * assignments. OverlayCompatibilityTests first feeds literal inputs to static helpers, then builds
 * real overlay windows and a controller without showing them. LegacyInstanceGuard matches
 * processes by name and version-resource original filename before killing them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Web.Script.Serialization;

namespace PearlMonitor {
  /// <summary>
  /// Checks run in a fixed order against shared state (the variables dictionary, the settings
  /// instance, the fixture files), so reordering or removing a step changes what later checks see.
  /// </summary>
  internal static class EnvironmentTests {
    /// <summary>
    /// Parses a JSON literal into the nested dictionary form the code under test consumes; the cast
    /// assumes the text is a JSON object, not an array or scalar.
    /// </summary>
    private static Dictionary<string, object> Json(string text) { return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(text); }
    /// <summary>
    /// Creates parent folders, then writes a 128-byte file with a few fixed header bytes set, so
    /// ValidateExecutable is expected to accept it (see the Unicode-path check below), unlike the
    /// plain-text fake.exe. Returns the same path for inline use.
    /// </summary>
    private static string FixtureExe(string path) { Directory.CreateDirectory(Path.GetDirectoryName(path)); byte[] data = new byte[128]; data[0] = 0x4d; data[1] = 0x5a; data[60] = 64; data[64] = 0x50; data[65] = 0x45; File.WriteAllBytes(path, data); return path; }
    internal static void Run(Action<bool, string> check) {
      // A fresh GUID-named root keeps parallel or repeated runs apart, and the finally block
      // deletes the whole tree even when a check or call throws.
      string root = Path.Combine(Path.GetTempPath(), "PearlEnvironmentTests-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(root); try {
      // Folder names deliberately contain non-ASCII characters and spaces, so path handling is
      // exercised beyond plain ASCII.
      string profile = Path.Combine(root, "用户 有空格"), logHome = Path.Combine(root, "独立日志"), accountHome = Path.Combine(root, "独立账户"); Directory.CreateDirectory(profile); Directory.CreateDirectory(logHome); Directory.CreateDirectory(accountHome);
      // The lookup returns null for unset keys rather than throwing, which stands in for an
      // environment without that variable. Keys added later stay set for every following check.
      Dictionary<string, string> variables = new Dictionary<string, string>(); Func<string, string> value = delegate(string key) { return variables.ContainsKey(key) ? variables[key] : null; };
      RuntimeSettings settings = new RuntimeSettings();
      // With no saved setting and no variables, the log home falls back to the .codex folder under
      // the supplied profile path.
      check(RuntimePaths.ResolveLogHome(settings, value, profile) == Path.Combine(profile, ".codex"), "public paths default to current user including Unicode and spaces");
      // Precedence is tested cumulatively: CODEX_HOME alone wins over the profile default,
      // CODEX_MONITOR_HOME then wins over CODEX_HOME, and a saved LogHome then wins over both.
      variables["CODEX_HOME"] = accountHome; check(RuntimePaths.ResolveLogHome(settings, value, profile) == accountHome, "public paths honor CODEX_HOME when no log override exists");
      variables["CODEX_MONITOR_HOME"] = logHome; check(RuntimePaths.ResolveLogHome(settings, value, profile) == logHome, "public log override takes precedence without changing account settings");
      settings.LogHome = profile; check(RuntimePaths.ResolveLogHome(settings, value, profile) == profile, "public saved log path takes precedence over environment");
      // Both variables are still set here, yet a saved relative value comes back unchanged; it is
      // not combined with any base folder or replaced by an environment value.
      check(RuntimePaths.ResolveLogHome(new RuntimeSettings { LogHome = "relative" }, value, profile) == "relative", "public malformed saved path is not silently resolved against the installation folder");
      // Clone must give an independent copy: changing the copy's LogHome leaves the original still
      // pointing at profile.
      RuntimeSettings snapshot = settings.Clone(); snapshot.LogHome = logHome; check(settings.LogHome == profile, "public settings snapshots cannot mutate shared configuration");
      // Validate returns the empty string for success and a message for failure; blank fields
      // count as "use automatic defaults", not as errors.
      check(RuntimePaths.Validate(new RuntimeSettings()) == "", "public blank settings preserve automatic defaults");
      check(RuntimePaths.Validate(new RuntimeSettings { LogHome = logHome, AccountHome = accountHome }) == "", "public independent log and account folders validate without reading credentials");
      // Three shapes are rejected as non-absolute: a bare relative name, a drive letter without a
      // root, and a root without a drive letter. The checks look only for a fragment of the
      // message.
      check(RuntimePaths.Validate(new RuntimeSettings { LogHome = "relative-path" }).Contains("绝对"), "public path validation rejects relative paths");
      check(RuntimePaths.Validate(new RuntimeSettings { LogHome = "C:relative" }).Contains("绝对"), "public path validation rejects drive-relative paths");
      check(RuntimePaths.Validate(new RuntimeSettings { LogHome = "\\relative" }).Contains("绝对"), "public path validation rejects current-drive rooted paths");
      // An absolute but nonexistent folder must produce an error, so a typo is not shown as zero
      // usage.
      check(RuntimePaths.Validate(new RuntimeSettings { LogHome = Path.Combine(root, "missing") }).Contains("不存在"), "public missing log folder is not reported as zero usage");
      // CheckLogHome uses the same success/failure convention as Validate: an empty string is
      // success, so an empty path must give a non-empty message.
      check(RuntimePaths.CheckLogHome("") != "", "public scanner precheck rejects empty paths");
      check(RuntimePaths.CheckLogHome(logHome) == "", "public empty but accessible log folder is a valid no-record state");
      // A plain file named sessions inside the log home simulates a wrong-type entry where the
      // scanner expects a folder.
      string brokenHome = Path.Combine(root, "broken-home"); Directory.CreateDirectory(brokenHome); File.WriteAllText(Path.Combine(brokenHome, "sessions"), "fixture");
      check(RuntimePaths.CheckLogHome(brokenHome).Contains("文件夹"), "public sessions path of the wrong type is an error rather than empty usage");
      // The executable sits in a folder with non-ASCII characters and a space; this same file
      // later serves as the PATH candidate and the saved-settings value.
      string codexExe = FixtureExe(Path.Combine(root, "程序 有空格", "codex.exe"));
      check(RuntimePaths.Validate(new RuntimeSettings { LogHome = codexExe }).Contains("文件夹"), "public log path must be a folder rather than an executable");
      check(RuntimePaths.Validate(new RuntimeSettings { CodexExecutable = codexExe }) == "", "public executable selection supports Unicode and spaces");
      check(RuntimePaths.Validate(new RuntimeSettings { CodexExecutable = Path.Combine(root, "missing.exe") }).Contains("不存在"), "public configured missing executable returns actionable error");
      // A .cmd file with real content is rejected on its extension alone, whereas the next case
      // has a .exe extension but fails the content check.
      string batch = Path.Combine(root, "codex.cmd"); File.WriteAllText(batch, "@echo off"); check(RuntimePaths.ValidateExecutable(batch).Contains(".exe"), "public executable validation rejects command scripts");
      string fakeExe = Path.Combine(root, "fake.exe"); File.WriteAllText(fakeExe, new string('x', 128)); check(RuntimePaths.ValidateExecutable(fakeExe).Contains("可执行"), "public executable validation rejects renamed text files");
      // DiscoveryRoots replaces the real profile, local, roaming, program-files and PATH
      // locations, so discovery only sees fixture folders. PathVariable holds a single folder, the
      // one containing codexExe.
      RuntimePaths.DiscoveryRoots found = new RuntimePaths.DiscoveryRoots { Profile = profile, Local = Path.Combine(root, "Local"), Roaming = Path.Combine(root, "Roaming"), ProgramFiles = Path.Combine(root, "ProgramFiles"), PathVariable = Path.GetDirectoryName(codexExe) };
      string desktop = FixtureExe(Path.Combine(found.Local, "OpenAI", "Codex", "bin", "version-one", "codex.exe"));
      // Both the PATH candidate and the versioned desktop install exist at this point; the PATH
      // one must win.
      check(RuntimePaths.Discover(found) == codexExe, "public discovery honors explicit PATH executable before fallback installs");
      // Clearing PathVariable to an empty string, rather than null, is enough to fall through to
      // the desktop install search.
      found.PathVariable = ""; check(RuntimePaths.Discover(found) == desktop, "public discovery finds versioned desktop CLI");
      string newer = FixtureExe(Path.Combine(found.Local, "OpenAI", "Codex", "bin", "version-two", "codex.exe"));
      // Both version folders are given explicit timestamps because two folders created moments
      // apart could otherwise look equally new. version-two is set one day newer than version-one.
      Directory.SetLastWriteTimeUtc(Path.GetDirectoryName(desktop), DateTime.UtcNow.AddDays(-2));
      Directory.SetLastWriteTimeUtc(Path.GetDirectoryName(newer), DateTime.UtcNow.AddDays(-1));
      check(RuntimePaths.Discover(found) == newer, "public desktop discovery chooses the newest bounded version directory");
      // Separate roots per scenario keep earlier fixtures out of the search, so each check proves
      // one install layout on its own. Profile and PathVariable are left unset here.
      RuntimePaths.DiscoveryRoots npm = new RuntimePaths.DiscoveryRoots { Local = Path.Combine(root, "npm-local"), Roaming = Path.Combine(root, "npm-roaming"), ProgramFiles = Path.Combine(root, "npm-programs") };
      // The expected path follows the package's nested vendor layout under the roaming root;
      // discovery must reach this exact depth.
      string nativeCli = FixtureExe(Path.Combine(npm.Roaming, "npm", "node_modules", "@openai", "codex", "node_modules", "@openai", "codex-win32-x64", "vendor", "x86_64-pc-windows-msvc", "codex", "codex.exe"));
      check(RuntimePaths.Discover(npm) == nativeCli, "public discovery supports npm optional Windows x64 native package");
      RuntimePaths.DiscoveryRoots store = new RuntimePaths.DiscoveryRoots { Local = Path.Combine(root, "store-local"), Roaming = Path.Combine(root, "store-roaming"), ProgramFiles = Path.Combine(root, "store-programs") };
      // The package folder name carries a version and suffix, so discovery has to match the folder
      // by pattern, not by a fixed name.
      string storeCli = FixtureExe(Path.Combine(store.ProgramFiles, "WindowsApps", "OpenAI.Codex_1.2.3_x64__fixture", "app", "resources", "codex.exe"));
      check(RuntimePaths.Discover(store) == storeCli, "public discovery supports Microsoft Store package CLI location");
      // Only Local is set, to a folder that does not exist; discovery must return null instead of
      // throwing or searching elsewhere.
      check(RuntimePaths.Discover(new RuntimePaths.DiscoveryRoots { Local = Path.Combine(root, "none") }) == null, "public missing install remains unavailable without scanning unrelated directories");
      string settingsFolder = Path.Combine(root, "saved-settings");
      // settingsFolder does not exist yet, so WriteSettings is expected to create it. The JSON
      // keys are camelCase names of the three settings.
      RuntimePaths.WriteSettings(settingsFolder, new RuntimeSettings { LogHome = logHome, AccountHome = accountHome, CodexExecutable = codexExe });
      var saved = Json(File.ReadAllText(Path.Combine(settingsFolder, "environment-settings.json")));
      check((string)saved["logHome"] == logHome && (string)saved["accountHome"] == accountHome && (string)saved["codexExecutable"] == codexExe, "public atomic settings storage preserves Unicode and independent paths");
      // Writing default settings over the earlier file must replace it: logHome becomes an empty
      // string, and the glob for *.tmp checks that no temporary files are left behind.
      RuntimePaths.WriteSettings(settingsFolder, new RuntimeSettings()); var cleared = Json(File.ReadAllText(Path.Combine(settingsFolder, "environment-settings.json")));
      check((string)cleared["logHome"] == "" && Directory.GetFiles(settingsFolder, "*.tmp").Length == 0, "public atomic settings replacement clears overrides without leftover temporary files");
      // UseShellExecute is false because EnvironmentVariables only applies to processes started
      // without the shell. The preset CODEX_HOME stands in for a value inherited from the parent.
      ProcessStartInfo startInfo = new ProcessStartInfo("fixture.exe") { UseShellExecute = false }; startInfo.EnvironmentVariables["CODEX_HOME"] = accountHome;
      // The same startInfo is reused: the empty folder must leave the inherited value alone, then
      // the explicit folder must overwrite it.
      RuntimePaths.ConfigureAccountProcess(startInfo, "");
      check(startInfo.EnvironmentVariables["CODEX_HOME"] == accountHome, "public default account query preserves inherited Codex home");
      RuntimePaths.ConfigureAccountProcess(startInfo, logHome);
      check(startInfo.EnvironmentVariables["CODEX_HOME"] == logHome, "public explicit account folder is passed only to owned child process");
      // Only the ProcessStartInfo copy is changed; the current process's own environment must not
      // receive logHome.
      check(Environment.GetEnvironmentVariable("CODEX_HOME") != logHome, "public account override does not alter global process environment");
      // Two JSON-RPC style errors, a method-not-found code and an invalid-request code with a
      // capability message, must both map to the same version-unsupported wording.
      string[] unsupportedErrors = new string[] { "{\"code\":-32601,\"message\":\"Method not found\"}", "{\"code\":-32600,\"message\":\"requires experimentalApi capability\"}" };
      foreach (string raw in unsupportedErrors) check(AccountClient.DescribeError(Json(raw), "账户累计用量").Contains("版本不支持"), "public account interface compatibility error is actionable");
      // Each case checks only for a guidance fragment in the text, keyed by error code or message
      // words, so the categories (login expired, unsupported auth mode, network, timeout,
      // permission) stay distinguishable.
      check(AccountClient.DescribeError(Json("{\"code\":401,\"message\":\"secret-token-value\"}"), "额度").Contains("重新登录"), "public expired login is distinct from unsupported interface");
      check(AccountClient.DescribeError(Json("{\"code\":1,\"message\":\"API key authentication is not supported\"}"), "累计").Contains("登录方式"), "public API-key-only authentication is identified without requesting new credentials");
      check(AccountClient.DescribeError(Json("{\"code\":1,\"message\":\"network connection failed\"}"), "额度").Contains("网络"), "public network failures provide connection guidance");
      check(AccountClient.DescribeError(Json("{\"code\":1,\"message\":\"request timed out\"}"), "额度").Contains("超时"), "public timeout errors are distinguished from missing data");
      check(AccountClient.DescribeError(Json("{\"code\":403}"), "额度").Contains("权限"), "public permission failures remain distinct from zero quota");
      // The message and data fields carry token-like text and a URL; the produced description may
      // mention none of them, so DescribeError must build its text from fixed wording instead of
      // echoing the payload.
      string authText = AccountClient.DescribeError(Json("{\"code\":1,\"message\":\"secret-token-value https://private.example/account?key=private-token-value\",\"data\":{\"access_token\":\"secret\"}}"), "额度");
      check(!authText.Contains("secret") && !authText.Contains("private") && !authText.Contains("https"), "public error messages never expose server payloads, URLs, credentials or raw data");
      // ResponseSession collects responses by request id; Done, Snapshot and the error text are
      // read after all three are accepted.
      AccountClient.ResponseSession partial = new AccountClient.ResponseSession(); DateTime now = DateTime.UtcNow;
      // Id 1 returns an empty result, id 2 carries a primary usedPercent of 30, and id 3 fails
      // with method-not-found. The expected snapshot keeps the quota, has no account data and
      // carries the unsupported-version message.
      partial.Accept(Json("{\"id\":1,\"result\":{}}"), now); partial.Accept(Json("{\"id\":2,\"result\":{\"rateLimits\":{\"primary\":{\"usedPercent\":30}}}}"), now); partial.Accept(Json("{\"id\":3,\"error\":{\"code\":-32601}}"), now);
      check(partial.Done && partial.Snapshot().Quota != null && partial.Snapshot().Account == null && partial.Snapshot().AccountError.Contains("版本不支持"), "public unsupported cumulative interface preserves successful quota immediately");
      } finally { Directory.Delete(root, true); }
    }
  }

  /// <summary>
  /// Pure helper checks come first, then checks that need real window and controller instances,
  /// each disposed by a using block.
  /// </summary>
  internal static class OverlayCompatibilityTests {
    internal static void Run(Action<bool, string> check) {
      // Arguments are window title, executable path, window class, and an optional user-selected
      // desktop path. Recognition needs both a path match and the browser-style widget class.
      check(OverlayCompatibility.IsDesktopWindow("ChatGPT", @"C:\Program Files\WindowsApps\OpenAI.Codex_1.0_x64\app\ChatGPT.exe", "Chrome_WidgetWin_1", ""), "overlay recognizes original Store Codex desktop");
      check(OverlayCompatibility.IsDesktopWindow("Codex", @"D:\应用程序\Codex Desktop\Codex.exe", "Chrome_WidgetWin_1", ""), "overlay recognizes Codex desktop executable in a nonstandard Unicode directory");
      check(OverlayCompatibility.IsDesktopWindow("ChatGPT", @"C:\Users\用户\AppData\Local\OpenAI\Codex\app\ChatGPT.exe", "Chrome_WidgetWin_1", ""), "overlay recognizes per-user Codex desktop install");
      check(!OverlayCompatibility.IsDesktopWindow("codex", @"C:\tools\codex.exe", "ConsoleWindowClass", ""), "overlay rejects Codex CLI console");
      // A console or terminal window class is rejected even when its path equals the explicitly
      // selected desktop path, so the class check cannot be bypassed by the selection.
      check(!OverlayCompatibility.IsDesktopWindow("codex", @"D:\应用程序\Codex Desktop\Codex.exe", "ConsoleWindowClass", @"D:\应用程序\Codex Desktop\Codex.exe"), "explicit desktop path never enables a CLI console");
      check(!OverlayCompatibility.IsDesktopWindow("codex", @"D:\应用程序\Codex Desktop\Codex.exe", "CASCADIA_HOSTING_WINDOW_CLASS", @"D:\应用程序\Codex Desktop\Codex.exe"), "explicit desktop path never enables Windows Terminal");
      check(!OverlayCompatibility.IsDesktopWindow("ChatGPT", @"C:\apps\ChatGPT\ChatGPT.exe", "Chrome_WidgetWin_1", ""), "overlay does not confuse ordinary ChatGPT with Codex");
      // When a desktop path is selected, the comparison ignores case but must otherwise be exact,
      // so a sibling file in the same folder does not match.
      check(OverlayCompatibility.IsDesktopWindow("CustomCodex", @"D:\自定义\desktop.exe", "Chrome_WidgetWin_1", @"d:\自定义\DESKTOP.exe"), "overlay selected desktop path accepts case-insensitive exact match");
      check(!OverlayCompatibility.IsDesktopWindow("CustomCodex", @"D:\自定义\desktop-copy.exe", "Chrome_WidgetWin_1", @"D:\自定义\desktop.exe"), "overlay selected desktop path rejects sibling executable");
      check(!OverlayCompatibility.IsDesktopWindow("Codex", @"D:\应用程序\Codex Desktop\Codex.exe", "", ""), "overlay rejects an unavailable window class");
      check(!OverlayCompatibility.IsDesktopWindow("Codex", "", "Chrome_WidgetWin_1", ""), "overlay rejects an unavailable executable path");
      // The monitor lies left of the primary one, with negative X from -1920 to 0 and a working
      // height of 1040; the overlay is 300 by 28.
      System.Drawing.Rectangle monitor = new System.Drawing.Rectangle(-1920, 0, 1920, 1040); System.Drawing.Size size = new System.Drawing.Size(300, 28);
      check(OverlayCompatibility.ClampLocation(new System.Drawing.Point(-1800, 120), size, monitor) == new System.Drawing.Point(-1800, 120), "manual overlay preserves valid negative-coordinate monitor position");
      // Worked clamp: X becomes the right edge 0 minus width 300, giving -300; Y becomes bottom
      // 1040 minus height 28, giving 1012.
      check(OverlayCompatibility.ClampLocation(new System.Drawing.Point(7000, 7000), size, monitor) == new System.Drawing.Point(-300, 1012), "manual overlay repositions removed monitor coordinates above taskbar");
      // Values beyond the top-left are pulled to the area's own origin, here (-1920, 0).
      check(OverlayCompatibility.ClampLocation(new System.Drawing.Point(-9999, -9999), size, monitor) == new System.Drawing.Point(-1920, 0), "manual overlay clamps top and left screen edges");
      // When a 300 by 28 overlay must fit a 100 by 20 area, the expected result is the area's
      // origin (0, 0), not a negative or wrapped position.
      check(OverlayCompatibility.ClampLocation(new System.Drawing.Point(50, 50), new System.Drawing.Size(300, 28), new System.Drawing.Rectangle(0, 0, 100, 20)) == System.Drawing.Point.Empty, "manual overlay handles an area smaller than its dimensions without overflow");
      // Handle values are arbitrary non-zero numbers; only their equality matters to AcceptResult.
      IntPtr host = new IntPtr(24), other = new IntPtr(25);
      // Argument order as used here: result generation, current generation, result host, current
      // host, foreground window, enabled, suppressed, disposed. Only this all-matching combination
      // is accepted; each following case breaks exactly one condition.
      check(OverlayCompatibility.AcceptResult(4, 4, host, host, host, true, false, false), "overlay accepts only current live recognition result");
      check(!OverlayCompatibility.AcceptResult(3, 4, host, host, host, true, false, false), "overlay discards stale results after mode or host change");
      check(!OverlayCompatibility.AcceptResult(4, 4, host, other, host, true, false, false), "overlay discards results from a previous host");
      check(!OverlayCompatibility.AcceptResult(4, 4, host, host, other, true, false, false), "overlay discards results after foreground leaves Codex");
      check(!OverlayCompatibility.AcceptResult(4, 4, host, host, host, false, false, false), "disabled overlay rejects asynchronous results");
      check(!OverlayCompatibility.AcceptResult(4, 4, host, host, host, true, true, false), "legacy-instance suppression rejects asynchronous results");
      check(!OverlayCompatibility.AcceptResult(4, 4, host, host, host, true, false, true), "disposed overlay rejects asynchronous results");
      // Matching generations and handles are not enough when the handles are zero.
      check(!OverlayCompatibility.AcceptResult(4, 4, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, true, false, false), "overlay never accepts an empty host");
      // Two sessions share a title but differ in id; a title lookup must refuse to pick either.
      object[] duplicate = new object[] { new Dictionary<string, object> { {"id", "a"}, {"title", "同名聊天"} }, new Dictionary<string, object> { {"id", "b"}, {"title", "同名聊天"} } };
      check(OverlayController.ResolveCurrent(duplicate, "同名聊天") == null, "duplicate chat titles cannot masquerade as a unique current chat");
      check(OverlayController.ResolveCurrent(new object[] { new Dictionary<string, object> { {"title", "没有标识"} } }, "没有标识") == null, "malformed chat without id is safely ignored");
      check(OverlayController.ResolveCurrent(null, "未知聊天") == null, "missing sessions never select recent or fabricated chat");
      // Font settings arrive as a loosely typed dictionary. After SetText, RequiredWidth must
      // exceed 150, showing that the font applied before the first measurement is usable.
      using(OverlayWindow overlayTypography = new OverlayWindow()) { overlayTypography.ApplyTypography(new Dictionary<string, object> { {"family", "Segoe UI"}, {"points", 9.0}, {"dpi", 96}, {"weight", 400}, {"source", "test"} }); overlayTypography.SetText("剩余 96% · 缓存命中 98% · Token 123 万"); check(overlayTypography.RequiredWidth > 150, "equivalent typography preserves usable font for first text measurement"); }
      // CreateParams is protected, so reflection reads the extended window style the overlay would
      // be created with.
      System.Reflection.PropertyInfo create = typeof(OverlayWindow).GetProperty("CreateParams", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
      using(OverlayWindow window = new OverlayWindow()) {
        // Bit 0x20 is the transparent (click-through) extended style and 0x08000000 the
        // no-activate style. Setting Draggable must drop only the first.
        int inactive = ((System.Windows.Forms.CreateParams)create.GetValue(window, null)).ExStyle;
        window.Draggable = true; int manual = ((System.Windows.Forms.CreateParams)create.GetValue(window, null)).ExStyle;
        check((inactive & 0x20) != 0 && (manual & 0x20) == 0, "manual overlay enables dragging while docked overlay remains mouse-transparent");
        check((inactive & 0x08000000) != 0 && (manual & 0x08000000) != 0, "both overlay modes remain nonactivating and cannot steal focus");
        // The window is never shown, so these checks create no visible window; Size must stay at
        // 300 by 28 after the mode change.
        check(window.Size == new System.Drawing.Size(300, 28) && !window.Visible, "overlay mode switch preserves compact dimensions without showing a test window");
        window.Draggable = false;
        check(((((System.Windows.Forms.CreateParams)create.GetValue(window, null)).ExStyle) & 0x20) != 0, "return to automatic overlay restores mouse transparency");
      }
      // The controller exposes CurrentId, overlay and SetSessions directly to the tests; the
      // checks run against one instance, so each step starts from the state the previous one left.
      using(OverlayController suppressed = new OverlayController()) {
        // Stale id and text are planted first so the check can prove that turning suppression on
        // clears them and hides the window while EnabledOverlay stays true.
        suppressed.CurrentId = "stale-chat"; suppressed.overlay.SetText("stale data"); suppressed.SuppressedByOtherMonitor = true;
        Dictionary<string, object> diagnostics = (Dictionary<string, object>)suppressed.GetDiagnostics();
        check(suppressed.EnabledOverlay && suppressed.CurrentId == null && !suppressed.overlay.Visible, "duplicate-instance suppression hides and clears overlay without changing enabled preference");
        check(Convert.ToBoolean(diagnostics["suppressedByOtherMonitor"]) && !Convert.ToBoolean(diagnostics["workerRunning"]), "suppressed overlay has no recognition worker");
        suppressed.SuppressedByOtherMonitor = true; check(suppressed.EnabledOverlay && !suppressed.overlay.Visible, "repeated suppression is idempotent and leaves user preference unchanged");
        // An empty session list, or a list without the current id, must reset CurrentId to null
        // and show the exact placeholder text.
        suppressed.CurrentId = "active"; suppressed.overlay.SetText("old source data"); suppressed.SetSessions(new object[0]);
        check(suppressed.CurrentId == null && suppressed.overlay.Controls[0].Text == "额度 —  ·  未检测到当前聊天", "switching to empty log source immediately removes old current-chat id and text");
        suppressed.CurrentId = "active"; suppressed.overlay.SetText("old source data"); suppressed.SetSessions(new object[] { new Dictionary<string, object> { {"id", "different"}, {"title", "Other chat"} } });
        check(suppressed.CurrentId == null && suppressed.overlay.Controls[0].Text == "额度 —  ·  未检测到当前聊天", "switching to source without current chat never keeps old totals");
        // Worked totals: 980 cached of 1000 input is 98.0%, and total 10000 is shown as 1 followed
        // by the ten-thousand unit.
        suppressed.CurrentId = "active"; suppressed.SetSessions(new object[] { new Dictionary<string, object> { {"id", "active"}, {"title", "Current chat"}, {"totals", new Dictionary<string, object> { {"input_tokens", 1000L}, {"cached_input_tokens", 980L}, {"total_tokens", 10000L} }} } });
        check(suppressed.CurrentId == "active" && suppressed.overlay.Controls[0].Text.Contains("98.0%") && suppressed.overlay.Controls[0].Text.Contains("1 万"), "fresh snapshot immediately updates recognized chat totals without another title read");
      }
    }
  }

  internal static class LegacyInstanceGuard {
    /// <summary>
    /// Both the running process name and the original filename stored in the file's version
    /// resource must match, so a renamed copy of either alone does not count.
    /// </summary>
    internal static bool IsLegacy(string name, string original) { return string.Equals(name, "CodexMonitor", StringComparison.OrdinalIgnoreCase) && string.Equals(original, "CodexMonitor-responsive.exe", StringComparison.OrdinalIgnoreCase); }
    /// <summary>
    /// Collects ids only; reading MainModule can throw for processes this one may not inspect, and
    /// such processes are skipped by the empty catch.
    /// </summary>
    internal static List<int> Find() {
      List<int> legacyIds = new List<int>();
      foreach(Process process in Process.GetProcessesByName("CodexMonitor")) using(process) { try { if(IsLegacy(process.ProcessName, FileVersionInfo.GetVersionInfo(process.MainModule.FileName).OriginalFilename)) legacyIds.Add(process.Id); } catch {} }
      return legacyIds;
    }
    /// <summary>
    /// Works from ids, not from the Process objects Find already disposed, reopening each by id.
    /// </summary>
    internal static void Stop() {
      foreach(int id in Find()) try {
        using(Process process = Process.GetProcessById(id)) {
          // The check is repeated after reopening because the id may now belong to a different
          // process.
          string path=process.MainModule.FileName; if(!IsLegacy(process.ProcessName, FileVersionInfo.GetVersionInfo(path).OriginalFilename)) continue;
          // The helper path is built from the legacy executable's own folder, so only the helper
          // copy installed next to it is targeted.
          string titleWorker = Path.Combine(Path.GetDirectoryName(path), "TitleWorker.exe");
          // Each wait is capped at 2000 ms so a process that is slow to exit cannot block the
          // caller indefinitely.
          process.Kill(); process.WaitForExit(2000);
          // Helper processes are matched by full path, ignoring case; any that cannot be inspected
          // or killed are skipped and the loop moves on.
          foreach(Process worker in Process.GetProcessesByName("TitleWorker")) using(worker) { try { if(string.Equals(worker.MainModule.FileName, titleWorker, StringComparison.OrdinalIgnoreCase)) { worker.Kill(); worker.WaitForExit(2000); } } catch {} }
        }
      } catch {}
    }
  }
}
