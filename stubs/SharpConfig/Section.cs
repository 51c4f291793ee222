// Stands in for Section of the SharpConfig INI library: a "[Name]" block of settings, in the
// order they were added. Asking for a setting that is not there adds it, empty.
using System;
using System.Collections.Generic;

namespace SharpConfig
{
    public class Section : ConfigurationElement
    {
        public Section(string name)
            : base(name)
        {
        }

        internal List<Setting> Settings { get; } = new List<Setting>();

        public Setting this[string name]
        {
            get
            {
                Setting setting = Settings.Find(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
                if (setting == null)
                {
                    setting = new Setting(name);
                    Settings.Add(setting);
                }
                return setting;
            }
        }

        public bool Contains(string settingName)
        {
            return Settings.Exists(s => string.Equals(s.Name, settingName, StringComparison.OrdinalIgnoreCase));
        }
    }
}
