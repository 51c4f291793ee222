/*
 * Reports errors to the user through the installer session that this object holds.
 */
using Microsoft.Deployment.WindowsInstaller;
using Frontend.WiX.Core.Abstractions;

namespace Frontend.WiX.Services
{
    internal sealed class Notifier : INotifier
    {
        private readonly Session _session;

        public Notifier(Session session)
        {
            _session = session;
        }

        public void ShowError(string text)
        {
            // The text is used as the record's format string, so the installer shows it as an
            // error message.
            _session.Message(InstallMessage.Error, new Record { FormatString = text });
        }
    }
}
