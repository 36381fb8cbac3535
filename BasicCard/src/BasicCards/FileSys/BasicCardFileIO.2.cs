using System;
using BasicCard;
using BasicCard.Logging;

namespace BasicCard.BasicCards.FileSys

{

    /// <summary>
    /// Data format for the lock information of a file, including read, write, and custom lock,
    /// optionally holding up to two key numbers.
    /// </summary>
    [Serializable, CLSCompliant(true)]
    public class BasicCardFileLockInfo
    {
        /// <summary>
        /// Layout: bytes 0..2 are the read, write and custom tags; bytes 3..4 are the read keys;
        /// bytes 5..6 are the write keys. Fewer than 7 bytes is treated as an error.
        /// </summary>
        internal BasicCardFileLockInfo(byte[] lockInfoBytes)
        {
            if (lockInfoBytes.Length < 7)
            {
                throw new BasicCardFileIOException(BasicCardFileError.feUnexpectedError);
            }

            switch (lockInfoBytes[0])
            {
                // Tag 0 means no lock, 1 means one key, 2 means two keys, and 3 means locked
                // without key numbers. Any other value throws.
                case 0:
                    readLock = false;
                    readKeys = null;
                    break;
                case 1:
                    readLock = true;
                    readKeys = new int[1];
                    // Masking with 0xff turns the byte into an int from 0 to 255.
                    readKeys[0] = lockInfoBytes[3] & 0xff;
                    break;
                case 2:
                    readLock = true;
                    readKeys = new int[2];
                    readKeys[0] = lockInfoBytes[3] & 0xff;
                    readKeys[1] = lockInfoBytes[4] & 0xff;
                    break;
                case 3:
                    readLock = true;
                    readKeys = null;
                    break;
                default:
                    throw new BasicCardFileIOException(BasicCardFileError.feUnexpectedError);
            }

            // The write tag uses the same 0..3 coding as the read tag, with its keys in bytes 5
            // and 6.
            switch (lockInfoBytes[1])
            {
                case 0:
                    writeLock = false;
                    writeKeys = null;
                    break;
                case 1:
                    writeLock = true;
                    writeKeys = new int[1];
                    writeKeys[0] = lockInfoBytes[5] & 0xff;
                    break;
                case 2:
                    writeLock = true;
                    writeKeys = new int[2];
                    writeKeys[0] = lockInfoBytes[5] & 0xff;
                    writeKeys[1] = lockInfoBytes[6] & 0xff;
                    break;
                case 3:
                    writeLock = true;
                    writeKeys = null;
                    break;
                default:
                    throw new BasicCardFileIOException(BasicCardFileError.feUnexpectedError);
            }

            // Tag 0 means no custom lock, 1 means a custom lock that is set but off, and 2 means a
            // custom lock that is on.
            switch (lockInfoBytes[2])
            {
                case 0:
                    customLockSet = false;
                    customLockState = false;
                    break;
                case 1:
                    customLockSet = true;
                    customLockState = false;
                    break;
                case 2:
                    customLockSet = true;
                    customLockState = true;
                    break;
                default:
                    throw new BasicCardFileIOException(BasicCardFileError.feUnexpectedError);
            }
        }

        /// <summary>
        /// true if file has read lock, false otherwise
        /// </summary>
        public bool IsReadLocked
        {
            get
            {
                return readLock;
            }
        }

        /// <summary>
        /// key numbers for read lock, or null if file does not have read lock or read
        /// keys are not defined
        /// </summary>
        public int[] ReadKeys
        {
            get
            {
                return readKeys;
            }
        }

        /// <summary>
        /// true if file has write lock, false otherwise
        /// </summary>
        public bool IsWriteLocked
        {
            get
            {
                return writeLock;
            }
        }

        /// <summary>
        /// key numbers for write lock, or null if file does not have write lock or
        /// write keys are not defined
        /// </summary>
        public int[] WriteKeys
        {
            get
            {
                return writeKeys;
            }
        }

