/*
 * Translates file-system operations into card file commands and decodes their replies. Each method
 * sends one command through the card service (FindFiles sends a count request plus one per entry)
 * and passes the reply to CheckStatus. CheckStatus reads the first byte as a status code and
 * throws BasicCardFileIOException for anything but success; returned values start at offset 1.
 * Names are encoded and decoded with NamespaceCharset, which starts as ISO-8859-1.
 * BasicCardFileLockInfo unpacks the lock-state reply into read, write and custom lock flags and
 * key numbers.
 */
using System;
using System.Text;

namespace BasicCard.BasicCards.FileSys
{
	[CLSCompliant(true)]
	[Serializable]
	public class BasicCardFileLockInfo
	{
		private bool readLock;
		private bool writeLock;
		private bool customLockSet;
		private bool customLockState;
		private int[] readKeys;
		private int[] writeKeys;
        /// <summary>
        /// Layout of the at least 7 bytes: byte 0 is the read lock state, byte 1 the write lock
        /// state, byte 2 the custom lock state, bytes 3 and 4 the read keys, bytes 5 and 6 the
        /// write keys. Any value outside the listed cases raises feUnexpectedError.
        /// </summary>
        internal BasicCardFileLockInfo(byte[] lockInfoBytes)
        {
            if (lockInfoBytes.Length < 7)
            {
                throw new BasicCardFileIOException(BasicCardFileError.feUnexpectedError);
            }

            // State 1 holds one key, 2 holds two, 3 is locked with no key list (ReadKeys null),
            // and 0 is unlocked.
            switch (lockInfoBytes[0])
            {
                case 1:
                    this.readLock = true;
                    this.readKeys = new int[1];
                    // Masking gives key numbers 0 to 255.
                    this.readKeys[0] = lockInfoBytes[3] & 0xFF;
                    break;
                case 2:
                    this.readLock = true;
                    this.readKeys = new int[2];
                    this.readKeys[0] = lockInfoBytes[3] & 0xFF;
                    this.readKeys[1] = lockInfoBytes[4] & 0xFF;
                    break;
                case 3:
                    this.readLock = true;
                    this.readKeys = null;
                    break;
                case 0:
                    this.readLock = false;
                    this.readKeys = null;
                    break;
                default:
                    throw new BasicCardFileIOException(BasicCardFileError.feUnexpectedError);

            }

            // Same encoding as the read state, with keys taken from bytes 5 and 6.
            switch (lockInfoBytes[1])
            {
                case 1:
                    this.writeLock    = true;
                    this.writeKeys    = new int[ 1 ];
                    this.writeKeys[0] = lockInfoBytes[ 5 ] & 0xFF;
                    break;
                case 2:
                    this.writeLock    = true;
                    this.writeKeys    = new int[ 2 ];
                    this.writeKeys[0] = lockInfoBytes[ 5 ] & 0xFF;
                    this.writeKeys[1] = lockInfoBytes[ 6 ] & 0xFF;
                    break;
                case 3:
                    this.writeLock    = true;
                    this.writeKeys    = null;
                    break;
                case 0:
                    this.writeLock    = false;
                    this.writeKeys    = null;
                    break;
                default:
                    throw new BasicCardFileIOException(BasicCardFileError.feUnexpectedError);
            }

            // 0 means no custom lock; 1 and 2 both mark it set, with CustomLockState false for 1
            // and true for 2.
            switch (lockInfoBytes[2])
            {
                case 1:
                    this.customLockSet = true;
                    this.customLockState = false;
                break;
                case 2:
                    this.customLockSet = true;
                    this.customLockState = true;
                break;
                case 0:
                    this.customLockSet = false;
                    this.customLockState = false;
                break;
                default:
                    throw new BasicCardFileIOException(BasicCardFileError.feUnexpectedError);
            }
        }
		public bool IsReadLocked
		{
			get
			{
				return readLock;
			}
		}
		public int[] ReadKeys
		{
			get
			{
				return readKeys;
			}
		}
		public bool IsWriteLocked
		{
			get
			{
				return writeLock;
			}
		}
		public int[] WriteKeys
		{
			get
			{
				return writeKeys;
			}
		}
		public bool IsCustomLocked
		{
			get
			{
				return customLockSet;
			}
		}
		public bool CustomLockState
		{
			get
			{
				return customLockState;
			}
		}
	}
	[CLSCompliant(true)]
	public class BasicCardFileIO
	{		
        public BasicCardFileIO(AbstractBasicCardService service)
		{
            namespaceCharset = "iso-8859-1";
            this.service = service;
		}

