using BasicCard;

namespace BasicCard.BasicCards.FileSys

{
    using System;

    /// <summary>

    /// Represents a Directory on a Basic Card
    /// </summary>
    public class BasicCardDirectory : BasicCardFileSystemObject
    {
        /// <summary>
        ///Returns the root directory of an io object
        ///@param io   io object the directory belongs to
        ///@return root directory object
        /// </summary>
        public static BasicCardDirectory RootDirectory(BasicCardFileIO io)
        {
            // The root is the only directory built with a null parent; its name is the separator
            // string alone.
            return new BasicCardDirectory(SeparatorCharString, null, io);
        }

        /// <summary>
        /// Constructor: Set the name of the directory and its parent directory,
        /// and the card to be used.
        /// </summary>
        ///
        /// <param name="dirname">Name of the file</param>
        /// <param name="parent">Parent directory</param>
        /// <param name="io">I/O Object to use for communication. Must have its server set.</param>
        public BasicCardDirectory(System.String dirname, BasicCardDirectory parent, BasicCardFileIO io)
            : base(dirname, parent, io)
        {
        }

        /// <summary>
        /// Constructor: Set the name of the directory and its parent directory
        /// and derive the file system object of the card service from the parent
        /// directory's one.
        /// </summary>
        ///
        /// <param name="dirname">Name of the dir</param>
        /// <param name="parent">Parent directory</param>
        public BasicCardDirectory(System.String dirname, BasicCardDirectory parent)
            : this(dirname, parent, parent.io)
        {
        }

        /// <summary>
        /// Copy Constructor
        /// </summary>
        ///
        /// <param name="copy">Copy image</param>
        protected BasicCardDirectory(BasicCardDirectory copy)
            : base(copy)
        {
        }

        /// <summary>
        /// Creates a new directory on the card.
        /// </summary>
        ///
        /// <exception cref="BasicCardFileIOException">if an error occured</exception>
        public void Create()
        {
            lock (io)
            {
                // The card creates the directory first; Refresh then updates the cached
                // information from the card.
                io.MakeDirectory(AbsolutFilename);
                Refresh();
            }
        }

        /// <summary>
        /// Lists the names of all files and directories, which are contained in
        /// the current directory.
        /// </summary>
        ///
        /// <param name="search">specifies a search with possible wildcards to find only
        ///              specific objects.</param>
        /// <returns>the names of the files found.</returns>
        public System.String[] ListNames(System.String search)
        {
            lock (io)
            {
                // The search pattern is resolved against this directory's absolute path, so
                // callers pass a relative pattern such as "*".
                search = Concat(AbsolutFilename, search);
                System.String[] files = io.FindFiles(search);
                return files;
            }
        }

        /// <summary>
        /// Lists the names of all files and directories, which are contained in
        /// the current directory.
        /// </summary>
        ///
        /// <returns>the names of the files found.</returns>
        public System.String[] ListNames()
        {
            // "*" matches every entry in the directory.
            return ListNames("*");
        }

        /// <summary>
        /// Lists all files and directories, which are contained in the directory
        /// object.
        /// </summary>
        ///
        /// <param name="search">specifies a search with possible wildcards to find only
        ///              specific objects.</param>
        /// <returns>BasicCardFileSystemObject representing the found objects.</returns>
        public BasicCardFileSystemObject[] List(System.String search)
        {
            // ListNames locks io again; the lock is re-entrant for the same thread, so the whole
            // listing runs as one unit against other users of io.
            lock (io)
            {
                System.String[] names = ListNames(search);
                BasicCardFileSystemObject[] files = new BasicCardFileSystemObject[names.Length];

                // check, whether file is a directory and retrieve the info

                for (int i = 0; i < names.Length; i++)
                {
                    // check the attriubtes

                    BasicCardFileSystemObject g = new _BasicCardFileSystemObject(names[i], this, io);
                    // A temporary object only reads the attributes; the typed object is built
                    // afterwards with the same name.
                    if (g.IsDirectory)
                    {
                        files[i] = new BasicCardDirectory(names[i], this, io);
                    }
                    else if (g.IsFile)
                    {
                        files[i] = new BasicCardFile(names[i], this, io);
                    }
                    else
                    {
                        // An entry that is neither a directory nor a file aborts the whole listing
                        // instead of leaving a null slot in the array.
                        throw new BasicCardFileIOException(BasicCardFileError.feUnexpectedError);
                    }
                }

                return files;
            }
        }

        /// <summary>
        /// Lists all files and directories, which are contained in the directory
        /// object.
        /// </summary>
        ///
        /// <returns>BasicCardFileSystemObject representing the found objects.</returns>
	    public BasicCardFileSystemObject[] List() 
        {
            return List("*");
        }
        
        /// <summary>
        /// Set this directory as the current directory on the BasicCard. Some
        /// APIs might create files in the current directory, but expect to find
        /// them in the appropriate directory, being different from the current
        /// directory in most cases.
        /// </summary>
        /// <exception cref="BasicCardFileIOException">if something went wrong</exception>
        public void SetCurrentDirectory() 
        {
            lock (io)
            {
                // Changes the card's current directory, which is shared state that every later
                // relative path on the card depends on.
                io.ChangeCurrentDirectory(AbsolutFilename);
            }
        }

        /// <summary>
        /// Return the absolut filename of a child relative to the current directory.
        /// </summary>
        ///
        /// <param name="filename">file name to derive</param>
        /// <returns> absolute file name of the child</returns>
        public System.String ChildName(System.String filename) 
        {
            System.String absname;
            lock (io)
            {
                // Built from the filename field and not from AbsolutFilename; for example, a
                // directory "a" and child "b" give "a" followed by the separator and "b".
                absname = AppendSeparatorChar(this.filename).Append(filename).ToString();
            }
            
            return absname;
        }
        
        /// <summary>
        /// Getter method. Get a BDF file as an object.
        /// </summary>
        ///
        /// <param name="filename">name of the file</param>
        /// <returns> Returns a file object</returns>
        public BasicCardBinaryFile GetBinaryFile(System.String filename) 
        {
            // The bare name is passed with this directory as its parent.
            return new BasicCardBinaryFile(filename, this, io);
        }
        
        /// <summary>
        /// Removes the directory this object is made for, may
        /// only be called, if no list or chain was called directly before, otherwise
        /// you might delete the wrong file...
        /// </summary>
        /// <exception cref="BasicCardFileIOException">if something went wrong.</exception>
        public override void Remove() 
        {
            lock (io)
            {
                // The card removes the directory first; if that fails, Refresh is skipped and the
                // cached state stays unchanged.
                io.RemoveDirectory(AbsolutFilename);
                // updte internal information in the parent and this one.

                Refresh();
            }
        }
        
        /// <summary>
        /// Getter methof. Get a subdirectory as an object.
        /// </summary>
        ///
        /// <param name="dirname">name of the subdirectory</param>
        /// <returns>a directory object</returns>
        public BasicCardDirectory GetSubDirectory(System.String dirname) 
        {
            return new BasicCardDirectory(dirname, this, io);
        }
    }
}
