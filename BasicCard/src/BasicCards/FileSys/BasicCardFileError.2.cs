using System;

namespace BasicCard.BasicCards.FileSys {

    /// <summary>
    /// <para>File Error</para>
    /// </summary>
    [Serializable()]
    [CLSCompliant(true)]
    public enum BasicCardFileError {
        /// <summary>Invalid disk drive (specified in path)</summary>
        feInvalidDrive = 1,
        /// <summary>Bad filename (path name in wrong format)</summary>
        feBadFilename = 2,
        /// <summary>Bad file number (file number not in 0-20 range)</summary>
        feBadFilenum = 3,
        /// <summary>File or card volume not found</summary>
        feFileNotFound = 4,
        /// <summary>Attempt to read or write to a closed file</summary>
        feFileNotOpen = 5,
        /// <summary>Generic open error -INPUT mode file not found, disk full, no handles free, etc.</summary>
        feOpenError = 6,

        /// <summary>Seek error - seek before start of file or seek too far</summary>
        feSeekError = 7,
        /// <summary>Read error - attempt to read past end of file or a read(or write) error</summary>
        feReadError = 8,
        /// <summary>Write error - there are several reasons this error can occur</summary>
        feWriteError = 9,
        /// <summary>Close error - some sort of error flushing file or closing file</summary>
        feCloseError = 10,
        /// <summary>Invalid MODE specified in an open statement</summary>
        feInvalidMode = 11,
        /// <summary>Invalid ACCESS specified in an open statement</summary>
        feInvalidAccess = 12,
        /// <summary>Rename error - new path and filename are invalid</summary>
        feRenameError = 13,

        /// <summary>File access denied</summary>
        feAccessDenied = 14,
        /// <summary>Sharing violation on open</summary>
        feSharingViolation = 15,
        /// <summary>File already exists</summary>
        feFileAlreadyExists = 16,
        /// <summary>Not a data file (card file is a directory or key file)</summary>
        feNotDataFile = 17,
        /// <summary>Not a directory (this error is reserved for future use)</summary>
        feNotDirectory = 18,
        /// <summary>Directory not empty</summary>
        feDirNotEmpty = 19,
        /// <summary>Bad card file chain (file system is damaged)</summary>
        feBadFileChain	= 20,

        /// <summary>File is open, cannot rename or delete</summary>
        feFileOpen = 21,
        /// <summary>File name is too long</summary>
        feNameTooLong = 22,
        /// <summary>End of file has been exceeded</summary>
        feRecordTooLong = 23,
        /// <summary>Too many open files. Close the file to continue</summary>
        feTooManyOpenFiles = 24,

        /// <summary>Too many card files per directory</summary>
        feTooManyCardFiles = 25,
        /// <summary>Card comms error</summary>
        feCommsError = 26,
        /// <summary>Card comms error - file is on remote drive (ATR not supported)</summary>
        feRemoteFile = 27,
        /// <summary>Card comms error - file is on local drive</summary>
        feNotRemoteFile = 28,
        /// <summary>Can't rename directory to a subdirectory within itself</summary>
        feRecursiveRename = 29,
        /// <summary>User pressed ESC when prompted for device in GetCardReader</summary>
        feInvalidFromKeyboard = 30,

        /// <summary>Bad command-line parameter specified to program (e.g. "-f " at end of line)</summary>
        feBadParameter = 31,
        /// <summary>Memory allocation failed</summary>
        feOutOfMemory = 32,
        /// <summary>Card reader not found, or filing system failed to initialise correctly</summary>
        feNoFileSystem = 33,
        /// <summary>Library error - this error should never be returned</summary>
        feUnexpectedError = 34,
        /// <summary>Function not available</summary>
        feNotImplemented	= 35,
        /// <summary>Too many custom locks</summary>
        feTooManyCustomLocks = 36,
    }
}