		/// <summary>
		/// Used by ToBString and ToNString for every name sent to or read from the card; a change
		/// affects later calls only.
		/// </summary>
		string namespaceCharset;
        public string NamespaceCharset
        {
            get
            {
                return namespaceCharset;
            }
            set
            {
                namespaceCharset = value;
            }
        }

		AbstractBasicCardService service;
		
		public void MakeDirectory (string directory)
		{
			byte[] response = service.CmdFileIO (0x80,
                                                 0,
                                                 this.ToBString(directory),
												 0);
			CheckStatus (response, directory);
		}

		public void RemoveDirectory (string directory)
		{
			byte[] response = service.CmdFileIO (0x81,
                                                 0,
                                                 this.ToBString(directory), 0);
			CheckStatus (response, directory.ToString ());
		}

		public void ChangeCurrentDirectory (string directory)
		{
			byte[] response = service.CmdFileIO (0x82,
                                                 0,
                                                 this.ToBString(directory), 0);
			CheckStatus (response, directory.ToString ());
		}

		public string GetCurrentDirectory ()
		{
			byte[] response = service.CmdFileIO (0x83,
                                                 0,
                                                 null, 0);
			CheckStatus (response, null);

			// The reply after the status byte is the directory name, decoded with the namespace
			// charset.
			byte[] name = new byte[response.Length - 1];
			System.Array.Copy(response, 1, name, 0, name.Length);
			
            return ToNString(name);
		}

        public int FindFileCount (string search)
        {
            byte[] response = service.CmdFileIO (0x84,
                                                 0,
                                                 this.ToBString(search), 0);
			CheckStatus (response, search.ToString ());
			ByteBuffer buf = new ByteBuffer (response);
            // The count is a 16-bit value at offset 1, masked to 0 to 65535.
            return (buf.GetShort (1) & 0xFFFF);
        }

        public string FindFileGet(string search, int number)
        {
            ByteBuffer buf = new ByteBuffer ();
            buf.Length = 2;
            // The card index is one-based, so index 0 is sent as 1; the 2-byte index comes before
            // the encoded pattern.
            buf.SetShort (0, (short)(number + 1));
            buf.Append (this.ToBString(search));
            byte[] response = service.CmdFileIO (0x85,
                0,
                buf.GetData(),
                0);
            CheckStatus (response, search.ToString ());

            byte[] name = new byte[response.Length - 1];
            System.Array.Copy(response, 1, name, 0, name.Length);

            return ToNString(name);
        }

		public string[] FindFiles(string search)
		{
            // A listing of n names takes n+1 commands; a count of 0 returns an empty array.
            int size = FindFileCount(search);
			
            string[] result = new string[size];

			for (int i = 0; i < size; i++)
			{
                result[i] = FindFileGet(search, i);
			}
			return result;
		}

		public void DeleteFile (string file)
		{
			byte[] response = service.CmdFileIO (0x86,
                0,
                ToBString(file), 0);
			CheckStatus (response, file.ToString ());
		}

		public void RenameFile (string oldFile, string newFile)
		{
			ByteBuffer buf = new ByteBuffer ();

			// The length byte placed before the old name marks where it ends and the new name
			// begins in the single payload.
			byte[] oldFCString = ToBString(oldFile);
			byte[] newFCString = ToBString(newFile);

			// insert length of first file-name string
			buf.Append ((byte)oldFCString.Length);

			// insert first file-name string
			buf.Append (oldFCString);

			// insert second file-name string
			buf.Append (newFCString);

			byte[] response = service.CmdFileIO (0x87, 0, buf.GetData(), 0);
			CheckStatus (response, oldFile + " - " + newFile);
		}

		public int OpenFile (string filename, BasicCardFileOpenMode mode, int recordLength)
		{
			ByteBuffer buf = new ByteBuffer();

            // Payload is the record length as 2 bytes followed by the encoded name; the open mode
            // travels as the parameter byte.
            buf.Length = 2;
        	buf.SetShort(0, (short)recordLength);
			byte[] fCString = ToBString(filename);


			buf.Append(fCString);
            byte[] response = service.CmdFileIO (0x89,
                                                 (byte)mode,
                                                 buf.GetData(), 0);
			CheckStatus (response, filename);
			ByteBuffer buffer = new ByteBuffer (response);
			// The file number is a 16-bit value at offset 1; later commands send it as a single
			// byte.
			return buffer.GetShort (1) & 0xFFFF;
		}

