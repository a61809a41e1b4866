/*
 * Loads the manifest of an updater package and exposes the updater version it declares; a missing
 * file, malformed XML or an unparsable version each surfaces as UpdaterException.
 */
namespace Telbezo.Evdavia.Update
{
    using System;
    using System.IO;
    using System.Xml;

    /// <summary>
    /// Container for the manifest file in an updater package.
    /// </summary>
    public class UpdaterManifest
    {
        private readonly ManifestReader manifest;

        /// <summary>
        /// Initializes a new instance of the <see cref="UpdaterManifest"/> class.
        /// </summary>
        public UpdaterManifest(string manifestFile)
        {
            if (File.Exists(manifestFile))
            {
                try
                {
                    this.manifest = new ManifestReader(manifestFile, "Manifest");
                }
                catch (XmlException e)
                {
                    // Only XmlException is translated here, and the message carries the file name
                    // and the parser's description.
                    throw new UpdaterException("Format error in file " + manifestFile + ":" + e.Message);
                }
            }
            else
            {
                throw new UpdaterException("File not found: " + manifestFile);
            }
        }

        /// <summary>
        /// Gets the updater version.
        /// </summary>
        /// <value>The updater version.</value>
        public Version UpdaterVersion
        {
            get
            {
                const string Name = "Version";
                const string Group = "Updater";
                var versionText = this.manifest.GetAttribute(Group, Name);
                try
                {
                    // Example: "1.4.2" gives 1.4.2, while "1" (one part) raises ArgumentException
                    // and "1.a" raises FormatException; both are rethrown below as a format error
                    // naming Updater.Version.
                    return new Version(versionText);
                }
                catch (Exception e) when (e is ArgumentException || e is FormatException || e is OverflowException)
                {
                    throw new UpdaterException("Format error " + Group + "." + Name + ": " + versionText);
                }
            }
        }
    }
}
