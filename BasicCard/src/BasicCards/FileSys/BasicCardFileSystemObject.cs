/*
 * Base for entries of the card file system. It turns a name and an optional parent into a chain of
 * directory objects, and builds the absolute path by walking that chain upward. Existence, rename
 * and lock requests for that path go to the shared BasicCardFileIO. Every card access runs under a
 * lock on that io object, so all entries built on one io are serialised. Attributes and lock
 * information are cached on first read: Refresh drops both, and each lock setter drops the lock
 * information so the next read asks the card again. Subclasses supply Remove.
 */
using System;
using System.Text;

namespace BasicCard.BasicCards.FileSys
{
	[CLSCompliant(true)]
	public abstract class BasicCardFileSystemObject : ICloneable
	{
		protected BasicCardFileSystemObject(string filename, BasicCardDirectory parent, BasicCardFileIO io)
		{
			// The io reference is stored first and then serves as the lock object for the whole
			// path resolution.
			lock (this.io = io)
			{
				if (filename == null || filename.Length == 0)
				{
					throw new BasicCardFileIOException(BasicCardFileError.feBadFilename);
				}

				// Every segment but the last becomes a directory object; e.g. "a\b" under parent d
				// gives a parent "a" whose parent is d, and filename "b".
				string[] path = SplitPath(filename);

				if (parent == null)
				{
					isRoot = false;
					if (filename.Equals(SeparatorCharString))
					{
						isRoot = true;
						this.filename = SeparatorCharString;
						this.parent = null;
					}
					else if (filename[0] == SeparatorChar)
					{
						BasicCardDirectory p = BasicCardDirectory.RootDirectory(io);

						for (int i = 0; i < path.Length - 1; i++)
						{
							p = new BasicCardDirectory(path[i], p, io);
						}
						this.parent = p;
						this.filename = path[path.Length - 1];
					}
					else
					{
						// With no parent the chain starts from a null parent, so its top entry
						// reports the card's current directory as its absolute name (see
						// AbsolutFilename).
						BasicCardDirectory p = null;

						for (int i = 0; i < path.Length - 1; i++)
						{
							p = new BasicCardDirectory(path[i], p, io);
						}
						this.parent = p;
						this.filename = path[path.Length - 1];
					}
				}
				else
				{
					// ABSOLUT file name with parent. This is unallowed => exception
					if (filename[0] == SeparatorChar)
					{
                        throw new BasicCardFileIOException(BasicCardFileError.feBadFilename);
					}

					// construct new file structure
					BasicCardDirectory p = parent;

					for (int i = 0; i < path.Length - 1; i++)
					{
						p = new BasicCardDirectory(path[i], p, io);
					}

					this.parent = p;
					this.filename = path[path.Length - 1];
				}
			}
		}

		#region clone constructor
		/// <summary>
		/// Constructor for cloning
		/// </summary>
		/// <param name="copy"></param>
		protected BasicCardFileSystemObject(BasicCardFileSystemObject copy)
		{
			attrib = copy.attrib;
			filename = copy.filename;
			io = copy.io;
			isRoot = copy.isRoot;
			lockinfo = copy.lockinfo;
			parent = copy.parent;
		}
		#endregion
		internal BasicCardFileIO io;
		internal string filename;

		// query methods
		public bool Exists
		{
			get
			{
				lock (io)
				{
					// -1 and 0 both count as absent; the answer comes from the cached attribute,
					// so it only changes after Refresh clears the cache.
					int fa = (int)Attrib;
					return !(fa == -1 || fa == 0);
				}
			}
		}
		public void Rename(string newName)
		{
			lock (io)
			{
				// The new name is resolved against the current parent through a temporary
				// BasicCardFile, so an absolute newName raises feBadFilename whenever a parent is
				// set; filename changes only after the card accepts the rename.
				string oldAbsolut = AbsolutFilename;
				// get absolut name for new file object
				BasicCardFile f = new BasicCardFile(newName, parent, io);
				string newAbsolut = f.AbsolutFilename;
				io.RenameFile(oldAbsolut, newAbsolut);
				filename = f.filename;
			}
		}

		/// <summary>
		/// Error marks the cache as empty; Attrib fetches from the card whenever it sees this
		/// value.
		/// </summary>
		private BasicCardFileAttrib attrib = BasicCardFileAttrib.Error;  // cached file attributes

