using System.Collections.Generic;

namespace Frontend.WiX.Core.Abstractions
{
    public interface IRegistryReader
    {
        /// <summary>
        /// The names of the sub keys of a key; none when the key is missing.
        /// </summary>
        IEnumerable<string> GetSubKeyNames(string keyPath);

        /// <summary>
        /// A value as stored (a string, or a string array for a multi-string value); null when
        /// the key or the value is missing.
        /// </summary>
        object GetValue(string keyPath, string name);
    }
}