        /// <summary>
        /// true if file has custom lock, false otherwise
        /// </summary>
        public bool IsCustomLocked
        {
            get
            {
                return customLockSet;
            }
        }

        /// <summary>
        /// custom lock state if file has custom lock, false otherwise
        /// </summary>
        public bool CustomLockState
        {
            get
            {
                return customLockState;
            }
        }

        private bool readLock;
        private bool writeLock;
        private bool customLockSet;
        private bool customLockState;
        private int[] readKeys;
        private int[] writeKeys;
    }

    // end BasicCardFileLockInfo
    /// <summary>
    /// I/O Object for serializable operations
    /// </summary>
    [CLSCompliant(true)]
    public class BasicCardFileIO
    {
        /// <summary>
        /// Creates a new BasicCardFileIO object,
        /// @param service AbstractBasicCardService object to use
        /// </summary>
        public BasicCardFileIO(AbstractBasicCardService service)
        {
            // ISO-8859-1 maps each character from 0 to 255 to one byte, so names round-trip only
            // when they stay inside Latin-1.
            namespaceCharset = "iso-8859-1"; // default
            this.service = service;
        }

        /// <summary>
        /// Creates a directory on the filesystem
        /// </summary>
        ///
        /// <param name="directory">fully qualified name of the directory to create</param>
        /// <exception cref="BasicCardFileIOException">on I/O errors with the card</exception>
        public void MakeDirectory(System.String directory)
        {
            // Each file command takes a code, a parameter byte, optional data and an expected
            // response length. The reply starts with a status byte, which CheckStatus tests.
            byte[] result = service.CmdFileIO(128, 0, ToBString(directory), 0);
            CheckStatus(result, directory);
        }

        /// <summary>
        /// Removes a directory
        /// </summary>
        ///
        /// <param name="directory">directory to remove including path name</param>
        /// <exception cref="BasicCardFileIOException">if an error occurs</exception>
        public void RemoveDirectory(System.String directory)
        {
            byte[] res = service.CmdFileIO(129, 0, ToBString(directory), 0);
            CheckStatus(res, directory.ToString());
        }

        /// <summary>
        /// Changes current directory
        /// </summary>
        ///
        /// <param name="directory">directory to change to</param>
        /// <exception cref="BasicCardFileIOException">if an error occurs</exception>
        public void ChangeCurrentDirectory(System.String directory)
        {
            byte[] res = service.CmdFileIO(130, 0, ToBString(directory), 0);
            CheckStatus(res, directory.ToString());
        }

        /// <summary>
        /// Retrieves the current directory
        /// </summary>
        ///
        /// <returns>name of current directory</returns>
        /// <exception cref="BasicCardFileIOException">on errors</exception>
        public System.String GetCurrentDirectory()
        {
            // No data is sent; the reply is the status byte followed by the directory name.
            byte[] res = service.CmdFileIO(131, 0, null, 0);
            CheckStatus(res, null);

            // Drops the leading status byte. This relies on CheckStatus having rejected empty
            // replies.
            byte[] dir = new byte[res.Length - 1];
            System.Array.Copy(res, 1, dir, 0, dir.Length);
            System.String resdir = ToNString(dir);
            return resdir;
        }

        /// <summary>
        /// Counts matching files in a directory, which match a search pattern
        /// </summary>
        ///
        /// <param name="search">directory path to search for</param>
        /// <returns>number of found files</returns>
        /// <exception cref="BasicCardFileIOException">on any error</exception>
        public int FindFileCount(System.String search)
        {
            byte[] res = service.CmdFileIO(132, 0, ToBString(search), 0);
            CheckStatus(res, search.ToString());

            ByteBuffer buf = new ByteBuffer(res);
            // The count sits just after the status byte as a 16-bit value; masking makes it
            // unsigned, from 0 to 65535.
            int count = buf.GetShort(1) & 0xffff;
            return count;
        }

