/*
 * Converts the core library's own result type into the Windows Installer ActionResult that custom
 * action entry points must return.
 */
using System;
using Microsoft.Deployment.WindowsInstaller;
using Frontend.WiX.Core;

namespace Frontend.WiX
{
    internal static class CustomActionResultExtensions
    {
        public static ActionResult ToActionResult(this CustomActionResult result)
        {
            switch (result)
            {
                case CustomActionResult.Success:
                    return ActionResult.Success;
                case CustomActionResult.Failure:
                    return ActionResult.Failure;
                // Any value other than the two handled members, such as a cast integer, throws
                // instead of being treated as success or failure.
                default:
                    throw new NotSupportedException("Unknown custom action result.");
            }
        }
    }
}
