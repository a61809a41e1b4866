using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using Telbezo.Evdavia.DotNetIniFiles;
using Telbezo.Evdavia.Update.OsInterface;

namespace Telbezo.Evdavia.Update
{
    static class Utilities
    {
        public static string CreateMetadataFileName(string originalFile)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}.{1}", originalFile, "meta");
        }

        public static IniFile CreateOrGetIniFile(string rootFolder, string originalFileName)
        {
            string iniFileName = CreateMetadataFileName(Path.Combine(rootFolder, originalFileName));
            return CreateOrGetIniFile(iniFileName);
        }

        public static IniFile CreateOrGetIniFile(string iniFileName)
        {
            bool newIni = !File.Exists(iniFileName);
            IniFile iniFile = IniFile.FromFile(iniFileName);
            if (newIni)
            {
                iniFile.Header = "This is a machine-generated metadata file. Do not edit.";
            }
            return iniFile;
        }

        public static bool IsEncrypted(string originalFilePath)
        {
            string iniFileName = CreateMetadataFileName(originalFilePath);
            if (!File.Exists(iniFileName))
            {
                return false;
            }

            IniFile iniFile = IniFile.FromFile(iniFileName);

            string encrypted = iniFile["Security"]["Encrypted"];
            return !string.IsNullOrEmpty(encrypted) && (encrypted == "true");
        }

        public static bool IsSigned(string originalFilePath)
        {
            string iniFileName = CreateMetadataFileName(originalFilePath);
            if (!File.Exists(iniFileName))
            {
                return false;
            }

            IniFile iniFile = IniFile.FromFile(iniFileName);

            return !string.IsNullOrEmpty(iniFile["Security"]["Signature"]);
        }

        public static bool IsMetadataFile(string filePath)
        {
            return filePath.EndsWith("meta", StringComparison.Ordinal);
        }

        public static void IterateDirectoryRecursive(DirectoryInfo source, DirectoryInfo target, string lastItem, Action<string, string> fileAction)
        {
            if (!source.Exists)
            {
                return;
            }

            if (!target.Exists)
            {
                target.Create();
            }

            foreach (DirectoryInfo dir in source.GetDirectories())
            {
                DirectoryInfo nextTargetSubDir = target.CreateSubdirectory(dir.Name);
                IterateDirectoryRecursive(dir, nextTargetSubDir, lastItem, fileAction);
            }

            FileInfo lastItemInfo = null;

            foreach (FileInfo file in source.GetFiles())
            {
                if (!string.IsNullOrEmpty(lastItem) && (file.Name == lastItem))
                {
                    lastItemInfo = file;
                }
                else if (fileAction != null)
                {
                    fileAction(file.FullName, Path.Combine(target.FullName, file.Name));
                }
            }

            if (lastItemInfo != null && fileAction != null)
            {
                fileAction(lastItemInfo.FullName, Path.Combine(target.FullName, lastItemInfo.Name));
            }
        }

        public static bool GetApplicationVersion(out Version applicationVersion)
        {
            string iniFileName = CreateMetadataFileName(Path.Combine(Constants.WellKnownPaths.ApplicationPath, "Base.dll"));

            if (!File.Exists(iniFileName))
            {
                applicationVersion = null;
                return false;
            }

            IniFile iniFile = CreateOrGetIniFile(iniFileName);
            string val = iniFile["Versioning"]["Version"];
            applicationVersion = new Version(val);
            
            return true;
        }

        public static bool GetRequiredOsVersionRange(string metadataFile, out Version minVersion, out Version maxVersion)
        {
            Debug.Assert(!string.IsNullOrEmpty(metadataFile));

            if (!File.Exists(metadataFile))
            {
                minVersion = null;
                maxVersion = null;
                return false;
            }

            IniFile iniFile = CreateOrGetIniFile(metadataFile);

            string minOsRequiredVersionString = iniFile["Versioning"]["MinOsRequiredVersion"];
            string maxOsRequiredVersionString = iniFile["Versioning"]["MaxOsRequiredVersion"];


            if (string.IsNullOrEmpty(minOsRequiredVersionString) || string.IsNullOrEmpty(maxOsRequiredVersionString))
            {
                minVersion = null;
                maxVersion = null;
                return false;
            }

            minVersion = new Version(minOsRequiredVersionString);
            maxVersion = new Version(maxOsRequiredVersionString);

            return true;
        }

        public static bool GetRequiredPlatformVersionRange(string metadataFile, out Version minVersion, out Version maxVersion)
        {
            Debug.Assert(!string.IsNullOrEmpty(metadataFile));

            if (!File.Exists(metadataFile))
            {
                minVersion = null;
                maxVersion = null;
                return false;
            }

            IniFile iniFile = CreateOrGetIniFile(metadataFile);

            string minRequiredVersionString = iniFile["Versioning"]["MinPlatformRequiredVersion"];
            string maxRequiredVersionString = iniFile["Versioning"]["MaxPlatformRequiredVersion"];


            if (string.IsNullOrEmpty(minRequiredVersionString) || string.IsNullOrEmpty(maxRequiredVersionString))
            {
                minVersion = null;
                maxVersion = null;
                return false;
            }

            minVersion = new Version(minRequiredVersionString);
            maxVersion = new Version(maxRequiredVersionString);

            return true;
        }

        public static string AsciiBytesToString(this byte[] buffer, int offset, int maxLength)
        {
            int end = offset + maxLength;

            for (int i = offset; i < end; i++)
            {
                if (buffer[i] == 0)
                {
                    return Encoding.ASCII.GetString(buffer, offset, i - offset);
                }
            }

            return Encoding.ASCII.GetString(buffer, offset, maxLength);
        }

        public static byte[] ToNullTerminatedAsciiBytes(this string text, int length)
        {
            byte[] result = Encoding.ASCII.GetBytes(text);
            if (length < result.Length + 1)  // the (+1) is required because of the zero termination
            {
                throw new ArgumentOutOfRangeException("length", "length must large enough to receive the text bytes");
            }

            byte[] fullLengthResult = new byte[length];
            Array.Copy(result, fullLengthResult, result.Length);
            return fullLengthResult;
        }

        public static void DeleteDirectory(string directoryPath)
        {
            var dirInfo = new DirectoryInfo(directoryPath);

            if (!dirInfo.Exists)
            {
                return;
            }

            var dirsToDelete = new Stack<DirectoryInfo>();
            dirsToDelete.Push(dirInfo);

            while (dirsToDelete.Count > 0)
            {
                DirectoryInfo current = dirsToDelete.Pop();

                current.Attributes &= ~(FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.Archive);

                foreach (var dir in current.GetDirectories())
                {
                    dirsToDelete.Push(dir);
                }

                foreach (var file in current.GetFiles())
                {
                    file.Attributes &= ~(FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.Archive);
                    file.Delete();
                }

                    
            }
            dirInfo.Delete(true);
        }

        
        public static void CopyDataChunkwise(this Stream inputStream, BinaryWriter outputWriter, int length, CopyProgressCallback copyProgressCallback)
        {
            if (length < 1)
            {
                return;
            }

            const int bufferLength = 128 * 1024; // buffer of 128k should be enough
            byte[] buffer = new byte[bufferLength];

            int totalReady = 0;
            int read;
            int lastPercent = 0;
            do
            {
                int chunkLength = length - totalReady;
                if (chunkLength > bufferLength)
                {
                    chunkLength = bufferLength;
                }

                read = inputStream.Read(buffer, 0, chunkLength);
                totalReady += read;
                outputWriter.Write(buffer, 0, read);
                if (copyProgressCallback != null)
                {
                    int percent = (int)((100L * totalReady) / length);
                    if (percent != lastPercent)
                    {
                        copyProgressCallback(percent);
                        lastPercent = percent;
                    }
                }
            } while (totalReady < length && read > 0);
        }
    }
}
