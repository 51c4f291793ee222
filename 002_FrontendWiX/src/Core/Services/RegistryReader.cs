/*
 * Opens the key again for every call and disposes it afterwards, so no handle outlives a read. A
 * missing key yields no sub key names, or a null value, instead of an exception.
 */
using System.Collections.Generic;
using Frontend.WiX.Core.Abstractions;
using Microsoft.Win32;

namespace Frontend.WiX.Core.Services
{
    /// <summary>
    /// Reads HKEY_LOCAL_MACHINE in its 32-bit view, where the bundle engine registers bundles.
    /// </summary>
    public sealed class RegistryReader : IRegistryReader
    {
        public const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        public IEnumerable<string> GetSubKeyNames(string keyPath)
        {
            using (var key = OpenKey(keyPath))
            {
                // The names come back as an array filled before the key is disposed.
                return key == null ? new string[0] : key.GetSubKeyNames();
            }
        }

        public object GetValue(string keyPath, string name)
        {
            using (var key = OpenKey(keyPath))
            {
                return key?.GetValue(name);
            }
        }

        private static RegistryKey OpenKey(string keyPath)
        {
            using (var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            {
                // The opened sub key stays usable after the base key is disposed. It is read-only,
                // and null when the path is missing.
                return machine.OpenSubKey(keyPath);
            }
        }
    }
}
