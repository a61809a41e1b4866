// Replacement of the old DotNetZip API (Ionic.Utils.Zip) that the updater was written against.
// It hands all work on to the NuGet package DotNetZip (namespace Ionic.Zip) and keeps only the members the updater calls.
using System;
using System.Collections.Generic;
using System.IO;

namespace Ionic.Utils.Zip
{
    public class ZipException : Exception
    {
        public ZipException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }
    }

    public class ExtractProgressEventArgs : EventArgs
    {
        public int EntriesExtracted { get; internal set; }
        public int EntriesTotal { get; internal set; }
    }

    public class ExtractFileProgressEventArgs : EventArgs
    {
        public long BytesUnzipped { get; internal set; }
        public long TotalBytesToUnzip { get; internal set; }
    }

    public class ZipFile : IDisposable
    {
        private readonly global::Ionic.Zip.ZipFile zip;
        private readonly Stream outputStream;

        /// <summary>
        /// Opens the zip file, or creates it on <see cref="Save"/> when it does not exist.
        /// </summary>
        public ZipFile(string fileName)
        {
            try
            {
                zip = new global::Ionic.Zip.ZipFile(fileName);
            }
            catch (global::Ionic.Zip.ZipException e)
            {
                throw new ZipException(e.Message, e);
            }
        }

        /// <summary>
        /// Creates a new zip archive that is written to the stream on <see cref="Save"/>.
        /// </summary>
        public ZipFile(Stream outputStream)
        {
            zip = new global::Ionic.Zip.ZipFile();
            this.outputStream = outputStream;
        }

        public static ZipFile Read(string fileName)
        {
            if (!File.Exists(fileName))
            {
                throw new FileNotFoundException("Zip file not found", fileName);
            }
            return new ZipFile(fileName);
        }

        public event EventHandler<ExtractProgressEventArgs> ExtractProgress;

        public event EventHandler<ExtractFileProgressEventArgs> ExtractFileProgress;

        public bool CaseSensitiveRetrieval
        {
            get { return zip.CaseSensitiveRetrieval; }
            set { zip.CaseSensitiveRetrieval = value; }
        }

        public ICollection<string> EntryFileNames
        {
            get { return zip.EntryFileNames; }
        }

        public string Comment
        {
            get { return zip.Comment; }
            set { zip.Comment = value; }
        }

        public bool ForceNoCompression
        {
            get { return zip.CompressionLevel == global::Ionic.Zlib.CompressionLevel.None; }
            set { zip.CompressionLevel = value ? global::Ionic.Zlib.CompressionLevel.None : global::Ionic.Zlib.CompressionLevel.Default; }
        }

        public void Extract(string entryName, Stream outputStream)
        {
            var entry = zip[entryName];
            if (entry == null)
            {
                throw new ZipException("Entry not found: " + entryName);
            }
            entry.Extract(outputStream);
        }

        public void ExtractAll(string directory, bool wantOverwrite)
        {
            zip.ExtractProgress += OnExtractProgress;
            try
            {
                zip.ExtractAll(directory, wantOverwrite
                    ? global::Ionic.Zip.ExtractExistingFileAction.OverwriteSilently
                    : global::Ionic.Zip.ExtractExistingFileAction.Throw);
            }
            catch (global::Ionic.Zip.ZipException e)
            {
                throw new ZipException(e.Message, e);
            }
            finally
            {
                zip.ExtractProgress -= OnExtractProgress;
            }
        }

        public void AddFile(string fileName, string directoryPathInArchive)
        {
            zip.AddFile(fileName, directoryPathInArchive);
        }

        public void AddFileStream(string fileName, string directoryPathInArchive, Stream stream)
        {
            string entryName = string.IsNullOrEmpty(directoryPathInArchive) ? fileName : directoryPathInArchive + "/" + fileName;
            zip.AddEntry(entryName, stream);
        }

        public void AddDirectory(string directoryName)
        {
            zip.AddDirectory(directoryName);
        }

        public void Save()
        {
            if (outputStream != null)
            {
                zip.Save(outputStream);
            }
            else
            {
                zip.Save();
            }
        }

        public void Dispose()
        {
            zip.Dispose();
        }

        private void OnExtractProgress(object sender, global::Ionic.Zip.ExtractProgressEventArgs e)
        {
            if (e.EventType == global::Ionic.Zip.ZipProgressEventType.Extracting_AfterExtractEntry && ExtractProgress != null)
            {
                ExtractProgress(this, new ExtractProgressEventArgs { EntriesExtracted = e.EntriesExtracted, EntriesTotal = e.EntriesTotal });
            }
            else if (e.EventType == global::Ionic.Zip.ZipProgressEventType.Extracting_EntryBytesWritten && ExtractFileProgress != null)
            {
                ExtractFileProgress(this, new ExtractFileProgressEventArgs { BytesUnzipped = e.BytesTransferred, TotalBytesToUnzip = e.TotalBytesToTransfer });
            }
        }
    }
}
