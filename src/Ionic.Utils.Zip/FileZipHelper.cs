/*
 * Writes the files and in-memory content registered through ZipHelper into a zip file on disk. The
 * constructor fixes the archive path once, creating the output directory if needed and, when
 * overwriting is allowed, deleting an old archive. Zip then opens that path, adds the entries,
 * stamps a comment naming the local host and saves. CreateFilePath is the rule for turning a
 * directory and name into the archive path.
 */
using System;
using System.IO;
using System.Net;

namespace Ionic.Utils.Zip
{
    public class FileZipHelper : ZipHelper
    {
        private readonly string outputDirectory;
        private readonly string zipFileName;
        private readonly bool overwriteExistingFile;

        private const string DefaultExtension = "zip";

        public FileZipHelper(string outputDirectory, string fileName, bool overwriteExistingFile)
        {
            if (string.IsNullOrEmpty(outputDirectory))
            {
                throw new ArgumentException("Directory name is null or empty", "outputDirectory");
            }

            if (!Directory.Exists(outputDirectory))
            {
                Directory.CreateDirectory(outputDirectory);
            }

            this.outputDirectory = outputDirectory;
            this.overwriteExistingFile = overwriteExistingFile;
            // forceExtension is false, so a name that already has an extension keeps it; with
            // overwriting off, this throws if the file exists.
            this.zipFileName = CreateFilePath(outputDirectory, fileName, DefaultExtension, false, this.overwriteExistingFile);

            if (overwriteExistingFile)
            {
                // Runs after the path is fixed, so Zip writes its archive where no file is left.
                DeleteZipFile();
            }
        }

        /// <summary>
        /// Compress all registered content and files.
        /// </summary>
        public override void Zip()
        {
            using (var zip = new ZipFile(zipFileName))
            {
                foreach (var fileToBeCompressed in filesToCompress)
                {
                    // Disk files go in before byte content and are resolved against their root
                    // only now, so a file deleted after registration makes ProcessFile throw
                    // FileNotFoundException before Save is reached.
                    ProcessFile(zip, fileToBeCompressed.RootDirectory, fileToBeCompressed.FileName, fileToBeCompressed.AdditionalPathInZip);
                }

                foreach (var newFile in bytesToCompress)
                {
                    // The MemoryStream wraps the holder's array and is read-only.
                    zip.AddFileStream(newFile.FileNameInArchive, newFile.DirectoryPathInArchive, new MemoryStream(newFile.Content, false));
                }

                zip.Comment = String.Format("Created on machine '{0}'", Dns.GetHostName());
                zip.Save();
            }
        }

        /// <summary>
        /// Gets our zip file path.
        /// </summary>
        public string ZipFilePath { get { return zipFileName; } }

        /// <summary>
        /// Gets our output directory.
        /// </summary>
        public string OutputDirectory { get { return outputDirectory; } }

        /// <summary>
        /// Gets if it overwrites existing zip files.
        /// </summary>
        public bool OverwriteExistingFile { get { return overwriteExistingFile; } }

        /// <summary>
        /// Deletes the compressed zip file.
        /// </summary>
        public void DeleteZipFile()
        {
            if (File.Exists(zipFileName))
            {
                File.Delete(zipFileName);
            }
        }

        /// <summary>
        /// Example: directory out with name report gives out plus report.zip; report.txt keeps .txt
        /// unless forceExtension is true, in which case it becomes report.zip.
        /// </summary>
        public static string CreateFilePath(string outputDirectory, string fileName, string defaultExtension, bool forceExtension, bool overwriteExistingFile)
        {
            if (string.IsNullOrEmpty(outputDirectory))
            {
                throw new ArgumentException("Directory name is null or empty", "outputDirectory");
            }

            if (string.IsNullOrEmpty(fileName))
            {
                throw new ArgumentException("File name is null or empty", "fileName");
            }

            if (string.IsNullOrEmpty(defaultExtension))
            {
                throw new ArgumentException("Extension is null or empty", "defaultExtension");
            }

            var zipFileName = Path.HasExtension(fileName) && !forceExtension ?
                Path.Combine(outputDirectory, fileName) :
                Path.ChangeExtension(Path.Combine(outputDirectory, fileName), defaultExtension);

            // The existence check runs on the final path, after any extension change.
            if (!overwriteExistingFile && File.Exists(zipFileName))
            {
                throw new IOException("Zip file already exists but overwriting is disabled.");
            }

            return zipFileName;
        }
    }
}
