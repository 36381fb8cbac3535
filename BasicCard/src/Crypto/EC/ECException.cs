/*
 * Reports failures of elliptic curve operations by carrying an ECErrorCode, optionally with the
 * exception that caused it, and builds Message and ToString from that code.
 */
using System;

namespace BasicCard.Crypto.EC {

	/// <summary>Signals an exceptional situation in an elliptic curve operation</summary>
	public class ECException : ArithmeticException {
		private ECErrorCode errorCode;

		/// <summary>Returns the type of error that caused this exception</summary>
		public ECErrorCode ErrorCode {
			get {
				return errorCode;
			}
		}

		/// <summary>Creates a new exception with the error type</summary>
		public ECException(ECErrorCode errorCode) {
			this.errorCode = errorCode;
		}

		/// <summary>Creates a new exception with the error type and its cause</summary>
		public ECException(ECErrorCode errorCode, Exception inner) : base(null, inner) {
			this.errorCode = errorCode;
		}

		/// <summary>Returns the string representation of this exception</summary>
		public override string ToString() {
			return Message;
		}

		/// <summary>Returns the message for the error type</summary>
		public override string Message {
			get {
				return "ECException." + errorCode;
			}
		}
	}
}
