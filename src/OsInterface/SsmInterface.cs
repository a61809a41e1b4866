/*
 * Wraps the native secure-module calls, passing each one the key settings fixed when the instance
 * was built. Signature calls use SignatureKeyVersion; hash, session-key and store calls use the
 * native encryption key type and EncryptionKeyVersion. Methods that produce something turn a false
 * native result into an UpdaterException, while the Verify methods return the native bool
 * unchanged. The static members read the OEM id and the key table without an instance. File
 * signature checks take their expected signature from the file's metadata INI file rather than
 * from the caller.
 */
using System;
using System.Collections.Generic;
using Telbezo.Evdavia.DotNetIniFiles;

namespace Telbezo.Evdavia.Update.OsInterface
{
    /// <summary>
    /// Managed access to the secure system module (SSM): signatures, hashes, session keys and the encrypted file store.
    /// </summary>
    internal sealed class SsmInterface : SystemManagementDriverObject
    {
        /// <summary>
        /// Fixed size of the buffer that CalculateSignature hands to the native call to fill.
        /// </summary>
        private const int SignatureLength = 32;
        private const int HashLength = 32;
        /// <summary>
        /// Capacity of the key table buffer, and the starting value of the in/out count in
        /// ReadKeyDescriptions.
        /// </summary>
        private const int MaxKeyCount = 16;
        /// <summary>
        /// Upper bound for the buffer in CreateNewTemporarySessionKey; the result is trimmed to the
        /// length the native call reports.
        /// </summary>
        private const int MaxEncryptedSessionKeyLength = 256;

        /// <summary>
        /// Computed once by ToNativeKeyType; only hash, session-key and store-related calls use it,
        /// never the signature calls.
        /// </summary>
        private readonly uint nativeEncryptionKeyType;

        /// <summary>
        /// The key versions are stored as given; nothing here checks that such keys exist.
        /// </summary>
        public SsmInterface(KeyType encryptionKeyType, uint signatureKeyVersion, uint encryptionKeyVersion)
        {
            nativeEncryptionKeyType = ToNativeKeyType(encryptionKeyType);
            SignatureKeyVersion = signatureKeyVersion;
            EncryptionKeyVersion = encryptionKeyVersion;
        }

        public uint SignatureKeyVersion { get; private set; }

        public uint EncryptionKeyVersion { get; private set; }

        public bool IsStoreFileUnencryptedSupported
        {
            // Read from the native layer on every access, not cached.
            get { return NativeMethods.SsmIsStoreFileUnencryptedSupported(); }
        }

        public static uint ReadOemId()
        {
            uint oemId;
            if (!NativeMethods.SsmReadOemId(out oemId))
            {
                throw new UpdaterException("SsmInterface.ReadOemId failed");
            }
            return oemId;
        }

        public static IEnumerable<KeyInfo> ReadKeyDescriptions()
        {
            var nativeKeyInfos = new NativeConstantsAndTypes.SsmKeyInfo[MaxKeyCount];
            // count goes in as the capacity (16); the native call overwrites it with the number of
            // entries it filled.
            int count = nativeKeyInfos.Length;
            if (!NativeMethods.SsmGetKeyInfo(nativeKeyInfos, ref count))
            {
                throw new UpdaterException("SsmInterface.ReadKeyDescriptions failed");
            }

            var keyInfos = new List<KeyInfo>();
            // Only the first count entries are converted; any slots after them are ignored.
            for (int i = 0; i < count; i++)
            {
                keyInfos.Add(KeyInfo.FromNativeStruct(nativeKeyInfos[i]));
            }
            return keyInfos;
        }

        /// <summary>
        /// keyType is compared with the numeric value of each entry's KeyType, so it takes a native
        /// code. For example, ToNativeKeyType maps EncryptionOem to 4. The key table is read again
        /// on every call and scanned in order until the first match.
        /// </summary>
        public static bool ValidateKeyExists(uint keyType, uint keyVersion)
        {
            foreach (KeyInfo keyInfo in ReadKeyDescriptions())
            {
                if ((uint)keyInfo.KeyType == keyType && keyInfo.KeyVersion == keyVersion)
                {
                    return true;
                }
            }
            return false;
        }

        public bool VerifySignature(byte[] data, byte[] signature)
        {
            // The lengths are taken from the arrays, so a null data or signature array throws
            // before the native call.
            return NativeMethods.SsmVerifySignature(SignatureKeyVersion, data, (uint)data.Length, signature, (uint)signature.Length);
        }

        public bool VerifySignature(string file)
        {
            // Same native check as VerifySignatureEncrypted, but with the encrypted flag false.
            return NativeMethods.SsmVerifyFileSignature(SignatureKeyVersion, file, false, ReadFileSignature(file));
        }