		public void CloseFile (int fileNumber)
		{
			byte[] response = service.CmdFileIO (0x8A,
                                                 (byte)fileNumber,
                                                 null, 0);
			CheckStatus (response, null);
		}

		public void CloseAllFiles ()
		{
			byte[] response = service.CmdFileIO (0x8B,
                                                 0,
                                                 null, 0);
			CheckStatus (response, null);
		}

		public int GetFileLength (int fileNumber)
		{
			byte[] response = service.CmdFileIO (0x8D,
                (byte)fileNumber, null, 0);
			CheckStatus (response, null);
			ByteBuffer buf = new ByteBuffer (response);
			// Length and position are 32-bit values at offset 1.
			return buf.GetInt (1);
		}

		public int GetFilePosition (int fileNumber)
		{
			byte[] response = service.CmdFileIO (0x8E, (byte)fileNumber, null, 0);
			CheckStatus (response, null);
			ByteBuffer buf = new ByteBuffer (response);
			return buf.GetInt (1);
		}

		public void SetFilePosition(int fileNumber, int position)
		{
			ByteBuffer buf = new ByteBuffer ();
			buf.Length = 4;
			// The payload is only the 4-byte position.
			buf.SetInt (0, position);
			byte[] response = service.CmdFileIO (0x8F,
                                                 (byte)fileNumber, buf.GetData (), 0);
			CheckStatus (response, null);
		}

		public bool Eof(int fileNumber)
		{
			byte[] response = service.CmdFileIO (0x90,
                (byte)fileNumber, null, 0);
			CheckStatus (response, null);
			ByteBuffer buf = new ByteBuffer (response);
			// The card reports end of file as -1; any other value reads as false.
			return buf.GetShort (1) == -1;
		}

		public byte[] FileGet(int fileNumber, int length)
		{
			// The length is sent as one byte, so only 0 to 255 is allowed; anything else raises
			// feBadParameter before the card is contacted.
			if (length > 255 || length < 0)
			{
				throw new BasicCardFileIOException (BasicCardFileError.feBadParameter);
			}
			byte[] response = service.CmdFileIO (0x91,
                                                 (byte)fileNumber, null,
												 (byte)length);

			CheckStatus (response, null);
			ByteBuffer buf = new ByteBuffer (response);
			// The data is the reply after the status byte.
			return buf.GetBytes (1, buf.Length - 1);
		}

		public byte[] FileGetPos (int fileNumber, int position, int length)
		{
			if (length > 255 || length < 0)
			{
				throw new BasicCardFileIOException (BasicCardFileError.feBadParameter);
			}
			ByteBuffer buf = new ByteBuffer ();
			buf.Length = 4;
			buf.SetInt(0, position);
			byte[] response = service.CmdFileIO (0x92, (byte)fileNumber,
												 buf.GetData (), (byte)length);
			CheckStatus (response , null);
			ByteBuffer buffer = new ByteBuffer (response);
			return buffer.GetBytes (1, buffer.Length - 1);
		}

		public void FilePut (int fileNumber, byte[] data)
		{
			byte[] response = service.CmdFileIO (0x93,
                                                 (byte)fileNumber, data, 0);
			CheckStatus (response, null);
		}

		public void FilePutPos (int fileNumber, int position, byte[] data)
		{
			ByteBuffer buf = new ByteBuffer ();
			buf.Length = 4;
			// Payload is the 4-byte position followed by the raw data.
			buf.SetInt (0, position);
			buf.Append (data);
			byte[] response = service.CmdFileIO (0x94,
                                                 (byte)fileNumber, buf.GetData (), 0);
			CheckStatus (response, null);
		}

		private void SetFileLock (string filename, int locktype, int[] keynumbers)
		{
			// accept at maximum two keys for readkey, writekey
			byte[] fileCString = ToBString (filename);
            // 255 fills each key slot that has no key; only the first two key numbers are used and
            // each is cast to a byte.
            byte[] numbers = new byte[ 2 ] {
                                 255,
                                 255
                             };
			ByteBuffer buf = new ByteBuffer ();
			// insert key number
			if (keynumbers != null)
			{
				if (keynumbers.Length >= 1)
				{
					numbers[0] = (byte)keynumbers[0];
				}
                if (keynumbers.Length >= 2)
                {
                    numbers[1] = (byte)keynumbers[1];
                }
			}

			// Payload is two key bytes then the encoded name; the lock type travels as the
			// parameter byte.
			buf.Append(numbers);

			// insert filename
            buf.Append(fileCString);

			// execute command
			byte[] response = service.CmdFileIO (0xA7, (byte)locktype, 
								buf.GetData (), 0);
			CheckStatus (response, null);
		}

