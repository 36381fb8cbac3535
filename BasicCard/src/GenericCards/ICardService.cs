namespace BasicCard.GenericCards
{
	using System;
	using BasicCard.Framework;
	using BasicCard.Terminals;

	/// <summary>
	/// Defines the interface of a service working with a connected card
	/// </summary>
	[CLSCompliant(true)]
	public interface ICardService : IDisposable
	{
		/// <summary>
		/// Gets the selector used to choose cards for this service
		/// </summary>
		ICardSelector CardSelector { get; }

		/// <summary>
		/// Initialise the service with the supplied connection
		/// </summary>
		void Init(ICardConnection conn);

		/// <summary>
		/// Gets whether the service holds the card exclusively
		/// </summary>
		bool IsExclusive { get; }

		/// <summary>
		/// Gets whether the service requires an exclusive connection
		/// </summary>
		bool NeedExclusiveConnection { get; }
	}
}