        /// <summary>
        /// Retrieves the n-th file from a bdf retrieval
        /// </summary>
        ///
        /// <param name="search">directorypath to search for</param>
        /// <param name="number">number of file to get (zero based)</param>
        /// <returns>name of file</returns>
        /// <exception cref="BasicCardFileIOException"> in case something went wrong</exception>
        public System.String FindFileGet(System.String search, int number)
        {
            ByteBuffer param = new ByteBuffer();
            param.Length = 2;
            // The card counts entries from 1, so the zero-based index is shifted: number 0 is sent
            // as 1.
            param.SetShort(0, (short)(number + 1));
            param.Append(ToBString(search));

            byte[] res = service.CmdFileIO(133, 0, param.GetData(), 0);

            CheckStatus(res, search.ToString());

            byte[] fname = new byte[res.Length - 1];
            System.Array.Copy(res, 1, fname, 0, fname.Length);
            System.String resname = ToNString(fname);
            return resname;
        }

        /// <summary>
        /// returns all directories and files in a directory
        /// </summary>
        ///
        /// <param name="search">search string</param>
        /// <returns>array of objects</returns>
        /// <exception cref="BasicCardFileIOException">if an error occurs</exception>
        public System.String[] FindFiles(System.String search)
        {
            // Count and names are fetched with separate commands, so a change on the card between
            // them can make the names disagree with the count.
            int count = FindFileCount(search);
            System.String[] res = new System.String[count];
            for (int i = 0; i < count; i++)
            {
                res[i] = FindFileGet(search, i);
            }
            return res;
        }

        /// <summary>
        /// Deletes a file
        /// </summary>
        ///
        /// <param name="file">path of file to delete</param>
        /// <exception cref="BasicCardFileIOException">if an error occured</exception>
        public void DeleteFile(System.String file)
        {
            byte[] res = service.CmdFileIO(134, 0, ToBString(file), 0);
            CheckStatus(res, file.ToString());
        }

        /// <summary>
        /// Renames a file
        /// </summary>
        ///
        /// <param name="oldFile">path of original name</param>
        /// <param name="newFile">path of new name</param>
        /// <exception cref="BasicCardFileIOException">if an error occured</exception>
        public void RenameFile(System.String oldFile, System.String newFile)
        {
            ByteBuffer buf = new ByteBuffer();
            byte[] bOldFile = ToBString(oldFile);
            byte[] bNewFile = ToBString(newFile);
            // the optional Byte for the length was introduced with
            // the Micardo BasicCard

            buf.Append((byte)bOldFile.Length);
            buf.Append(bOldFile);
            buf.Append(bNewFile);
            byte[] result = service.CmdFileIO(135, 0, buf.GetData(), 0);
            CheckStatus(result, oldFile + " - " + newFile);
        }

        /// <summary>
        /// Opens an object in the given mode
        /// </summary>
        ///
        /// <param name="filename">absolut path to file</param>
        /// <param name="mode">Open mode for read, write and data type.</param>
        /// <param name="recordLength">length of a record  length 1..256, 0 = infinite length as byte stream</param>
        /// <returns>file number</returns>
        /// <exception cref="BasicCardFileIOException">on errors</exception>
        public int OpenFile(
            System.String filename,
            BasicCardFileOpenMode mode,
            int recordLength)
        {
            ByteBuffer buf = new ByteBuffer();

            // Two bytes are reserved up front for the record length, and the file name follows
            // them.
            buf.Length = 2;
            buf.SetShort(0, (short)recordLength);
            buf.Append(ToBString(filename));

            // The open mode flags travel in the parameter byte, so they must fit into 8 bits.
            byte[] res = service.CmdFileIO(137, (byte)mode, buf.GetData(), 0);
            CheckStatus(res, filename);

            ByteBuffer fnosb = new ByteBuffer(res);
            // The file number is read as an unsigned 16-bit value after the status byte.
            int fileNumber = fnosb.GetShort(1) & 0xffff;

            return fileNumber;
        }

