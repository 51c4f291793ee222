/*
 * Two clean-up steps: uninstalling old Tobii Hello bundles found among the registry's uninstall
 * entries, and deleting Tobii folders. Both work through the context's providers, log each step,
 * and on a problem show one error and return Failure. The bundle removal stops at its first
 * failing uninstall, while the folder removal tries every folder before it decides.
 */
using System;
using System.Collections.Generic;
using Frontend.WiX.Core.Diagnostics;

namespace Frontend.WiX.Core.Services
{
    /// <summary>
    /// Removes what older Tobii installs left behind.
    /// </summary>
    public sealed class LeftoversService
    {
        // Exit code of an uninstall that succeeded and asks for a restart.
        private const int RestartRequired = 3010;

        /// <summary>
        /// Every installed Tobii Hello bundle is removed through its own quiet uninstall; none
        /// installed is success too.
        /// </summary>
        public CustomActionResult RemoveOldHelloBundle(IWixContext ctx)
        {
            try
            {
                // Each sub key is one installed program's entry, and its name is joined onto the
                // uninstall path to read that entry's values.
                foreach (var id in ctx.RegistryReader.GetSubKeyNames(RegistryReader.UninstallKey))
                {
                    var key = RegistryReader.UninstallKey + "\\" + id;
                    var name = ctx.RegistryReader.GetValue(key, "DisplayName") as string;
                    var uninstall = ctx.RegistryReader.GetValue(key, "QuietUninstallString") as string;
                    // An entry is skipped without a display name or quiet uninstall command, or
                    // when its name lacks either word. "Tobii Experience" is kept; "Hello for
                    // Tobii" matches in any order and case.
                    if (name == null || uninstall == null
                        || name.IndexOf("Tobii", StringComparison.OrdinalIgnoreCase) < 0
                        || name.IndexOf("Hello", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }
                    ctx.Log.Write(LogLevel.Info, $"Uninstalling {name}: {uninstall}");
                    // Run waits for the command to end, so entries are uninstalled one after
                    // another.
                    var exitCode = ctx.ProcessService.Run(uninstall);
                    // Both 0 and 3010 count as uninstalled. Any other code, say 1, returns at
                    // once, so later entries are not tried.
                    if (exitCode != 0 && exitCode != RestartRequired)
                    {
                        ctx.Log.Write(LogLevel.Error, $"Uninstalling {name} ended with exit code {exitCode}.");
                        ctx.Notifier.ShowError(
                            $"{name} could not be uninstalled. Uninstall it, then run this installer again.");
                        return CustomActionResult.Failure;
                    }
                    ctx.Log.Write(LogLevel.Info, $"{name} uninstalled.");
                }
                return CustomActionResult.Success;
            }
            catch (Exception e)
            {
                // Reached when a registry read or starting the command throws. One shown message
                // covers both cases.
                ctx.Log.Write(LogLevel.Error, $"The old Hello bundle could not be removed: {e.Message}");
                ctx.Notifier.ShowError("The old Tobii Hello software could not be removed.");
                return CustomActionResult.Failure;
            }
        }

        /// <summary>
        /// Every Tobii folder is tried; one that can't be removed is logged and stops the install
        /// once the others are gone.
        /// </summary>
        public CustomActionResult RemoveTobiiFolders(IWixContext ctx)
        {
            // Failures are collected so every folder is still tried, and one message can list them
            // all.
            var kept = new List<string>();
            // GetTobiiFolders is outside any try, so an error while listing the folders reaches
            // the caller.
            foreach (var folder in ctx.FileSystemService.GetTobiiFolders())
            {
                try
                {
                    ctx.FileSystemService.DeleteFolder(folder);
                    ctx.Log.Write(LogLevel.Info, $"Removed {folder}");
                }
                catch (Exception e)
                {
                    ctx.Log.Write(LogLevel.Error, $"Could not remove {folder}: {e.Message}");
                    kept.Add(folder);
                }
            }
            // Having no folders at all, or removing every one, counts as success.
            if (kept.Count == 0)
            {
                return CustomActionResult.Success;
            }
            ctx.Notifier.ShowError($"These folders could not be removed: {string.Join(", ", kept)}. "
                + "Close the programs using them, then run this installer again.");
            return CustomActionResult.Failure;
        }
    }
}
