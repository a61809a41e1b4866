/*
 * Exposes an application update manifest as typed properties. The constructor parses the whole XML
 * file once into a ManifestReader rooted at the Manifest element. Each getter then looks up one
 * attribute under the Application element every time it is read. Version properties parse that
 * text with System.Version and turn any parse failure into an UpdaterException that quotes the raw
 * value. String properties return the attribute as it is, or an empty string when it is absent.
 */
using System;
using System.IO;
using System.Xml;

namespace Telbezo.Evdavia.Update
{
    public class ApplicationManifest
    {
        private readonly ManifestReader manifest;

        public ApplicationManifest(string manifestFile)
        {
            if (File.Exists(manifestFile))
            {
                // Only XmlException is turned into an UpdaterException here; I/O or other errors
                // raised while opening the file pass through unchanged.
                try
                {
                    manifest = new ManifestReader(manifestFile, "Manifest");
                }
                catch (XmlException e)
                {
                    throw new UpdaterException("Failed to read Application Manifest: " + e.Message);
                }
            }
            else
            {
                throw new UpdaterException("File not found " + manifestFile);
            }
        }

        public Version ApplicationVersion
        {
            get
            {
                // A missing Application element or Version attribute gives an empty string here.
                // new Version rejects that with ArgumentException, so the error message then ends
                // with an empty value.
                var value = manifest.GetAttribute("Application", "Version");
                try
                {
                    // The text needs two to four dot-separated numbers: "2.5" gives 2.5, "2"
                    // throws ArgumentException, "2.x" throws FormatException, and a component
                    // above Int32.MaxValue throws OverflowException; the catch below maps all
                    // three.
                    return new Version(value);
                }
                catch (Exception e) when (e is ArgumentException || e is FormatException || e is OverflowException)
                {
                    throw new UpdaterException("Undefined or illegal value for Application.Version: " + value);
                }
            }
        }

        public Version RequiredOsVersion
        {
            get
            {
                var value = manifest.GetAttribute("Application", "RequiredOsVersion", "Version");
                try
                {
                    return new Version(value);
                }
                catch (Exception e) when (e is ArgumentException || e is FormatException || e is OverflowException)
                {
                    throw new UpdaterException("Undefined or illegal value for Application.RequiredOsVersion: " + value);
                }
            }
        }

        public Version MinSupportedDataVersion
        {
            get
            {
                var value = manifest.GetAttribute("Application", "SupportedDataVersion", "Min");
                try
                {
                    return new Version(value);
                }
                catch (Exception e) when (e is ArgumentException || e is FormatException || e is OverflowException)
                {
                    throw new UpdaterException("Undefined or illegal value for Application.SupportedDataVersion.Min: " + value);
                }
            }
        }

        public Version MaxSupportedDataVersion
        {
            get
            {
                var value = manifest.GetAttribute("Application", "SupportedDataVersion", "Max");
                try
                {
                    return new Version(value);
                }
                catch (Exception e) when (e is ArgumentException || e is FormatException || e is OverflowException)
                {
                    throw new UpdaterException("Undefined or illegal value for Application.SupportedDataVersion.Max: " + value);
                }
            }
        }
        
        /// <summary>
        /// Returned unparsed; empty when the attribute or the Application element is missing.
        /// </summary>
        public string Edition
        {
            get { return manifest.GetAttribute("Application", "Edition"); }
        }

        public string FirmwareEncryption
        {
            get { return manifest.GetAttribute("Application", "FirmwareEncryption"); }
        }
    }
}