        public bool VerifySignatureEncrypted(string file)
        {
            return NativeMethods.SsmVerifyFileSignature(SignatureKeyVersion, file, true, ReadFileSignature(file));
        }

        /// <summary>
        /// offset and length select the range of the file to check. This uses the encryption key,
        /// not the signature key.
        /// </summary>
        public bool VerifyHash(string file, uint offset, uint length, byte[] encryptedHash)
        {
            return NativeMethods.SsmVerifyHash(nativeEncryptionKeyType, EncryptionKeyVersion, file, offset, length, encryptedHash, (uint)encryptedHash.Length);
        }

        public byte[] CalculateSignature(byte[] data)
        {
            var signature = new byte[SignatureLength];
            if (!NativeMethods.SsmCalculateSignature(SignatureKeyVersion, data, (uint)data.Length, signature))
            {
                throw new UpdaterException("SsmInterface.CalculateSignature failed");
            }
            return signature;
        }

        public byte[] CalculateHash(string file)
        {
            var hash = new byte[HashLength];
            if (!NativeMethods.SsmCalculateHash(nativeEncryptionKeyType, EncryptionKeyVersion, file, hash))
            {
                throw new UpdaterException("SsmInterface.CalculateHash failed (" + file + ")");
            }
            return hash;
        }

        public void SetTempSessionKey(byte[] encryptedSessionKey)
        {
            // The session key passed in must be encrypted under this instance's encryption key
            // type and version.
            if (!NativeMethods.SsmSetTempSessionKey(nativeEncryptionKeyType, EncryptionKeyVersion, encryptedSessionKey, (uint)encryptedSessionKey.Length))
            {
                throw new UpdaterException("SsmInterface.SetTempSessionKey failed");
            }
        }

        public byte[] CreateNewTemporarySessionKey()
        {
            var encryptedSessionKey = new byte[MaxEncryptedSessionKeyLength];
            uint length = (uint)encryptedSessionKey.Length;
            if (!NativeMethods.SsmCreateTempSessionKey(nativeEncryptionKeyType, EncryptionKeyVersion, encryptedSessionKey, ref length))
            {
                throw new UpdaterException("SsmInterface.CreateNewTemporarySessionKey failed");
            }
            // Trims the 256-byte buffer to the reported length. For example, a reported length of
            // 48 leaves a 48-byte array.
            Array.Resize(ref encryptedSessionKey, (int)length);
            return encryptedSessionKey;
        }

        public void CreateNewSessionKey()
        {
            // Unlike the temporary session key, this call takes no key type or version.
            if (!NativeMethods.SsmCreateSessionKey())
            {
                throw new UpdaterException("SsmInterface.CreateNewSessionKey failed");
            }
        }

        public void StoreFile(string sourceFile, string destinationFile)
        {
            // The last argument, true, asks for encrypted storage. StoreFileUnencrypted passes
            // false and does not consult IsStoreFileUnencryptedSupported.
            if (!NativeMethods.SsmStoreFile(sourceFile, destinationFile, true))
            {
                throw new UpdaterException("SsmInterface.StoreFile failed (" + sourceFile + ")");
            }
        }

        public void StoreFileUnencrypted(string sourceFile, string destinationFile)
        {
            if (!NativeMethods.SsmStoreFile(sourceFile, destinationFile, false))
            {
                throw new UpdaterException("SsmInterface.StoreFileUnencrypted failed (" + sourceFile + ")");
            }
        }

        public void ReencryptFile(string sourceFile, string destinationFile)
        {
            if (!NativeMethods.SsmReencryptFile(sourceFile, destinationFile))
            {
                throw new UpdaterException("SsmInterface.ReencryptFile failed (" + sourceFile + ")");
            }
        }

        private static byte[] ReadFileSignature(string file)
        {
            // The signature is read as Base64 text from the Signature key of the Security section
            // in the file's metadata file.
            string signature = IniFile.FromFile(Utilities.CreateMetadataFileName(file))["Security"]["Signature"];
            try
            {
                return Convert.FromBase64String(signature);
            }
            catch (FormatException)
            {
                // Text that is not valid Base64 gives an empty signature instead of an exception,
                // so verification still goes ahead. Only FormatException is caught here.
                return new byte[0];
            }
        }

        private static uint ToNativeKeyType(KeyType keyType)
        {
            // EncryptionTelbezo maps to 2 and EncryptionOem to 4. Every other KeyType value falls
            // through to 1.
            switch (keyType)
            {
                case KeyType.EncryptionTelbezo:
                    return 2;
                case KeyType.EncryptionOem:
                    return 4;
                default:
                    return 1;
            }
        }
    }
}
