// Stands in for Comment of the SharpConfig INI library: the text of the '#' lines written above a
// section or a setting.
namespace SharpConfig
{
    public class Comment
    {
        public Comment(string value)
        {
            Value = value;
        }

        internal string Value { get; }
    }
}