		public bool IsDirectory
		{
			get
			{
				lock (io)
				{
					if (!Exists)
					{
						return false;
					}
					return Attrib == BasicCardFileAttrib.Dir;
				}
			}
		}
		public bool IsRootDirectory
		{
			get { return isRoot; }
		}
		public bool IsFile
		{
			get
			{
				lock (io)
				{
					if (!Exists)
					{
						return false;
					}
					return Attrib == BasicCardFileAttrib.File;
				}
			}
		}
		public virtual void Refresh()
		{
			lock (io)
			{
				attrib = BasicCardFileAttrib.Error;  // invalid -
				lockinfo = null;
			}
		}

		private BasicCardFileAttrib Attrib
		{
			get
			{
				lock (io)
				{
					if (attrib == BasicCardFileAttrib.Error)
					{
						attrib = io.GetFileAttrib(AbsolutFilename);
					}
					return attrib;
				}
			}
		}

		// query lock informations
		private BasicCardFileLockInfo lockinfo;

		public BasicCardFileLockInfo LockInfo
		{
			get
			{
				lock (io)
				{
					if (lockinfo == null)
					{
						lockinfo = io.GetLockInfo(AbsolutFilename);
					}
					return lockinfo;
				}
			}
		}

		// add/remove custom locks
		public void SetCustomLock()
		{
			lock (io)
			{
				io.SetCustomLock(AbsolutFilename);
				lockinfo = null;
			}
		}
		public void SetReadLock(bool lockval, int[] keys)
		{
			lock (io)
			{
				io.SetReadLock(AbsolutFilename, lockval, keys);
				lockinfo = null;
			}
		}
		public void SetWriteLock(bool lockval, int[] keys)
		{
			lock (io)
			{
				io.SetWriteLock(AbsolutFilename, lockval, keys);
				lockinfo = null;
			}
		}
		public void SetReadWriteLock(bool lockval, int[] keys)
		{
			lock (io)
			{
				io.SetReadWriteLock(AbsolutFilename, lockval, keys);
				lockinfo = null;
			}
		}
		/* Get the actual name of this filesystem object in terms of global content,
		 * eg. not path information etc.
		 */
		public string Filename
		{
			get { return filename; }
		}
		/* Absolute name with directory path. Works only for existent directories.
		 */
		public string AbsolutFilename
		{
			get
			{
				lock (io)
				{
					// Built recursively: root gives the separator, a parent-less entry gives the
					// card's current directory, otherwise it is parent path plus separator plus
					// name, with no doubled separator under root. E.g. "docs" under root gives
					// "\docs", and "x" under that gives "\docs\x".
					if (isRoot) { return SeparatorCharString; }
					if (parent == null) { return io.GetCurrentDirectory(); }
					string parentPath = parent.AbsolutFilename;
					if (parentPath.Equals(SeparatorCharString)) { return parentPath + filename; }
					return parentPath + SeparatorCharString + filename;
				}
			}
		}

		// helper methods for path handling
		protected static System.Text.StringBuilder AppendSeparatorChar(string name)
		{
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			// Null or empty yields just the separator; a trailing separator is not doubled, so "\"
			// stays "\" and "\docs" becomes "\docs\".
			if (null == name || 0 == name.Length) { sb.Append(SeparatorChar); return sb; }

			if (name[name.Length - 1] == SeparatorChar) { sb.Append(name); }
			else
			{
				sb.Append(name);
				sb.Append(SeparatorChar);
			}
			return sb;
		}
		protected static string Concat(string path, string name)
		{
			if (name == null) { name = ""; }
			// A leading separator on name is dropped so the join never doubles it; Concat("\docs",
			// "\*") and Concat("\docs", "*") both give "\docs\*".
			if ((name.Length > 0) && (name[0] == SeparatorChar))
			{
				name = name.Substring(1);
			}

			return AppendSeparatorChar(path).Append(name).ToString();
		}
		public static string[] SplitPath(string filename)
		{
			// String.Split keeps empty segments, so a leading separator yields an empty first
			// element.
			return filename.Split(new char[] { SeparatorChar });
		}
		public string[] SplitPath()
		{
			return SplitPath(filename);
		}
		public static char SeparatorChar
		{
			get { return '\\'; }
		}
		public static string SeparatorCharString
		{
			get { return SeparatorChar.ToString(); }
		}

		// access to fields
		BasicCardDirectory parent;
		bool isRoot;

		public override string ToString()
		{
			return base.ToString() + ":" + filename;
		}

		public BasicCardDirectory Parent
		{
			set
			{
				if (isRoot)
				{
					throw new BasicCardFileIOException(BasicCardFileError.feRenameError);
				}
				parent = value;
			}
			get { return parent; }
		}
		#region ICloneable Members

		public object Clone()
		{
			// MemberwiseClone makes a shallow copy, so the clone shares io, parent and the cached
			// values' references with the original.
			return this.MemberwiseClone();
		}

		#endregion
		public abstract void Remove();
	}
}