		public void SetReadLock (string filename, bool lockVal, int[] keynumbers)
		{
			// Type 4 selects read; 2 is added when locking with at least one key, 16 when
			// unlocking. E.g. plain lock gives 4, key lock 6, unlock 20.
			int locktype = 4;
			if (lockVal)
			{
				// lock
				if (keynumbers != null &&
					keynumbers.Length != 0 )
				{
					// key lock
                    locktype |= 2;
				}
			}
			else
			{
				// we're on unlock
                locktype |= 16;
			}

			SetFileLock(filename, locktype, keynumbers);
		}

		public void SetWriteLock(string filename, bool lockVal, int[] keynumbers)
		{
			// Same scheme with base 8: plain lock 8, key lock 10, unlock 24.
			int locktype = 8;
			if (lockVal)
			{
				// lock
				if (keynumbers != null &&
					keynumbers.Length != 0 )
				{
					// key lock
                    locktype |= 2;
				}
			}
			else
			{
				// we're on unlock
                locktype |= 16;
			}

			SetFileLock(filename, locktype, keynumbers);
		}

		public void SetReadWriteLock(string filename, bool lockVal, int[] keynumbers)
		{
			// Base 12 combines the read (4) and write (8) bits: key lock gives 14, unlock 28.
			int locktype = 12;

			if (lockVal)
			{
				// lock
				if (keynumbers != null &&
					keynumbers.Length != 0 )
				{
					// key lock
					locktype |= 2;
				}
			}
			else
			{
				// we're on unlock
				locktype |= 16;
			}

			SetFileLock(filename, locktype, keynumbers);
		}

		public void SetCustomLock(string filename)
		{
			// Type 0 with no keys, so both key slots are sent as 255.
			int locktype = 0;

			SetFileLock(filename, locktype, null);
		}

        // return lockinfo in bytes - toplevel class does unpack work
        private byte[] GetLockInfoBytes(string filename)
        {

            byte[] response = service.CmdFileIO(0xA8, 0,
                                                ToBString(filename), 0);
            CheckStatus(response, null);

            ByteBuffer buf = new ByteBuffer(response);
            // Strips the status byte; BasicCardFileLockInfo parses the rest.
            return buf.GetBytes(1, buf.Length - 1);
        }

            // return new lockinfo object
		public BasicCardFileLockInfo GetLockInfo(string filename)
		{
				return new BasicCardFileLockInfo(GetLockInfoBytes(filename));
		}

		public BasicCardFileAttrib GetFileAttrib (string filename)
		{
			byte[] response = service.CmdFileIO(BasicCardFileIO.csCheckExitence, 0, ToBString(filename), 0);
			CheckStatus (response, null);
            
			ByteBuffer buf = new ByteBuffer (response);
            // The attribute is a 16-bit value at offset 1, masked and cast to BasicCardFileAttrib.
            return (BasicCardFileAttrib)(buf.GetShort(1) & 0xFFFF);
		}

		private void CheckStatus (byte[] result, string filename)
		{
			BasicCardFileError error;
			// A null or empty reply has no status byte and counts as feUnexpectedError.
			if (result == null)
			{
				error = BasicCardFileError.feUnexpectedError;
			}
			else if (result.Length == 0 )
			{
				error = BasicCardFileError.feUnexpectedError;
			}
			else
			{
				error = (BasicCardFileError)(result[0] & 0xFF);
			}
 
            if (error != BasicCardFileError.feSuccess)
            {
                // The name text is attached only when the caller passed it; several commands pass
                // null, including every one that works on a file number.
                if (filename == null)
                {
                    throw new BasicCardFileIOException(error);
                }
                else
                {
                    throw new BasicCardFileIOException(filename, error);
                }
            }
		}

        private const int csCheckExitence       = 0xA9;

        private byte[] ToBString(string str)
        {
            // Encodes with the current namespace charset; ToNString decodes replies with the same
            // charset.
            BasicCardString bstr = new BasicCardString(str, namespaceCharset);
            return bstr.Characters;
        }

        private string ToNString(byte[] str)
        {
            BasicCardString bstr = new BasicCardString(str);
            return bstr.ToString(namespaceCharset);
        }
}
}
