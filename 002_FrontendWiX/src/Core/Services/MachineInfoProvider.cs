/*
 * Reads the manufacturer and model from WMI's Win32_ComputerSystem as one string, for example
 * "Contoso X1".
 */
using System.Management;
using Frontend.WiX.Core.Abstractions;

namespace Frontend.WiX.Core.Services
{
    public sealed class MachineInfoProvider : IMachineInfoProvider
    {
        public string GetComputerModel()
        {
            using (var searcher =
                new ManagementObjectSearcher("SELECT Manufacturer, Model FROM Win32_ComputerSystem"))
            using (var computers = searcher.Get())
            {
                foreach (var computer in computers)
                {
                    // Only the first result is used. A missing property formats as empty, and Trim
                    // drops the spare space.
                    return $"{computer["Manufacturer"]} {computer["Model"]}".Trim();
                }
            }
            // No result gives an empty string.
            return string.Empty;
        }
    }
}
