/*
 * Writes the registered files and in-memory content as a zip into a caller-supplied writable
 * stream rather than a file. It follows the same order as FileZipHelper.Zip: disk files first,
 * then byte content, then a comment naming the local host, then Save.
 */
using System;
using System.IO;
using System.Net;

namespace Ionic.Utils.Zip
{
	public class StreamZipHelper : ZipHelper
    {
        private readonly Stream outStream;

        public StreamZipHelper(Stream outStream)
        {
            if (outStream == null)
            {
                throw new ArgumentNullException("outStream");
            }
            // Only writability is checked; a stream that cannot seek passes.
            if (!outStream.CanWrite)
            {
                throw new ArgumentException("Stream is not writeable", "outStream");
            }

            this.outStream = outStream;
        }
        
		/// <summary>
	    /// Compress all registered content and files.
	    /// </summary>
        public override void Zip()
        {
            using (var zip = new ZipFile(outStream))
            {

                foreach (var fileToBeCompressed in filesToCompress)
                {
                    // A registered file missing at zip time throws from ProcessFile before Save is
                    // reached.
                    ProcessFile(zip, fileToBeCompressed.RootDirectory, fileToBeCompressed.FileName, fileToBeCompressed.AdditionalPathInZip);
                }

                foreach (var newFile in bytesToCompress)
                {
                    zip.AddFileStream(newFile.FileNameInArchive, newFile.DirectoryPathInArchive, new MemoryStream(newFile.Content, false));
                }

                zip.Comment = String.Format("Created on machine '{0}'", Dns.GetHostName());
                zip.Save();
            }
        }

	    /// <summary>
	    /// Stream.
	    /// </summary>
	    public Stream OutStream { get { return outStream; } }
	}
}
