/*
 * Extension method that turns a PackageType into a readable label, several of them with spaces,
 * such as "Extension library" or "User backup".
 */
using System;

namespace Telbezo.Evdavia.Update {
	public static class PackageTypeHelper {
		public static string AsString(this PackageType instance) {
			switch (instance) {
				case PackageType.Application:
					return "Application";
				case PackageType.ExtensionLibrary:
					return "Extension library";
				case PackageType.InstallationAppBackup:
					return "Installation backup";
				case PackageType.OperatingSystem:
					return "Operating system";
				case PackageType.Font:
					return "Fonts";
				case PackageType.PALscripts:
					return "PALscripts";
				case PackageType.HostDownload:
					return "Host download";
				case PackageType.UserBackup:
					return "User backup";
				case PackageType.Firmware:
					return "Firmware";
				case PackageType.Registry:
					return "Registry";
				// Undefined, and any value not listed above, including casts outside the enum,
				// fall back to "Undefined".
				default:
					return "Undefined";
			}
		}
	}
}
