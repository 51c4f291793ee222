using System.Collections.Generic;

namespace Frontend.WiX.Core.Abstractions
{
    public interface IDeviceFinder
    {
        /// <summary>
        /// The names of the devices present on this computer.
        /// </summary>
        IEnumerable<string> FindDeviceNames();
    }
}
