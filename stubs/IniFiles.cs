// Stand-in for the maker's INI library (Telbezo.Evdavia.DotNetIniFiles), which is not available here.
// A small working replacement with only the members the updater calls: "[section]" headers,
// "key=value" lines and ";" comment lines.
using System;
using System.Collections.Generic;
using System.IO;

namespace Telbezo.Evdavia.DotNetIniFiles
{
    /// <summary>
    /// Plain dictionary view of an INI file. A missing file reads as empty.
    /// </summary>
    public class IniFileLight
    {
        public IniFileLight(string path)
        {
            Sections = new Dictionary<string, Dictionary<string, string>>();
            if (!File.Exists(path))
            {
                return;
            }

            Dictionary<string, string> section = null;
            foreach (string rawLine in File.ReadAllLines(path))
            {
                string line = rawLine.Trim();
                if (line.StartsWith(";", StringComparison.Ordinal))
                {
                    Header = Header ?? line.Substring(1).Trim();
                }
                else if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    string name = line.Substring(1, line.Length - 2).Trim();
                    if (!Sections.TryGetValue(name, out section))
                    {
                        section = new Dictionary<string, string>();
                        Sections[name] = section;
                    }
                }
                else if (section != null && line.Contains("="))
                {
                    int separator = line.IndexOf('=');
                    section[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
                }
            }
        }

        public Dictionary<string, Dictionary<string, string>> Sections { get; private set; }

        internal string Header { get; set; }

        public void Save(string path)
        {
            using (var writer = new StreamWriter(path, false))
            {
                if (!string.IsNullOrEmpty(Header))
                {
                    writer.WriteLine("; " + Header);
                }
                foreach (var section in Sections)
                {
                    if (section.Value.Count == 0)
                    {
                        continue;
                    }
                    writer.WriteLine("[" + section.Key + "]");
                    foreach (var entry in section.Value)
                    {
                        writer.WriteLine(entry.Key + "=" + entry.Value);
                    }
                }
            }
        }
    }

    /// <summary>
    /// INI file with indexed access: <c>ini["section"]["key"]</c>. Missing sections and keys read as empty.
    /// </summary>
    public class IniFile
    {
        private readonly IniFileLight content;

        private IniFile(string path)
        {
            content = new IniFileLight(path);
        }

        public string Header
        {
            get { return content.Header; }
            set { content.Header = value; }
        }

        public IniSection this[string section]
        {
            get
            {
                Dictionary<string, string> entries;
                if (!content.Sections.TryGetValue(section, out entries))
                {
                    entries = new Dictionary<string, string>();
                    content.Sections[section] = entries;
                }
                return new IniSection(entries);
            }
        }

        public static IniFile FromFile(string path)
        {
            return new IniFile(path);
        }

        public void Save(string path)
        {
            content.Save(path);
        }
    }

    public class IniSection
    {
        private readonly Dictionary<string, string> entries;

        internal IniSection(Dictionary<string, string> entries)
        {
            this.entries = entries;
        }

        public string this[string key]
        {
            get
            {
                string value;
                return entries.TryGetValue(key, out value) ? value : string.Empty;
            }
            set { entries[key] = value; }
        }
    }
}
