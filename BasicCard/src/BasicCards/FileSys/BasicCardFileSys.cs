/*
 * Concrete card entries built on the shared path and lock logic. BasicCardFile tracks an open file
 * number and a cached size. BasicCardBinaryFile opens a file in binary mode and exposes it as a
 * BasicCardStream, and BasicCardDirectory creates, lists, removes and selects directories. A file
 * number of -1 means closed: Open stores the number the card returns, and Close hands it back and
 * resets it, so each successful Open is paired with one Close. Listing turns each name the card
 * returns into a directory or file object by asking the card for its attributes.
 */
using System.IO;

namespace BasicCard.BasicCards.FileSys
{
	public class BasicCardFile : BasicCardFileSystemObject
	{

		public BasicCardFile (string filename, BasicCardDirectory parent, BasicCardFileIO io)
			:
			base (filename, parent, io)
		{}

		protected BasicCardFile (BasicCardFile copy)
			:
			base (copy)
		{
			filenumber = copy.filenumber;
			size = copy.size;
		}

		// protected methods - only accessible from subclasses
		protected int Open (BasicCardFileOpenMode mode, int recordLength)
		{
			// A second Open without Close raises feFileOpen, so each object holds at most one card
			// handle.
			lock (io)
			{
				if ( -1 != filenumber)
				{
					throw new BasicCardFileIOException (BasicCardFileError.feFileOpen);
				}
				filenumber = io.OpenFile (AbsolutFilename, mode, recordLength);
				return filenumber;
			}
		}
        

		public virtual void Close()
		{
			// critical section - locked
			lock (io)
			{
				if ( -1 == filenumber)
				{
					throw new BasicCardFileIOException (BasicCardFileError.feFileNotOpen);
				}
				io.CloseFile (filenumber);
				filenumber = -1;
			}
		}

		
		// open state info
		public bool IsOpen
		{
			get
			{
				return -1 != filenumber;
			}
		}

		// size and type information
		private int size = -1;

		public int Size
		{
			get
			{
				lock (io)
				{
					// The size is cached after its first read; Refresh resets it to -1.
					if ( -1 != size)
					{
						return size;
					}
					// A closed file is opened read-only just long enough to read its length and is
					// closed again in the finally block, so the object stays closed even if the
					// query fails; this needs read access.
					if ( -1 == filenumber)
					{
						Open (BasicCardFileOpenMode.ModeBinary | BasicCardFileOpenMode.AccessRead, 0) ;
						try
						{
							size = io.GetFileLength (filenumber);
						}
						finally
						{
							Close ();
						}
					}
					else
					{
						size = io.GetFileLength (filenumber);
					}
					return size;
				}
			}
		}

		public override void Refresh()
		{
			lock (io)
			{
				size = -1;
				base.Refresh ();
			}
		}

		public override void Remove()
		{
			lock (io)
			{
				io.DeleteFile (AbsolutFilename);
				// Only the base caches are cleared, so Exists asks the card again on its next
				// call.
				base.Refresh ();
			}
		}


		// internal methods - only accessible from package
		internal int FileNumber
		{
			get
			{
				return filenumber;
			}
		}
		internal int filenumber = -1;
	}



    public class BasicCardBinaryFile : BasicCardFile
    {
            public BasicCardBinaryFile(string filename, BasicCardDirectory parent, BasicCardFileIO io)
                :
                base(filename, parent, io)
            {}
            public BasicCardBinaryFile(string filename, BasicCardDirectory parent)
                :
                base(filename, parent, parent.io)
            {}
            public BasicCardBinaryFile(string filename, BasicCardDirectory parent, AbstractBasicCardService service)
                :
                base(filename, parent, new BasicCardFileIO(service))
            {}
            /**
             * Create a Binary file from a normal BasicCardFile.
             * This is a special function. Use only to manipulate basic card properties
             * (ReadLocks etc).
             * In all other cases explicit filenames should be used in construction !
             **/
            public BasicCardBinaryFile(BasicCardFile file)
                :
                base(file)
            {
                // The base copy takes the source's file number; resetting it makes the new object
                // start closed and own none of the source's handle.
                filenumber = -1;
            }

            protected BasicCardBinaryFile(BasicCardBinaryFile copy)
                : base(copy)
            {
                stream = copy.stream;
            }
            // accessible file mode

