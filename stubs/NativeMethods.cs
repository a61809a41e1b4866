// Stand-in for the device's native OS core (EvdaviaOsCore.dll on the Windows CE / Toradex Colibri board).
// It is not the device: the display prints its lines to standard output, the board, EEPROM, flash and the
// secure module (SSM) keep their state in the file "Device.ini" in the working directory (the device's root),
// and the secure module does its cryptography with System.Security.Cryptography. See stubs/README.md.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Telbezo.Evdavia.DotNetIniFiles;

namespace Telbezo.Evdavia.Update.OsInterface
{
    internal static class NativeMethods
    {
        private const string StateFile = "Device.ini";
        private const string DeviceSection = "Device";
        private const string FlashSection = "Flash";
        private const int EepromSize = 256;
        private static readonly object stateLock = new object();
        private static ProgressCallback flashCallback;
        private static byte[] tempSessionKey;

        #region Display

        public static void ShellShowSplashScreen(int backColor, int foreColor, int lineColor)
        {
            Console.WriteLine("[splash] shown");
        }

        public static void ShellHideSplashScreen()
        {
            Console.WriteLine("[splash] hidden");
        }

        public static void ShellClearSplashScreen()
        {
            Console.WriteLine("[splash] cleared");
        }

        public static void ShellWriteSplashScreenInfo(int slot, string text)
        {
            Console.WriteLine("[slot {0}] {1}", slot, text);
        }

        public static void ShellWriteSplashScreenInfoEx(int slot, string text, int rgb, bool bold)
        {
            Console.WriteLine("[slot {0}] {1}", slot, text);
        }

        #endregion

        #region Board, EEPROM and OS services

        public static bool SysInitialize()
        {
            return true;
        }

        public static void SysTerminate()
        {
        }

        public static bool SysReadBoardTypeAndRevision(out int type, out int revision)
        {
            type = int.Parse(Read(DeviceSection, "BoardType"), CultureInfo.InvariantCulture);
            revision = int.Parse(Read(DeviceSection, "BoardRevision"), CultureInfo.InvariantCulture);
            return true;
        }

        public static bool SysWriteEepromData(int offset, uint length, byte[] data)
        {
            byte[] eeprom = Convert.FromHexString(Read(DeviceSection, "Eeprom"));
            if (offset < 0 || offset + length > eeprom.Length || length > data.Length)
            {
                return false;
            }
            Array.Copy(data, 0, eeprom, offset, length);
            Write(DeviceSection, "Eeprom", Convert.ToHexString(eeprom));
            return true;
        }

        public static bool OssInfoGetROMVersion(out int major, out int minor, out int build, out int revision)
        {
            var version = new Version(Read(DeviceSection, "RomVersion"));
            major = version.Major;
            minor = version.Minor;
            build = Math.Max(version.Build, 0);
            revision = Math.Max(version.Revision, 0);
            return true;
        }

        public static bool OssControlReboot(bool hardReset)
        {
            Console.WriteLine("[device] rebooting");
            return true;
        }

        public static bool OssInfoGetDeviceName(StringBuilder name, ref int length)
        {
            string deviceName = Read(DeviceSection, "DeviceName");
            if (deviceName.Length + 1 > length)
            {
                length = deviceName.Length + 1;
                return false;
            }
            name.Clear().Append(deviceName);
            length = deviceName.Length;
            return true;
        }

        public static bool OssControlSetDeviceName(string name)
        {
            Write(DeviceSection, "DeviceName", name);
            return true;
        }

        #endregion

        #region Flash (TELBEZOUpdate)

        public static bool RuuInitialize()
        {
            return true;
        }

        public static bool RuuSetCallback(ProgressCallback callback)
        {
            flashCallback = callback;
            return true;
        }

        public static void RuuTerminate()
        {
        }

        public static bool RuuUpdateSPL(string file)
        {
            return Flash("SPL", file);
        }

        public static bool RuuUpdateBootloader(string file)
        {
            return Flash("Bootloader", file);
        }

        public static bool RuuUpdateOperatingSystem(string file, bool verify)
        {
            return Flash("OperatingSystem", file);
        }

        public static bool RuuUpdateSplashScreen(string file)
        {
            return Flash("SplashScreen", file);
        }

