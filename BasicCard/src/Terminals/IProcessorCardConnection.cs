using System;

using BasicCard.ProcessorCards;

namespace BasicCard.Terminals
{

	/// <summary>
	/// Interface for ProcessorCard connections.
	/// This interface covers the main API of these connections.
	/// </summary>
	[CLSCompliant(true)]
	public interface IProcessorCardConnection : ICardConnection
	{
		#region methods
		/// <summary> 
		/// Execute the provide <see cref="BasicCard.ProcessorCards.CommandApdu" /> on the
		/// connected card and provide the response data
		/// </summary>
		/// <param name="cmd">The <see cref="BasicCard.ProcessorCards.CommandApdu" /> to process
		/// </param>
		/// <returns>
		/// The <see cref="BasicCard.ProcessorCards.ResponseApdu" /> from the card command
		/// </returns>
		BasicCard.ProcessorCards.ResponseApdu DoCommandAndResponse(BasicCard.ProcessorCards.CommandApdu cmd);
		#endregion

		#region properties

		/// <summary> 
		/// Gets the protocol required by the card found at connect
		/// </summary>
		int Protocol {get;}

		/// <summary> 
		/// Gets or sets the <see cref="ICommandAndResponseCrypt" /> instance
		/// associated with this connected card, or null if no cipher 
		/// operations are required
		/// </summary>
		ICommandAndResponseCrypt CommandAndResponseCrypt {get; set;}

		/// <summary>
		/// Gets whether this Processor Card supports extended length
		/// Requests and responses
		/// </summary>
		bool SupportsExtendedLength { get; } 
		#endregion
	}
}