            public void Open(bool forRead, bool forWrite, bool shared, bool append)
            {
                    // Here the stream field marks the object as open; the inner Open also takes
                    // the io lock and rejects a second handle.
                    lock (this)
                    {
                            if (null != this.stream)
                            {
                                    throw new BasicCardFileIOException(BasicCardFileError.feFileOpen);
                            }

                            BasicCardFileOpenMode mode = BasicCardFileOpenMode.ModeBinary;
                            // Unless shared, ShareLocked is added to the mode.
                            if (!shared)
                            {
                                    mode = mode | BasicCardFileOpenMode.ShareLocked;
                            }
                            // The access mode and the stream's read and write flags follow the two
                            // booleans; with neither set nothing is opened and Stream stays null.
                            if (forRead && forWrite)
                            {
                                    mode = mode | BasicCardFileOpenMode.AccessReadWrite;
                                    Open(mode, 0);
                                    this.stream = new BasicCardStream(this.io, this, true, true);
                            }
                            else if (forRead)
                            {
                                    mode = mode | BasicCardFileOpenMode.AccessRead;
                                    Open(mode, 0);
                                    this.stream = new BasicCardStream(this.io, this, true, false);
                            }
                            else if (forWrite)
                            {
                                    mode = mode | BasicCardFileOpenMode.AccessWrite;
                                    Open(mode, 0);
                                    this.stream = new BasicCardStream(this.io, this, false, true);

                                    // Append only applies to write-only opens: the stream is moved
                                    // to its length so writes go after the existing bytes.
                                    if (append)
                                    {
                                            this.stream.Position = this.stream.Length;
                                    }
                            }
                    }
            }
            public override void Close()
            {
                    lock (this)
                    {
                            // base.Close runs first and raises feFileNotOpen on a closed file, in
                            // which case the stream field is left as it was.
                            base.Close();
                            if (this.stream != null)
                            {
                                    this.stream.SetClosed();
                            }
                            this.stream = null;
                    }
            }
            // here's a hook to get a Stream for basic card access
            public Stream Stream
            {
                    get
                    {
                            return this.stream;
                    }
            }
            
            internal void OnCloseStream(object stream)
            {
                    // Only the stream this object currently holds may close it; null or any other
                    // object raises feFileNotOpen.
                    if (stream == null || !object.ReferenceEquals(this.stream, stream))
                    {
                            throw new BasicCardFileIOException(BasicCardFileError.feFileNotOpen);
                    }
                    Close();
            }


            
            private BasicCardStream stream = null;

            public BasicCardFileIO IO
            {
                get
                {
                    return this.io;
                }
            }
    }

	public class BasicCardDirectory : BasicCardFileSystemObject
	{

		public static BasicCardDirectory RootDirectory(BasicCardFileIO io)
		{
			return new BasicCardDirectory (BasicCardFileSystemObject.SeparatorCharString ,  null,  io);
		}
		public BasicCardDirectory (string dirname, BasicCardDirectory parent, BasicCardFileIO io)
			:
			base (dirname, parent, io)
		{
		}
		public BasicCardDirectory (string dirname, BasicCardDirectory parent)
			:
			base (dirname, parent, parent.io)
		{}
		protected BasicCardDirectory (BasicCardDirectory copy)
			:
			base (copy)
		{
			}

		public void Create()
		{
			lock (io)
			{
				io.MakeDirectory (AbsolutFilename);
				// Refresh drops any attribute cached before creation, so Exists and IsDirectory
				// ask the card again.
				Refresh();
			}
		}

		public string[] ListNames (string search)
		{
			lock (io)
            {
                // The pattern is joined onto the absolute path; e.g. "\docs" with "*" sends
                // "\docs\*" and the root with "*" sends "\*".
                search = BasicCardFileSystemObject.Concat (AbsolutFilename, search);

                string[] fileList = io.FindFiles(search);

                return fileList;
            }
		}
		public string[] ListNames()
		{
			return ListNames("*");
		}

		public BasicCardFileSystemObject[] List(string search)
		{
           lock (io)
			{
				string[] fileList = ListNames(search);
				BasicCardFileSystemObject[] fileObjList = new BasicCardFileSystemObject[fileList.Length];
				for (int i = 0; i < fileList.Length; i++)
				{
					// Each name is resolved relative to this directory; IsDirectory fetches the
					// attribute and IsFile reuses the cached value, so each entry costs one
					// attribute query. An entry that is neither aborts the whole listing with
					// feUnexpectedError.
					BasicCardFileSystemObject probe = new _BasicCardFileSystemObject(fileList[i],this,io);

					if (probe.IsDirectory)
					{
						fileObjList[i] = new BasicCardDirectory(fileList[i], this, io);
					}
					else if (probe.IsFile)
					{
						fileObjList[i] = new BasicCardFile(fileList[i], this, io);
					}
					else
					{
						throw new BasicCardFileIOException(BasicCardFileError.feUnexpectedError);
					}
				}
				return fileObjList;
			}
		}
		public BasicCardFileSystemObject[] List()
		{
			return List("*");
		}
		public void SetCurrentDirectory()
		{
			lock (io)
			{
				io.ChangeCurrentDirectory(AbsolutFilename);
			}
		}
		// subdirectory/file helpers
		public string ChildName(string filename)
		{
			lock (io)
			{
				// Joins this entry's own name, not its absolute path, with the given name; e.g.
				// "docs" and "x" give "docs\x".
				return AppendSeparatorChar(this.filename).Append(filename).ToString();
			}
		}
       
		public BasicCardDirectory GetSubDirectory(string dirname)
		{
			return new BasicCardDirectory(dirname, this, io);
		}

		public BasicCardBinaryFile GetBinaryFile(string filename)
		{
			return new BasicCardBinaryFile (filename, this, io);
		}

		// this does not delete a directory (like the java File.delete or win32 RemoveDirectory),
		// but a file or an empty directory only, just like new File(name).delete() in java does
		public override void Remove()
		{
			lock (io)
			{
				io.RemoveDirectory(AbsolutFilename);
				Refresh();
			}
		}
	}

}
