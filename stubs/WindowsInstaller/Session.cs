// Stands in for Session of Microsoft.Deployment.WindowsInstaller (WiX DTF), the running install a
// custom action is handed. There is no Windows Installer service here, so the session keeps what it
// is given: the log lines and the messages, in order.
using System.Collections.Generic;

namespace Microsoft.Deployment.WindowsInstaller
{
    public class Session
    {
        public List<string> LogLines { get; } = new List<string>();

        public List<KeyValuePair<InstallMessage, Record>> Messages { get; } =
            new List<KeyValuePair<InstallMessage, Record>>();

        public void Log(string msg)
        {
            LogLines.Add(msg);
        }

        public void Message(InstallMessage messageType, Record record)
        {
            Messages.Add(new KeyValuePair<InstallMessage, Record>(messageType, record));
        }
    }
}
