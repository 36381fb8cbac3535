/*
 * Exposes one file opened on the card as a forward-only System.IO.Stream, turning byte-array reads
 * and writes into a series of positioned card calls on a BasicCardFileIO. Each instance keeps its
 * own card file number and its own 1-based position counter, so several streams over the same io
 * do not move each other's position. Every operation that reaches the card locks on the io object,
 * which serializes card access among all streams sharing it. A stream is built either around a
 * file that is already open (by number or by a BasicCardBinaryFile) or by opening a file by name,
 * and Close returns the number either to the owning file object or directly to io.
 */
using System;
using System.IO;
using BasicCard.BasicCards.FileSys;

namespace BasicCard.BasicCards.FileSys {
    /// <summary>
    /// <para>Implementation of <c>System.IO.Stream</c> backed by BasicCardFileIO via card R/W operations.</para>
    /// <para>This is essentially a front-end to <c>BasicCardFileIO</c> that provides each open file,
    /// including those opened via BasicCardFile, with its own current-position pointer.</para>
    /// </summary>
    /// <remarks>
    /// <para>Card reads are done in blocks of at most 253 bytes, card writes in blocks
    /// of at most 64 bytes; this is done in <c>Read</c> and <c>Write</c>.</para>
    /// </remarks>
    [CLSCompliant(true)]
    public class BasicCardStream : Stream {
        /// <summary>
        /// Card file number passed to every io call; -1 marks the stream closed after Close or
        /// SetClosed.
        /// </summary>
        private int file = -1;
        /// <summary>
        /// Card-side position, which is 1-based: the initial 1 corresponds to Position 0.
        /// </summary>
        private long pos = 1;
        private bool canRead = false;
        private bool canWrite = false;
        private BasicCardFileIO io;
        /// <summary>
        /// Set only by the file-object constructor; when present, Close notifies this object
        /// instead of closing the card file itself.
        /// </summary>
        private BasicCardBinaryFile fileObject;

        /// <summary>
        /// Wraps a file number opened elsewhere; Close will close that number on the card directly.
        /// </summary>
        internal BasicCardStream(BasicCardFileIO io, int fileNumber, bool canRead, bool canWrite) {
            this.io = io;
            this.file = fileNumber;
            this.canRead = canRead;
            this.canWrite = canWrite;
        }

        /// <summary>
        /// Takes the file number from the file object and keeps the object so that Close goes
        /// through its OnCloseStream.
        /// </summary>
        internal BasicCardStream(BasicCardFileIO io, BasicCardBinaryFile fileObject, bool canRead, bool canWrite) {
            this.io = io;
            this.file = fileObject.FileNumber;
            this.fileObject = fileObject;
            this.canRead = canRead;
            this.canWrite = canWrite;
        }

        /// <summary>
        /// Opens the named file in binary mode, mapping the two flags to a single access flag and
        /// adding an exclusive lock unless shared is requested.
        /// </summary>
        internal BasicCardStream(BasicCardFileIO io, string filename, bool forRead, bool forWrite, bool shared) {

            // Setup open mode for file.
            BasicCardFileOpenMode openMode = BasicCardFileOpenMode.ModeBinary;
            // Both flags give AccessReadWrite; with neither flag no access bit is added, so only
            // ModeBinary (plus ShareLocked when not shared) is passed.
            if (forRead && forWrite) {
                openMode |= BasicCardFileOpenMode.AccessReadWrite;
            }
            else if (forRead) {
                openMode |= BasicCardFileOpenMode.AccessRead;
            }
            else if (forWrite) {
                openMode |= BasicCardFileOpenMode.AccessWrite;
            }
            if (!shared) {
                openMode |= BasicCardFileOpenMode.ShareLocked;
            }
            this.io = io;
            // OpenFile runs before the capability flags are set, so if it throws, no stream object
            // is produced.
            file = io.OpenFile(filename, openMode, 0);
            this.canRead = forRead;
            this.canWrite = forWrite;
        }

        /// <summary>
        /// Creates a new BasicCardFileIO for the service, so this stream locks on an io object of
        /// its own.
        /// </summary>
        internal BasicCardStream(AbstractBasicCardService service, string filename, bool forRead, bool forWrite, bool shared) : this(new BasicCardFileIO(service), filename, forRead, forWrite, shared) {
        }

