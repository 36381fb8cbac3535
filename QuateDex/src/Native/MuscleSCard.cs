/*
 * Implements the SCard smart card layer for non-Windows systems by calling the pcsc-lite shared
 * library directly. Each public override converts managed arguments (string arrays, protocol
 * flags, card states) into native forms, calls the matching import, and converts the results back.
 * It returns the raw native status cast to SCardErrorCode. Length and protocol out-parameters
 * travel through small native cells created by MarshalIntAsUnixLpDword; each method allocates,
 * reads back and frees its cells within the same call. Check decides whether this layer can be
 * used at all, and the three Pci blocks held per instance supply the protocol control structures
 * that GetPCI hands to transmit calls.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Collections.Generic;
using QuateDex.Native.Marshaling;

namespace QuateDex.Native {
    /// <summary>
    /// The only per-instance state is the three protocol control blocks allocated by the field
    /// initializers below.
    /// </summary>
    internal class MuscleSCard : SCard {
        #region constants
        /// <summary>
        /// The library is loaded by file name on the first call to any import; if it cannot be
        /// found, that call throws DllNotFoundException, which Check relies on.
        /// </summary>
        private const String libFile = "libpcsclite.so.1";
        /// <summary>
        /// pcsc-lite exports plain C functions, so every import uses the C calling convention.
        /// </summary>
        private const CallingConvention callConv = CallingConvention.Cdecl;
        #endregion

        #region enums for Marshaling
        /// <summary>
        /// These are single-bit state values as pcsc-lite reports them. The enum is not marked as
        /// flags, and the conversion methods below match whole values only.
        /// </summary>
        public enum MuscleSCardCardState : int {
            SCARD_UNKNOWN = 0x0001,
            SCARD_ABSENT = 0x0002,
            SCARD_PRESENT = 0x0004,
            SCARD_SWALLOWED = 0x0008,
            SCARD_POWERED = 0x0010,
            SCARD_NEGOTIABLE = 0x0020,
            SCARD_SPECIFIC = 0x0040,
        }

        /// <summary>
        /// Native protocol bits; ANY combines T0 and T1 into 0x0003. RAW is the one bit that
        /// ToScard and ToMuscle translate to a different value.
        /// </summary>
        [FlagsAttribute]
        enum MuscleSCardProtocol : int {
            SCARD_PROTOCOL_UNDEFINED = 0x0000,
            SCARD_PROTOCOL_T0 = 0x0001,
            SCARD_PROTOCOL_T1 = 0x0002,
            SCARD_PROTOCOL_RAW = 0x0004,
            SCARD_PROTOCOL_T15 = 0x0008,
            SCARD_PROTOCOL_ANY = (SCARD_PROTOCOL_T0 | SCARD_PROTOCOL_T1),
        }
        #endregion

        #region imports
        [DllImport(libFile, EntryPoint = "SCardIsValidContext", CallingConvention = callConv, ExactSpelling = true)]
        protected static extern int _SCardIsValidContext(IntPtr hContext);

        /// <summary>
        /// Integer parameters marshalled as SysUInt become pointer-sized on the native side, the
        /// same width the Pci layout below uses for its words.
        /// </summary>
        [DllImport(libFile, EntryPoint = "SCardEstablishContext", CallingConvention = callConv, ExactSpelling = true)]
        private static extern int _SCardEstablishContext(
            [MarshalAs(UnmanagedType.SysUInt)] UInt32 dwScope,
            IntPtr pvReserved1,
            IntPtr pvReserved2,
            out IntPtr phContext);

        [DllImport(libFile, EntryPoint = "SCardReleaseContext", CallingConvention = callConv, ExactSpelling = true)]
        private static extern int _SCardReleaseContext(IntPtr hContext);

        [DllImport(libFile, EntryPoint = "SCardCancel", CallingConvention = callConv, ExactSpelling = true)]
        private static extern int _SCardCancel(IntPtr hContext);

        /// <summary>
        /// SCardListReaders calls this twice: once with a null reader buffer to learn the length,
        /// then with a buffer of that length.
        /// </summary>
        [DllImport(libFile, EntryPoint = "SCardListReaders", CallingConvention = callConv)]
        private static extern int _SCardListReaders(
            IntPtr hContext,
            [MarshalAs(UnmanagedType.LPArray)]byte[] mszGroups,
            [MarshalAs(UnmanagedType.LPArray)]byte[] mszReaders,
            IntPtr pcchReaders);

        //_SCardControl
        [DllImport(libFile, EntryPoint = "SCardControl", CallingConvention = callConv, ExactSpelling = true)]
        private static extern int _SCardControl(
            [In] IntPtr hCard,
            Int32 dwControlCode,
            [In] Byte[] lpInBuffer,
            Int32 nInBufferSize,
            [Out] Byte[] lpOutBuffer,
            Int32 nOutBufferSize,
            IntPtr lpBytesReturned);

        [DllImport(libFile, EntryPoint = "SCardGetAttrib", CallingConvention = callConv, ExactSpelling = true)]
        private static extern int _SCardGetAttrib(
            IntPtr hCard,
            [MarshalAs(UnmanagedType.SysUInt)] int dwAttrId,
            Byte[] pbAttr,
            IntPtr pcbAttrLen);

        [DllImport(libFile, EntryPoint = "SCardSetAttrib", CallingConvention = callConv, ExactSpelling = true)]
        private static extern int _SCardSetAttrib(
            IntPtr hCard,
            [MarshalAs(UnmanagedType.SysUInt)] int dwAttrId,
            Byte[] pbAttr,
            [MarshalAs(UnmanagedType.SysUInt)] int cbAttrLen);

        [DllImport(libFile, EntryPoint = "SCardStatus", CallingConvention = callConv)]
        private static extern int _SCardStatus(
            IntPtr hCard,
            [MarshalAs(UnmanagedType.LPArray)]Byte[] szReaderName,
            IntPtr pcchReaderLen,
            [MarshalAs(UnmanagedType.SysUInt)] out Int32 pdwState,
            [MarshalAs(UnmanagedType.SysUInt)] out Int32 pdwProtocol,
            Byte[] pbAtr,
            IntPtr pcbAtrLen);

        /// <summary>
        /// rgReaderStates is a raw pointer because the reader-state array is laid out natively by
        /// MarshalAsReaderStateLinux rather than by the default marshaller.
        /// </summary>
        [DllImport(libFile, EntryPoint = "SCardGetStatusChange", CallingConvention = callConv)]
        private static extern int _SCardGetStatusChange(
            IntPtr hContext,
            [MarshalAs(UnmanagedType.SysUInt)] int dwTimeout,
            IntPtr rgReaderStates,
            [MarshalAs(UnmanagedType.SysUInt)] int cReaders);

        [DllImport(libFile, CharSet = CharSet.Auto, EntryPoint = "SCardConnect", CallingConvention = callConv)]
        private static extern int _SCardConnect(
            IntPtr hContext,
            String szReader,
            [MarshalAs(UnmanagedType.SysUInt)] int dwShareMode,
            [MarshalAs(UnmanagedType.SysUInt)] int dwPreferredProtocols,
            out IntPtr phCard,
            IntPtr pdwActiveProtocol);

        [DllImport(libFile, EntryPoint = "SCardReconnect", CallingConvention = callConv, ExactSpelling = true)]
        private static extern int _SCardReconnect(
            IntPtr hCard,
            [MarshalAs(UnmanagedType.SysUInt)] int dwShareMode,
            [MarshalAs(UnmanagedType.SysUInt)] int dwPreferredProtocols,
            [MarshalAs(UnmanagedType.SysUInt)] int dwInitialization,
            IntPtr pdwActiveProtocol);

        [DllImport(libFile, EntryPoint = "SCardDisconnect", CallingConvention = callConv, ExactSpelling = true)]
        private static extern int _SCardDisconnect(
            IntPtr hCard,
            [MarshalAs(UnmanagedType.SysUInt)] int dwDisposition);

        [DllImport(libFile, EntryPoint = "SCardBeginTransaction", CallingConvention = callConv, ExactSpelling = true)]
        private static extern int _SCardBeginTransaction([In] IntPtr hCard);

        [DllImport(libFile, EntryPoint = "SCardEndTransaction", CallingConvention = callConv, ExactSpelling = true)]
        private static extern int _SCardEndTransaction(
            [In] IntPtr hCard,
            [MarshalAs(UnmanagedType.SysUInt)] int dwDisposition);

        [DllImport(libFile, EntryPoint = "SCardTransmit", CallingConvention = callConv, ExactSpelling = true)]
        private static extern int _SCardTransmit(
            IntPtr hCard,
            IntPtr pioSendPci,
            [In]Byte[] pbSendBuffer,
            [MarshalAs(UnmanagedType.SysUInt)] int cbSendLength,
            IntPtr pioRecvPci,
            [Out] Byte[] pbRecvBuffer,
            IntPtr pcbRecvLength);
        #endregion

        #region members
        /// <summary>
        /// Protocol control blocks for T0, T1 and RAW are allocated in native memory when the
        /// instance is created, and GetPCI returns them for transmit calls.
        /// </summary>
        private Pci pciT0 = new Pci(MuscleSCardProtocol.SCARD_PROTOCOL_T0);
        private Pci pciT1 = new Pci(MuscleSCardProtocol.SCARD_PROTOCOL_T1);
        private Pci pciRaw = new Pci(MuscleSCardProtocol.SCARD_PROTOCOL_RAW);

        /// <summary>
        /// UTF-8 is used both to encode group names and to decode reader names, so both directions
        /// agree.
        /// </summary>
        private static Encoding strEncoding {
            get { return Encoding.UTF8; }
        }
        #endregion

        #region constructors
        internal MuscleSCard() { }
        #endregion

        /// <summary>
        /// Returns false on any Windows platform without touching the library. Elsewhere it makes
        /// one call with a zero context only to force the library to load, and it ignores that
        /// call's status. It returns false only if loading or symbol lookup fails.
        /// </summary>
        internal static Boolean Check() {
            switch (Environment.OSVersion.Platform) {
                case System.PlatformID.Win32NT:
                case System.PlatformID.Win32S:
                case System.PlatformID.Win32Windows:
                case PlatformID.WinCE:
                    return false;
                default:
            try {
                        _SCardIsValidContext(IntPtr.Zero);
                        return true;
                    } catch (DllNotFoundException) { return false; }
                    catch (EntryPointNotFoundException) { return false; }
                    catch (MissingMethodException) { return false; }
            }
        }

        #region voodoo internal methods
        /// <summary>
        /// Builds a native multi-string: each entry as UTF-8 plus a zero byte, then one more zero.
        /// Example: {"A","B"} gives 41 00 42 00 00, and an empty array gives 00 00. Null stays
        /// null, so the native side receives no group list.
        /// </summary>
        private static Byte[] ToMultiStringBytes(String[] mszString) {
            if (mszString == null) return null;
            List<Byte> bytes = new List<byte>();
            foreach (String str in mszString) {
                Byte[] strbytes = strEncoding.GetBytes(str);
                bytes.AddRange(strbytes);
                bytes.Add(0x00);
            }
            // Without this, an empty array would produce a single zero byte instead of an empty
            // entry list followed by its terminator.
            if (bytes.Count == 0) bytes.Add(0x00);
            bytes.Add(0x00);
            return bytes.ToArray();
        }


        /// <summary>
        /// Splits a zero-separated byte buffer back into strings. It stops at the first zero that
        /// follows another zero or starts the buffer. Example: 41 00 42 00 00 58 gives {"A","B"},
        /// and the trailing 58 is never reached. A leading zero yields an empty array.
        /// </summary>
        private static String[] ToStringArray(Byte[] mszString) {
            if (mszString == null) return null;
            List<Byte> bytes = new List<Byte>();
            List<String> strs = new List<String>();
            foreach (Byte b in mszString) {
                if (b == 0x00) {
                    if (bytes.Count > 0) {
                        strs.Add(strEncoding.GetString(bytes.ToArray()));
                        bytes.Clear();
                        continue;
                    } else break;
                } else bytes.Add(b);
            }

            // Keeps a final entry that ran to the end of the buffer without a zero byte.
            if (bytes.Count > 0) strs.Add(strEncoding.GetString(bytes.ToArray()));
            return strs.ToArray();
        }

        /// <summary>
        /// All bits except RAW pass through by their numeric value; RAW is cleared and replaced
        /// with SCard's RAW bit. Example: T1|RAW (0x0006) becomes 0x0002 plus SCard's RAW value.
        /// </summary>
        private SCard.SCardProtocol ToScard(MuscleSCardProtocol prot) {
            int i = ((int)prot) & ~((int)MuscleSCardProtocol.SCARD_PROTOCOL_RAW);
            if ((prot & MuscleSCardProtocol.SCARD_PROTOCOL_RAW) != 0) i |= (int)SCardProtocol.SCARD_PROTOCOL_RAW;
            return (SCard.SCardProtocol)i;
        }

        /// <summary>
        /// Reverse of the mapping above: SCard's RAW bit becomes native 0x0004, and every other bit
        /// is kept as is.
        /// </summary>
        private MuscleSCardProtocol ToMuscle(SCard.SCardProtocol prot) {
            int i = ((int)prot) & ~((int)SCard.SCardProtocol.SCARD_PROTOCOL_RAW);
            if ((prot & SCard.SCardProtocol.SCARD_PROTOCOL_RAW) != 0) i |= (int)MuscleSCardProtocol.SCARD_PROTOCOL_RAW;
            return (MuscleSCardProtocol)i;
        }


        /// <summary>
        /// Matches the whole value, so a combination of state bits such as PRESENT|POWERED (0x0014)
        /// falls to the default and maps to SCARD_UNKNOWN.
        /// </summary>
        private SCard.SCardCardState ToScard(MuscleSCardCardState state) {
            switch (state) {
                default:
                case MuscleSCardCardState.SCARD_UNKNOWN:
                    return SCardCardState.SCARD_UNKNOWN;
                case MuscleSCardCardState.SCARD_ABSENT:
                    return SCardCardState.SCARD_ABSENT;
                case MuscleSCardCardState.SCARD_PRESENT:
                    return SCardCardState.SCARD_PRESENT;
                case MuscleSCardCardState.SCARD_SWALLOWED:
                    return SCardCardState.SCARD_SWALLOWED;
                case MuscleSCardCardState.SCARD_POWERED:
                    return SCardCardState.SCARD_POWERED;
                case MuscleSCardCardState.SCARD_NEGOTIABLE:
                    return SCardCardState.SCARD_NEGOTIABLE;
                case MuscleSCardCardState.SCARD_SPECIFIC:
                    return SCardCardState.SCARD_SPECIFIC;
            }
        }

        /// <summary>
        /// Same exact-value mapping in the other direction; unrecognised or combined values become
        /// SCARD_UNKNOWN.
        /// </summary>
        private MuscleSCardCardState ToMuscle(SCard.SCardCardState state) {
            switch (state) {
                case SCardCardState.SCARD_UNKNOWN:
                default:
                    return MuscleSCardCardState.SCARD_UNKNOWN;
                case SCardCardState.SCARD_ABSENT:
                    return MuscleSCardCardState.SCARD_ABSENT;
                case SCardCardState.SCARD_PRESENT:
                    return MuscleSCardCardState.SCARD_PRESENT;
                case SCardCardState.SCARD_SWALLOWED:
                    return MuscleSCardCardState.SCARD_SWALLOWED;
                case SCardCardState.SCARD_POWERED:
                    return MuscleSCardCardState.SCARD_POWERED;
                case SCardCardState.SCARD_NEGOTIABLE:
                    return MuscleSCardCardState.SCARD_NEGOTIABLE;
                case SCardCardState.SCARD_SPECIFIC:
                    return MuscleSCardCardState.SCARD_SPECIFIC;
            }
        }
        #endregion

        #region Interface Implementation
        /// <summary>
        /// The integer status from pcsc-lite is cast directly to SCardErrorCode, here and in the
        /// other wrappers, with no remapping of codes.
        /// </summary>
        public override SCardErrorCode SCardIsValidContext(IntPtr hContext) {
            return (SCardErrorCode)_SCardIsValidContext(hContext);
        }

        public override SCardErrorCode SCardEstablishContext(SCardScope dwScope, IntPtr pvReserved1, IntPtr pvReserved2, out IntPtr phContext) {
            return (SCardErrorCode)_SCardEstablishContext((uint)dwScope, pvReserved1, pvReserved2, out phContext);
        }

        public override SCardErrorCode SCardReleaseContext(IntPtr hContext) {
            return (SCardErrorCode)_SCardReleaseContext(hContext);
        }

        public override SCardErrorCode SCardCancel(IntPtr hContext) {
            return (SCardErrorCode)_SCardCancel(hContext);
        }

        /// <summary>
        /// Uses the two-call pattern: the first call, with a null reader buffer, stores the
        /// required byte count in the native cell, and the second fills a buffer of that size. If
        /// the first call fails, mszReaders is null. Otherwise the second call's status is
        /// returned, and the buffer is parsed whatever that status is.
        /// </summary>
        public override SCardErrorCode SCardListReaders(IntPtr hContext, String[] mszGroups, out String[] mszReaders) {
            Byte[] arGroups = ToMultiStringBytes(mszGroups);
            ICustomMarshaler marshaler = new MarshalIntAsUnixLpDword();
            // The cell starts at zero and serves as both the input capacity and the output length
            // for the native call.
            IntPtr ptrMsz = marshaler.MarshalManagedToNative(0);
            SCardErrorCode error = (SCardErrorCode)_SCardListReaders(hContext, arGroups, null, ptrMsz);

            if (error == SCardErrorCode.SCARD_S_SUCCESS) {
                Byte[] arMsz = new Byte[(Int32)marshaler.MarshalNativeToManaged(ptrMsz)];
                error = (SCardErrorCode)_SCardListReaders(hContext, arGroups, arMsz, ptrMsz);
                mszReaders = ToStringArray(arMsz);
            }
            else {
                mszReaders = null;
            }

            // Frees the native length cell on both the success and the failure paths.
            marshaler.CleanUpNativeData(ptrMsz);

            return error;
        }

        /// <summary>
        /// Both buffers must be non-null, since their lengths are passed as the native sizes. The
        /// returned byte count is read from the native cell whether or not the call succeeded.
        /// </summary>
        public override SCardErrorCode SCardControl(IntPtr hCard, Int32 dwControlCode, Byte[] lpInBuffer, Byte[] lpOutBuffer, out Int32 lpBytesReturned) {
            lpBytesReturned = 0;

            ICustomMarshaler marshaler = new MarshalIntAsUnixLpDword();
            IntPtr ptrReturn = marshaler.MarshalManagedToNative(0);

            SCardErrorCode error = (SCardErrorCode)_SCardControl(hCard, dwControlCode, lpInBuffer, lpInBuffer.Length, lpOutBuffer, lpOutBuffer.Length, ptrReturn);
            lpBytesReturned = (Int32)marshaler.MarshalNativeToManaged(ptrReturn);

            marshaler.CleanUpNativeData(ptrReturn);

            return error;
        }

        /// <summary>
        /// Two-call pattern like SCardListReaders: a null buffer first to get the size, then a
        /// buffer of that size. If the second call reports fewer bytes, the array is cut to that
        /// count. For example, a size query of 32 followed by a fill of 20 gives a 20-byte result.
        /// </summary>
        public override SCardErrorCode SCardGetAttrib(IntPtr hCard, SCardAttrib dwAttrId, out Byte[] pbAttr) {
            int byteCount = 0;
            ICustomMarshaler marshaler = new MarshalIntAsUnixLpDword();
            IntPtr ptr = marshaler.MarshalManagedToNative(0);

            //First, request byte array size..
            SCardErrorCode error = (SCardErrorCode)_SCardGetAttrib(hCard, (int)dwAttrId, null, ptr);

            if (error == SCardErrorCode.SCARD_S_SUCCESS) {   //..then request actual values
                int size = (Int32)marshaler.MarshalNativeToManaged(ptr);
                pbAttr = new Byte[size];
                error = (SCardErrorCode)_SCardGetAttrib(hCard, (int)dwAttrId, pbAttr, ptr);
                byteCount = (Int32)marshaler.MarshalNativeToManaged(ptr);

                if (byteCount != pbAttr.Length) {
                    byte[] buffer = new Byte[byteCount];
                    System.Array.Copy(pbAttr, 0, buffer, 0, byteCount);
                    pbAttr = buffer;
                }
            }
            else {
                pbAttr = null;
            }



            marshaler.CleanUpNativeData(ptr);
            return error;
        }

        public override SCardErrorCode SCardSetAttrib(IntPtr hCard, SCardAttrib dwAttrId, Byte[] pbAttr) {
            // A null attribute buffer is sent with length zero.
            return (SCardErrorCode)_SCardSetAttrib(hCard, (int)dwAttrId, pbAttr, (pbAttr == null) ? 0 : pbAttr.Length);
        }

        /// <summary>
        /// Uses fixed buffers of 512 bytes for the reader name and 64 for the ATR. Their sizes go
        /// in through native cells and come back as the lengths actually written.
        /// </summary>
        public override SCardErrorCode SCardStatus(IntPtr hCard, out String[] szReaderName, out SCardCardState pdwState, out SCardProtocol pdwProtocol, out Byte[] pbAtr) {
            int i_protocol;
            int i_state;

            Byte[] readerName = new Byte[512];
            int readerNameLen = 512;
            Byte[] pbAttr = new Byte[64];
            int pbAttrLen = 64;

            ICustomMarshaler marshalAttrLen = new MarshalIntAsUnixLpDword();
            IntPtr ptrAttrLen = marshalAttrLen.MarshalManagedToNative(pbAttrLen);

            ICustomMarshaler marshalrNameLen = new MarshalIntAsUnixLpDword();
            IntPtr ptrrNameLen = marshalrNameLen.MarshalManagedToNative(readerNameLen);

            SCardErrorCode error = (SCardErrorCode)_SCardStatus(hCard, readerName, ptrrNameLen, out i_state, out i_protocol, pbAttr, ptrAttrLen);

            readerNameLen = (Int32)marshalrNameLen.MarshalNativeToManaged(ptrrNameLen);

            // The name buffer is cut to the reported length before splitting, so stale bytes past
            // it are never parsed; a reported length of 9 keeps bytes 0 to 8.
            if (readerNameLen < readerName.Length) {
                Byte[] temp = new Byte[readerNameLen];
                Array.Copy(readerName, temp, temp.Length);
                readerName = temp;
            }

            szReaderName = ToStringArray(readerName);
            // The ATR copy is sized from the returned length, so unused bytes of the 64-byte
            // buffer are dropped.
            pbAtr = new Byte[(Int32)marshalAttrLen.MarshalNativeToManaged(ptrAttrLen)];

            // Both lengths have been read by this point, so the native cells can be freed; the
            // copy below uses only managed arrays.
            marshalAttrLen.CleanUpNativeData(ptrAttrLen);
            marshalrNameLen.CleanUpNativeData(ptrrNameLen);

            Array.Copy(pbAttr, 0, pbAtr, 0, pbAtr.Length);
            // The conversions run after the call whatever its status, so every out value is
            // assigned.
            pdwProtocol = ToScard((MuscleSCardProtocol)i_protocol);
            pdwState = ToScard((MuscleSCardCardState)i_state);

            return error;
        }

        public override SCardErrorCode SCardGetStatusChange(IntPtr hContext, Int32 dwTimeout, SCARD_READERSTATE[] rgReaderStates) {
            // For linux the rgReaderStates have to inline instantiated!                                        
            ZCCustomMarshaler marshaler = MarshalAsReaderStateLinux.GetZCInstance("");
            // The caller's reader-state array is laid out in one native block for the call.
            IntPtr ptrReaders = marshaler.MarshalManagedToNative(rgReaderStates);

            SCardErrorCode error = (SCardErrorCode)_SCardGetStatusChange(hContext, dwTimeout, ptrReaders, rgReaderStates.Length);

            // Passing the array through a local object reference lets the marshaler write the
            // call's results back to the caller; the native block is freed only afterwards.
            object states = rgReaderStates;
            marshaler.MarshalNativeToManaged(ptrReaders, ref states);
            marshaler.CleanUpNativeData(ptrReaders);

            return error;
        }

        /// <summary>
        /// Preferred protocols are converted to native bits first. The active protocol is read from
        /// a native cell that starts at zero, so if nothing is written there the result is protocol
        /// value zero.
        /// </summary>
        public override SCardErrorCode SCardConnect(IntPtr hContext, String szReader, SCardShare dwShareMode, SCardProtocol dwPreferredProtocols, out IntPtr phCard, out SCardProtocol pdwActiveProtocol) {
            SCardErrorCode error;
            MuscleSCardProtocol prot = ToMuscle(dwPreferredProtocols);

            ICustomMarshaler marshaler = new MarshalIntAsUnixLpDword();
            IntPtr ptr = marshaler.MarshalManagedToNative(0);

            error = (SCardErrorCode)_SCardConnect(hContext, szReader, (int)dwShareMode, (int)prot, out phCard, ptr);

            pdwActiveProtocol = ToScard((MuscleSCardProtocol)(Int32)marshaler.MarshalNativeToManaged(ptr));

            marshaler.CleanUpNativeData(ptr);
            return error;
        }

        public override SCardErrorCode SCardReconnect(
            IntPtr hCard,
            SCardShare dwShareMode,
            SCardProtocol dwPreferredProtocols,
            SCardDisposition dwInitialization,
            out SCardProtocol pdwActiveProtocol) {
            // Same protocol and cell handling as SCardConnect; dwInitialization is passed as its
            // integer value.
            SCardErrorCode error;
            MuscleSCardProtocol prot = ToMuscle(dwPreferredProtocols);
            ICustomMarshaler marshaler = new MarshalIntAsUnixLpDword();
            IntPtr ptr = marshaler.MarshalManagedToNative(0);

            error = (SCardErrorCode)_SCardReconnect(hCard, (int)dwShareMode, (int)prot, (int)dwInitialization, ptr);
            pdwActiveProtocol = ToScard((MuscleSCardProtocol)(Int32)marshaler.MarshalNativeToManaged(ptr));

            marshaler.CleanUpNativeData(ptr);

            return error;
        }

        public override SCardErrorCode SCardDisconnect(IntPtr hCard, SCardDisposition dwDisposition) {
            return (SCardErrorCode)_SCardDisconnect(hCard, (int)dwDisposition);
        }

        public override SCardErrorCode SCardBeginTransaction(IntPtr hCard) {
            return (SCardErrorCode)_SCardBeginTransaction(hCard);
        }

        public override SCardErrorCode SCardEndTransaction(IntPtr hCard, SCardDisposition dwDisposition) {
            return (SCardErrorCode)_SCardEndTransaction(hCard, (int)dwDisposition);
        }

        /// <summary>
        /// pcbRecvLength starts as the receive buffer's full length and is passed in as the
        /// capacity. Afterwards it holds the byte count the library reports.
        /// </summary>
        public override SCardErrorCode SCardTransmit(IntPtr hCard, IntPtr pioSendPci, byte[] pbSendBuffer, IntPtr pioRecvPci, Byte[] pbRecvBuffer, out Int32 pcbRecvLength) {
            Pci vPciRecv = null;

            pcbRecvLength = pbRecvBuffer.Length;

            // When no receive PCI is given, a temporary copy of the send PCI serves as the receive
            // PCI and is freed right after the call.
            if (pioRecvPci == IntPtr.Zero) {
                vPciRecv = new Pci(pioSendPci);
                pioRecvPci = vPciRecv.Ptr;
            }

            ICustomMarshaler marshaler = new MarshalIntAsUnixLpDword();
            IntPtr ptr = marshaler.MarshalManagedToNative(pcbRecvLength);

            // The send length is always the whole send array, and the receive buffer must be
            // non-null since its length was read above.
            Int32 rv = _SCardTransmit(hCard, pioSendPci, pbSendBuffer, pbSendBuffer.Length, pioRecvPci, pbRecvBuffer, ptr);

            if (vPciRecv != null) vPciRecv.Dispose();

            pcbRecvLength = (Int32)marshaler.MarshalNativeToManaged(ptr);

            marshaler.CleanUpNativeData(ptr);

            return (SCardErrorCode)rv;
        }


        /// <summary>
        /// Only the three single protocols match. A combined value such as T0|T1, an undefined
        /// protocol, or any exception while reading the blocks returns a zero pointer.
        /// </summary>
        protected override IntPtr GetPCI(SCardProtocol prot) {
            try {
                switch (prot) {
                    case SCardProtocol.SCARD_PROTOCOL_T0:
                        return pciT0.Ptr;
                    case SCardProtocol.SCARD_PROTOCOL_T1:
                        return pciT1.Ptr;
                    case SCardProtocol.SCARD_PROTOCOL_RAW:
                        return pciRaw.Ptr;
                    default:
                        return IntPtr.Zero;
                }

            } catch (Exception) {
                return IntPtr.Zero;
            }
        }




        [DllImport(libFile, CharSet = CharSet.Auto, CallingConvention = callConv, EntryPoint =
"pcsc_stringify_error")]
        private static extern IntPtr _pcsc_stringify_error(
            [MarshalAs(UnmanagedType.SysUInt)] int pcscError);

        public override string GetErrorMessage(SCardErrorCode error)
        {
            // The returned pointer is read into a managed string and is not freed here.
            IntPtr ptr = _pcsc_stringify_error((int)error);
            return Marshal.PtrToStringAuto(ptr);
        }
        #endregion

        #region private classes
        /// <summary>
        /// Owns one native protocol control block of two pointer-sized words: the protocol number,
        /// then the block's total length.
        /// </summary>
        private class Pci : IDisposable {
            IntPtr syspci;

            public Pci(MuscleSCardProtocol protocol) {
                if (IntPtr.Size > 4) //64 bit system
                {
                    // On 64-bit each word is 8 bytes, so the block is 16 bytes and its length word
                    // holds 16; T1, for example, is written as 2, 16.
                    syspci = Marshaling.Heap.GlobalHeap.Alloc((uint)16);
                    long[] buffer = new long[2];
                    buffer[0] = (int)protocol;
                    buffer[1] = 16;
                    Marshal.Copy(buffer, 0, syspci, 2);  //2 - dwProtocol, dwPciLength
                }
                else //32 bit system
                {
                    // On 32-bit the words are 4 bytes, giving 8 bytes in total with a length word
                    // of 8.
                    syspci = Marshaling.Heap.GlobalHeap.Alloc((uint)8);
                    int[] buffer = new int[2];
                    buffer[0] = (int)protocol;
                    buffer[1] = 8;
                    Marshal.Copy(buffer, 0, syspci, 2); //2 - dwProtocol, dwPciLength
                }
            }

            /// <summary>
            /// Copies an existing block of the size for this process's bitness into newly allocated
            /// memory, so the copy can be freed independently of the source.
            /// </summary>
            public Pci(IntPtr pciPtr) {
                byte[] buffer;
                if (IntPtr.Size > 4) {
                    buffer = new byte[16];
                }
                else {
                    buffer = new byte[8];
                }

                Marshal.Copy(pciPtr, buffer, 0, buffer.Length);
                syspci = Marshaling.Heap.GlobalHeap.Alloc((uint)buffer.Length);
                Marshal.Copy(buffer, 0, syspci, buffer.Length);
            }

            public IntPtr Ptr {
                get { return syspci; }
            }

            #region IDisposable Member

            /// <summary>
            /// Freeing resets the pointer to zero, so a second Dispose does nothing; the lock keeps
            /// two threads from freeing the same block.
            /// </summary>
            public void Dispose() {
                lock (this) {
                    if (IntPtr.Zero != syspci) {
                        Marshal.FreeHGlobal(syspci);
                        syspci = IntPtr.Zero;
                    }
                }
            }

            #endregion
        }
        #endregion //private classes
    }

}
