using System;
using System.Linq;
using Frontend.WiX.Core.Diagnostics;

namespace Frontend.WiX.Core.Services
{
    /// <summary>
    /// An installed bundle of the same name but of another family (upgrade code) would not be
    /// upgraded by this bundle but kept beside it, so the install stops until it is removed.
    /// </summary>
    public sealed class BundleService
    {
        public CustomActionResult EnsureSameBundleFamily(IWixContext ctx)
        {
            try
            {
                foreach (var id in ctx.RegistryReader.GetSubKeyNames(RegistryReader.UninstallKey))
                {
                    var key = RegistryReader.UninstallKey + "\\" + id;
                    var name = ctx.RegistryReader.GetValue(key, "DisplayName") as string;
                    // Only bundles carry upgrade codes in their uninstall entry.
                    var upgradeCodes = ctx.RegistryReader.GetValue(key, "BundleUpgradeCode") as string[];
                    if (upgradeCodes == null
                        || !string.Equals(name, ctx.Data.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    if (upgradeCodes.Contains(ctx.Data.UpgradeCode, StringComparer.OrdinalIgnoreCase))
                    {
                        ctx.Log.Write(LogLevel.Info, $"Installed bundle {id} is of the same family.");
                        continue;
                    }
                    ctx.Log.Write(LogLevel.Error,
                        $"Installed bundle {id} is of another family ({string.Join(", ", upgradeCodes)}).");
                    ctx.Notifier.ShowError(
                        $"Another edition of {ctx.Data.Name} is installed. Remove it, then run this installer again.");
                    return CustomActionResult.Failure;
                }
                return CustomActionResult.Success;
            }
            catch (Exception e)
            {
                ctx.Log.Write(LogLevel.Error, $"The installed bundles could not be read: {e.Message}");
                ctx.Notifier.ShowError("The installed programs could not be read.");
                return CustomActionResult.Failure;
            }
        }
    }
}