        /// <summary>
        /// Closes a file
        /// </summary>
        ///
        /// <param name="fileNumber">number of file to close</param>
        /// <exception cref="BasicCardFileIOException">on errors</exception>
        public void CloseFile(int fileNumber)
        {
            // The file number is sent in the one-byte parameter, so only the low 8 bits reach the
            // card.
            byte[] res = service.CmdFileIO(138, (byte)fileNumber, null, 0);
            CheckStatus(res, null);
        }

        /// <summary>
        /// Closes all open files
        /// </summary>
        ///
        /// <exception cref="BasicCardFileIOException">on errors</exception>
        public void CloseAllFiles()
        {
            byte[] res = service.CmdFileIO(139, 0, null, 0);
            CheckStatus(res, null);
        }

        /// <summary>
        /// Get length of file in bytes
        /// </summary>
        ///
        /// <param name="fileNumber">number of file</param>
        /// <returns>length in bytes</returns>
        /// <exception cref="BasicCardFileIOException">on errors</exception>
        public int GetFileLength(int fileNumber)
        {
            byte[] res = service.CmdFileIO(141, (byte)fileNumber, null, 0);
            CheckStatus(res, null);

            ByteBuffer fsizesb = new ByteBuffer(res);
            // The length is a 32-bit value that follows the status byte.
            int fileSize = fsizesb.GetInt(1);
            return fileSize;
        }

        /// <summary>
        /// Gets the file position in bytes
        /// </summary>
        ///
        /// <param name="fileNumber">number of file</param>
        /// <returns>number of bytes</returns>
        /// <exception cref="BasicCardFileIOException">on errors</exception>
        public int GetFilePosition(int fileNumber)
        {
            byte[] res = service.CmdFileIO(142, (byte)fileNumber, null, 0);
            CheckStatus(res, null);

            ByteBuffer fpossb = new ByteBuffer(res);
            int filePos = fpossb.GetInt(1);
            return filePos;
        }

        /// <summary>
        /// seeks inside the file
        /// </summary>
        ///
        /// <seealso cref="BasicCardFileIO.FilePut">
        /// </seealso>
        /// <seealso cref="BasicCardFileIO.FileGet">
        /// </seealso>
        /// <seealso cref="BasicCardFileIO.FileGetPos">
        /// </seealso>
        /// <seealso cref="BasicCardFileIO.FilePutPos">
        /// </seealso>
        /// <param name="fileNumber">file</param>
        /// <param name="position">position to set in bytes</param>
        /// <exception cref="BasicCardFileIOException">on errors</exception>
        public void SetFilePosition(int fileNumber, int position)
        {
            ByteBuffer posbuf = new ByteBuffer();
            posbuf.Length = 4;
            // The position is sent as a 4-byte value with no further data.
            posbuf.SetInt(0, position);
            byte[] result = service.CmdFileIO(143, (byte)fileNumber, posbuf.GetData(), 0);
            CheckStatus(result, null);
        }

        /// <summary>
        /// Test if we are at the end of file
        /// </summary>
        ///
        /// <param name="fileNumber">number of file</param>
        /// <returns>true if end of file has been reached, false otherwise</returns>
        /// <exception cref="BasicCardFileIOException">on errors</exception>
        public bool Eof(int fileNumber)
        {
            byte[] res = service.CmdFileIO(144, (byte)fileNumber, null, 0);
            CheckStatus(res, null);

            ByteBuffer fpossb = new ByteBuffer(res);
            // The card signals end of file with the 16-bit value 0xFFFF, which reads as -1 when
            // signed.
            bool eof = (fpossb.GetShort(1) == (short)-1);
            return eof;
        }

