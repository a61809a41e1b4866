/*
 * Verifies and decrypts signed, encrypted data units through SsmInterface. The constructor checks
 * the requested key type and, for OEM keys, that the device's OEM id matches. It then opens the
 * SsmInterface that every later Decrypt call uses. Decrypt stages the payload in a fresh temporary
 * folder and checks the hash signature, the hash and the session key signature. It then loads the
 * session key, lets the module produce an output file, checks the signature of the result, and
 * deletes the folder whether it succeeds or throws. Dispose releases the SsmInterface, after which
 * Decrypt throws.
 */
using System;
using System.Globalization;
using System.IO;
using Telbezo.Evdavia.Update.OsInterface;
using System.Diagnostics.CodeAnalysis;


namespace Telbezo.Evdavia.Update
{
    public class DataDecrypter : IDisposable
    {
        #region Fields

        /// <summary>
        /// Set once by Dispose. Decrypt checks it before it touches ssmInterface.
        /// </summary>
        private bool disposed; // = false 
        private SsmInterface ssmInterface;
        #endregion
        #region Constructor

        [SuppressMessage("Microsoft.Performance", "CA1806:DoNotIgnoreMethodResults")]
        public DataDecrypter(
          uint oemIdentifier,
          uint signatureKeyVersion,
          KeyType encryptionKeyType,
          uint encryptionKeyVersion)
        {
            disposed = false;
            // A signature key cannot be used as the decryption key, so it is refused before any
            // SsmInterface is created.
            if (encryptionKeyType == KeyType.Signature)
            {
                throw new UpdaterException("EncryptionKeyType cannot be of type Signature");
            }
            if (encryptionKeyType == KeyType.EncryptionOem)
            {
                UInt32 scriptOemId = SsmInterface.ReadOemId(); // Checks if current device oemIdentifier matches the encrypted OEM identifier.
                // Only EncryptionOem requires this match. For example, data for OEM 7 on a device
                // reporting 3 aborts with both ids in the message.
                if (oemIdentifier != scriptOemId)
                {
                    throw new UpdaterException(String.Format(CultureInfo.InvariantCulture, "Wrong OEM ID. Script: {0}, Installed: {1}", oemIdentifier, scriptOemId));
                }
            }

            // This is created last, so a rejected key type or OEM id leaves nothing to dispose.
            ssmInterface = new SsmInterface(encryptionKeyType, signatureKeyVersion, encryptionKeyVersion);

        }
        
        #endregion
        #region IDisposable Member

        public void Dispose()
        {
            Dispose(true);
        }


        /// <summary>
        /// The disposed guard makes repeated Dispose calls release the SsmInterface only once.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }
            if (disposing)
            {
                //Free managed resources
                if (ssmInterface != null)
                {
                    ssmInterface.Dispose();
                    ssmInterface = null;
                }
            }

            disposed = true;
        }
        #endregion
        #region Methods

        public byte[] Decrypt(DecryptionUnit decryptionUnit)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("Script installer");
            }

            // Each call works in its own GUID-named subfolder of the script temp path, so separate
            // calls never share staging files.
            string decryptionUnitSourcePath = Path.Combine(Constants.WellKnownPaths.ScriptTempPath, Guid.NewGuid().ToString());
            string decryptionUnitRawDataFilename = Path.Combine(decryptionUnitSourcePath, "RawData.bin");
            string decryptionUnitEncryptedDataFilename = Path.Combine(decryptionUnitSourcePath, "EncryptedData.bin");

            try
            {
                Directory.CreateDirectory(decryptionUnitSourcePath);


                // The payload has to be on disk because VerifyHash and StoreFile take file paths
                // rather than byte arrays. FileMode.Create overwrites any existing file.
                using (FileStream rawFile = File.Open(decryptionUnitRawDataFilename, FileMode.Create, FileAccess.ReadWrite))
                {
                    rawFile.Write(decryptionUnit.EncryptedData, 0, decryptionUnit.EncryptedData.Length);
                }

                // Check hash signature
                if (!ssmInterface.VerifySignature(decryptionUnit.EncryptedHash, decryptionUnit.EncryptedHashSignature))
                {
                    throw new UpdaterException("Signature of hash is wrong");
                }


                // Check decryption unit data
                if (!ssmInterface.VerifyHash(decryptionUnitRawDataFilename, 0, (UInt32)(new FileInfo(decryptionUnitRawDataFilename).Length), decryptionUnit.EncryptedHash))
                {
                    // This is reached only after the hash signature has passed. The hash is
                    // computed over the whole raw file, from offset 0 to its length on disk.
                    throw new UpdaterException("Hash is wrong");
                }


                // Check session key signature
                if (!ssmInterface.VerifySignature(decryptionUnit.EncryptedSessionKey, decryptionUnit.SessionKeySignature))
                {
                    // Failing here stops before SetTempSessionKey, so a session key whose
                    // signature did not verify is never loaded.
                    throw new UpdaterException("Signature of session key was wrong");
                }

                // Set temporary session key
                ssmInterface.SetTempSessionKey(decryptionUnit.EncryptedSessionKey);

                // Decode decryption unit
                ssmInterface.StoreFile(decryptionUnitRawDataFilename, decryptionUnitEncryptedDataFilename);

                // StoreFile writes its result to the file named EncryptedData.bin. That file, not
                // the raw input, is read back below as the returned bytes.
                byte[] decryptedData;

                using (FileStream encryptedDataFile = File.Open(decryptionUnitEncryptedDataFilename, FileMode.Open, FileAccess.Read))
                {
                    // The buffer is sized to the full length of the output file.
                    decryptedData = new byte[encryptedDataFile.Length];
                    encryptedDataFile.Read(decryptedData, 0, decryptedData.Length);
                }

                // The last signature check covers the output bytes themselves, so output that does
                // not match DataSignature is rejected even after all earlier checks passed.
                if (!ssmInterface.VerifySignature(decryptedData, decryptionUnit.DataSignature))
                {
                    throw new UpdaterException("Signature is wrong");
                }

                return decryptedData;
            }
            finally
            {
                // Clean up temp folder for the rawDataFile
                if (Directory.Exists(decryptionUnitSourcePath))
                {
                    // This runs on success and after any failed check. The Exists test covers a
                    // failure before the folder was created.
                    Utilities.DeleteDirectory(decryptionUnitSourcePath);
                }
            }

        }

        #endregion
    }
}