        private static bool Flash(string region, string file)
        {
            if (!File.Exists(file))
            {
                return false;
            }
            byte[] image = File.ReadAllBytes(file);
            foreach (uint state in new uint[] { NativeConstantsAndTypes.UpdateStateReadVerify, NativeConstantsAndTypes.UpdateStateFlashErase, NativeConstantsAndTypes.UpdateStateFlashWrite })
            {
                for (uint progress = 0; progress <= 100; progress += 50)
                {
                    if (flashCallback != null)
                    {
                        flashCallback(state, progress);
                    }
                }
            }
            Write(FlashSection, region, image.Length + " bytes, SHA-256 " + Convert.ToHexString(SHA256.HashData(image)));
            return true;
        }

        #endregion

        #region Secure module (SSM)

        public static bool SsmInit()
        {
            return true;
        }

        public static void SsmDestroy()
        {
        }

        public static bool SsmReadOemId(out uint oemId)
        {
            return uint.TryParse(Read(DeviceSection, "OemId"), NumberStyles.Integer, CultureInfo.InvariantCulture, out oemId);
        }

        public static bool SsmGetKeyInfo(NativeConstantsAndTypes.SsmKeyInfo[] keyInfos, ref int count)
        {
            var table = new[] { new { Type = 1, Name = "Signature key" }, new { Type = 2, Name = "Telbezo key" }, new { Type = 4, Name = "OEM key" } };
            if (count < table.Length)
            {
                return false;
            }
            for (int i = 0; i < table.Length; i++)
            {
                var description = new byte[NativeConstantsAndTypes.KeyInfoTextLength];
                Encoding.Unicode.GetBytes(table[i].Name, 0, table[i].Name.Length, description, 0);
                keyInfos[i] = new NativeConstantsAndTypes.SsmKeyInfo { KeyType = (short)table[i].Type, KeyVersion = 1, DescriptionBytes = description };
            }
            count = table.Length;
            return true;
        }

        public static bool SsmVerifySignature(uint signatureKeyVersion, byte[] data, uint length, byte[] signature, uint signatureLength)
        {
            byte[] key = Key(1, signatureKeyVersion);
            return key != null && length <= data.Length && signatureLength <= signature.Length
                && CryptographicOperations.FixedTimeEquals(HMACSHA256.HashData(key, data.AsSpan(0, (int)length)), signature.AsSpan(0, (int)signatureLength));
        }

        public static bool SsmCalculateSignature(uint signatureKeyVersion, byte[] data, uint length, byte[] signature)
        {
            byte[] key = Key(1, signatureKeyVersion);
            return key != null && HMACSHA256.TryHashData(key, data.AsSpan(0, (int)length), signature, out _);
        }

        public static bool SsmVerifyFileSignature(uint signatureKeyVersion, string file, bool encrypted, byte[] signature)
        {
            byte[] data = File.ReadAllBytes(file);
            if (encrypted && (data = Decrypt(tempSessionKey, data)) == null)
            {
                return false;
            }
            return SsmVerifySignature(signatureKeyVersion, data, (uint)data.Length, signature, (uint)signature.Length);
        }

        public static bool SsmVerifyHash(uint keyType, uint keyVersion, string file, uint offset, uint length, byte[] hash, uint hashLength)
        {
            byte[] key = Key(keyType, keyVersion);
            byte[] data = File.ReadAllBytes(file);
            return key != null && (long)offset + length <= data.Length && hashLength <= hash.Length
                && CryptographicOperations.FixedTimeEquals(HMACSHA256.HashData(key, data.AsSpan((int)offset, (int)length)), hash.AsSpan(0, (int)hashLength));
        }

        public static bool SsmCalculateHash(uint keyType, uint keyVersion, string file, byte[] hash)
        {
            byte[] key = Key(keyType, keyVersion);
            return key != null && File.Exists(file) && HMACSHA256.TryHashData(key, File.ReadAllBytes(file), hash, out _);
        }

        public static bool SsmSetTempSessionKey(uint keyType, uint keyVersion, byte[] encryptedKey, uint length)
        {
            byte[] sessionKey = Decrypt(Key(keyType, keyVersion), encryptedKey.Take((int)length).ToArray());
            if (sessionKey == null || sessionKey.Length != 32)
            {
                return false;
            }
            tempSessionKey = sessionKey;
            return true;
        }

