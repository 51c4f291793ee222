// Stands in for CustomActionAttribute of Microsoft.Deployment.WindowsInstaller (WiX DTF): marks a
// custom action entry point; nothing reads it here.
using System;

namespace Microsoft.Deployment.WindowsInstaller
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CustomActionAttribute : Attribute
    {
    }
}