        /// <summary>
        /// Get next bytes from file
        /// </summary>
        ///
        /// <seealso cref="BasicCardFileIO.FilePut">
        /// </seealso>
        /// <seealso cref="BasicCardFileIO.FileGetPos">
        /// </seealso>
        /// <seealso cref="BasicCardFileIO.FilePutPos">
        /// </seealso>
        /// <seealso cref="BasicCardFileIO.SetFilePosition">
        /// </seealso>
        /// <param name="fileNumber">file to get data from</param>
        /// <param name="length">length to read (up to 255)</param>
        /// <returns>data buffer containing read bytes</returns>
        /// <exception cref="BasicCardFileIOException">on errors</exception>
        public byte[] FileGet(int fileNumber, int length)
        {
            // do checks

            if (length > 255 || length < 0)
            {
                // The length goes out as a single byte, so only 0..255 is accepted; larger values
                // would wrap around when cast.
                throw new BasicCardFileIOException(BasicCardFileError.feBadParameter);
            }

            // send command

            byte[] res = service.CmdFileIO(145, (byte)fileNumber, null, (byte)length);
            CheckStatus(res, null);

            // retrieve data

            ByteBuffer databuf = new ByteBuffer(res);
            // The reply is the status byte followed by the data, and the card may return fewer
            // bytes than were asked for.
            byte[] data = databuf.GetBytes(1, databuf.Length - 1);
            return data;
        }

        /// <summary>
        /// Get next bytes from file from a defines location
        /// </summary>
        ///
        /// <seealso cref="BasicCardFileIO.FilePut">
        /// </seealso>
        /// <seealso cref="BasicCardFileIO.FileGet">
        /// </seealso>
        /// <seealso cref="BasicCardFileIO.FilePutPos">
        /// </seealso>
        /// <seealso cref="BasicCardFileIO.SetFilePosition">
        /// </seealso>
        /// <param name="fileNumber">file to get data from</param>
        /// <param name="position">position to read</param>
        /// <param name="length">length to read (up to 255)</param>
        /// <returns>data buffer containing read bytes</returns>
        /// <exception cref="BasicCardFileIOException">on errors</exception>
        public byte[] FileGetPos(int fileNumber, int position, int length)
        {
            // do checks

            if (length > 255 || length < 0)
            {
                throw new BasicCardFileIOException(BasicCardFileError.feBadParameter);
            }

            ByteBuffer buf = new ByteBuffer();

            buf.Length = 4;
            // Four bytes of position come before anything else, with no file name, because the
            // file is addressed by its number.
            buf.SetInt(0, position);
            byte[] res = service.CmdFileIO(146, (byte)fileNumber, buf.GetData(), (byte)length);
            CheckStatus(res, null);

            // retrieve the data
            ByteBuffer databuf = new ByteBuffer(res);
            // cut out the first byte and return the rest
            byte[] data = databuf.GetBytes(1, databuf.Length - 1);
            return data;
        }

        /// <summary>
        /// Writes some data to end of file
        /// </summary>
        ///
        /// <seealso cref="BasicCardFileIO.FilePutPos">
        /// </seealso>
        /// <seealso cref="BasicCardFileIO.FileGet">
        /// </seealso>
        /// <seealso cref="BasicCardFileIO.FileGetPos">
        /// </seealso>
        /// <seealso cref="BasicCardFileIO.SetFilePosition">
        /// </seealso>
        /// <param name="fileNumber">file to get data from</param>
        /// <param name="data">to write</param>
        /// <exception cref="BasicCardFileIOException">on errors</exception>
        public void FilePut(int fileNumber, byte[] data)
        {
            // send command

            byte[] res = service.CmdFileIO(147, (byte)fileNumber, data, 0);
            // There is no length check here, so the card sets the limit on how much data one
            // command can carry.
            CheckStatus(res, null);
        }

