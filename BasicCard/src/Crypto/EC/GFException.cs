/*
 * Reports arithmetic failures in field computations by carrying a GFErrorCode, and builds both
 * Message and ToString from that code alone.
 */
using System;

namespace BasicCard.Crypto.EC {

	/// <summary>
	/// Signals an exceptional situation during arithmetical computations in
	/// fields or similar structures
	/// </summary>
	public class GFException : ArithmeticException {
		private GFErrorCode errorCode;

		/// <summary>Returns the type of error that caused this exception</summary>
		public GFErrorCode ErrorCode {
			get {
				return errorCode; 
			} 
		}

		/// <summary>
		/// Creates a new exception with the error type</summary>
		/// <param name="errorCode">the type of error that caused this exception
		/// </param>
		public GFException(GFErrorCode errorCode) {
			this.errorCode = errorCode;
		}

		/// <summary>
		/// Returns the string representation of this exception
		/// </summary>
		public override string ToString() { 
			// Returns only Message, so the type name and stack trace are left out of this string.
			return Message; 
		}

		/// <summary>Returns the message for the error type</summary>
		public override string Message {
			get {
				// Two codes map to fixed text; any other code is appended to a prefix in the
				// enum's own string form, so new codes still give a readable message.
				switch (errorCode) {
				case GFErrorCode.InvalidLength:
					return "GFException.InvalidLength";
				case GFErrorCode.DivideByZero:
					return "GFException.DivideByZero";
				default:
					return "GFException " + errorCode;
				}
			}
		}
	}
}
