/*
 * The two levels services log at: Info for progress, Error for failures.
 */
namespace Frontend.WiX.Core.Diagnostics
{
    public enum LogLevel
    {
        Info,
        Error
    }
}
