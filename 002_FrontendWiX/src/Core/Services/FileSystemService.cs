/*
 * Finds, deletes and re-permissions Tobii folders under the machine folders that environment
 * variables point to. GetTobiiFolders and FixTobiiFileAndFolderPermissions both build their paths
 * through TobiiFolder, so an unset variable just drops that location. The context is used only by
 * the permissions fix, for its log and shown error. DeleteFolder catches nothing, so its
 * exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using Frontend.WiX.Core.Abstractions;
using Frontend.WiX.Core.Diagnostics;

namespace Frontend.WiX.Core.Services
{
    public sealed class FileSystemService : IFileSystemService
    {
        // The machine folders that may hold a Tobii folder, by the environment variables Windows
        // sets for them.
        private static readonly string[] MachineFolderVariables =
            { "ProgramData", "ProgramFiles", "ProgramFiles(x86)" };

        private readonly IWixContext _ctx;

        public FileSystemService(IWixContext ctx)
        {
            _ctx = ctx;
        }

        public IEnumerable<string> GetTobiiFolders()
        {
            // If two variables point at the same folder, Distinct keeps one path, compared without
            // case as Windows paths are. ToList makes the Directory.Exists checks run once, at
            // call time.
            return MachineFolderVariables
                .Select(TobiiFolder)
                .Where(folder => folder != null && Directory.Exists(folder))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        public void DeleteFolder(string path)
        {
            // The delete is recursive: the folder goes with everything in it, and a file that
            // can't be removed makes it throw.
            Directory.Delete(path, true);
        }

        /// <summary>
        /// Lets every user modify the Tobii data folder and the files in it, so the programs a user
        /// runs can write there; the folder's new rule is inherited by what is created in it later.
        /// </summary>
        public CustomActionResult FixTobiiFileAndFolderPermissions()
        {
            // Only the ProgramData location is fixed, and a missing folder counts as success.
            var folder = TobiiFolder("ProgramData");
            if (folder == null || !Directory.Exists(folder))
            {
                _ctx.Log.Write(LogLevel.Info, "No Tobii data folder, so no permissions to fix.");
                return CustomActionResult.Success;
            }
            try
            {
                // The built-in Users group is taken by its well-known SID, so the rule does not
                // depend on the group's localized name.
                var users = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
                var root = new DirectoryInfo(folder);
                var security = root.GetAccessControl();
                // AddAccessRule adds this allow rule to the rules already on the folder instead of
                // replacing them.
                security.AddAccessRule(new FileSystemAccessRule(users, FileSystemRights.Modify,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None,
                    AccessControlType.Allow));
                root.SetAccessControl(security);
                // Each file at any depth gets its own explicit Modify rule for Users. Subfolders
                // get no rule of their own here.
                foreach (var file in root.EnumerateFiles("*", SearchOption.AllDirectories))
                {
                    var fileSecurity = file.GetAccessControl();
                    fileSecurity.AddAccessRule(
                        new FileSystemAccessRule(users, FileSystemRights.Modify, AccessControlType.Allow));
                    file.SetAccessControl(fileSecurity);
                }
                _ctx.Log.Write(LogLevel.Info, $"Users may now modify {folder} and its files.");
                return CustomActionResult.Success;
            }
            catch (Exception e)
            {
                // Any failure, including one partway through the files, returns Failure, and the
                // rules already written stay in place.
                _ctx.Log.Write(LogLevel.Error, $"The permissions of {folder} could not be set: {e.Message}");
                _ctx.Notifier.ShowError($"The permissions of the folder {folder} could not be set.");
                return CustomActionResult.Failure;
            }
        }

        private static string TobiiFolder(string machineFolderVariable)
        {
            var machineFolder = Environment.GetEnvironmentVariable(machineFolderVariable);
            // An unset or empty variable gives null, which callers treat as no folder. For
            // example, C:\ProgramData gives C:\ProgramData\Tobii.
            return string.IsNullOrEmpty(machineFolder) ? null : Path.Combine(machineFolder, "Tobii");
        }
    }
}