        /// <summary>
        /// Writes some data to the file at some position
        /// </summary>
        ///
        /// <seealso cref="BasicCardFileIO.FilePut">
        /// </seealso>
        /// <seealso cref="BasicCardFileIO.FileGet">
        /// </seealso>
        /// <seealso cref="BasicCardFileIO.FileGetPos">
        /// </seealso>
        /// <seealso cref="BasicCardFileIO.SetFilePosition">
        /// </seealso>
        /// <param name="fileNumber">file to get data from</param>
        /// <param name="position">position where to write</param>
        /// <param name="data">to write</param>
        /// <exception cref="BasicCardFileIOException">on errors</exception>
        public void FilePutPos(int fileNumber, int position, byte[] data)
        {
            ByteBuffer buf = new ByteBuffer();
            buf.Length = 4;
            buf.SetInt(0, position);
            // The data follows the 4-byte position in the same command.
            buf.Append(data);

            byte[] res = service.CmdFileIO(148, (byte)fileNumber, buf.GetData(), 0);
            CheckStatus(res, null);
        }

        /// <summary>
        /// Sets a file lock
        /// </summary>
        /// <param name="filename">path of file</param>
        /// <param name="locktype">lock flags</param>
        /// <param name="keynumbers">up to two key numbers or null</param>
        private void SetFileLock(System.String filename, int locktype, int[] keynumbers)
        {
            byte[] fname = ToBString(filename);
            // 0xff in a key slot means no key number; slots not covered by keynumbers keep this
            // value, and entries after the second are ignored.
            byte[] keys = new byte[]{0xff, 0xff};
            if (keynumbers != null)
            {
                if (keynumbers.Length >= 1)
                {
                    // The cast keeps only the low 8 bits; for example, key 257 is sent as 1.
                    keys[0] = (byte)keynumbers[0];
                }
                if (keynumbers.Length >= 2)
                {
                    keys[1] = (byte)keynumbers[1];
                }
            }
            ByteBuffer buf = new ByteBuffer();
            buf.Append(keys);
            buf.Append(fname);

            // The lock flags go in the parameter byte, and the data is the two key bytes followed
            // by the file name.
            byte[] result = service.CmdFileIO(167, (byte)locktype, buf.GetData(), 0);
            CheckStatus(result, null);
        }

        /// <summary>
        /// This method is used to set a read lock to a BasicCard file.
        /// WinCos requires to provide one or two key numbers, but non
        /// BasicCard allows a null value and to only set a single read lock.
        /// If you connect to winCos, you need to provide key numbers in the
        /// corresponding array!
        /// </summary>
        ///
        /// <param name="filename">path of file</param>
        /// <param name="lockVal">true to set lock, false to remove it</param>
        /// <param name="keynumbers">list of up to two key numbers. WinCos needs these numbers, you don't need,
        ///           if a key is required at all. Allows "null" as an
        ///           parameter to don't set any key numbers.
        ///           </param>
        /// <exception cref="BasicCardFileIOException">on errors</exception>
        public void SetReadLock(System.String filename, bool lockVal, int[] keynumbers)
        {
            // Flag 4 selects the read lock, 2 marks that key numbers are given, and 16 removes the
            // lock. For example, locking with keys sends 6 and unlocking sends 20.
            int lock_lvl = 4;
            if (lockVal)
            {
                if (keynumbers != null && keynumbers.Length > 0)
                {
                    lock_lvl |= 2;
                }
            }
            else
            {
                // remove lock

                lock_lvl |= 16;
            }

            // When unlocking, any key numbers passed in are still sent in the key bytes.
            SetFileLock(filename, lock_lvl, keynumbers);
        }

        /// <summary>
        /// This method is used to set a write lock to a BasicCard file.
        /// WinCos requires to provide one or two key numbers, but non
        /// BasicCard allows a null value and to only set a single read lock.
        /// If you connect to winCos, you need to provide key numbers in the
        /// corresponding array!
        /// </summary>
        ///
        /// <param name="filename">path of file</param>
        /// <param name="lockVal">true to set lock, false to remove it</param>
        /// <param name="keynumbers">list of up to two key numbers. WinCos needs these numbers, you don't need,
        ///           if a key is required at all. Allows "null" as an
        ///           parameter to don't set any key numbers.
        ///           </param>
        /// <exception cref="BasicCardFileIOException">on errors</exception>
        public void SetWriteLock(System.String filename, bool lockVal, int[] keynumbers)
        {
            // Flag 8 selects the write lock. For example, locking with keys sends 10 and unlocking
            // sends 24.
            int lock_lvl = 8;
            if (lockVal)
            {
                if (keynumbers != null && keynumbers.Length > 0)
                {
                    lock_lvl |= 2;
                }
            }
            else
            {
                // remove lock

                lock_lvl |= 16;
            }

            SetFileLock(filename, lock_lvl, keynumbers);
        }

