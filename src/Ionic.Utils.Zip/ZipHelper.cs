using System;
using System.Collections.Generic;
using System.Linq;
using Telbezo.Evdavia;

namespace Ionic.Utils.Zip
{
    /// <summary>
    /// Collects entries and leaves the archive's destination to subclasses. Duplicates are dropped
    /// through the holders' Equals, which ignores the zip prefix and the content.
    /// </summary>
    public abstract class ZipHelper
    {
        protected readonly List<FileEntryHolder> filesToCompress = new List<FileEntryHolder>();
        protected readonly List<ByteEntryHolder> bytesToCompress = new List<ByteEntryHolder>();

        /// <summary>
        /// Compress all registered content and files.
        /// </summary>
        public abstract void Zip();

        /// <summary>
        /// Add the given file to the set of files to be compressed.
        /// </summary>
        /// <param name="fileToBeCompressed">File to be considered in the compression.</param>
        /// <param name="rootDirectory">Root path where the file lies.</param>
        public void AddFileToCompress(string fileToBeCompressed, string rootDirectory)
		{
			AddFileToCompress(fileToBeCompressed, rootDirectory, string.Empty);
		}

        /// <summary>
        /// Add the given file to the set of files to be compressed.
        /// </summary>
        /// <param name="fileToBeCompressed">File to be considered in the compression.</param>
        /// <param name="rootDirectory">Root path where the file lies.</param>
        /// <param name="additionalPathInZip">This directory name will be placed in front of the file.</param>
        public void AddFileToCompress(string fileToBeCompressed, string rootDirectory, string additionalPathInZip)
        {
            if (string.IsNullOrEmpty(rootDirectory))
            {
                throw new ArgumentException("Directory name is null or empty", "rootDirectory");
            }

            // Only the root is checked here. The file itself is checked in ProcessFile during Zip,
            // so a missing file surfaces then as FileNotFoundException.
            if (!System.IO.Directory.Exists(rootDirectory))
            {
                throw new System.IO.DirectoryNotFoundException(string.Format(System.Globalization.CultureInfo.CurrentCulture,
                        "{0} not found", rootDirectory));
            }

            var entryHolder = new FileEntryHolder(rootDirectory, fileToBeCompressed, additionalPathInZip);
            // List.Contains is a linear scan, so registering n files costs on the order of n²
            // comparisons.
            if (!filesToCompress.Contains(entryHolder))
            {
                filesToCompress.Add(entryHolder);
            }
        }

        /// <summary>
        /// Adds a bunch of files to the set to be compressed.
        /// </summary>
        /// <param name="filesToBeCompressed">The file list.</param>
        /// <param name="rootDirectory">The root directory where all files lie.</param>
        public void AddFilesToCompress(IEnumerable<string> filesToBeCompressed, string rootDirectory)
		{
			AddFilesToCompress(filesToBeCompressed, rootDirectory, string.Empty);
		}

        /// <summary>
        /// Adds a bunch of files to the set to be compressed.
        /// </summary>
        /// <param name="filesToBeCompressed">The file list.</param>
        /// <param name="rootDirectory">The root directory where all files lie.</param>
        /// <param name="additionalPathInZip">This directory name will be placed in front of each file.</param>
        public void AddFilesToCompress(IEnumerable<string> filesToBeCompressed, string rootDirectory, string additionalPathInZip)
        {
            // An empty list returns before rootDirectory is validated, so no exception is raised
            // for a null or missing root in that case.
            if (filesToBeCompressed.Count() == 0) {
                return;
            }

            foreach (var fileToBeCompressed in filesToBeCompressed)
            {
                AddFileToCompress(fileToBeCompressed, rootDirectory, additionalPathInZip);
            }
        }

        /// <summary>
        /// Adds content (e.g. a new file) to the archive.
        /// </summary>
        /// <param name="rawContent">Content.</param>
        /// <param name="fileNameInArchive">File name within the archive.</param>
        /// <param name="directoryPathInArchive">Directory path within the archive.</param>
        public void AddContentToCompress(byte[] rawContent, string fileNameInArchive, string directoryPathInArchive)
        {
            // The file name is required. The directory may be null, and ByteEntryHolder turns it
            // into an empty string.
            if (string.IsNullOrEmpty(fileNameInArchive))
            {
                throw new ArgumentException("File name name is null or empty", "fileNameInArchive");
            }

            var entryHolder = new ByteEntryHolder(rawContent, fileNameInArchive, directoryPathInArchive);

            // A second content with the same name and directory is ignored, and the first bytes
            // are kept.
            if (!bytesToCompress.Contains(entryHolder))
            {
                bytesToCompress.Add(entryHolder);
            }
        }

        public bool ContainsContent()
        {
            return filesToCompress.Count > 0 || bytesToCompress.Count > 0;
        }

        protected static string BuildRelativePath(string path)
        {
            // Both slash kinds become the platform separator, e.g. "sub/a.txt" becomes "sub\a.txt"
            // on Windows.
            return path.Replace('/', System.IO.Path.DirectorySeparatorChar).Replace('\\', System.IO.Path.DirectorySeparatorChar);
        }

        protected static void ProcessFile(ZipFile zip, string root, string relativePath, string additionalPathPrefix)
        {
            relativePath = BuildRelativePath(relativePath);
            
            var absolutePath = System.IO.Path.Combine(root, relativePath);

            if (System.IO.File.Exists(absolutePath))
            {
                // The archive directory is the prefix plus the file's relative folder: prefix
                // "logs" with "sub\a.txt" stores it under "logs\sub". A bare "a.txt" gets the
                // prefix alone.
                zip.AddFile(absolutePath, System.IO.Path.Combine(additionalPathPrefix, System.IO.Path.GetDirectoryName(relativePath)));
            }
            else
            {
                // The message shows the path as it would appear inside the archive, not the
                // absolute path that was probed.
                throw new System.IO.FileNotFoundException(string.Concat("File to be zipped does not exist: ", System.IO.Path.Combine(additionalPathPrefix, relativePath)));
            }
        }
    }
}
