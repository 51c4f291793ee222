using System.Diagnostics;
using Frontend.WiX.Core.Abstractions;

namespace Frontend.WiX.Core.Services
{
    public sealed class ProcessService : IProcessService
    {
        /// <summary>
        /// The command line goes through the command interpreter as written, so a quoted program
        /// path followed by its arguments (as uninstall entries hold them) runs unchanged.
        /// </summary>
        public int Run(string commandLine)
        {
            var info = new ProcessStartInfo("cmd.exe", $"/s /c \"{commandLine}\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using (var process = Process.Start(info))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
