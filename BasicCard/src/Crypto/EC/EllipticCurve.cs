using System;

namespace BasicCard.Crypto.EC
{
	using BasicCard.Logging;

	// basic guide : ISO 15946
	#region Common signature algos
	/// <summary>
	/// Identifies the supported signature algorithms
	/// </summary>	
	[CLSCompliant(true)]
	public enum SignatureAlgorithm
	{
		/// <summary>
		/// Defines the NR class of algorithms (Nyberg-Ruppel)
		/// </summary>
		NR = 0,
		/// <summary>
		/// Defines the DSA class of algorithms
		/// </summary>
		DSA = 1,
	}
	#endregion

	#region ECC Exception codes
	/// <summary>
	/// Defines error codes for EC related errors.
	/// </summary>
	public enum ECErrorCode
	{
		/// <summary>
		/// No Results are valid for the specified Curve because the
		/// group order is incorrect.
		/// </summary>
		BadCurveOrder = 1,
		/// <summary>
		/// See <see cref="ECErrorCode.BadCurveOrder" />.
		/// </summary>
		BadG,
		/// <summary>
		/// No valid Result because the supplied point is invalid
		/// </summary>
		InvalidPoint,
		/// <summary>
		/// No results possible because the class was not initialised properly.
		/// </summary>
		CurveUninitialised,
		/// <summary>
		/// An internal error indicates a bug of some sort.
		/// </summary>
		InternalError,
		/// <summary>
		/// The supplies key value or key values was/were invalid
		/// </summary>
		BadKey,
		/// <summary>
		/// The "domain parameters" supplied for the curve in a call to <see cref="EllipticCurve.SetDomainParams(object[])" />.
		/// </summary>
		BadCurveParams,
	}
	#endregion

	#region ECC Signature Algorithm
	/// <summary>
	/// Interface defining operations for an ECC Signature Algorithm.
	/// All of these methods need to reference a specific CurveParams
	/// instance.
	/// </summary>
	[CLSCompliant(true)]
	public interface EllipticCurve
	{
		/// <summary>
		/// Gets or sets the signature algorithm used by the curve
		/// </summary>
		SignatureAlgorithm SignatureAlgorithm { get; set; }

		/// <summary>
		/// use the specified parameters as the domain parameters for the curve.
		/// </summary>
		/// <param name="domparams">object array matching the specified domainparams</param>
		void SetDomainParams(params object[] domparams);

		/// <summary>
		/// Check that the domain parameters are OK
		/// </summary>
		void CheckDomainParams();

		/// <summary>
		/// Create a new pair of keys for the current curve. Call this method once before
		/// encryption or signing, and only after calling <see cref="SetDomainParams" />, or <see cref="CheckDomainParams" />.
		/// </summary>
		/// <returns>returns two keys - the first of which is the private key, and the second the public key.</returns>
		byte[][] GenerateKeyPair();

		/// <summary>
		/// Generate a public key from the supplied private key
		/// </summary>
		/// <returns>the public key</returns>
		byte[] PublicKey(byte[] PrivateKey);

		/// <summary>
		/// Generate the session key
		/// </summary>
		/// <param name="KDP">key derivation parameter appended to the shared secret</param>
		/// <param name="SharedSecret">the shared secret - see <see cref="SharedSecret" /></param>
		/// <returns>the session key</returns>
		byte[] SessionKey(byte[] KDP, byte[] SharedSecret);

		#region Signature methods - Least significant method
		/// <summary>
		/// Sign a message and return the encrypted form
		/// </summary>
		/// <param name="PrivateKey">The private key - obtained by calling <see cref="GenerateKeyPair" /></param>
		/// <param name="data">the clear-text input</param>
		/// <returns>the signed text</returns>
		byte[] HashAndSign(byte[] PrivateKey, byte[] data);

		/// <summary>
		/// Use a given starting point in the sign calculation
		/// </summary>
		/// <param name="PrivateKey">The private key - obtained by calling <see cref="GenerateKeyPair" /></param>
		/// <param name="data">the clear-text input</param>
		/// <param name="rand">an alternative random number. </param>
		/// <returns>the signed text</returns>
		byte[] HashAndSign(byte[] PrivateKey, byte[] data, byte[] rand);

		/// <summary>
		/// perform the verify counterpart to a sign.
		/// </summary>
		/// <param name="PublicKey">The public key - see <see cref="GenerateKeyPair" /></param>
		/// <param name="data">the signed text</param>
		/// <param name="signature">an signature</param>
		/// <returns>true for pass, or false for fail</returns>
		bool HashAndVerify(byte[] PublicKey, byte[] data, byte[] signature);
		#endregion

		/// <summary>
		/// Generate the shared secret
		/// </summary>
		/// <param name="PrivateKey">one of the keys as returned by the <see cref="GenerateKeyPair" /> method</param>
		/// <param name="PublicKey">the other party's public key. see also <see cref="PublicKey" />.</param>
		/// <returns>the shared secret</returns>
		byte[] SharedSecret(byte[] PrivateKey, byte[] PublicKey);

		#region Undefined as far as I can define

		/// <summary>
		/// Sign a message digest and return the signature
		/// </summary>
		/// <param name="hash">digest of original message - e.g. <see cref="System.Security.Cryptography.SHA256" />.</param>
		/// <param name="PrivateKey">The private key - obtained by calling <see cref="GenerateKeyPair" /></param>
		/// <returns>the signed text</returns>
		byte[] Sign(byte[] PrivateKey, byte[] hash);
		
		/// <summary>
		/// Use a given starting point in the sign calculation
		/// </summary>
		/// <param name="hash">digest of original message - e.g. <see cref="System.Security.Cryptography.SHA256" />.</param>
		/// <param name="PrivateKey">The private key - obtained by calling <see cref="GenerateKeyPair" /></param>
		/// <param name="rand">an alternative random number. </param>
		/// <returns>the signed text</returns>
		byte[] Sign(byte[] PrivateKey, byte[] hash, byte[] rand);

		/// <summary>
		/// perform the verify counterpart to a sign.
		/// </summary>
		/// <param name="PublicKey">The public key - see <see cref="GenerateKeyPair" /></param>
		/// <param name="hash">A digest of the original message - e.g. <see cref="System.Security.Cryptography.SHA256" />.</param>
		/// <param name="signature">an signature</param>
		/// <returns>true for pass, or false for fail</returns>
		bool Verify(byte[] PublicKey, byte[] hash, byte[] signature);
		#endregion

	}
	#endregion

	#region ECC Misc Exceptions
	/// <summary>
	/// Defines errors related to Galois field exceptions
	/// </summary>
	public enum GFErrorCode
	{
		/// <summary>
		/// Violation of input size rule.
		/// </summary>
		InvalidLength = 1,
		
		/// <summary>
		/// Divide by zero attempted
		/// </summary>
		DivideByZero,
	}
	#endregion

}
