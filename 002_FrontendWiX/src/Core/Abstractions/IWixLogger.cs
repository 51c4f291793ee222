/*
 * Writes one message, tagged Info or Error, to the log.
 */
using Frontend.WiX.Core.Diagnostics;

namespace Frontend.WiX.Core.Abstractions
{
    public interface IWixLogger
    {
        void Write(LogLevel level, string message);
    }
}
