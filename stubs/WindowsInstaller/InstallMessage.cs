// Stands in for InstallMessage of Microsoft.Deployment.WindowsInstaller (WiX DTF): the kind of a
// message sent to the installer.
namespace Microsoft.Deployment.WindowsInstaller
{
    public enum InstallMessage
    {
        Error
    }
}
