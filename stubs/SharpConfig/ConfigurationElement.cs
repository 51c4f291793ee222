// Stands in for ConfigurationElement of the SharpConfig INI library: what a section and a setting
// share, a name and the comment written above it.
namespace SharpConfig
{
    public abstract class ConfigurationElement
    {
        protected ConfigurationElement(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public Comment Comment { get; set; }
    }
}
