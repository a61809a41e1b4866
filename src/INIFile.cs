using System.IO;
using System.Collections.Generic;
using Telbezo.Evdavia.DotNetIniFiles;
using System.Linq;

namespace Telbezo.Evdavia.Update
{
    /// <summary>
    /// Every operation reloads the file and, when writing, saves it back whole. Only the path is
    /// kept between calls.
    /// </summary>
    public class Inifile
    {
        private readonly string path;

        public Inifile(string INIPath)
        {
            path = INIPath;
        }

        /// <summary>
        /// Determines if the Ini file exists.
        /// </summary>
        public bool Exists()
        {
            return File.Exists(path);
        }

        /// <summary>
        /// Deletes the entire ini file.
        /// </summary>
        public void DeleteFile()
        {
            // A missing folder or an I/O error is ignored, and a missing file does not throw from
            // File.Delete.
            try
            {
                File.Delete(path);
            }
            catch (DirectoryNotFoundException)
            {
            }
            catch (IOException)
            {
            }
        }

        /// <summary>
        /// Writes a given value in the given section to the key.
        /// Uses the ini file library to create a new object, to set the value and to dump it into the file.
        /// </summary>
        public void WriteValue(string section, string key, string value)
        {
            var iniFile = new IniFileLight(path);
            var secDict = iniFile.Sections;

            if (!secDict.ContainsKey(section))
            {
                secDict[section] = new Dictionary<string, string>();
            }

            secDict[section][key] = value;

            iniFile.Save(path);
        }

        /// <summary>
        /// Deletes the given key from the section and removes the section if it is empty afterwards.
        /// </summary>
        public void DeleteSectionKey(string section, string key)
        {
            var iniFile = new IniFileLight(path);
            var secDict = iniFile.Sections;

            // Throws KeyNotFoundException when the section is absent. A missing key is tolerated.
            secDict[section].Remove(key);
            if (secDict[section].Count == 0)
            {
                secDict.Remove(section);
            }
            iniFile.Save(path);
        }

        /// <summary>
        /// Deletes the entire section with all its keys in it.
        /// </summary>
        public void DeleteSection(string section)
        {
            var iniFile = new IniFileLight(path);
            var secDict = iniFile.Sections;

            secDict.Remove(section);

            iniFile.Save(path);
        }

        /// <summary>
        /// Reads a given key in the given section from the ini file.
        /// Uses the ini file library to read the file.
        /// </summary>
        public string ReadValue(string section, string key)
        {
            var iniFile = new IniFileLight(path);
            var secDict = iniFile.Sections;
            // Never returns null: a missing section or key gives an empty string.
            var value = "";

            Dictionary<string, string> keyList;
            if (secDict.TryGetValue(section, out keyList))
            {
                // TryGetValue sets value to null on a miss, hence the reset.
                if (!keyList.TryGetValue(key, out value))
                {
                    value = "";
                }
            }

            return value;
        }

        /// <summary>
        /// Gets the section names from the ini file.
        /// </summary>
        public List<string> GetSectionNames()
        {
            var iniFile = new IniFileLight(path);
            return iniFile.Sections.Select(section => section.Key).ToList();
        }
    }
}
