/*
 * Picks the updater class for an install package from the package type in its header. The
 * one-argument overload reads the header from the file and hands it on. The header is used only to
 * choose the class, and every updater receives the package path unchanged.
 */
using System;

namespace Telbezo.Evdavia.Update
{
    static class UpdaterFactory
    {
        public static IUpdater CreateUpdater(string installPackagePath)
        {
            InstallPackageHeader header = InstallPackage.InstallPackageHeaderFromFile(installPackagePath);
            return CreateUpdater(header, installPackagePath);
        }

        public static IUpdater CreateUpdater(InstallPackageHeader header, string installPackagePath)
        {
            IUpdater updater;
            // Ten package types each map to one updater; for example, PackageType.Font yields a
            // FontUpdater built from the same path.
            switch (header.PackageType)
            {
                case PackageType.Application:
                    updater = new ApplicationUpdater(installPackagePath);
                    break;
                case PackageType.ExtensionLibrary:
                    updater = new ExtensionLibraryUpdater(installPackagePath);
                    break;
                case PackageType.InstallationAppBackup:
                    updater = new InstallBackupUpdater(installPackagePath);
                    break;
                case PackageType.UserBackup:
                    updater = new BackupUpdater(installPackagePath);
                    break;
                case PackageType.OperatingSystem:
                    updater = new OperatingSystemUpdater(installPackagePath);
                    break;
                case PackageType.Font:
                    updater = new FontUpdater(installPackagePath);
                    break;
                case PackageType.Firmware:
                    updater = new FirmwareUpdater(installPackagePath);
                    break;
                case PackageType.PALscripts:
                    updater = new PALscriptsUpdater(installPackagePath);
                    break;
                case PackageType.HostDownload:
                    updater = new HostDownloadUpdater(installPackagePath);
                    break;
                case PackageType.Registry:
                    updater = new RegistryUpdater(installPackagePath);
                    break;
                default:
                    // Any value without a case here throws an InstallerPackageException naming the
                    // type, so no updater is returned.
                    throw new InstallerPackageException("Unsupported package type: " + header.PackageType);
            }

            return updater;
        }
    }
}
