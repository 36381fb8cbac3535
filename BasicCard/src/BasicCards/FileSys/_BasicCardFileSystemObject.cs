/*
 * Turns card file error codes into IOException-based exceptions whose messages carry an English
 * description, optionally naming the file or directory involved. The error code travels with the
 * exception: it is kept in a field, returned by ErrorCode, and written to and read back from
 * serialization data under one shared key, so a deserialized exception keeps its code.
 * ErrorDescription is static and serves both the constructors, which build the base message from
 * it, and callers who want the text alone. The assembly is marked CLS-compliant in
 * Components/BasicCard.cs, and a minimal internal file system object type here forwards
 * construction to its base and does nothing on Remove.
 */
using System;
using System.IO;

namespace BasicCard.BasicCards.FileSys {

    /// <summary>
    /// Base class for all File System exceptions. All file system exceptions
    /// are objects of this class, or of a derived class.
    /// </summary>
    [Serializable]
    [CLSCompliant(true)]
    public class BasicCardFileIOException : IOException, System.Runtime.Serialization.ISerializable {
        /// <summary>
        /// Card error code behind this exception; set once by each constructor and exposed
        /// read-only through ErrorCode.
        /// </summary>
        private BasicCardFileError fe;

        /// <summary>
        /// Construct a BasicCardFileIOException from a specific error code.
        /// </summary>
        public BasicCardFileIOException(BasicCardFileError fe) : base("Error \"" + ErrorDescription(fe) + "\"") {
            // The base message is built before this body runs, so for feFileNotFound it reads:
            // Error "file not found".
            this.fe = fe;
        }

        /// <summary>
        /// Construct a BasicCardFileIOException from a specific error code, adding contextual information
        /// about the file/directory name.
        /// </summary>
        public BasicCardFileIOException(string filename, BasicCardFileError fe) : base("Error \"" + ErrorDescription(fe) + "\" in file/directory \"" + filename + "\"") {
            // With filename "DATA" and feFileNotFound the message becomes: Error "file not found"
            // in file/directory "DATA". The name is inserted exactly as given.
            this.fe = fe;
        }

        /// <summary>
        /// Construct a BasicCardFileIOException from its serialized to be found in <paramref name="info"/>.
        /// </summary>
        public BasicCardFileIOException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) {
            // The base constructor restores the message and other Exception state first; this line
            // then reads back the int that GetObjectData stored under "BCFIE_fe" and casts it to
            // the enum, so the key must stay identical in both places.
            fe = (BasicCardFileError)info.GetInt32("BCFIE_fe");
        }

        /// <summary>
        /// The BasicCardFileError indicating the reason for the exception.
        /// </summary>
        public BasicCardFileError ErrorCode {
            get {
                return fe;
            }
        }

        /// <summary>
        /// Return an English description of the <paramref name="fe"/> passed as parameter.
        /// </summary>
        public static string ErrorDescription(BasicCardFileError fe) {
            // Each listed code maps to a fixed lowercase phrase without quotes; the constructors
            // add the quoting around it.
            string message;
            switch (fe) {
                case BasicCardFileError.feInvalidDrive:
                    message = "invalid drive";
                    break;
                case BasicCardFileError.feBadFilename:
                    message = "bad file name";
                    break;
                case BasicCardFileError.feBadFilenum:
                    message = "bad file number";
                    break;
                case BasicCardFileError.feFileNotFound:
                    message = "file not found";
                    break;
                case BasicCardFileError.feFileNotOpen:
                    message = "file not open";
                    break;
                case BasicCardFileError.feOpenError:
                    message = "file open error";
                    break;
                case BasicCardFileError.feSeekError:
                    message = "file seek error";
                    break;
                case BasicCardFileError.feReadError:
                    message = "file read error";
                    break;
                case BasicCardFileError.feWriteError:
                    message = "file write error";
                    break;
                case BasicCardFileError.feCloseError:
                    message = "file close error";
                    break;
                case BasicCardFileError.feInvalidMode:
                    message = "invalid file mode";
                    break;
                case BasicCardFileError.feInvalidAccess:
                    message = "invalid file access";
                    break;
                case BasicCardFileError.feRenameError:
                    message = "file/directory rename error";
                    break;
                case BasicCardFileError.feAccessDenied:
                    message = "file/directory access denied";
                    break;
                case BasicCardFileError.feSharingViolation:
                    message = "file sharing violation";
                    break;
                case BasicCardFileError.feFileAlreadyExists:
                    message = "file already exists";
                    break;
                case BasicCardFileError.feNotDataFile:
                    message = "not a data file";
                    break;
                case BasicCardFileError.feNotDirectory:
                    message = "not a directory";
                    break;
                case BasicCardFileError.feDirNotEmpty:
                    message = "directory not empty";
                    break;
                case BasicCardFileError.feBadFileChain:
                    message = "bad file chain, file system damaged";
                    break;
                case BasicCardFileError.feFileOpen:
                    message = "file open";
                    break;
                case BasicCardFileError.feNameTooLong:
                    message = "file/directory name to long";
                    break;
                case BasicCardFileError.feRecordTooLong:
                    message = "record to long";
                    break;
                case BasicCardFileError.feTooManyOpenFiles:
                    message = "too many open files";
                    break;
                case BasicCardFileError.feTooManyCardFiles:
                    message = "too many card files";
                    break;
                case BasicCardFileError.feCommsError:
                    message = "communication error";
                    break;
                case BasicCardFileError.feRemoteFile:
                    message = "remote file";
                    break;
                case BasicCardFileError.feNotRemoteFile:
                    message = "not remote file";
                    break;
                case BasicCardFileError.feRecursiveRename:
                    message = "recursive file name";
                    break;
                case BasicCardFileError.feInvalidFromKeyboard:
                    message = "invalid from keyboard";
                    break;
                case BasicCardFileError.feBadParameter:
                    message = "bad parameter";
                    break;
                case BasicCardFileError.feOutOfMemory:
                    message = "out of memory";
                    break;
                case BasicCardFileError.feNoFileSystem:
                    message = "no file system";
                    break;
                case BasicCardFileError.feNotImplemented:
                    message = "not implemented";
                    break;
                case BasicCardFileError.feTooManyCustomLocks:
                    message = "too many custom locks";
                    break;
                // Any value with no case above, including numbers cast to the enum, yields
                // "unexpected error" instead of throwing, so the constructors can always build a
                // message.
                default:
                    message = "unexpected error";
                    break;
            }
            return message;
        }

        /// <summary>
        /// Implement the ISerializable interface
        /// </summary>
        public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) {
            // Base data is written first so the message and the rest of the Exception state are
            // serialized along with the code.
            base.GetObjectData(info, context);
            // Stored as an int under the same key that the deserialization constructor reads.
            info.AddValue("BCFIE_fe", (int)fe);
        }

    }

    /// <summary>
    /// Internal concrete file system object on the Card.
    /// </summary>
    internal class _BasicCardFileSystemObject : BasicCardFileSystemObject {

        /// <summary>
        /// Passes all arguments straight to the base constructor; this type adds no state of its
        /// own.
        /// </summary>
        internal _BasicCardFileSystemObject(string filename, BasicCardDirectory parent, BasicCardFileIO io) : base(filename, parent, io) {
        }

        /// <summary>
        /// Does nothing for this object.
        /// </summary>
        public override void Remove() {
        }
    }
}
