/*
 * Runs every test suite from one xUnit class, passing each suite's Run method a Check that turns a
 * failed named check into an assertion failure. Two tests drive code directly: one runs codex.exe
 * from the test output folder against a temporary home with and without its account file, and one
 * imports legacy overlay preferences twice from a temporary XDG_DATA_HOME.
 */
using System;
using System.IO;
using Xunit;

namespace PearlMonitor.Tests {
    // One class: the suites share Data's static folder and must not run in parallel.
    public class SuiteTests {
        /// <summary>
        /// Each run gets a new GUID-named temp folder, set before any test in the class runs.
        /// </summary>
        static SuiteTests() { System.Environment.SetEnvironmentVariable("CODEX_PEARL_DATA", Path.Combine(Path.GetTempPath(), "CodexPearlTests-" + Guid.NewGuid().ToString("N"))); }
        private static void Check(bool ok, string name) { Assert.True(ok, name); }
        [Fact] public void LocalScanner() { LeanTests.Run(Check); }
        [Fact] public void Account() { AccountClientTests.Run(Check); }
        [Fact] public void AccountStandIn() {
            string home = Path.Combine(Path.GetTempPath(), "CodexPearlAccount-" + Guid.NewGuid().ToString("N")), exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "codex.exe"), file = Path.Combine(home, "account-stand-in.json");
            Directory.CreateDirectory(home);
            // rateLimits is null, so the quota must come from the rateLimitsByLimitId entry with a
            // 300-minute primary and a 10080-minute secondary window.
            File.WriteAllText(file, "{\"rateLimits\":null,\"rateLimitsByLimitId\":{\"codex\":{\"limitId\":\"codex\",\"limitName\":\"订阅额度\",\"primary\":{\"usedPercent\":42.5,\"windowDurationMins\":300,\"resetsAt\":1800000000},\"secondary\":{\"usedPercent\":7,\"windowDurationMins\":10080}}},\"usage\":{\"summary\":{\"lifetimeTokens\":4512267667}}}");
            AccountSnapshot s = AccountClient.Read(exe, home, null); var w = QuotaWindow.Parse(s.Quota);
            // Windows come back longest first: the 7-day secondary, with no resetsAt and an
            // unknown reset text, then the 5-hour primary.
            Assert.True(s.QuotaError == "" && s.AccountError == "" && w.Count == 2 && w[0].Period == "7 天" && w[0].Used == 7 && w[0].Reset == "重置时间未知" && w[1].Period == "5 小时" && w[1].Used == 42.5 && w[1].Label == "订阅额度" && w[1].ResetAt.HasValue && (long)s.Account["lifetimeTokens"] == 4512267667L, "stand-in quota windows and lifetime tokens arrive as written");
            // Without the account file both methods answer with an error, which must surface as a
            // re-login message for quota and account alike.
            File.Delete(file); s = AccountClient.Read(exe, home, null); Directory.Delete(home, true);
            Assert.True(s.Quota == null && s.Account == null && s.QuotaError.Contains("重新登录") && s.AccountError.Contains("重新登录"), "stand-in without a login file asks to log in again for both");
        }
        [Fact] public void FirstLaunch() {
            string legacy = Path.Combine(Path.GetTempPath(), "CodexPearlLegacy-" + Guid.NewGuid().ToString("N")), from = Path.Combine(legacy, "CodexUsageMonitor", "overlay-settings.json");
            System.Environment.SetEnvironmentVariable("XDG_DATA_HOME", legacy); Directory.CreateDirectory(Path.GetDirectoryName(from)); File.WriteAllText(from, "{\"enabled\":false}");
            // The file is changed to true before the second import, so the stored False proves
            // only the first import copied it.
            Data.ImportPreferences(); File.WriteAllText(from, "{\"enabled\":true}"); Data.ImportPreferences(); Directory.Delete(legacy, true);
            Assert.True(Data.S(Data.Read("overlay-settings.json"), "enabled") == "False" && File.Exists(Path.Combine(Data.DataDir, "initialized")), "first launch imports legacy overlay preferences once");
            // Legacy names match regardless of case, the Pearl process name is excluded, and none
            // are found running.
            Assert.True(LegacyInstanceGuard.IsLegacy("codexmonitor", "CODEXMONITOR-RESPONSIVE.EXE") && !LegacyInstanceGuard.IsLegacy("CodexMonitorPearl", "CodexMonitor-responsive.exe") && LegacyInstanceGuard.Find().Count == 0, "legacy guard recognises only the old monitor");
        }
        [Fact] public void Environment() { EnvironmentTests.Run(Check); }
        [Fact] public void OverlayCompatibility() { OverlayCompatibilityTests.Run(Check); }
        [Fact] public void OverlayQuota() { OverlayQuotaTests.Run(Check); }
    }
}
