// Stands in for ActionResult of Microsoft.Deployment.WindowsInstaller (WiX DTF): what a custom
// action hands back to the installer.
namespace Microsoft.Deployment.WindowsInstaller
{
    public enum ActionResult
    {
        Success,
        Failure
    }
}
