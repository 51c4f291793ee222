/*
 * Scans the device names for one containing "Moonshot" in any case and returns Success on the
 * first match. A missing device and an error while reading the devices both end in the same shown
 * message and Failure. Only the log tells them apart, and for a missing device it also records the
 * computer model.
 */
using System;
using System.Linq;
using Frontend.WiX.Core.Diagnostics;

namespace Frontend.WiX.Core.Services
{
    /// <summary>
    /// The bundle is made for Moonshot computers: it installs only where a Moonshot device is
    /// present.
    /// </summary>
    public sealed class MoonshotService
    {
        public CustomActionResult EnsureMoonshotDevice(IWixContext ctx)
        {
            try
            {
                var device = ctx.Finder.FindDeviceNames()
                    .FirstOrDefault(name => name.IndexOf("Moonshot", StringComparison.OrdinalIgnoreCase) >= 0);
                if (device != null)
                {
                    ctx.Log.Write(LogLevel.Info, $"Moonshot device found: {device}");
                    return CustomActionResult.Success;
                }
                // Reading the model here can throw as well, and that lands in the catch below.
                ctx.Log.Write(LogLevel.Error,
                    $"No Moonshot device on this computer ({ctx.MachineInfoProvider.GetComputerModel()}).");
            }
            catch (Exception e)
            {
                ctx.Log.Write(LogLevel.Error, $"The devices of this computer could not be read: {e.Message}");
            }
            // Reached when no device matched or after the catch.
            ctx.Notifier.ShowError("This product can only be installed on a Moonshot computer.");
            return CustomActionResult.Failure;
        }
    }
}
