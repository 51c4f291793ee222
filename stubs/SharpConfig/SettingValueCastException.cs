// Stands in for SettingValueCastException of the SharpConfig INI library: a setting's text does
// not convert to the type asked for.
using System;

namespace SharpConfig
{
    public class SettingValueCastException : Exception
    {
        public SettingValueCastException(string value, Type type, Exception innerException)
            : base($"The value \"{value}\" cannot be converted to {type.Name}.", innerException)
        {
        }
    }
}
