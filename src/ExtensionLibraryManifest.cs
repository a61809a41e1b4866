/*
 * Wraps the manifest of an extension library package and exposes its two version values as
 * System.Version. The constructor loads the XML once through ManifestReader with the "Manifest"
 * root, and a missing file or malformed XML becomes UpdaterException. Both properties query that
 * shared reader on every access, and their parse failures are also reported as UpdaterException,
 * so callers handle only one exception type.
 */
namespace Telbezo.Evdavia.Update
{
    using System;
    using System.IO;
    using System.Xml;

    /// <summary>
    /// Container for the manifest file in an updater package.
    /// </summary>
    public class ExtensionLibraryManifest
    {
        private readonly ManifestReader manifest;
        /// <summary>
        /// Kept only so the RequiredAppVersion log message can name the file.
        /// </summary>
        private readonly string manifestFile;

        /// <summary>
        /// Initializes a new instance of the <see cref="ExtensionLibraryManifest"/> class.
        /// </summary>
        public ExtensionLibraryManifest(string manifestFile)
        {
            this.manifestFile = manifestFile;
            if (File.Exists(manifestFile))
            {
                try
                {
                    this.manifest = new ManifestReader(manifestFile, "Manifest");
                }
                catch (XmlException e)
                {
                    // XmlException is rewrapped with the file name so the install log shows which
                    // package manifest failed to parse.
                    throw new UpdaterException("Failed to read Extension Library Manifest: " + manifestFile + "! " + e.Message);
                }
            }
            else
            {
                throw new UpdaterException("File not found:" + manifestFile);
            }
        }

        /// <summary>
        /// Gets the extension library version.
        /// </summary>
        /// <value>The extension library version.</value>
        public Version ExtensionLibraryVersion
        {
            get
            {
                const string Group = "ExtensionLibrary";
                const string Name = "Version";
                var versionText = this.manifest.GetAttribute(Group, Name);
                try
                {
                    // System.Version needs two to four numeric parts: "2.5.1" parses, while "2"
                    // raises ArgumentException and "2.x" raises FormatException, and both are
                    // mapped to UpdaterException below.
                    return new Version(versionText);
                }
                catch (Exception e) when (e is ArgumentException || e is FormatException || e is OverflowException)
                {
                    throw new UpdaterException("Undefined or illegal value for " + Group + "." + Name + ": " + versionText);
                }
            }
        }

        /// <summary>
        /// Gets the required host software version for the extension library.
        /// </summary>
        /// <value>The required host software  version.</value>
        public Version RequiredAppVersion
        {
            get
            {
                const string Group = "ExtensionLibrary";
                const string Name = "RequiredAppVersion";
                const string SubElement = "Version";
                // Unlike ExtensionLibraryVersion, this value is read one level deeper, from the
                // Version sub element under RequiredAppVersion.
                var versionText = this.manifest.GetAttribute(Group, Name, SubElement);

                // An empty value is only logged here; parsing it below still fails, so the
                // property throws UpdaterException after the log entry.
                if (versionText.Length == 0)
                {
                    ProgressEvent.InstallationLogErrorMessage("ExtensionLibraryManifest File " + this.manifestFile + " RequiredAppVersion entry not found or empty");
                }

                try
                {
                    return new Version(versionText);
                }
                catch (Exception e) when (e is ArgumentException || e is FormatException || e is OverflowException)
                {
                    throw new UpdaterException("Undefined or illegal value for " + Group + "." + Name + ": " + versionText);
                }
            }
        }
    }
}
