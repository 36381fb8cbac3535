/*
 * Contract for a source of readers: the full reader array, lookup by name and one observer that
 * can be read or set.
 */
using System;

using BasicCard.Framework;

namespace BasicCard.Terminals
{
	/// <summary>
	/// Interface for a factory providing card readers
	/// </summary>
	[CLSCompliant(true)]
	public interface ICardReaderFactory
	{
		CardReaderObserver Observer { get; set; }
		ICardReader[] Readers { get; }
		ICardReader this[string name] { get; }
	}
}
