/*
 * Describes a file on disk to be zipped: its root directory, its path relative to that root, and
 * an optional folder prefix inside the archive. Equality and the hash code use the root and file
 * name only. As a result, ZipHelper's Contains check drops a second registration of the same file
 * even when it asks for a different archive prefix.
 */
using System;

namespace Ionic.Utils.Zip
{
    public class FileEntryHolder : IEquatable<FileEntryHolder>
    {
        private readonly string rootDirectory;
        private readonly string fileName;
        private readonly string additionalPathInZip;

        public FileEntryHolder(string rootDirectory, string fileName, string additionalPathInZip)
        {
            this.rootDirectory = rootDirectory;
            this.fileName = fileName;
            this.additionalPathInZip = additionalPathInZip;
        }

        public string RootDirectory
        {
            get { return rootDirectory; }
        }

        public string FileName
        {
            get { return fileName; }
        }

        public string AdditionalPathInZip
        {
            get { return additionalPathInZip; }
        }

        #region Equality members

        public bool Equals(FileEntryHolder obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // String comparison is ordinal and case-sensitive, so a.txt and A.txt under one root
            // stay two entries.
            return Equals(obj.rootDirectory, rootDirectory) && Equals(obj.fileName, fileName);
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            if (obj.GetType() != typeof(FileEntryHolder))
            {
                return false;
            }

            return Equals((FileEntryHolder)obj);
        }

        public override int GetHashCode()
        {
            unchecked {
                // Throws for a null root or file name; ZipHelper rejects a null or empty root
                // before building a holder.
                return (rootDirectory.GetHashCode() * 397) ^ fileName.GetHashCode();
            }
        }

        public static bool operator ==(FileEntryHolder left, FileEntryHolder right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(FileEntryHolder left, FileEntryHolder right)
        {
            return !Equals(left, right);
        }
        #endregion
    }
}
