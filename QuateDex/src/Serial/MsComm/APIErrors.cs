/*
 * Names a small set of numeric error codes, given in hexadecimal.
 */
namespace QuateDex.Serial.MsComm
{
    public enum APIErrors
    {
        ERROR_FILE_NOT_FOUND = 0x2,
        ERROR_INVALID_NAME = 0x7b,
        ERROR_ACCESS_DENIED = 0x5,
        ERROR_INVALID_HANDLE = 0x6,
        ERROR_IO_PENDING = 0x3E5
    }
}
