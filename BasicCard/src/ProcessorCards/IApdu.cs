/*
 * Read-only view of an APDU as bytes, through an indexer, a length and the whole Data array, so
 * that virtual readers can handle commands and responses in the same way.
 */
namespace BasicCard.ProcessorCards
{
	using System;

	/// <summary>
	/// Interface defining a command-response pair abstraction of
	/// a byte array.
	/// </summary>
	/// <remarks>
	/// It is used to present a common interface for virtual readers,
	/// but it could be used elsewhere
	/// </remarks>
	[CLSCompliant(true)]
	public interface IApdu 
	{
		byte this[int index] { get; }
		int Length { get; }
		byte[] Data { get; }

	}

}
