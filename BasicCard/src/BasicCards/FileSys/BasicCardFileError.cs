/*
 * File-system error numbers: feSuccess is 0, the errors start at 1 and go up by one in declaration
 * order to feTooManyCustomLocks at 36. Each value comes from its position, so
 * inserting or reordering members changes every later code.
 */
namespace BasicCard.BasicCards.FileSys
{
	using System;

	/// <summary>
	/// Defines the error codes of the card file system
	/// </summary>
	[Serializable]
	[CLSCompliant(true)]
	public enum BasicCardFileError
	{
		feSuccess = 0,
		feInvalidDrive,
		feBadFilename,
		feBadFilenum,
		feFileNotFound,
		feFileNotOpen,
		feOpenError,
		feSeekError,
		feReadError,
		feWriteError,
		feCloseError,
		feInvalidMode,
		feInvalidAccess,
		feRenameError,
		feAccessDenied,
		feSharingViolation,
		feFileAlreadyExists,
		feNotDataFile,
		feNotDirectory,
		feDirNotEmpty,
		feBadFileChain,
		feFileOpen,
		feNameTooLong,
		feRecordTooLong,
		feTooManyOpenFiles,
		feTooManyCardFiles,
		feCommsError,
		feRemoteFile,
		feNotRemoteFile,
		feRecursiveRename,
		feInvalidFromKeyboard,
		feBadParameter,
		feOutOfMemory,
		feNoFileSystem,
		feUnexpectedError,
		feNotImplemented,
		feTooManyCustomLocks,
	}
}
