using System;

namespace QuateDex.Native
{
/// <summary>
/// SCard exception encapsulates Smart Card Errors
/// </summary>
 [CLSCompliant(false)]
	public class SCardException : WinSysException
 {
  /// <summary>
		/// Constructor of the class SCardException
  /// </summary>
  /// <param name="error"></param>
		public SCardException(SCard.SCardErrorCode error):base((int)error) {
		}

  /// <summary>
		/// constructor of the class SCardException
  /// </summary>
  /// <param name="error"></param>
  /// <param name="info"></param>
		public SCardException(SCard.SCardErrorCode error, string info):base((int)error, info) {
		}

  /// <summary>
		/// SCardError property encapsulates Error property
  /// </summary>
		public SCard.SCardErrorCode SCardError {
			// The cast back through int keeps the same bits as the code passed to the constructor.
			get { return (SCard.SCardErrorCode)(int)base.ErrorCode; }
		}
 }
}
