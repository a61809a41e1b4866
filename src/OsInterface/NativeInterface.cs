using System;
using System.Diagnostics;    // For Trace class
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;


namespace Telbezo.Evdavia.Update.OsInterface
{
    /// <summary>
    /// Progress callback of the TELBEZOUpdate flash functions (state is one of the UpdateState constants)
    /// </summary>
    internal delegate int ProgressCallback(uint state, uint progress);

    /// <summary>
    /// Constants and struct used to call native code pinvoke
    /// </summary>
    static class NativeConstantsAndTypes
    {
        // Constants for TELBEZOUpdate API within the EvdaviaOsCore.dll

        /// <summary>
        /// Constants for TELBEZOUpdate::TelbezoUpdateProgressEvent
        /// </summary>
        internal const UInt32 UpdateStateUnknown = 0;
        /// <summary>
        /// These values arrive as the state argument of ProgressCallback and have to match the
        /// numbers the native progress event sends.
        /// </summary>
        internal const UInt32 UpdateStateReadVerify = 1;
        internal const UInt32 UpdateStateFlashErase = 2;
        internal const UInt32 UpdateStateSectionInfo = 3;
        internal const UInt32 UpdateStateFlashWrite = 4;

        /// <summary>
        /// Length of the key description within SsmKeyInfo
        /// </summary>
        internal const int KeyInfoTextLength = 34;

       

        /// <summary>
        /// Structure for TELBEZOUpdate::SignatureGetKeyInfo
        /// </summary>
        internal struct SsmKeyInfo
        {
            /// <summary>
            /// The order and sizes of the fields define the native layout; reordering or resizing
            /// them breaks marshalling.
            /// </summary>
            public Int16 KeyType;
            public Int16 KeyVersion;
            // Key description is a UTF-16LE encoded text
            // held in a byte sequence of KeyInfoTextLength bytes
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = KeyInfoTextLength)]
            public Byte[] DescriptionBytes;
        }
    }
}
