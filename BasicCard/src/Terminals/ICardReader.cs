/*
 * Contract for one reader: its name, type id, status, current ATR and observer, a card type that
 * can be set or detected, and Connect, which opens a shared or exclusive connection.
 */
using System;

using BasicCard.Framework;
using BasicCard.GenericCards;

namespace BasicCard.Terminals
{
	/// <summary>
	/// Interface for a card reader
	/// </summary>
	[CLSCompliant(true)]
	public interface ICardReader
	{
		CardType CardType { get; set; }
		CardType DetectCardType();
		CardReaderStatus Status { get; }
		string Name { get; }
		string TypeID { get; }
		Atr Atr { get; }
		ICardConnection Connect(bool shared);
		CardReaderObserver Observer { get; }
	}
}
