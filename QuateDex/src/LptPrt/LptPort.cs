/*
 * Opens a parallel port as the device LPTn through WinSys.CreateFileX and offers blocking write,
 * read and flush on the handle, reporting failures as LptException. Open and Close keep fOpen and
 * hPort in step, and the stored port number lets Open() and Flush reopen the same port.
 * LptException maps its own error codes to fixed messages and otherwise falls back to the Windows
 * error text.
 */
using System;

using QuateDex.Native;

namespace QuateDex.LptPrt
{
	[CLSCompliant(false)]
	public class LptException : WinSysException
	{
		public LptException()
		{
		}

		public LptException( string info )
			: base(info)
		{
		}

		public LptException( int error )
			: base(error)
		{
		}

		public LptException( LptErrorCode error )
			: this( (int) error )
		{
		}

		public LptException( int error, string info )
			: base(error, info)
		{
		}

		public LptException( LptErrorCode error, string info )
			: this( (int)error, info)
		{
		}

		/// <summary>
		/// Codes not in the switch use the WinSysException message built from the Windows error.
		/// </summary>
		public override string Message
		{
			get
			{
				uint c = this.ErrorCode;
				switch( c )
				{
					case unchecked((uint)LptErrorCode.ErrorAlreadyOpen):
						return "Error, LPT port is already open.";
					case unchecked((uint)LptErrorCode.ErrorInvalidPort):
						return "Error, invalid LPT port.";
					case unchecked((uint)LptErrorCode.ErrorPortNotOpen):
						return "Error, LPT port is not open.";
					case unchecked((uint)LptErrorCode.WarningNotAllWritten):
						return "Warning, not all bytes have been written to LPT port.";
				}

				return base.Message;
			}
		}

	}

	public class LptPort
	{
		private bool fOpen = false;

		private int iPort = -1;

		private IntPtr hPort = IntPtr.Zero;

		/// <summary>
		/// Leaves iPort at -1, so Open() throws ErrorInvalidPort until Open(int) supplies a port.
		/// </summary>
		public LptPort()
		{
		}

		public LptPort( int iPort )
			: this( iPort, true )
		{
		}

		public LptPort( int iPort, bool fOpen )
		{
			this.iPort = iPort;
			if( fOpen )
			{
				Open();
			}
		}

		~LptPort()
		{
			if( fOpen )
			{
				Close();
			}
		}

		public void Open()
		{
			Open( -1 );
		}

		/// <summary>
		/// A negative argument selects the stored port; zero, or a stored -1, is rejected. Example:
		/// Open(2) opens "LPT2" and stores 2 for later Open() calls.
		/// </summary>
		public void Open( int iPort )
		{
			if( fOpen )
			{
				throw new LptException( LptErrorCode.ErrorAlreadyOpen );
			}

			if( iPort < 0 )
			{
				iPort = this.iPort;
			}

			if( iPort <= 0 )
			{
				throw new LptException( LptErrorCode.ErrorInvalidPort );
			}

			IntPtr h;
			string n = "LPT" + iPort.ToString();
			h = WinSys.Instance.CreateFileX(
				n,
				WinSys.FileAccess.GENERIC_READ | WinSys.FileAccess.GENERIC_WRITE,
				0,
				IntPtr.Zero,
				(uint)WinSys.FileCreate.OPEN_EXISTING,
				0xA0000000,
				IntPtr.Zero
				);

			if( WinSys.InvalidHandleValue == h )
			{
				throw new LptException( "Failed to open port " + n +  "." );
			}

			hPort = h;

			fOpen = true;

			this.iPort = iPort;
		}

		public void Close()
		{
			if( fOpen )
			{
				WinSys.Instance.CloseHandleX( hPort );
				fOpen = false;
			}
		}

		public void Write( byte[] Data )
		{
			uint uiWritten;
			uint uiLen = (uint)Data.Length;

			if( !fOpen )
			{
				throw new LptException( LptErrorCode.ErrorPortNotOpen );
			}

			// A failed call throws; a short write throws WarningNotAllWritten even though some
			// bytes went out.
			if( !WinSys.Instance.WriteFile(hPort, Data, uiLen, out uiWritten, IntPtr.Zero) )
			{
				throw new LptException( "Filed to write to LPT port." );
			}

			if( uiLen != uiWritten )
			{
				throw new LptException( LptErrorCode.WarningNotAllWritten );
			}
		}

		public byte[] Read( int iLen )
		{
			uint iRead;
			byte[] cBuf = new byte[iLen];

			if( !fOpen )
			{
				throw new LptException( LptErrorCode.ErrorPortNotOpen );
			}

			if( !WinSys.Instance.ReadFile(hPort, cBuf, (uint)iLen, out iRead, IntPtr.Zero) )
			{
				throw new LptException();
			}

			// A short read returns a trimmed array: Read(8) with 3 bytes received yields a 3-byte
			// array.
			if( iLen != (int)iRead )
			{
				byte[] tmp = new byte[iRead];
				Array.Copy(cBuf, 0, tmp, 0, (int)iRead);
				cBuf = tmp;
			}

			return cBuf;
		}

		public void Flush()
		{
			if( !fOpen )
			{
				throw new LptException( LptErrorCode.ErrorPortNotOpen );
			}

			if( !WinSys.Instance.FlushFileBuffers(hPort) )
			{
				throw new LptException();
			}

			// Reopening uses the stored port number, so the handle changes after each successful
			// Flush.
			Close();
			Open();
		}
	}
}
