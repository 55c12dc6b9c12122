using System;
using System.IO;
using Xunit;

namespace PearlMonitor.Tests {
    // One class: the suites share Data's static folder and must not run in parallel.
    public class SuiteTests {
        static SuiteTests() { System.Environment.SetEnvironmentVariable("CODEX_PEARL_DATA", Path.Combine(Path.GetTempPath(), "CodexPearlTests-" + Guid.NewGuid().ToString("N"))); }
        private static void Check(bool ok, string name) { Assert.True(ok, name); }
        [Fact] public void LocalScanner() { LeanTests.Run(Check); }
        [Fact] public void Account() { AccountClientTests.Run(Check); }
        [Fact] public void Environment() { EnvironmentTests.Run(Check); }
        [Fact] public void OverlayCompatibility() { OverlayCompatibilityTests.Run(Check); }
        [Fact] public void OverlayQuota() { OverlayQuotaTests.Run(Check); }
    }
}
