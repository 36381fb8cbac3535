/*
 * Contract for a live connection to a card: cold or default reset, lock and unlock, and disposal
 * with a choice about power-down. It also exposes the reader, the ATR and the pulled, shared and
 * locked state.
 */
using System;

using BasicCard.GenericCards;

namespace BasicCard.Terminals
{
	/// <summary>
	/// Interface for a connection to a card in a reader
	/// </summary>
	[CLSCompliant(true)]
	public interface ICardConnection : IDisposable
	{
		void Reset(bool coldreset);
		void Reset();
		void Lock();
		void Unlock();
		void Dispose(bool powerDown);

		ICardReader CardReader { get; }
		Atr Atr { get; }
		bool Pulled { get; }
		bool Shared { get; }
		bool Locked { get; }
	}
}
