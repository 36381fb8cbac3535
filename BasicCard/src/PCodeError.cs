/*
 * Lists the P-code error numbers, which start at 1 and go up by one in declaration order, from
 * pcStackOverflow to pcInvalidAddress at 0x17. StatusWord adds each number to 0x6400, so inserting
 * or reordering members changes those status words.
 */
namespace BasicCard
{
	using System;
	/// <summary>
	/// Definition of <see cref="PCodeError" />
	/// </summary>
	[Serializable]
	[CLSCompliant(true)]
	public enum PCodeError
	{
		pcStackOverflow = 0x1,
		pcDivideByZero,
		pcNotImplemented,
		pcBadRamHeap,
		pcBadEepromHeap,
		pcReturnWithoutGoSub,
		pcBadSubscript,
		pcBadBounds,
		pcInvalidReal,
		pcOverflow,
		pcNegativeSqrt,
		pcDimensionError,
		pcBadStringCall,
		pcOutOfMemory,
		pcArrayNotDynamic,
		pcArrayTooBig,
		pcDeletedArray,
		pcPCodeDisabled,
		pcBadSystemCall,
		pcBadKey,
		pcBadLibraryCall,
		pcStackUnderflow,
		pcInvalidAddress
	}
}
