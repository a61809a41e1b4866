namespace Telbezo.Evdavia.Update
{
    using System;

    /// <summary>
    /// A Preset Information for use internal in the Updater.
    /// Option is the only property not readable from the manifest file, all other properties are
    /// read from Manifest.Preset.Manifest elements or attributes.
    /// </summary>
    public class ManifestPresetInfo : IPresetInfo
    {
        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the name of the user configuration file.
        /// </summary>
        /// <value>The name of the user configuration file.</value>
        public string ConfigurationName { get; set; }

        /// <summary>
        /// Gets or sets the info description.
        /// </summary>
        /// <value>The info description.</value>
        public string InfoDescription { get; set; }

        /// <summary>
        /// Gets or sets the machine object store file.
        /// </summary>
        /// <value>The machine object store file.</value>
        public string MachineObjectStoreFilename { get; set; }

        /// <summary>
        /// Gets or sets the options of a preset (see PresetOption)
        /// </summary>
        /// <value>The options bitfield.</value>
        public PresetOption Options { get; set; }

        /// <summary>
        /// Maps one option name to a single PresetOption, ignoring case, e.g. "rsi" gives Rsi. Null
        /// throws ArgumentNullException. Any other text, including lists or padded names, throws
        /// ArgumentException.
        /// </summary>
        public static PresetOption ParseOptionText(string optionText)
        {
            if (null == optionText)
            {
                throw new System.ArgumentNullException("optionText");
            }
            
            switch (optionText.ToUpper())
            {
                case "RTC": return PresetOption.Rtc;
                case "RSI": return PresetOption.Rsi;
                case "LSI": return PresetOption.Lsi;
                default: throw new System.ArgumentException("Option cannot be recognized", "optionText");
            }
        }
    }
}
