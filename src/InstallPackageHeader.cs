/*
 * Holds the decoded fields of an install package header and turns them into display text.
 * InstallPackage.ReadPackHeaderFromFile fills every property, and InstallPackage.WriteContent
 * serialises them back for backup packages. ToString gives a detailed line with key type and
 * comment, adding the content version only for types that carry one. ToShortString gives a brief
 * label. Both fall back to an unknown-type text for values outside the listed cases.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace Telbezo.Evdavia.Update
{
	[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods")]
    public class InstallPackageHeader
    {
        /// <summary>
        /// These defaults let a fresh header be shown or written without a null comment.
        /// ContentVersion stays null until it is assigned, yet WriteContent reads its four parts.
        /// </summary>
        public InstallPackageHeader()
        {
            Comment = string.Empty;
            CreationDate = DateTime.Now;
        }

        /// <summary>
        /// Version of the package format; InstallPackage checks it against 4 only when parsing a
        /// full package.
        /// </summary>
        public uint PackageVersion { get; set; }

        /// <summary>
        /// May hold any uint read from a file, not only defined members, since the reader casts
        /// without checks.
        /// </summary>
        public PackageType PackageType { get; set; }

        public uint OemIdentifier { get; set; }

        public uint SignatureKeyVersion { get; set; }

        public KeyType EncryptionKeyType { get; set; }

        public uint EncryptionKeyVersion { get; set; }

        /// <summary>
        /// Serialised as four 32-bit parts; a null value prints as empty text in the formatted
        /// strings.
        /// </summary>
        public Version ContentVersion { get; set; }

        /// <summary>
        /// Round-trips through a Windows file time in the package file.
        /// </summary>
        public DateTime CreationDate { get; set; }

        /// <summary>
        /// Written to and read from a fixed 161-byte field of the package header.
        /// </summary>
        public string Comment { get; set; }

        /// <summary>
        /// Font, Firmware, PALscripts, HostDownload, Registry and unknown types omit the version,
        /// while the other five listed types include it.
        /// </summary>
        public override string ToString()
        {
            switch (PackageType)
            {
                case PackageType.Application:
                    return string.Format(CultureInfo.InvariantCulture, "Application install package (Key = '{0}', Comment = '{1}', Version = '{2}')",
                                         this.EncryptionKeyType, this.Comment, this.ContentVersion);
                case PackageType.ExtensionLibrary:
                    return string.Format(CultureInfo.InvariantCulture, "Extension library install package (Key = '{0}', Comment = '{1}', Version = '{2}')",
                                         this.EncryptionKeyType, this.Comment, this.ContentVersion);
                case PackageType.InstallationAppBackup:
                    return string.Format(CultureInfo.InvariantCulture, "Installation backup (Key = '{0}', Comment = '{1}', Version = '{2}')",
                                         this.EncryptionKeyType, this.Comment, this.ContentVersion);
                case PackageType.OperatingSystem:
                    return string.Format(CultureInfo.InvariantCulture, "OS install package (Key = '{0}', Comment = '{1}', Version = '{2}')",
                                         this.EncryptionKeyType, this.Comment, this.ContentVersion);
                case PackageType.Font:
                    return string.Format(CultureInfo.InvariantCulture, "Font install package (Key = '{0}', Comment = '{1}')",
                                         this.EncryptionKeyType, this.Comment);
                case PackageType.UserBackup:
                    return string.Format(CultureInfo.InvariantCulture, "User backup (Key = '{0}', Comment = '{1}', Version = '{2}')",
                                         this.EncryptionKeyType, this.Comment, this.ContentVersion);
                case PackageType.Firmware:
                    return string.Format(CultureInfo.InvariantCulture, "Firmware install package (Key = '{0}', Comment = '{1}')",
                                         this.EncryptionKeyType, this.Comment);
                case PackageType.PALscripts:
                    return string.Format(CultureInfo.InvariantCulture, "PALscripts install package (Key = '{0}', Comment = '{1}')",
                                         this.EncryptionKeyType, this.Comment);
                case PackageType.HostDownload:
                    return string.Format(CultureInfo.InvariantCulture, "HostDownload install package (Key = '{0}', Comment = '{1}')",
                                         this.EncryptionKeyType, this.Comment);
                case PackageType.Registry:
                    return string.Format(CultureInfo.InvariantCulture, "Registry install package (Key = '{0}', Comment = '{1}')",
                                         this.EncryptionKeyType, this.Comment);
                // Reached for any value not listed above, e.g. a type number read from a file that
                // has no matching member.
                default:
                    return string.Format(CultureInfo.InvariantCulture, "Unknown install package (Key = '{0}', Comment = '{1}')",
                                         this.EncryptionKeyType, this.Comment);

            }
        }


        /// <summary>
        /// The version appears only for Application, ExtensionLibrary and OperatingSystem packages.
        /// </summary>
        public string ToShortString()
        {
            switch (PackageType)
            {
                case PackageType.Application:
                    return string.Format(CultureInfo.InvariantCulture, "Application package Version = '{0}'", this.ContentVersion);
                case PackageType.ExtensionLibrary:
                    return string.Format(CultureInfo.InvariantCulture, "Extension package Version = '{0}'", this.ContentVersion);
                case PackageType.InstallationAppBackup:
                    return string.Format(CultureInfo.InvariantCulture, "Installation backup");
                case PackageType.OperatingSystem:
                    return string.Format(CultureInfo.InvariantCulture, "OS package Version = '{0}'", this.ContentVersion);
                case PackageType.Font:
                    return string.Format(CultureInfo.InvariantCulture, "Font package");
                case PackageType.UserBackup:
                    return string.Format(CultureInfo.InvariantCulture, "User backup");
                case PackageType.Firmware:
                    return string.Format(CultureInfo.InvariantCulture, "Firmware package");
                case PackageType.PALscripts:
                    return string.Format(CultureInfo.InvariantCulture, "PALscripts package");
                case PackageType.HostDownload:
                    return string.Format(CultureInfo.InvariantCulture, "HostDownload package");
                case PackageType.Registry:
                    return string.Format(CultureInfo.InvariantCulture, "Registry package");
                // Undefined enum values print as their number, e.g. (PackageType)99 gives 'Unknown
                // install package type 99'.
                default:
                    return string.Format(CultureInfo.InvariantCulture, "Unknown install package type {0}", PackageType);

            }
        }
    }
}