        /// <summary>
        /// Determine whether <b>BasicCardStream</b> supports reading.
        /// </summary>
        public override bool CanRead {
            get { return canRead; }
        }

        /// <summary>
        /// Determine whether <b>BasicCardStream</b> supports writing.
        /// </summary>
        public override bool CanWrite {
            get { return canWrite; }
        }


        /// <summary>
        /// Determine whether <b>BasicCardStream</b> supports seeking.
        /// This always returns <c>false</c>.
        /// </summary>
        public override bool CanSeek {
            get { return false; }
        }

        /// <summary>
        /// Obtain the total length of the <b>BasicCardStream</b> in bytes.
        /// This is not cached in the stream, so it is recalculated on every invocation.
        /// </summary>
        public override long Length {
            get {
                // Queries the card on every call; Read calls this while it already holds the same
                // lock, which works because Monitor locks are re-entrant.
                lock (io) {
                    return io.GetFileLength(file);
                }
            }
        }

        /// <summary>
        /// Set/obtain the current position of the <b>BasicCardStream</b>. From the outside the
        /// position starts at zero, while on the Card the corresponding pointer starts at one.
        /// Inside this class, we stay with the card-style pointer to avoid confusion. Thus the
        /// <b>Position</b> property of <b>BasicCardStream</b> is 1 smaller than the corresponding
        /// card-level pointer.
        /// </summary>
        public override long Position {
            get {
                // Converts the card's 1-based pointer to the 0-based Stream position.
                return pos - 1;
            }
            set {
                // Allowed even though CanSeek is false, and not range-checked; the next Read or
                // Write starts at card position value + 1.
                pos = value + 1;
            }
        }

        /// <summary>
        /// This throws an exception since BasicCardStream does not support seek.
        /// </summary>
        public override long Seek(long offset, SeekOrigin origin) {
            // Refused whatever the arguments; Position is the only way to move the pointer.
            throw new InvalidOperationException();
        }

        /// <summary>
        /// This throws an exception since BasicCardStream does not support set length.
        /// </summary>
        public override void SetLength(long value) {
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Largest number of bytes sent to the card in one FilePutPos call.
        /// </summary>
        const int writeChunkSize = 64;

        /// <summary>
        /// <para>This function reads up to <paramref name="count"/>-many bytes into buffer <paramref name="buffer"/>,
        /// starting to put data into the buffer at position <paramref name="offset"/> in the buffer. It returns
        /// the number <c>n</c> of bytes that it was able to obtain from the card.</para>
        /// <para>The function will attempt to get as many bytes as it is supposed to get. It stops if
        /// (a) <paramref name="count"/> bytes could be read, or
        /// (b) the end-of-file in the current BasicCard-level open file has been reached, or
        /// (c) no data could be acquired from the card.</para>
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) {

            // Checked before taking the lock, so a stream without read access fails without
            // contacting the card.
            if (!canRead) {
                throw new InvalidOperationException("Cannot read from this stream.");
            }

            lock (io) {
                if (buffer == null) {
                    throw new ArgumentNullException("buffer");
                }

                // The sum is taken as long so a large offset plus count cannot overflow int and
                // slip past the check.
                if (offset < 0 || count < 0 || ((long)offset + count > buffer.Length)) {
                    throw new ArgumentOutOfRangeException();
                }

                if (count == 0) {
                    // Nothing to do
                    return 0;
                }

                {
                    // Figure out how many bytes to copy into buffer because the end
                    // of the file might be buried in the middle of things.
                    long l = this.Length - this.Position;
                    // At or past the end of the file Read returns 0, the usual Stream end-of-data
                    // signal.
                    if (l <= 0) {
                        return 0;
                    }
                    // Example: with file length 100, Position 90 and count 50, l is 10, so count
                    // drops to 10.
                    if (count > l) {
                        count = (int)l;
                    }
                }

                // Read from connected file. Repeat until everything read
                int totalBytesRead = 0;
                // Offset from pos of the next card read; pos itself advances only after every
                // chunk has succeeded.
                int curPos = 0;
                // Example: a count of 600 is fetched as 253, 253 and 94 bytes, each starting at
                // pos + curPos.
                while (count > 0) {

                    // Client wants this much more
                    int bytesToBeRead = count;

                    // Throttle down to something I will be guaranteed to be able to read in one gulp.
                    if (bytesToBeRead > (255 - 1 - 1)) {
                        // Caps one card read at 253 bytes.
                        bytesToBeRead = 255 - 1 - 1;
                    }

                    // Now, read. The returned length is taken as the actual input read length.
                    byte[] newData = io.FileGetPos(file, (int)(pos + curPos), bytesToBeRead);

                    // The card may return fewer bytes than asked; the loop just continues from
                    // where that reply ended.
                    int bytesRead = newData.Length;

                    // We received 0 bytes, so it is not reasonable to expect more bytes
                    // at this point; hence, fail.
                    if (bytesRead == 0) {
                        // An empty reply while bytes are still expected counts as an error, which
                        // also keeps the loop from spinning forever. When this throws, pos is
                        // unchanged though earlier chunks are already in buffer.
                        throw new BasicCardFileIOException(BasicCardFileError.feReadError);
                    }

                    Array.Copy(newData, 0, buffer, offset, bytesRead);

                    curPos += bytesRead;
                    count -= bytesRead;
                    totalBytesRead += bytesRead;
                    offset += bytesRead;
                }

                // Update pointer
                pos += curPos;

                // Equals count after trimming to the end of the file, since the loop exits only
                // when count reaches zero.
                return totalBytesRead;
            }
        }

