/*
 * Holds an in-memory entry for a zip archive: its bytes, its file name and its directory path
 * inside the archive. Equality and the hash code use only the name and directory path, so two
 * holders with different bytes but the same target location are equal. ZipHelper's List.Contains
 * check therefore keeps the first content registered for a location and drops later ones.
 */
using System;

namespace Ionic.Utils.Zip
{
    public class ByteEntryHolder : IEquatable<ByteEntryHolder>
    {
        private readonly byte[] content;
        private readonly string fileNameInArchive = String.Empty;
        private readonly string directoryPathInArchive = String.Empty;

        public ByteEntryHolder(byte[] content, string fileNameInArchive, string directoryPathInArchive)
        {
            // Turning null into an empty path makes a null path and an empty path give equal
            // holders and keeps GetHashCode from failing on it.
            if (directoryPathInArchive == null)
            {
                directoryPathInArchive = string.Empty;
            }

            this.fileNameInArchive = fileNameInArchive;
            this.directoryPathInArchive = directoryPathInArchive;
            this.content = content;
        }

        public string FileNameInArchive
        {
            get { return fileNameInArchive; }
        }

        public string DirectoryPathInArchive
        {
            get { return directoryPathInArchive; }
        }

        public byte[] Content
        {
            get { return content; }
        }

        #region Equality members

        public bool Equals(ByteEntryHolder obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            return Equals(obj.fileNameInArchive, fileNameInArchive) && Equals(obj.directoryPathInArchive, directoryPathInArchive);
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

            // Exact type match, so an instance of a derived type never equals a ByteEntryHolder.
            if (obj.GetType() != typeof(ByteEntryHolder))
            {
                return false;
            }

            return Equals((ByteEntryHolder)obj);
        }

        public override int GetHashCode()
        {
            unchecked {
                // The file name is not defaulted and must be non-null here; ZipHelper rejects null
                // or empty names first. Multiplying the name hash before the XOR keeps swapped
                // name and path values from giving the same hash in most cases.
                return (fileNameInArchive.GetHashCode() * 397) ^ directoryPathInArchive.GetHashCode();
            }
        }

        /// <summary>
        /// The static object.Equals treats two nulls as equal, null as unequal to any instance, and
        /// otherwise calls the override.
        /// </summary>
        public static bool operator ==(ByteEntryHolder left, ByteEntryHolder right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(ByteEntryHolder left, ByteEntryHolder right)
        {
            return !Equals(left, right);
        }

        #endregion
    }
}
