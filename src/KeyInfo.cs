/*
 * Immutable description of a key, made of its type, version and text, built from the native
 * SsmKeyInfo structure by FromNativeStruct.
 */
namespace Telbezo.Evdavia.Update
{
    public class KeyInfo
    {
        private readonly KeyType keyType;
        private readonly uint keyVersion;
        private readonly string description;

        public KeyInfo(KeyType keyType, uint keyVersion, string description)
        {
            this.keyType = keyType;
            this.keyVersion = keyVersion;
            this.description = description;
        }

        public KeyType KeyType
        {
            get { return keyType; }
        }

        public uint KeyVersion
        {
            get { return keyVersion; }
        }

        public string Description
        {
            get { return description; }
        }

        /// <summary>
        /// Maps native type codes 1, 2 and 4 to Signature, EncryptionTelbezo and EncryptionOem; any
        /// other code throws UpdaterException. The description bytes are decoded as UTF-16
        /// little-endian with trailing NUL characters removed, e.g. the bytes of "AB" followed by
        /// zero bytes yield "AB".
        /// </summary>
        internal static KeyInfo FromNativeStruct(OsInterface.NativeConstantsAndTypes.SsmKeyInfo nativeKeyInfo)
        {
            var type = KeyType.Signature;
            switch (nativeKeyInfo.KeyType)
            {
                case 1:
                    type = KeyType.Signature;
                    break;
                case 2:
                    type = KeyType.EncryptionTelbezo;
                    break;
                case 4:
                    type = KeyType.EncryptionOem;
                    break;
                default:
                    throw new UpdaterException("Unknown key type: " + nativeKeyInfo.KeyType);
            }
            string desc = System.Text.Encoding.Unicode.GetString(nativeKeyInfo.DescriptionBytes).TrimEnd('\0');
            return new KeyInfo(type, (uint)nativeKeyInfo.KeyVersion, desc);
        }
    }
}