        /// <summary>
        /// This method is used to set a read-write lock to a BasicCard file.
        /// WinCos requires to provide one or two key numbers, but non
        /// BasicCard allows a null value and to only set a single read lock.
        /// If you connect to winCos, you need to provide key numbers in the
        /// corresponding array!
        /// </summary>
        ///
        /// <param name="filename">path of file</param>
        /// <param name="lockVal">true to set lock, false to remove it</param>
        /// <param name="keynumbers">list of up to two key numbers. WinCos needs these numbers, you don't need,
        ///           if a key is required at all. Allows "null" as an
        ///           parameter to don't set any key numbers.
        ///           </param>
        /// <exception cref="BasicCardFileIOException">on errors</exception>
        public void SetReadWriteLock(System.String filename, bool lockVal, int[] keynumbers)
        {
            // 12 is the read flag (4) combined with the write flag (8). For example, locking with
            // keys sends 14 and unlocking sends 28.
            int lock_lvl = 12;
            if (lockVal)
            {
                if (keynumbers != null && keynumbers.Length > 0)
                {
                    lock_lvl |= 2;
                }
            }
            else
            {
                // remove lock

                lock_lvl |= 16;
            }

            SetFileLock(filename, lock_lvl, keynumbers);
        }

        /// <summary>
        /// Sets a custom lock state to a file
        /// </summary>
        ///
        /// <param name="filename">name of the file to lock</param>
        /// <exception cref="BasicCardFileIOException">on errors</exception>
        public void SetCustomLock(System.String filename)
        {
            // Flags 0 and both key bytes at 0xff make up the custom-lock request.
            int lockflags = 0;
            SetFileLock(filename, lockflags, null);
        }

        /// <summary>
        /// Retrieve a files lockinfo
        /// </summary>
        ///
        /// <param name="filename">name of file to get lockinfo for</param>
        /// <returns>byte buffer of seven bytes: tag_read, tag_write, tag_custom, key1_read, key2_read, key1_write, key2_write</returns>
        /// <exception cref="BasicCardFileIOException">On IO error</exception>
        private byte[] GetLockInfoBytes(System.String filename)
        {
            byte[] res = service.CmdFileIO(168, 0, ToBString(filename), 0);
            CheckStatus(res, null);

            ByteBuffer buf = new ByteBuffer(res);
            // Strips the status byte so that index 0 of the result is the read tag, as
            // BasicCardFileLockInfo expects.
            byte[] locks = buf.GetBytes(1, buf.Length - 1);
            return locks;
        }

        /// <summary>
        /// Gets the lock info from a file
        /// </summary>
        ///
        /// <param name="filename">file name of the file to retrieve the lockinfo for</param>
        /// <returns>file lock info</returns>
        /// <exception cref="BasicCardFileIOException">on an error</exception>
        public BasicCardFileLockInfo GetLockInfo(System.String filename)
        {
            BasicCardFileLockInfo lockinfo;

            // read all info bytewise

            lockinfo = new BasicCardFileLockInfo(GetLockInfoBytes(filename));

            return lockinfo;
        }

        /// <summary>
        /// Retrieves the attributes of a file object
        /// </summary>
        ///
        /// <param name="filename">name of the file object to retrieve</param>
        /// <returns>a short integer describing the file properties</returns>
        /// <exception cref="BasicCardFileIOException">on error</exception>
        public BasicCardFileAttrib GetFileAttrib(System.String filename)
        {
            byte[] res = service.CmdFileIO(169, 0, ToBString(filename), 0);
            CheckStatus(res, null);

            ByteBuffer attrb = new ByteBuffer(res);
            // The attribute word is read unsigned and cast to the flag enum without any check.
            return (BasicCardFileAttrib)(attrb.GetShort(1) & 0xffff);
        }

