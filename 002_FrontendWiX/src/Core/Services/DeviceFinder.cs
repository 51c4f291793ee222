/*
 * Lists device names by a WMI query on Win32_PnPEntity, leaving out entities that have no name.
 */
using System.Collections.Generic;
using System.Linq;
using System.Management;
using Frontend.WiX.Core.Abstractions;

namespace Frontend.WiX.Core.Services
{
    /// <summary>
    /// Finds the Plug and Play devices present on this computer.
    /// </summary>
    public sealed class DeviceFinder : IDeviceFinder
    {
        public IEnumerable<string> FindDeviceNames()
        {
            using (var searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_PnPEntity"))
            using (var devices = searcher.Get())
            {
                // ToList runs the lazy Cast, Select and Where chain before the using blocks
                // dispose the results and the searcher, so callers get a finished list.
                return devices.Cast<ManagementBaseObject>()
                    .Select(device => device["Name"] as string)
                    .Where(name => name != null)
                    .ToList();
            }
        }
    }
}
