/*
 * Holds three string settings that default to empty; Clone returns a separate instance with the
 * same values, so changing one leaves the other alone.
 */
namespace PearlMonitor
{
    internal sealed class RuntimeSettings
    {
        internal string LogHome = "";
        internal string CodexExecutable = "";
        internal string AccountHome = "";
        internal RuntimeSettings Clone()
        {
            return new RuntimeSettings { LogHome = LogHome, CodexExecutable = CodexExecutable, AccountHome = AccountHome };
        }
    }
}
