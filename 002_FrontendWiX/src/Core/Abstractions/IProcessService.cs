namespace Frontend.WiX.Core.Abstractions
{
    public interface IProcessService
    {
        /// <summary>
        /// Runs a command line, waits for it to end and returns its exit code.
        /// </summary>
        int Run(string commandLine);
    }
}
