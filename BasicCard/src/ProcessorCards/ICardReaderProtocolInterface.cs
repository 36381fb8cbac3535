/*
 * Declares the low-level exchange steps that a reader or virtual reader supplies: three kinds of
 * T=0 exchange, T=1 block exchange, raw block exchange, a PTS request, parity-error generation and
 * waiting for line silence. Timeouts are passed on each call, and ExchangeT1Blocks takes a
 * caller-supplied inval buffer and returns an int, not a byte array.
 */
namespace BasicCard.ProcessorCards
{
	using BasicCard.Terminals;

	/// <summary>
	/// This interface defines the step oriented interface expected by
	/// <see cref="ProcessorCardConnection" />.
	///
	/// <para>
	/// It is useful to implement a virtual reader
	/// </para>
	/// </summary>
	public interface ICardReaderProtocolInterface
	{
		byte[] ExchangeT0Type1(byte[] outval, int timeout);
		byte[] ExchangeT0Incomming(byte[] outval, int timeout);
		byte[] ExchangeT0Outgoing(byte[] outval, int timeout);
		int ExchangeT1Blocks(byte[] outval, int outLen, byte[] inval, int blockTimeout, int characterTimeout);
    	byte[] ExchangeRawBlocks(byte[] outval, int blockTimeout, int characterTimeout);
		byte[] PtsRequest(byte[] outval, int blockTimeout, int characterTimeout);
		void GenerateParityError();
		void WaitForSilence(int timeout);
	};
}
