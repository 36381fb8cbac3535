using System;
using BasicCard.Logging;

namespace BasicCard.BasicCards.FileSys

{

    /// <summary>
    /// Represents a binary stream on a Basic Card
    /// </summary>
    [CLSCompliant(true)]
    public class BasicCardStream : System.IO.Stream
    {
        /// <summary>
        /// Constructor
        /// </summary>
        ///
        /// <param name="io">I/O Object</param>
        /// <param name="fileNumber">Number of the opened file</param>
        /// <param name="canRead">true if readable, false otherwise</param>
        /// <param name="canWrite">true if writeable, false otherwise</param>
        internal BasicCardStream(
            BasicCardFileIO io,
            int fileNumber,
            bool canRead,
            bool canWrite)
        {
            // Set values

            this.io = io;
            // Streams built this way have no file object, so Close closes the card file directly.
            this.file = fileNumber;
            this.canRead = canRead;
            this.canWrite = canWrite;
        }

        /// <summary>
        /// Constructor
        /// 
        /// </summary>
        /// <param name="io"> I/O Object </param>
        /// <param name="fileObject"> Opened file object </param>
        /// <param name="canRead"> true if readable, false otherwise </param>
        /// <param name="canWrite"> true if writeable, false otherwise </param>
        internal BasicCardStream(BasicCardFileIO io, BasicCardBinaryFile fileObject, bool canRead, bool canWrite)
        {
            // Set values

            this.io = io;
            // The file number is captured here, so the file object must already be open when this
            // is called.
            this.file = fileObject.FileNumber;
            this.fileObject = fileObject;
            this.canRead = canRead;
            this.canWrite = canWrite;
        }

        /// <summary>
        /// Constructor. This directly opens the file and creates a byte stream.
        /// </summary>
        ///
        /// <param name="io">I/O Object</param>
        /// <param name="filename">Name of the file to open</param>
        /// <param name="forRead">true to open for reading, false otherwise</param>
        /// <param name="forWrite">true to open for writing, false otherwise</param>
        /// <param name="shared">true to be read shared</param>
        internal BasicCardStream(
            BasicCardFileIO io,
            System.String filename,
            bool forRead,
            bool forWrite,
            bool shared)
        {
            // determine the open mode of the file

            BasicCardFileOpenMode mode = BasicCardFileOpenMode.ModeBinary;
            if (forRead && forWrite)
            {
                // a read/write file

                mode |= BasicCardFileOpenMode.AccessReadWrite;
            }
            else if (forRead)
            {
                // read only, that's easy

                mode |= BasicCardFileOpenMode.AccessRead;
            }
            else if (forWrite)
            {
                mode |= BasicCardFileOpenMode.AccessWrite;
            }

            if (!shared)
            {
                // not shared, means it is locked for concurrent access

                mode |= BasicCardFileOpenMode.ShareLocked;
            }

            // open file and remember the file number

            this.io = io;
            // Record length 0 opens the file as a byte stream. If neither read nor write is
            // requested, the mode holds only binary plus the sharing flag.
            this.file = io.OpenFile(filename, mode, 0);
            this.canRead = forRead;
            this.canWrite = forWrite;
        }

        /// <summary>
        /// Constructor. This directly opens the file and creates a byte stream.
        /// </summary>
        ///
        /// <param name="service">Basic Card Service object (IO object will be retrieved from)</param>
        /// <param name="filename">Name of the file to open</param>
        /// <param name="forRead">true to open for reading, false otherwise</param>
        /// <param name="forWrite">true to open for writing, false otherwise</param>
        ///
        /// <param name="shared">true to be read shared</param>
        /// <exception cref="BasicCardFileIOException">whenever an error occurs</exception>
        internal BasicCardStream(
            AbstractBasicCardService service,
            System.String filename,
            bool forRead,
            bool forWrite,
            bool shared) : this(new BasicCardFileIO(service), filename, forRead, forWrite, shared)
        {
            // invoke other constructor
        }

        public override bool CanRead
        {
            get
            {
                return canRead;
            }
        }

        public override bool CanWrite
        {
            get
            {
                return canWrite;
            }
        }

        public override bool CanSeek
        {
            get
            {
                // Seek and SetLength throw, but Position is still settable and is used for
                // appending.
                return false;
            }
        }

        public override long Length
        {
            get
            {
                lock (io)
                {
                    // Every call sends a command to the card; Read calls this on each invocation.
                    long len = io.GetFileLength(file);
                    return len;
                }
            }
        }

        public override long Position
        {
            get
            {
                // pos is one-based because the card numbers bytes from 1, so position 0 is stored
                // as pos 1.
                return (pos - 1);
            }

            set
            {
                // set the position

                pos = (value + 1);
            }
        }

        public override void SetLength(System.Int64 value)
        {
            throw new System.InvalidOperationException();
        }