        /// <summary>
        /// Checks the status, throws an exception if an error occured
        /// </summary>
        ///
        /// <param name="result">result of the command</param>
        /// <param name="filename">name of the file used in the error message, or null</param>
        /// <exception cref="BasicCardFileIOException">with appropriate error number if decoded status code indicates an error</exception>
        private void CheckStatus(byte[] result, System.String filename)
        {
            // check status

            BasicCardFileError fileError;

            // A null or empty reply is reported as an unexpected error, so callers never see an
            // out-of-range index on reply[0].
            if (result == null)
            {
                // unexpected error

                fileError = BasicCardFileError.feUnexpectedError;
            }
            else if (result.Length == 0)
            {
                // unexpected error

                fileError = BasicCardFileError.feUnexpectedError;
            }
            else
            {
                // always one byte in length for all IO commands

                fileError = (BasicCardFileError)(result[0] & 0xff);
            }

            // check status

            if (fileError != BasicCardFileError.feOK)
            {
                // an error occured

                if (filename == null)
                {
                    throw new BasicCardFileIOException(fileError);
                }
                else
                {
                    throw new BasicCardFileIOException(filename, fileError);
                }
            }
        }

        /// <summary>
        /// Converts an ordinary string into a Basic Card specified string
        /// </summary>
        ///
        /// <param name="str">string to convert</param>
        /// <returns>string converted</returns>
        private byte[] ToBString(System.String str)
        {
            BasicCardString bstr = new BasicCardString(str, namespaceCharset);
            return (bstr.Characters);
        }

        /// <summary>
        /// Converts the given array of characters to an ordinary string
        /// </summary>
        ///
        /// <param name="str">array of characters</param>
        /// <returns>resulting string</returns>
        private System.String ToNString(byte[] str)
        {
            BasicCardString nstr = new BasicCardString(str);
            return (nstr.ToString(namespaceCharset));
        }

        /// <summary>
        /// Gets or sets the encoding mode for BasicCard file names. These file names are encoded in an C(%c) style encoding of
        /// characters. This allows to have any character other than null inside a file name, but they are basically limited because
        /// some APDU headers might look like a file name, e.g. HEX "00b20800" is the same as the unreferenced status word for Mifare,
        /// but it might also be the file name "/(null)(null)(tab)" in UTF-16 encoding (in 8-bit encoding this would be "00 62 08 00").
        /// Another example would be the status word 630A: This corresponds to the UTF-16 file name "(null)c(lf)" (or "00 63 0A" in 8-bit encoding).
        /// </summary>
        /// <value> Charset string to use. If set to "utf-16be", the filename will be encoded in UTF-16 big endian ignoring values over 0xff...
        /// If set to "utf-16le", the UTF-16 encoding will be used little endian. If any other charset is set, it will be
        /// used to encode the characters, however, this might cause encoding errors, because encodings like EUC-JP
        /// also silently contain the 00 byte codes... You need to take care, though, that the namespace charset is used in
        /// a consistent way all throughout your application, as there is no option to automatically detect the namespace
        /// charset automatically from the card or to keep it from option.
        /// The default encoding is 8-bit ISO latin-1, which introduces the same problems with non-ASCII systems as a C-encoding
        /// would do.
        /// </value>
        public System.String NamespaceCharset
        {
            get
            {
                return namespaceCharset;
            }

            set
            {
                // Not checked when set: an unknown name only fails at the next conversion, and
                // names already on the card are not re-encoded.
                namespaceCharset = value;
            }
        }

        /// <summary>
        /// Namespace charset
        /// </summary>
        private System.String namespaceCharset;
        private AbstractBasicCardService service;
    }
}
