using System.Collections.Generic;

namespace Frontend.WiX.Core.Abstractions
{
    public interface IFileSystemService
    {
        /// <summary>
        /// The Tobii folders that exist on this machine.
        /// </summary>
        IEnumerable<string> GetTobiiFolders();

        void DeleteFolder(string path);

        CustomActionResult FixTobiiFileAndFolderPermissions();
    }
}
