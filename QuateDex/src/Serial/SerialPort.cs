/*
 * Drives one Windows COM port through the WinSys native wrapper. Open obtains a handle, and one of
 * the Configure overloads writes speed, framing and handshake settings into the device control
 * block. The transmit, wait and check methods each install their own timeouts before calling
 * WriteFile or ReadFile. Every method after Open depends on comPortHandle, which also records
 * whether the port is open. Cached DTR and RTS levels are set by Open, Configure and the line
 * methods, and ChangeBaudrate writes them back so a speed change keeps the lines as last set. The
 * status-returning methods report failure through SerialPortStatus codes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using QuateDex.Native;

namespace QuateDex.Serial
{
	public class SerialPort
	{
		/// <summary>
		/// Shared WinSys instance through which every native call on this port is made.
		/// </summary>
		private WinSys sys = WinSys.Instance;

		/// <summary>
		/// COM port number given to the constructor and passed to OpenCommDeviceX.
		/// </summary>
		private short port;
		
		/// <summary>
		/// Divisor applied to every requested baud rate before it is written to the DCB; 1 leaves
		/// rates unchanged. It must not be zero, since the integer division would then throw
		/// DivideByZeroException.
		/// </summary>
		private int overspeed = 1;
		/// <summary>
		/// Last requested rate, stored undivided by overspeed and only after a Configure or
		/// ChangeBaudrate call succeeds.
		/// </summary>
		private int baudRate;
		/// <summary>
		/// InvalidHandleValue marks the port as closed; IsOpen tests for it and Close restores it
		/// after closing the handle.
		/// </summary>
		private IntPtr comPortHandle = WinSys.InvalidHandleValue;

		/// <summary>
		/// While false, its default, both SetTimeouts overloads add 60 ms to the read block
		/// timeout.
		/// </summary>
		private bool noTimeoutCheat;

		/// <summary>
		/// Cached DTR and RTS levels: the DTR and RTS getters return these rather than reading
		/// hardware, and ChangeBaudrate writes them back into the DCB.
		/// </summary>
		private bool currentDtr = true;
		private bool currentRts;
		private bool useCTS;
		
		public	SerialPort( short port )
		{
			this.port = port;
		}

		/// <summary>
		/// Releases the handle if the object is dropped while the port is still open.
		/// </summary>
		~SerialPort()
		{
			if( IsOpen ) Close();
		}

		/// <summary>
		/// Returns SPS_OPEN_PORT_ERROR without touching the handle when already open. Exceptions
		/// from opening or setting up the device become status codes: FileNotFoundException gives
		/// SPS_INVALID_COMPORT, UnauthorizedAccessException gives SPS_COMPORT_BUSY, and anything
		/// else gives SPS_UNEXPECTED_ERROR.
		/// </summary>
		public SerialPortStatus Open()
		{
			SerialPortStatus error = SerialPortStatus.SPS_UNEXPECTED_ERROR;

			if( IsOpen )
			{
				return SerialPortStatus.SPS_OPEN_PORT_ERROR;
			}

			try
			{
				comPortHandle = sys.OpenCommDeviceX(port);
				// Passes 512 for both queue sizes; if this throws after the handle was assigned,
				// the finally block closes the handle again.
				sys.SetupCommX(comPortHandle, 512, 512);

				// Cached line states start cleared for a fresh handle; a later Configure sets the
				// DTR cache to true.
				currentDtr = false;
				currentRts = false;

				error = SerialPortStatus.SPS_OK;
			}
			catch( WinSysException )
			{
				error = SerialPortStatus.SPS_UNEXPECTED_ERROR;
			}
			catch( FileNotFoundException )
			{
				error = SerialPortStatus.SPS_INVALID_COMPORT;
			}
			catch( UnauthorizedAccessException )
			{
				error = SerialPortStatus.SPS_COMPORT_BUSY;
			}
			catch
			{
				error = SerialPortStatus.SPS_UNEXPECTED_ERROR;
			}
			finally
			{
				// Closes only when a failure came after comPortHandle was assigned, so a failed
				// Open leaves the object closed and ready for another attempt.
				if( SerialPortStatus.SPS_OK != error && IsOpen ) Close();
			}
			
			return error;
		}

		public void Close()
		{
			if( IsOpen )
			{
				sys.CloseHandle(comPortHandle);
				comPortHandle = WinSys.InvalidHandleValue;
			}
		}

		/// <summary>
		/// Sets 8 data bits, no parity, one stop bit, binary mode and optional CTS output flow
		/// control, with DTR on and RTS off. The current DCB is read first, so fields not set here
		/// keep their driver values.
		/// </summary>
		public SerialPortStatus Configure( int BaudRate, bool UseCTS )
		{
			if( ! IsOpen )
			{
				return SerialPortStatus.SPS_OPEN_PORT_ERROR;
			}

			WinSys.DCB dcb = new WinSys.DCB();

			if( ! sys.GetCommState(comPortHandle, ref dcb) )
			{
				return SerialPortStatus.SPS_OPEN_PORT_ERROR;
			}

			// Integer division by overspeed: 115200 with Overspeed 2 writes 57600 to the DCB, and
			// 9600 with Overspeed 7 writes 1371.
			dcb.BaudRate = (uint)(BaudRate / overspeed);
			dcb.fBinary = true;
			dcb.fParity = false;

			dcb.fOutxCtsFlow = UseCTS;
			dcb.fOutxDsrFlow = false;
			// The driver holds DTR on and RTS off, and the caches are updated to match so the DTR
			// and RTS getters agree with the DCB.
			dcb.fDtrControl = WinSys.DtrControl.DTR_CONTROL_ENABLE;
			currentDtr = true;
			dcb.fDsrSensitivity = false;
			dcb.fTXContinueOnXoff = true;

			dcb.fOutX = false;
			dcb.fInX = false;
			dcb.fNull = false;

			dcb.fRtsControl = WinSys.RtsControl.RTS_CONTROL_DISABLE;
			currentRts = false;

			dcb.fAbortOnError = false;

			// 8N1
			dcb.ByteSize = 8;
			dcb.StopBits = WinSys.StopBit.ONESTOPBIT;
			dcb.Parity = WinSys.Parity.NOPARITY;

			if( ! sys.SetCommState(comPortHandle, dcb) )
			{
				return SerialPortStatus.SPS_OPEN_PORT_ERROR;
			}

			uint eventMask = 0;
			const uint EV_RXCHAR =	0x0001;  // Any Character received
			const uint EV_TXEMPTY =	0x0004;  // Transmit Queue Empty

			// The mask becomes 0x0005, enabling received-character and transmit-empty events on
			// the handle.
			eventMask = EV_TXEMPTY | EV_RXCHAR;

			if( ! sys.SetCommMask(comPortHandle, eventMask) )
			{
				return SerialPortStatus.SPS_OPEN_PORT_ERROR;
			}

			// These fields change only after every native call has succeeded; an earlier failure
			// can leave the new DCB applied while they keep their old values.
			baudRate = BaudRate;
			useCTS = UseCTS;

			return SerialPortStatus.SPS_OK;
		}

		/// <summary>
		/// Default overload: no CTS flow control, with parity checking enabled.
		/// </summary>
		public SerialPortStatus Configure( int BaudRate, byte DataBits, SerialPortParity Parity, SerialPortStopBits StopBits )
		{
			return Configure(BaudRate, DataBits, Parity, StopBits, false, true);
		}

		public SerialPortStatus Configure( int BaudRate, byte DataBits, SerialPortParity Parity, SerialPortStopBits StopBits, bool UseCTS)
		{
			return Configure(BaudRate, DataBits, Parity, StopBits, UseCTS, true);
		}

		/// <summary>
		/// Same sequence as the 8N1 overload, but with caller-chosen framing and an explicit
		/// parity-check switch.
		/// </summary>
		public SerialPortStatus Configure( int BaudRate, byte DataBits, SerialPortParity Parity, SerialPortStopBits StopBits, bool UseCTS, bool CheckParity )
		{
			if( !IsOpen )
			{
				return SerialPortStatus.SPS_OPEN_PORT_ERROR;
			}

			WinSys.DCB dcb = new WinSys.DCB();

			if( !sys.GetCommState(comPortHandle, ref dcb) )
			{
				return SerialPortStatus.SPS_OPEN_PORT_ERROR;
			}

			dcb.BaudRate = (uint)(BaudRate / overspeed);
			dcb.fBinary = true;
			dcb.fParity = CheckParity;

			dcb.fOutxCtsFlow = UseCTS;
			dcb.fOutxDsrFlow = false;

			dcb.fDtrControl = WinSys.DtrControl.DTR_CONTROL_ENABLE;
			currentDtr = true;

			dcb.fDsrSensitivity = false;
			dcb.fTXContinueOnXoff = true;

			dcb.fOutX = false;
			dcb.fInX = false;
			dcb.fNull = false;

			dcb.fRtsControl = WinSys.RtsControl.RTS_CONTROL_DISABLE;
			currentRts = false;

			dcb.fAbortOnError = false;

			dcb.ByteSize = DataBits;
			// Direct enum casts: SerialPortStopBits and SerialPortParity values must equal the
			// numeric values of WinSys.StopBit and WinSys.Parity.
			dcb.StopBits = (WinSys.StopBit)StopBits;
			dcb.Parity = (WinSys.Parity)Parity;

			if( !sys.SetCommState(comPortHandle, dcb) )
			{
				return SerialPortStatus.SPS_OPEN_PORT_ERROR;
			}

			uint eventMask = 0;
			const uint EV_RXCHAR = 0x0001;  // Any Character received
			const uint EV_TXEMPTY = 0x0004;  // Transmit Queue Empty

			eventMask = EV_TXEMPTY | EV_RXCHAR;

			if( !sys.SetCommMask(comPortHandle, eventMask) )
			{
				return SerialPortStatus.SPS_OPEN_PORT_ERROR;
			}

			baudRate = BaudRate;
			useCTS = UseCTS;

			return SerialPortStatus.SPS_OK;
		}

		/// <summary>
		/// Changes only the speed and keeps data format and flow control from the current DCB.
		/// </summary>
		public SerialPortStatus ChangeBaudrate( int BaudRate )
		{
			if( ! IsOpen )
			{
				return SerialPortStatus.SPS_OPEN_PORT_ERROR;
			}

			WinSys.DCB dcb = new WinSys.DCB();

			if( ! sys.GetCommState(comPortHandle, ref dcb) )
			{
				return SerialPortStatus.SPS_OPEN_PORT_ERROR;
			}

			// Writes the cached DTR and RTS levels back so the lines stay as last set by SetDTR,
			// ClearRTS and the like, instead of returning to the modes stored by Configure.
			dcb.fDtrControl = currentDtr ? WinSys.DtrControl.DTR_CONTROL_ENABLE : WinSys.DtrControl.DTR_CONTROL_DISABLE;
			dcb.fRtsControl = currentRts ? WinSys.RtsControl.RTS_CONTROL_ENABLE : WinSys.RtsControl.RTS_CONTROL_DISABLE;
			dcb.BaudRate = (uint)(BaudRate / overspeed);

			if( ! sys.SetCommState(comPortHandle, dcb) )
			{
				return SerialPortStatus.SPS_OPEN_PORT_ERROR;
			}

			uint eventMask = 0;
			const uint EV_RXCHAR =	0x0001;  // Any Character received
			const uint EV_TXEMPTY =	0x0004;  // Transmit Queue Empty

			eventMask = EV_TXEMPTY | EV_RXCHAR;

			if( ! sys.SetCommMask(comPortHandle, eventMask) )
			{
				return SerialPortStatus.SPS_OPEN_PORT_ERROR;
			}

			baudRate = BaudRate;

			return SerialPortStatus.SPS_OK;
		}

		/// <summary>
		/// Sets a read limit for the whole read with no per-byte part, plus write limits of 100 ms
		/// per byte and 2000 ms constant. Example: ReadTimeout 1000 gives a read limit of 1060 ms,
		/// and writing 10 bytes may take up to 100 * 10 + 2000 = 3000 ms.
		/// </summary>
		public SerialPortStatus SetTimeouts( int ReadTimeout )
		{
			WinSys.COMMTIMEOUTS to;

			to.ReadTotalTimeoutConstant = (uint)(ReadTimeout + (noTimeoutCheat?0:60));
			to.ReadIntervalTimeout =  0;
			to.ReadTotalTimeoutMultiplier = 0;
			to.WriteTotalTimeoutMultiplier = 100;
			to.WriteTotalTimeoutConstant = 2000;

			if( ! sys.SetCommTimeouts(comPortHandle, to) )
			{
				return SerialPortStatus.SPS_INVALID_COMPORT;
			}

			return SerialPortStatus.SPS_OK;
		}

		/// <summary>
		/// Splits a read limit into a constant part and a per-byte part, with CharacterTimeout also
		/// bounding the gap between bytes. Example: BlockTimeout 500 and CharacterTimeout 20 give a
		/// constant of 560 - 20 = 540 and 20 ms per byte, so 5 bytes may take 540 + 100 = 640 ms.
		/// </summary>
		public SerialPortStatus SetTimeouts ( int BlockTimeout, int CharacterTimeout )
		{
			BlockTimeout += (noTimeoutCheat?0:60);

			// Subtracting one character time makes a one-byte read's total equal BlockTimeout plus
			// 60. If CharacterTimeout is not smaller, the constant drops to 0 and only the
			// per-byte part bounds the read.
			if( BlockTimeout > CharacterTimeout )
				BlockTimeout = BlockTimeout - CharacterTimeout;
			else
				BlockTimeout = 0;

			WinSys.COMMTIMEOUTS to;
			
			to.ReadTotalTimeoutConstant = (uint)BlockTimeout;
			to.ReadIntervalTimeout =  (uint)CharacterTimeout;
			to.ReadTotalTimeoutMultiplier = (uint)CharacterTimeout;
			to.WriteTotalTimeoutMultiplier = 100;
			to.WriteTotalTimeoutConstant = 2000;

			if( ! sys.SetCommTimeouts(comPortHandle, to) )
			{
				return SerialPortStatus.SPS_INVALID_COMPORT;
			}

			return SerialPortStatus.SPS_OK;
		}

		public SerialPortStatus TransmitByte( byte value )
		{
			// Wraps the byte in a one-element array with offset 0, so TransmitBytes sends it
			// without copying.
			return TransmitBytes(new byte[] { value }, 0, 1 );
		}

		/// <summary>
		/// Installs a 1000 ms read limit and the fixed write limits, then writes count bytes
		/// starting at offset. A failed or short write is reported as SPS_TIMED_OUT.
		/// </summary>
		public SerialPortStatus TransmitBytes( byte[] array, int offset, int count )
		{
			if( ! IsOpen )
			{
				return SerialPortStatus.SPS_OPEN_PORT_ERROR;
			}

			SerialPortStatus error = SetTimeouts(1000);

			if( SerialPortStatus.SPS_OK != error )
			{
				return error;
			}

			byte[] data;
			uint  dataLength;

			// With offset 0 the caller's array is passed as it is, and WriteFile sends only its
			// first count bytes; otherwise the range is copied to a new array starting at index 0.
			if( 0 == offset )
			{
				data = array;
				dataLength = (uint)count;
			}
			else
			{
				data = new byte[count];
				dataLength = (uint)count;
				System.Array.Copy(array, offset, data, 0, count);
			}

			uint  written; 

			if( ! sys.WriteFile(comPortHandle, data, dataLength, out written, IntPtr.Zero) || written != dataLength )
			{
				return SerialPortStatus.SPS_TIMED_OUT;
			}

			return SerialPortStatus.SPS_OK;
		}

		/// <summary>
		/// Waits up to Timeout plus 60 ms for one byte; ch is 0 whenever the result is not SPS_OK.
		/// </summary>
		public SerialPortStatus WaitForByte(out byte ch, int Timeout)
		{
			if( ! IsOpen )
			{
				ch = 0;
				return SerialPortStatus.SPS_OPEN_PORT_ERROR;
			}

			SerialPortStatus error = SetTimeouts(Timeout);

			if( SerialPortStatus.SPS_OK != error )
			{
				ch = 0;
				return error;
			}

			uint	   comError;
			WinSys.COMSTAT comStat;

			byte[] dummy = new byte[1];

			// read (and discard) errors and read howmany bytes are ready
			if( ! sys.ClearCommError(comPortHandle, out comError, out comStat))
			{
				ch = 0;
				return SerialPortStatus.SPS_UNEXPECTED_ERROR;
			}

			uint len;

			// A successful ReadFile that returns 0 bytes is the timeout case, reported as
			// SPS_TIMED_OUT just like a failed read.
			if( !sys.ReadFile(comPortHandle, dummy, 1, out len, IntPtr.Zero) || (len != 1) )
			{
				ch = 0;
				return SerialPortStatus.SPS_TIMED_OUT;
			}

			ch = dummy[0];

			return SerialPortStatus.SPS_OK;
		}

		/// <summary>
		/// Reads exactly count bytes into buff at offset. When count exceeds 1, the first byte is
		/// awaited with BlockTimeout and the rest with CharacterTimeout for both values. Example:
		/// count 5, BlockTimeout 1000, CharacterTimeout 20: the first byte may take 1060 ms, then
		/// SetTimeouts(20, 20) gives a constant of 60 and 20 ms per byte, so the other 4 bytes have
		/// 60 + 80 = 140 ms.
		/// </summary>
		public SerialPortStatus WaitForBytes(byte[] buff, int offset, int count, int BlockTimeout, int CharacterTimeout)
		{
			if( count > 1 )
			{
				SerialPortStatus error = WaitForByte(out buff[offset], BlockTimeout);

				if( SerialPortStatus.SPS_OK != error )
				{
					return error;
				}

				offset += 1;
				count -= 1;
				BlockTimeout = CharacterTimeout;
			}

			if( ! IsOpen )
			{
				return SerialPortStatus.SPS_OPEN_PORT_ERROR;
			}

			SerialPortStatus r = SetTimeouts(BlockTimeout, CharacterTimeout);

			if( SerialPortStatus.SPS_OK != r )
			{
				return r;
			}

			uint	   comError;
			WinSys.COMSTAT comStat;

			// read (and discard) errors and read howmany bytes are ready
			if( ! sys.ClearCommError(comPortHandle, out comError, out comStat) )
			{
				return SerialPortStatus.SPS_UNEXPECTED_ERROR;
			}

			// One error bit is cleared so that it does not stop the read; after the read that bit
			// is not cleared and yields SPS_UNEXPECTED_ERROR.
			comError &= ~(uint)0x10;

			// Checked in the order overrun, parity, then any other bit; these errors arose before
			// this read, and returning here leaves buff unchanged from offset on.
			if( 0 != (comError & WinSys.CommError.CE_OVERRUN) )
			{
				return SerialPortStatus.SPS_DATA_OVERRUN;
			}
			
			if( 0 != (comError & WinSys.CommError.CE_RXPARITY) )
			{
				return SerialPortStatus.SPS_PARITY_ERROR;
			}
			
			if( 0 != comError )
			{
				return SerialPortStatus.SPS_UNEXPECTED_ERROR;
			}

			uint read;
			uint toRead = (uint)count;
			byte[] readBuff = new byte[toRead];

			// The ReadFile result is not checked, and the outcome is judged by read alone.
			// Received bytes are copied even when fewer than requested arrive, so buff holds
			// partial data on SPS_TIMED_OUT.
			sys.ReadFile(comPortHandle, readBuff, toRead, out read, IntPtr.Zero);
			Array.Copy(readBuff, 0, buff, offset, read);

			// Second check catches errors raised during the read; a parity error here is not
			// reported separately and yields SPS_UNEXPECTED_ERROR.
			if( ! sys.ClearCommError(comPortHandle, out comError, out comStat) )
			{
				return SerialPortStatus.SPS_UNEXPECTED_ERROR;
			}

			if( 0 != (comError & WinSys.CommError.CE_OVERRUN) )
			{
				return SerialPortStatus.SPS_DATA_OVERRUN;
			}
			
			if( 0 != comError )
			{
				return SerialPortStatus.SPS_UNEXPECTED_ERROR;
			}
			
			if( read != toRead )
			{
				return SerialPortStatus.SPS_TIMED_OUT;
			}

			return SerialPortStatus.SPS_OK;
		}

		/// <summary>
		/// Same steps as WaitForBytes, but a short read is not an error: count is set to the number
		/// of bytes stored, the first byte waited for included.
		/// </summary>
		public SerialPortStatus WaitForUnknownBytes(byte[] buff, int offset, ref int count, int BlockTimeout, int CharacterTimeout)
		{
			int stored = 0;

			if( count > 1 )
			{
				SerialPortStatus error = WaitForByte(out buff[offset], BlockTimeout);

				if( SerialPortStatus.SPS_OK != error )
				{
					return error;
				}

				offset += 1;
				count -= 1;
				stored = 1;
				BlockTimeout = CharacterTimeout;
			}

			if( ! IsOpen )
			{
				return SerialPortStatus.SPS_OPEN_PORT_ERROR;
			}

			SerialPortStatus error2 = SetTimeouts(BlockTimeout, CharacterTimeout);

			if( SerialPortStatus.SPS_OK != error2 )
			{
				return error2;
			}

			uint	   comError;
			WinSys.COMSTAT comStat;

			// read (and discard) errors and read howmany bytes are ready
			if( ! sys.ClearCommError(comPortHandle, out comError, out comStat) )
			{
				return SerialPortStatus.SPS_UNEXPECTED_ERROR;
			}

			comError &= ~(uint)0x10;
			
			if( 0 != (comError & WinSys.CommError.CE_OVERRUN) )
			{
				return SerialPortStatus.SPS_DATA_OVERRUN;
			}
			
			if( 0 != (comError & WinSys.CommError.CE_RXPARITY) )
			{
				return SerialPortStatus.SPS_PARITY_ERROR;
			}
			
			if( 0 != comError )
			{
				return SerialPortStatus.SPS_UNEXPECTED_ERROR;
			}

			uint read;
			uint toRead = (uint)count;
			byte[] readBuff = new byte[toRead];

			sys.ReadFile(comPortHandle, readBuff, toRead, out read, IntPtr.Zero);
			Array.Copy(readBuff, 0, buff, offset, read);

			if( ! sys.ClearCommError(comPortHandle, out comError, out comStat) )
			{
				return SerialPortStatus.SPS_UNEXPECTED_ERROR;
			}
			
			if( 0 != (comError & WinSys.CommError.CE_OVERRUN) )
			{
				return SerialPortStatus.SPS_DATA_OVERRUN;
			}
			
			if( 0 != comError )
			{
				return SerialPortStatus.SPS_UNEXPECTED_ERROR;
			}

			count = (int)read + stored;

			return SerialPortStatus.SPS_OK;
		}

		/// <summary>
		/// Discards incoming data until the line stays quiet. The first read waits for one byte;
		/// each byte received purges the input queue and switches to CharacterTimeout. The loop
		/// ends on the first read that returns nothing or fails, and native results are not
		/// reported.
		/// </summary>
		public void WaitForInBufferEmpty(int BlockTimeout, int CharacterTimeout)
		{
			uint read;
			bool res;

			byte[] readBuff = new byte[1];

			// Equal values give a 60 ms constant plus BlockTimeout per byte, so each one-byte read
			// waits up to BlockTimeout + 60 ms.
			SetTimeouts(BlockTimeout, BlockTimeout);

			do
			{
				ClearErrors();
				res = sys.ReadFile(comPortHandle, readBuff, 1, out read, IntPtr.Zero);
				
				if( res && read > 0)
				{
					PurgeIn();
					SetTimeouts(CharacterTimeout, CharacterTimeout);
				}
			} while( res && read > 0);

			ClearErrors();
		}

		/// <summary>
		/// Returns at once: SPS_OK with the next byte if one is already buffered, otherwise
		/// SPS_NO_CHAR.
		/// </summary>
		public SerialPortStatus CheckForByte(out byte ch)
		{
			if( ! IsOpen )
			{
				ch = 0;
				return SerialPortStatus.SPS_OPEN_PORT_ERROR;
			}

			WinSys.COMMTIMEOUTS to;

			// An interval of 0xFFFFFFFF with zero total timeouts makes ReadFile return immediately
			// with whatever bytes have already been received.
			to.ReadIntervalTimeout =  0xFFFFFFFF;
			to.ReadTotalTimeoutConstant = to.ReadTotalTimeoutMultiplier = 0;
			to.WriteTotalTimeoutMultiplier = 100;
			to.WriteTotalTimeoutConstant = 2000;

			if( ! sys.SetCommTimeouts(comPortHandle, to) )
			{
				ch = 0;
				return SerialPortStatus.SPS_INVALID_COMPORT;
			}

			uint tmp;
			WinSys.COMSTAT comStat;

			// how many bytes are ready
			if( ! sys.ClearCommError(comPortHandle, out tmp, out comStat) )
			{
				ch = 0;
				return SerialPortStatus.SPS_UNEXPECTED_ERROR;
			}

			byte[] dummy = new byte[1];

			uint read;

			if( ! sys.ReadFile(comPortHandle, dummy, 1, out read, IntPtr.Zero) || read != 1)
			{
				ch = 0;
				return SerialPortStatus.SPS_NO_CHAR;
			}

			ch = dummy[0];
			
			return SerialPortStatus.SPS_OK;
		}

		public void SetBreak()
		{
			sys.SetCommBreak(comPortHandle);
		}

		public void ClearBreak()
		{
			sys.ClearCommBreak(comPortHandle);
		}

		/// <summary>
		/// FlushFileBuffers on a comm handle blocks until buffered output has been transmitted.
		/// </summary>
		public void WaitForOutputBufferEmpty()
		{
			sys.FlushFileBuffers(comPortHandle);
		}

		/// <summary>
		/// Each line method updates its cache only when EscapeCommFunction reports success, so
		/// after a failed call RTS and DTR still report the previous level.
		/// </summary>
		public void ClearRTS()
		{
			if( sys.EscapeCommFunction(comPortHandle, 4) )
			{
				currentRts = false;
			}
		}

		public void SetRTS()
		{
			if( sys.EscapeCommFunction(comPortHandle, 3) )
			{
				currentRts = true;
			}
		}

		public void SetDTR()
		{
			if( sys.EscapeCommFunction(comPortHandle, 5) )
			{
				currentDtr = true;
			}
		}

		public void ClearDTR()
		{
			if( sys.EscapeCommFunction(comPortHandle, 6) )
			{
				currentDtr = false;
			}
		}

		/// <summary>
		/// The getter returns the cached level rather than reading hardware; the setter forwards to
		/// SetRTS or ClearRTS.
		/// </summary>
		public bool RTS
		{
			get
			{
				return currentRts;
			}

			set
			{
				if( value ) 
					SetRTS();
				else
					ClearRTS();
			}
		}

		public bool DTR
		{
			get
			{
				return currentDtr;
			}

			set
			{
				if( value )
					SetDTR();
				else
					ClearDTR();
			}
		}

		/// <summary>
		/// Reads the live modem status; a failed query yields false.
		/// </summary>
		public bool CTS
		{
			get
			{
				uint status;

				if( ! sys.GetCommModemStatus(comPortHandle, out status) ) 
					return false;

				return 0 != (status & WinSys.ModemStatus.MS_CTS_ON);
			}
		}

		public bool DSR
		{
			get
			{
				uint status;

				if( ! sys.GetCommModemStatus(comPortHandle, out status) ) 
					return false;

				return 0 != (status & WinSys.ModemStatus.MS_DSR_ON);
			}
		}

		/// <summary>
		/// Reads and discards pending line error flags and queue status.
		/// </summary>
		public void ClearErrors()
		{
			uint tmp;
			WinSys.COMSTAT cs;
			sys.ClearCommError(comPortHandle, out tmp, out cs);
		}

		/// <summary>
		/// Aborts pending operations and empties both queues; PurgeIn and PurgeOut do the same for
		/// one direction.
		/// </summary>
		public void Purge()
		{
			sys.PurgeComm(comPortHandle, WinSys.Purge.PURGE_TXABORT | WinSys.Purge.PURGE_RXABORT | WinSys.Purge.PURGE_TXCLEAR | WinSys.Purge.PURGE_RXCLEAR);
		}

		public void PurgeIn()
		{
			sys.PurgeComm(comPortHandle, WinSys.Purge.PURGE_RXABORT | WinSys.Purge.PURGE_RXCLEAR);
		}

		public void PurgeOut()
		{
			sys.PurgeComm(comPortHandle, WinSys.Purge.PURGE_TXABORT | WinSys.Purge.PURGE_TXCLEAR);
		}

		/// <summary>
		/// Blocks the calling thread; no port operation is involved.
		/// </summary>
		public void Wait( int msecs )
		{
			Thread.Sleep(msecs);
		}

		public short Port
		{
			get
			{
				return port;
			}
		}

		public bool IsOpen
		{
			get
			{
				return WinSys.InvalidHandleValue != comPortHandle;
			}
		}

		/// <summary>
		/// Takes effect at the next Configure or ChangeBaudrate; changing it does not reconfigure
		/// an open port.
		/// </summary>
		public int Overspeed
		{
			get
			{
				return overspeed;
			}

			set
			{
				overspeed = value;
			}
		}

		/// <summary>
		/// Rate requested by the last successful configuration, before division by Overspeed; 0
		/// until one succeeds.
		/// </summary>
		public int BaudRate
		{
			get
			{
				return baudRate;
			}
		}

	}
}
