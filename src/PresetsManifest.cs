/*
 * Reads a presets update manifest in the same way as the application manifest. The file is parsed
 * once in the constructor, and each property queries the Presets element when it is read. The two
 * version properties parse attributes into System.Version and turn parse failures into
 * UpdaterException. Presets builds a new list on every access, with one ManifestPresetInfo per
 * Preset child and that preset's Option entries combined into a single Options value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace Telbezo.Evdavia.Update
{
    public class PresetsManifest
    {
        private readonly ManifestReader manifest;

        public PresetsManifest(string manifestFile)
        {
            if (File.Exists(manifestFile))
            {
                try
                {
                    manifest = new ManifestReader(manifestFile, "Manifest");
                }
                catch (XmlException e)
                {
                    throw new UpdaterException("Failed to read Presets Manifest File: " + e.Message);
                }
            }
            else
            {
                throw new UpdaterException("File not found " + manifestFile);
            }
        }

        public Version PresetsVersion
        {
            get
            {
                var value = manifest.GetAttribute("Presets", "Version");
                try
                {
                    return new Version(value);
                }
                catch (Exception e) when (e is ArgumentException || e is FormatException || e is OverflowException)
                {
                    throw new UpdaterException("Undefined or illegal value for Presets.Version: " + value);
                }
            }
        }

        public Version RequiredAppVersion
        {
            get
            {
                // Empty when Presets, its RequiredAppVersion child or the Version attribute is
                // missing. new Version rejects that with ArgumentException, which is reported
                // below.
                var value = manifest.GetAttribute("Presets", "RequiredAppVersion", "Version");
                try
                {
                    return new Version(value);
                }
                catch (Exception e) when (e is ArgumentException || e is FormatException || e is OverflowException)
                {
                    throw new UpdaterException("Undefined or illegal value for Presets.RequiredAppVersion: " + value);
                }
            }
        }

        public IEnumerable<IPresetInfo> Presets
        {
            get
            {
                var presetInfos = new List<IPresetInfo>();
                var presetsRoot = manifest.RootElement.GetSubElement("Presets");
                // A missing Presets element gives an empty list rather than null.
                if (presetsRoot == null)
                    return presetInfos;

                var presetElemsInPresets = presetsRoot.GetSubElements("Preset");
                if (presetElemsInPresets == null)
                    return presetInfos;

                foreach (var presetElem in presetElemsInPresets)
                {
                    // A missing child element or a missing lowercase name attribute leaves that
                    // property as an empty string; all names are matched case-sensitively.
                    var presetInfo = new ManifestPresetInfo
                    {
                        Name = presetElem.GetAttribute("name"),
                        MachineObjectStoreFilename = presetElem.GetSubElementText("MachineObjectStoreFilename"),
                        InfoDescription = presetElem.GetSubElementText("InfoDescription"),
                        ConfigurationName = presetElem.GetSubElementText("ConfigurationName")
                    };
                    // Each Option's text is parsed on its own and OR-ed in, so two options parsing
                    // to A and B give A | B, and a repeated option changes nothing.
                    foreach (var presetOption in presetElem.GetSubElements("Option"))
                    {
                        var enumValue = ManifestPresetInfo.ParseOptionText(presetOption.Text);
                        presetInfo.Options |= enumValue;
                    }
                    presetInfos.Add(presetInfo);
                }
                
                return presetInfos;
            }
        }
    }
}
