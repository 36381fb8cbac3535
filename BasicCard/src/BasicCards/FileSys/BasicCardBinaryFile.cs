using BasicCard;

namespace BasicCard.BasicCards.FileSys

{

	using System;

	/// <summary>

	/// Represents a Binary file on a Basic Card

	/// </summary>

	public class BasicCardBinaryFile:BasicCardFile
	{
		/// <summary>
		/// Null while the file is not opened through Open; a non-null value marks the file as in
		/// use, and Open refuses to run again until Close clears it.
		/// </summary>
		private BasicCardStream stream = null;
		
		/// <summary>
		/// Constructor: Set the name of the file and its parent directory
		/// </summary>

		/// <param name="filename">Name of the file</param>

		/// <param name="parent">Parent directory</param>

		/// <param name="io">I/O Object to use for communication. Must have its server set.</param>

		public BasicCardBinaryFile(System.String filename, BasicCardDirectory parent, BasicCardFileIO io):base(filename, parent, io)
		{
		}

		/// <summary>
		/// Constructor: Set the name of the file and its parent directory
		/// and derive the file system object of the card service from the parent
		/// directory's one.
		/// </summary>

		/// <param name="filename">Name of the file</param>

		/// <param name="parent">Parent directory</param>

		public BasicCardBinaryFile(System.String filename, BasicCardDirectory parent):this(filename, parent, parent.io)
		{
		}

		/// <summary>
		/// Constructor: Set the name of the file and its parent directory
		/// and derive the file system object from the card service.
		/// </summary>

		/// <param name="filename">Name of the file</param>

		/// <param name="parent">Parent directory</param>

		/// <param name="service">BasicCard service</param>

		public BasicCardBinaryFile(System.String filename, BasicCardDirectory parent, AbstractBasicCardService service):this(filename, parent, new BasicCardFileIO(service))
		{
		}
		
		/// <summary>
		/// Copy Constructor used to convert a BasicCardFile into a BasicCardBinaryFile
		/// </summary>

		/// <param name="file">BasicCardFile to convert</param>

		public BasicCardBinaryFile(BasicCardFile file):base(file)
		{
			// set to an invalid number

			this.filenumber = - 1;
		}
		
		/// <summary>
		/// Copy Constructor
		/// </summary>

		/// <param name="copy">Copy image</param>

		protected BasicCardBinaryFile(BasicCardBinaryFile copy):base(copy)
		{
			// The copy shares the same stream object, so closing either one marks that stream
			// closed for both.
			stream = copy.stream;
		}
		
		/// <summary>
		/// Opens the given file for processing and creates a stream object,
		/// which is available through the Stream property.
		/// </summary>

		/// <param name="forRead">open for read</param>

		/// <param name="forWrite">open for write</param>

		/// <param name="shared">if set, file is public for read data</param>

		/// <param name="append">if set, open for append</param>

		/// <exception cref="BasicCardFileIOException">whenever an error occurs</exception>

		public void  Open(bool forRead, bool forWrite, bool shared, bool append)
		{
			// Locks on the file object itself, so one file object cannot be opened twice at once,
			// but separate objects for the same card file are not serialised here.
			lock (this)
			{
				// Checked before any card command is sent, so a second Open fails without touching
				// the card.
				if (stream != null)
				{
					// if a stream is still set, we have a problem,
					// as this means that the file is still being used for some
					// other purpose
					
					throw new BasicCardFileIOException(BasicCardFileError.feFileOpen);
				}
				
				// open the file

				BasicCardFileOpenMode mode = BasicCardFileOpenMode.ModeBinary;
				
				// A file opened without sharing is locked against concurrent access on the card.
				if (!shared)
				{
					// not shared, means it is locked for concurrent access
					
					mode |= BasicCardFileOpenMode.ShareLocked;
				}
				
				// If neither forRead nor forWrite is set, no branch runs: nothing is opened and
				// Stream stays null.
				if (forRead && forWrite)
				{
					// a read/write file
					
					mode |= BasicCardFileOpenMode.AccessReadWrite;
					// Open with record length 0 opens the file as a plain byte stream; the stream
					// is created afterwards so that it picks up the file number the open just set.
					Open(mode, 0);
					
					// create a stream
					
					stream = new BasicCardStream(io, this, true, true);
				}
				else if (forRead)
				{
					// read only, that's easy
					
					mode |= BasicCardFileOpenMode.AccessRead;
					Open(mode, 0);
					
					// create a stream
					
					stream = new BasicCardStream(io, this, true, false);
				}
				else if (forWrite)
				{
					// The append flag is only used in this write-only branch; read/write opens
					// always start at position 0.
					mode |= BasicCardFileOpenMode.AccessWrite;
					Open(mode, 0);
					
					// create a stream
					
					stream = new BasicCardStream(io, this, false, true);
					
					// Length is queried from the card, so appending costs one extra command; the
					// card checks the position itself on each write.
					if (append)
					{
						// append to the end of the file, don't worry when the
						// handling is not exactly correct, as additionally the
						// card does also do a check
						
						stream.Position = stream.Length;
					}
				}
			}
		}
		
		/// <summary>
		/// Closes the stream object closing the file on the card.
		/// </summary>

		/// <exception cref="BasicCardFileIOException">whenever an error occurs</exception>

		public override void  Close()
		{
			// The card file is closed first; if that throws, the stream keeps its file number and
			// the field is not cleared.
			lock (this)
			{
				// low level file close
				
				base.Close();
				
				// close the stream, if we open it as an object
				
				if (stream != null)
				{
					// SetClosed only resets the stream's file number to -1 and does not call back
					// here, which avoids recursing into Close.
					stream.SetClosed();
				}
				
				// delete stream
				
				stream = null;
			}
		}
		
		/// <summary>
		/// Get returns a Stream object representing the file.
		/// </summary>

		public System.IO.Stream Stream
		{
			get
			{
				// Null until Open succeeds and again after Close.
				return stream;
			}
			
		}
		
		/// <summary>
		/// Callback method to be invoked when close is called (internal)
		/// </summary>

		/// <param name="stream">needs same stream reference as from Stream getter</param>

		internal void  OnCloseStream(System.Object stream)
		{
			// Only the stream returned by Stream may close the file, so a stale stream from an
			// earlier Open cannot close a newer one.
			if (stream == null || this.stream != stream)
			{
				// not a reasonable close operation
				
				throw new BasicCardFileIOException(BasicCardFileError.feFileNotOpen);
			}
			
			// close the file
			
			Close();
		}
		
		/// <summary>
		/// Returns the I/O Object, to which the file system object is 
		/// set.
		/// </summary>

		public BasicCardFileIO IO
		{
			get
			{
				return io;
			}
			
		}
	}
}
