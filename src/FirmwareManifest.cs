/*
 * Reads a firmware manifest XML file and exposes its firmware version and the application version
 * it requires. The file is loaded once by the constructor, while each property reads and parses
 * its attribute again on every access. Missing files, malformed XML and missing or unparsable
 * version strings all surface as UpdaterException.
 */
using System;
using System.IO;
using System.Xml;

namespace Telbezo.Evdavia.Update
{
    public class FirmwareManifest
    {
        public FirmwareManifest(string manifestFile)
        {
            if (File.Exists(manifestFile))
            {
                try
                {
                    manifest = new ManifestReader(manifestFile, "Manifest");
                }
                catch (XmlException ex)
                {
                    // Only the message of the XmlException is kept; it is not attached as inner
                    // exception.
                    throw new UpdaterException("Failed to read Firmware Manifest File: " + ex.Message);
                }
            }
            else
            {
                throw new UpdaterException("File not found " + manifestFile);
            }
        }

        public Version FirmwareVersion
        {
            get
            {
                const string Group = "Firmware";
                string version = manifest.GetAttribute(Group, "Version");
                try
                {
                    return new Version(version);
                }
                catch (Exception e) when (e is ArgumentException || e is FormatException || e is OverflowException)
                {
                    throw new UpdaterException($"Undefined or illegal value for Firmware.Version: {version}");
                }
            }
        }

        public Version RequiredAppVersion
        {
            get
            {
                const string Group = "Firmware";
                string appVersion = manifest.GetAttribute(Group, "RequiredAppVersion", "Version");
                try
                {
                    return new Version(appVersion);
                }
                catch (Exception e) when (e is ArgumentException || e is FormatException || e is OverflowException)
                {
                    throw new UpdaterException($"Undefined or illegal value for Firmware.RequiredAppVersion: {appVersion}");
                }
            }
        }

        #region attributes

        private readonly ManifestReader manifest;

        #endregion
    }
}
