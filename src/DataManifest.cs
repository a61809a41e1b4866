namespace Telbezo.Evdavia.Update
{
    using System;
    using System.IO;
    using System.Xml;

    /// <summary>
    /// Read-only view of a data package manifest. Both constructors either set the reader or throw
    /// UpdaterException, so no instance exists without one.
    /// </summary>
    public class DataManifest
    {
        private readonly ManifestReader manifest;

        /// <summary>
        /// Initializes a new instance of the <see cref="DataManifest"/> class.
        /// </summary>
        /// <param name="manifestFile">The manifest file.</param>
        public DataManifest(string manifestFile)
        {
            // A missing file is reported as UpdaterException before the reader is created, so
            // callers see one exception type for both failures.
            if (File.Exists(manifestFile))
            {
                try
                {
                    this.manifest = new ManifestReader(manifestFile, "Manifest");
                }
                catch (XmlException e)
                {
                    // Only XML parse errors are wrapped. Other exceptions from the reader
                    // propagate unchanged.
                    throw new UpdaterException("Failed to read Data Manifest: " + e.Message);
                }
            }
            else
            {
                throw new UpdaterException("File not found " + manifestFile);
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DataManifest"/> class.
        /// </summary>
        /// <param name="inputStream">The input stream.</param>
        public DataManifest(Stream inputStream)
        {
            if (inputStream != null)
            {
                try
                {
                    this.manifest = new ManifestReader(inputStream, "Manifest");
                }
                catch (XmlException e)
                {
                    throw new UpdaterException("Failed to read Data Manifest: " + e.Message);
                }
            }
            else
            {
                throw new UpdaterException("Invalid Stream");
            }
        }

        /// <summary>
        /// Gets the data version.
        /// </summary>
        /// <value>The data version.</value>
        public Version DataVersion
        {
            // The text is parsed on every read. Malformed version text surfaces as the Version
            // constructor's own exception rather than UpdaterException.
            get { return new Version(this.manifest.GetAttribute("Data", "Version")); }
        }
    }
}
