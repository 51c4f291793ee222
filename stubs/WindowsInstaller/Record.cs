// Stands in for Record of Microsoft.Deployment.WindowsInstaller (WiX DTF): the installer's record,
// here only its format string (field 0).
namespace Microsoft.Deployment.WindowsInstaller
{
    public class Record
    {
        public string FormatString { get; set; }
    }
}
