/*
 * Implements the core logging interface by writing tagged lines into the Windows Installer session
 * log.
 */
using Microsoft.Deployment.WindowsInstaller;
using Frontend.WiX.Core.Abstractions;
using Frontend.WiX.Core.Diagnostics;

namespace Frontend.WiX.Diagnostics
{
    internal sealed class WixLogger : IWixLogger
    {
        private readonly Session _session;

        public WixLogger(Session session)
        {
            _session = session;
        }

        public void Write(LogLevel level, string message)
        {
            // Only LogLevel.Info gets the INFO prefix. Every other level, not just errors, is
            // logged as ERROR.
            var prefix = level == LogLevel.Info ? "INFO:" : "ERROR:";
            _session.Log($"[TOBII] [{prefix}] {message}");
        }
    }
}
