/*
 * Wraps a BasicCardFileError code in an IOException, so card file system failures can be caught as
 * ordinary I/O errors while the card's code stays readable through ErrorCode. Both constructors
 * build the message from ErrorDescription before the code is stored, and one of them also adds the
 * file or directory name. ErrorDescription maps each listed code to a short English phrase and
 * falls back to "unexpected error" for everything else.
 */
using System;
using BasicCard.Logging;

namespace BasicCard.BasicCards.FileSys

{

    /// <summary>
    /// Class representing a basic file exception
    /// </summary>
    public class BasicCardFileIOException : System.IO.IOException
    {
        /// <summary>
        /// Constructor: Sets a file error code
        /// </summary>
        ///
        /// <param name="fe">error code</param>
        public BasicCardFileIOException(BasicCardFileError fe)
            : base("Error \"" + ErrorDescription(fe) + "\"")
        {
            // The base constructor has already fixed the message text. Storing the code as well
            // lets callers branch on it, for example to tell feFileOpen from a card-side failure.
            this.fe = fe;
        }

        /// <summary>
        /// Constructor: Sets a file error code
        /// </summary>
        ///
        /// <param name="filename">name of the file the error occured in</param>
        /// <param name="fe">error code</param>
        public BasicCardFileIOException(System.String filename, BasicCardFileError fe)
            : base("Error \"" + ErrorDescription(fe) + "\" in file/directory \"" + filename + "\"")
        {
            // The name is concatenated as given. For example, feFileNotFound with "/data" gives:
            // Error "file not found" in file/directory "/data". CheckStatus picks this overload
            // only when it has a non-null name.
            this.fe = fe;
        }

        /// <summary>
        /// Get method: Returns the file error code.
        /// </summary>
        ///
        /// <returns> Returns a file error code</returns>
        public BasicCardFileError ErrorCode
        {
            // The code is set only in the constructors, so every read returns the value the
            // exception was created with.
            get
            {
                return fe;
            }
        }

        /// <summary>
        /// Returns an error string output message for debug output
        /// </summary>
        public static System.String ErrorDescription(BasicCardFileError fe)
        {
            // The phrases are used only to build messages. Code that must react to an error should
            // compare ErrorCode, not parse this text.
            switch (fe)
            {
                // A status byte that CheckStatus casts to this member ends up in the message as:
                // Error "invalid drive".
                case BasicCardFileError.feInvalidDrive:
                    return "invalid drive";

                case BasicCardFileError.feBadFilename:
                    return "bad file name";

                case BasicCardFileError.feBadFilenum:
                    return "bad file number";

                case BasicCardFileError.feFileNotFound:
                    return "file not found";

                // Also thrown locally by OnCloseStream when the stream being closed is null or is
                // not the file's current stream.
                case BasicCardFileError.feFileNotOpen:
                    return "file not open";

                case BasicCardFileError.feOpenError:
                    return "file open error";

                case BasicCardFileError.feSeekError:
                    return "file seek error";

                case BasicCardFileError.feReadError:
                    return "file read error";

                case BasicCardFileError.feWriteError:
                    return "file write error";

                case BasicCardFileError.feCloseError:
                    return "file close error";

                case BasicCardFileError.feInvalidMode:
                    return "invalid file mode";

                case BasicCardFileError.feInvalidAccess:
                    return "invalid file access";

                case BasicCardFileError.feRenameError:
                    return "file/directory rename error";

                case BasicCardFileError.feAccessDenied:
                    return "file/directory access denied";

                case BasicCardFileError.feSharingViolation:
                    return "file sharing violation";

                case BasicCardFileError.feFileAlreadyExists:
                    return "file already exists";

                case BasicCardFileError.feNotDataFile:
                    return "not a data file";

                case BasicCardFileError.feNotDirectory:
                    return "not a directory";

                case BasicCardFileError.feDirNotEmpty:
                    return "directory not empty";

                case BasicCardFileError.feBadFileChain:
                    return "bad file chain, file system damaged";

                // Also raised without any card call by BasicCardBinaryFile.Open when the file
                // already holds a stream.
                case BasicCardFileError.feFileOpen:
                    return "file open";

                case BasicCardFileError.feNameTooLong:
                    return "file/directory name to long";

                case BasicCardFileError.feRecordTooLong:
                    return "record to long";

                case BasicCardFileError.feTooManyOpenFiles:
                    return "too many open files";

                case BasicCardFileError.feTooManyCardFiles:
                    return "too many card files";

                case BasicCardFileError.feCommsError:
                    return "communication error";

                case BasicCardFileError.feRemoteFile:
                    return "remote file";

                case BasicCardFileError.feNotRemoteFile:
                    return "not remote file";

                case BasicCardFileError.feRecursiveRename:
                    return "recursive file name";

                case BasicCardFileError.feInvalidFromKeyboard:
                    return "invalid from keyboard";

                // Also thrown locally by FileGet and FileGetPos when a requested length lies
                // outside 0 to 255, before any command reaches the card.
                case BasicCardFileError.feBadParameter:
                    return "bad parameter";

                case BasicCardFileError.feOutOfMemory:
                    return "out of memory";

                case BasicCardFileError.feNoFileSystem:
                    return "no file system";

                case BasicCardFileError.feNotImplemented:
                    return "not implemented";

                case BasicCardFileError.feTooManyCustomLocks:
                    return "too many custom locks";

                // Covers every code without its own case, including any status byte value that
                // matches none of the members listed above.
                default:
                    return "unexpected error";
            }
        }

        /// <summary>
        /// File error which occured
        /// </summary>
        private BasicCardFileError fe;
    }
}
