using BasicCard;

namespace BasicCard.BasicCards.FileSys

{
	/// <summary>
	/// Non-abstract implementation of BasicCardFileSystemObject
	/// </summary>
	internal class _BasicCardFileSystemObject:BasicCardFileSystemObject
	{
		/// <summary>
		/// Only used to read the attributes of an entry before its real type is known.
		/// </summary>
		internal _BasicCardFileSystemObject(System.String filename, BasicCardDirectory parent, BasicCardFileIO io):base(filename, parent, io)
		{
		}
		
		/// <summary>
		/// Dummy
		/// </summary>
		public override void  Remove()
		{
		}
	}
}