        public static bool SsmCreateTempSessionKey(uint keyType, uint keyVersion, byte[] encryptedKey, ref uint length)
        {
            byte[] key = Key(keyType, keyVersion);
            if (key == null)
            {
                return false;
            }
            byte[] sessionKey = RandomNumberGenerator.GetBytes(32);
            byte[] encrypted = Encrypt(key, sessionKey);
            if (encrypted.Length > length)
            {
                return false;
            }
            encrypted.CopyTo(encryptedKey, 0);
            length = (uint)encrypted.Length;
            tempSessionKey = sessionKey;
            return true;
        }

        public static bool SsmCreateSessionKey()
        {
            Write(DeviceSection, "SessionKey", Convert.ToHexString(RandomNumberGenerator.GetBytes(32)));
            return true;
        }

        /// <summary>
        /// Decrypts a file encrypted under the temporary session key into the file store. The device's file store
        /// encrypts what it keeps (unless asked not to) and reads it back as plain data; here it is kept plain.
        /// </summary>
        public static bool SsmStoreFile(string sourceFile, string destinationFile, bool encrypted)
        {
            byte[] data = Decrypt(tempSessionKey, File.ReadAllBytes(sourceFile));
            if (data == null)
            {
                return false;
            }
            File.WriteAllBytes(destinationFile, data);
            return true;
        }

        /// <summary>
        /// Encrypts a file as it reads back from the file store under the temporary session key.
        /// </summary>
        public static bool SsmReencryptFile(string sourceFile, string destinationFile)
        {
            if (tempSessionKey == null || !File.Exists(sourceFile))
            {
                return false;
            }
            File.WriteAllBytes(destinationFile, Encrypt(tempSessionKey, File.ReadAllBytes(sourceFile)));
            return true;
        }

        public static bool SsmIsStoreFileUnencryptedSupported()
        {
            return true;
        }

        /// <summary>
        /// The fixed key table: version 1 of the signature (1), Telbezo (2) and OEM (4) keys.
        /// Each key is the SHA-256 of "Evdavia stand-in key {type}/{version}".
        /// </summary>
        private static byte[] Key(uint nativeKeyType, uint keyVersion)
        {
            if ((nativeKeyType != 1 && nativeKeyType != 2 && nativeKeyType != 4) || keyVersion != 1)
            {
                return null;
            }
            return SHA256.HashData(Encoding.ASCII.GetBytes(string.Format(CultureInfo.InvariantCulture, "Evdavia stand-in key {0}/{1}", nativeKeyType, keyVersion)));
        }

        private static byte[] Encrypt(byte[] key, byte[] data)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = key;
                return aes.IV.Concat(aes.EncryptCbc(data, aes.IV)).ToArray();
            }
        }

        private static byte[] Decrypt(byte[] key, byte[] data)
        {
            if (key == null || data.Length < 32)
            {
                return null;
            }
            try
            {
                using (Aes aes = Aes.Create())
                {
                    aes.Key = key;
                    return aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16));
                }
            }
            catch (CryptographicException)
            {
                return null;
            }
        }

        #endregion

        #region Device state

        private static string Read(string section, string key)
        {
            lock (stateLock)
            {
                Dictionary<string, string> entries;
                string value;
                var state = new IniFileLight(StateFile);
                if (state.Sections.TryGetValue(section, out entries) && entries.TryGetValue(key, out value))
                {
                    return value;
                }
                switch (key)
                {
                    case "RomVersion": return "1.0.11327.0";
                    case "BoardType": return "1";
                    case "BoardRevision": return "7";
                    case "DeviceName": return "Evdavia";
                    case "OemId": return "4711";
                    case "Eeprom": return Convert.ToHexString(Enumerable.Repeat((byte)0xFF, EepromSize).ToArray());
                    default: return string.Empty;
                }
            }
        }

        private static void Write(string section, string key, string value)
        {
            lock (stateLock)
            {
                var state = new IniFileLight(StateFile);
                if (!state.Sections.ContainsKey(section))
                {
                    state.Sections[section] = new Dictionary<string, string>();
                }
                state.Sections[section][key] = value;
                state.Save(StateFile);
            }
        }

        #endregion
    }
}