        public override long Seek(long offset, System.IO.SeekOrigin origin)
        {
            throw new System.InvalidOperationException();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (! canRead)
            {
                throw new System.InvalidOperationException("Cannot read from this stream.");
            }

            lock (io)
            {
                if (buffer == null)
                {
                    throw new System.ArgumentNullException("buffer");
                }
                if (offset < 0 || count < 0 || offset + count > buffer.Length)
                {
                    throw new System.IndexOutOfRangeException();
                }

                if (count == 0)
                {
                    return 0;
                }

                // Reads stop at the card-reported length, so reads at or past the end return 0 and
                // do not throw.
                long length = Length - Position;
                if (length <= 0)
                {
                    return 0;
                }

                if (count > length)
                {
                    // limit the length to the maximum available

                    count = (int)length;
                }

                // now read n bytes from the file

                int readBytes = 0;
                int offPos = 0;
                while (count > 0)
                {
                    // determine length, cannot read more than 253 bytes at once

                    int len = count;
                    // At most 253 bytes are read per command. For example, 600 bytes take three
                    // commands of 253, 253 and 94.
                    if (len > 253)
                    {
                        len = 253;
                    }

                    // read the data

                    byte[] data = io.FileGetPos(file, (int)(pos + offPos), len);
                    len = data.Length;
                    // An empty reply would never finish the loop, so it is treated as a read
                    // error.
                    if (len == 0)
                    {
                        throw new BasicCardFileIOException(BasicCardFileError.feReadError);
                    }

                    // copy to given buffer

                    System.Array.Copy(data, 0, buffer, offset, len);

                    offPos += len;
                    count -= len;
                    readBytes += len;
                    offset += len;
                }

                // The position advances only after every chunk has succeeded; a failure part-way
                // leaves pos unchanged even though the buffer was partly filled.
                pos += offPos;

                return (readBytes);
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (! canWrite)
            {
                throw new System.InvalidOperationException("Cannot write to this stream.");
            }

            lock (io)
            {
                if (buffer == null)
                {
                    throw new System.ArgumentNullException("buffer");
                }
                if (offset < 0 || count < 0 || offset + count > buffer.Length)
                {
                    throw new System.IndexOutOfRangeException();
                }

                if (count == 0)
                {
                    return;
                }

                // now write n bytes to the file

                byte[] data = null;

                while (count > 0)
                {
                    // determine length, cannot write more than writeChunkSize bytes at once

                    int len = count;
                    // Writes go out in chunks of 64 bytes. For example, 150 bytes become 64, 64
                    // and 22.
                    if (len > writeChunkSize)
                    {
                        len = writeChunkSize;
                    }

                    // copy data to new buffer

                    if (data == null || data.Length != len)
                        data = new byte[len];
                    System.Array.Copy(buffer, offset, data, 0, len);

                    // write data

                    io.FilePutPos(file, (int)pos, data);

                    count -= len;
                    offset += len;
                    // pos advances after each chunk, so a failure part-way leaves the position
                    // just after the last chunk that was written.
                    pos += len;
                }
            }
        }

        public override void Flush()
        {
        }

        /// <summary>
        /// Closes the stream by closing the file on the card. All changes are committed by the card, so no
        /// explicit commit needs to be done later.
        /// </summary>
        ///
        /// <exception cref="BasicCardFileIOException">whenever an error occurs</exception>
        public override void Close()
        {
            lock (io)
            {
                // close the file and reset the file number (stream no longer
                // is usable)

                if (fileObject != null)
                {
                    // stream opened by file object

                    fileObject.OnCloseStream(this);
                }
                else
                {
                    io.CloseFile(file);
                }

                // A file number of -1 marks the stream as closed.
                file = -1;
                base.Close();
            }
        }

        /// <summary>
        /// Marks this stream as closed. This method is used by files to close a stream. It
        /// doesn't act on the card, it's just to make sure that calls to the read/write/close
        /// methods won't proceed...
        /// </summary>
        internal void SetClosed()
        {
            lock (io)
            {
                file = -1;
            }
        }

        /// <summary>
        /// Smaller than the 253-byte read chunk, since each write command also carries a 4-byte
        /// position.
        /// </summary>
        private const int writeChunkSize = 64;

        /// <summary>
        /// I/O Object
        /// </summary>
        private BasicCardFileIO io;

        /// <summary>
        /// When set, stream can be read
        /// </summary>
        private bool canRead;

        /// <summary>
        /// When set, stream can be writte
        /// </summary>
        private bool canWrite;

        /// <summary>
        /// File number
        /// </summary>
        private int file;

        /// <summary>
        /// Current position (card does round robin one base arrays)
        /// </summary>
        private long pos = 1;
        /// <summary>
        /// Null for streams that opened their file directly.
        /// </summary>
        private BasicCardBinaryFile fileObject = null;
    }
}
