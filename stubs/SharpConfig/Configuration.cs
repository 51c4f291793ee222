// Stands in for Configuration of the SharpConfig INI library: the sections of a plain INI file,
// read and written as "[Section]", "Name = Value" and "# comment" lines. Comment lines belong to
// the section or setting below them. Asking for a section that is not there adds it, empty.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SharpConfig
{
    public class Configuration
    {
        private readonly List<Section> sections = new List<Section>();

        public Section this[string name]
        {
            get
            {
                Section section = sections.Find(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
                if (section == null)
                {
                    section = new Section(name);
                    sections.Add(section);
                }
                return section;
            }
        }

        public bool Contains(string sectionName)
        {
            return sections.Exists(s => string.Equals(s.Name, sectionName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A missing file throws FileNotFoundException; a line that is neither a comment, a section
        /// header nor "Name = Value" inside a section throws FormatException.
        /// </summary>
        public static Configuration LoadFromFile(string filename)
        {
            var configuration = new Configuration();
            Section section = null;
            var commentLines = new List<string>();
            string[] lines = File.ReadAllLines(filename);

            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line.Length == 0)
                    continue;

                if (line.StartsWith("#") || line.StartsWith(";"))
                {
                    commentLines.Add(line.Substring(1).Trim());
                    continue;
                }

                ConfigurationElement element;
                int separator = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = configuration[line.Substring(1, line.Length - 2).Trim()];
                    element = section;
                }
                else if (section != null && separator > 0)
                {
                    Setting setting = section[line.Substring(0, separator).Trim()];
                    // The whole text after the first '=' becomes the value, so a trailing "# note"
                    // stays part of it in this stub, whereas SharpConfig splits such an inline
                    // comment off the value.
                    setting.StringValue = line.Substring(separator + 1).Trim();
                    element = setting;
                }
                else
                {
                    throw new FormatException($"{filename}, line {i + 1}: \"{line}\" is not a section, a setting or a comment.");
                }

                if (commentLines.Count > 0)
                {
                    element.Comment = new Comment(string.Join("\n", commentLines));
                    commentLines.Clear();
                }
            }
            return configuration;
        }

        public void SaveToFile(string filename)
        {
            var text = new StringBuilder();
            foreach (Section section in sections)
            {
                if (text.Length > 0)
                    text.AppendLine();
                AppendComment(text, section.Comment);
                text.AppendLine($"[{section.Name}]");
                foreach (Setting setting in section.Settings)
                {
                    AppendComment(text, setting.Comment);
                    text.AppendLine($"{setting.Name} = {setting.StringValue}");
                }
            }
            File.WriteAllText(filename, text.ToString());
        }

        private static void AppendComment(StringBuilder text, Comment comment)
        {
            if (comment == null)
                return;
            foreach (string line in comment.Value.Split('\n'))
                text.AppendLine("# " + line);
        }
    }
}
