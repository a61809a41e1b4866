/*
 * Immutable holder for the six byte arrays needed to decrypt and check one block of data: the
 * encrypted data, its encrypted hash and that hash's signature, the encrypted session key with its
 * signature, and a signature over the data.
 */
namespace Telbezo.Evdavia.Update
{
    public class DecryptionUnit
    {
        private readonly byte[] encryptedData;
        private readonly byte[] encryptedHash;
        private readonly byte[] encryptedHashSignature;
        private readonly byte[] encryptedSessionKey;
        private readonly byte[] sessionKeySignature;
        private readonly byte[] dataSignature;

        /// <summary>
        /// Stores the array references as passed, without copying them or checking for null. Later
        /// changes to the caller's arrays therefore show through the getters.
        /// </summary>
        public DecryptionUnit(byte[] encryptedData, byte[] encryptedHash, byte[] encryptedHashSignature,
                              byte[] encryptedSessionKey, byte[] sessionKeySignature, byte[] dataSignature)
        {
            this.encryptedData = encryptedData;
            this.encryptedHash = encryptedHash;
            this.encryptedHashSignature = encryptedHashSignature;
            this.encryptedSessionKey = encryptedSessionKey;
            this.sessionKeySignature = sessionKeySignature;
            this.dataSignature = dataSignature;
        }

        public byte[] EncryptedData
        {
            get { return encryptedData; }
        }

        public byte[] EncryptedHash
        {
            get { return encryptedHash; }
        }

        public byte[] EncryptedHashSignature
        {
            get { return encryptedHashSignature; }
        }

        public byte[] EncryptedSessionKey
        {
            get { return encryptedSessionKey; }
        }

        public byte[] SessionKeySignature
        {
            get { return sessionKeySignature; }
        }

        public byte[] DataSignature
        {
            get { return dataSignature; }
        }
    }
}