        /// <summary>
        /// This function writes <paramref name="count"/>-many bytes of data from <paramref name="buffer"/>
        /// starting at <paramref name="offset"/>.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count) {

            // Checked before the lock, as in Read.
            if (!canWrite) {
                throw new InvalidOperationException("Cannot write to this stream.");
            }

            lock (io) {
                if (buffer == null) {
                    throw new ArgumentNullException("buffer");
                }

                if (offset < 0 || count < 0 || ((long)offset + count > buffer.Length)) {
                    throw new ArgumentOutOfRangeException();
                }

                if (count == 0) {
                    // Nothing to do
                    return;
                }

                // Write to connected file. Repeat until everything written
                byte[] newData = null;
                // Unlike Read, pos moves after each chunk, so if a FilePutPos call throws, the
                // chunks already sent are counted in Position.
                while (count > 0) {

                    // Client wants this filled
                    int bytesToBeWritten = count;

                    // Throttle down to something I will be guaranteed to be able to write in one gulp.
                    if (bytesToBeWritten > writeChunkSize) {
                        // Example: 150 bytes are written as 64, 64 and 22.
                        bytesToBeWritten = writeChunkSize;
                    }

                    // The 64-byte array is reused for full chunks; a new one is made only when the
                    // size changes, as for the final 22-byte chunk.
                    if (newData == null || newData.Length != bytesToBeWritten) {
                        newData = new byte[bytesToBeWritten];
                    }

                    Array.Copy(buffer, offset, newData, 0, bytesToBeWritten);

                    // The whole array is sent, so its length must equal the chunk size, which the
                    // reallocation above ensures.
                    io.FilePutPos(file, (int)pos, newData);
                    count -= bytesToBeWritten;
                    offset += bytesToBeWritten;
                    pos += bytesToBeWritten;
                }
            }
        }

        /// <summary>
        /// This function implements <c>Stream.Flush</c>. It effectively ignores
        /// this request since BasicCardStream does not buffer write data at the
        /// higher level.
        /// </summary>
        public override void Flush() {
        }

        /// <summary>
        /// This function implements <c>Stream.Close</c>. It closes the BasicCardStream
        /// and, from then on, it is no longer usable.
        /// </summary>
        public override void Close() {
            // Holding the io lock keeps Close from running in the middle of another card call on
            // the same io.
            lock (io) {
                // A stream made from a BasicCardBinaryFile lets that object handle the close; any
                // other stream closes its card file number itself.
                if (fileObject != null)
                    fileObject.OnCloseStream(this);
                else
                    io.CloseFile(file);
                // Marks the stream closed once the card or the owning object has been told.
                file = -1;
                // Runs the base Stream close logic, which disposes the stream.
                base.Close();
            }
        }

        /// <summary>
        /// Internal function to set this stream to closed.
        /// </summary>
        internal void SetClosed() {
            // Marks the stream closed without any card call or owner notification, unlike Close.
            lock (io) {
                file = -1;
            }
        }
    }
}
