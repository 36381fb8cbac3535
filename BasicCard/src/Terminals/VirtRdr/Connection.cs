/*
 * Wraps one connection to a DebugPipeReader and routes every card operation through the reader's
 * LockSync monitor. Creation resets the card and records its ATR and protocol. Commands are
 * optionally encrypted before the exchange and decrypted after it. Lock and Unlock use a locked
 * flag that all connections of the reader share, with connLocked marking the owner, while other
 * connections block in checkLock for up to 30 seconds. The pulled flag marks a connection as
 * unusable, and a powering-down Dispose sets it on every remaining connection of the reader.
 */
namespace BasicCard.Terminals.VirtRdr
{
using System;
using System.Collections.Generic;
using System.Threading;

using BasicCard;
using BasicCard.GenericCards;
using BasicCard.ProcessorCards;

/* package wide connection object encapsulating all information needed from a valid smart card connection.
 * This class implements the Facade pattern to wrap demands defined datastructures used
 * internally to represent connection information. This also helps debugging as
 * data structures are represented transparently here.
 * Most methods are synchronized on the lock object of the card reader as all access to 
 * all objects is shared. */
internal class Connection : IProcessorCardConnection
{
  	ICommandAndResponseCrypt crypt;
	/* flag telling if connection is valid */
	internal bool pulled;
	
	/* flag telling if the connection was shared */
	internal bool shared;

	/* flag telling if the connection itself is locked */
	internal bool connLocked;

	/* ATR for this connection */
	Atr atr;
	
	/* physical protocol for this connection */
	int prot;
	
	/* the card reader this connection belongs to */
	DebugPipeReader rdr;

	/* constructor for valid connections */
	internal Connection(bool shared, DebugPipeReader rdr)
	{
		this.shared = shared;
		// Each new connection warm-resets the card, even when other connections to the reader
		// already exist.
		rdr.intReset(false, false);
		this.atr = rdr.intGetATR();
		this.prot = rdr.intGetProtocol();
		this.rdr = rdr;
	}

	/* check if card reader is locked and if the locking connection is not
	 * this instance. If it is not of this instance throw exception.
	 * If it is of this instance wait until the card reader is unlocked.
	 */
	void checkLock()
	{
		// Callers hold rdr.LockSync, which Monitor.Wait requires; the wait releases it so the
		// owning connection can enter Unlock or Dispose and pulse.
		if(rdr.locked && !connLocked)
		{
			// wait for unlock 
			try
			{
				// Waits at most 30000 ms; both a pulse and the timeout end the wait, and the check
				// below tells them apart.
				Monitor.Wait(rdr.LockSync, 30000);
			}
			catch(ThreadInterruptedException)
			{
				//just ignore it
			}
			// The reader is still locked after the wait, for example after the timeout, so the
			// call fails with swReaderLocked.
			if(rdr.locked)
				throw new CardReaderException(StatusWord.swReaderLocked);
		}
	}

	/* check if card was pulled of exception occured and, if so, throw exception */
	void checkPulled()
	{
		if(pulled)
			throw new CardReaderException(StatusWord.swCardPulled );
	}
	
	/* specific internal doCommand implementation*/
	public ResponseApdu DoCommandAndResponse(CommandApdu cmd)
	{
		if(crypt != null)
			cmd = crypt.EncryptCommand(cmd);
		ResponseApdu resp;
		// Encryption and decryption happen outside the lock, so only the exchange with the reader
		// is serialized.
		lock (rdr.LockSync)
		{
			// check if card reader is locked
			checkLock();
			// check if card still there and incorrect precondition
			checkPulled();
			// The pulled check comes after checkLock because a waiting call can wake to find the
			// card powered down by the lock owner's Dispose.
			resp = rdr.intDoCommandAndResponse(cmd);
		}
		if(crypt != null)
			resp = crypt.DecryptResponse(resp);
		return resp;
	}

	public ICommandAndResponseCrypt CommandAndResponseCrypt { 
		get { return crypt; }
		set { crypt = value; }
	}

	
	/* Returns the physical protocol of the card. */
	public int Protocol
	{ 
	    get {  return prot; }
	}

	/* just returns false here assumptions for terminal not made during connect */
	public bool SupportsExtendedLength { 
		get { return false; }	
	}

	
	/* Perform a warm or cold reset. Binds the new Atr object returned from reset 
	 * to the {@link #atr} attribute. */
	public void Reset()
	{
	    // The parameterless form performs a warm reset.
	    Reset(false);
	}
	
	
	/* Perform a warm or cold reset. Binds the new Atr object returned from reset 
	 * to the {@link #atr} attribute. */
	public void Reset(Boolean coldreset)
	{
		// check if card still there
		checkPulled();
		// perform reset		
		lock (rdr.LockSync)
		{
			// check if card reader is locked
			checkLock();
			// check if card still there
			checkPulled();
			rdr.intReset(coldreset,false);		
			// rdr.Atr is read inside the same lock, so it belongs to this reset and not to one
			// made by another connection.
			atr = rdr.Atr;
		}	
	}

	
	/* Releases connection to reader and card. Connection object becomes invalid. 
	 * If powerDown is set to false the card remains powered. */
	public void Dispose(Boolean powerDown)
	{
		// A connection already disposed, or marked pulled by another connection's power-down,
		// returns here without doing anything more.
		if(pulled)
		{   // do not allow double dipose
		    return; 
		}
		//inform card reader on this in any case
		lock (rdr.connections)
		{
			// The connection list is guarded by the list itself, apart from LockSync; once the
			// list is empty, the reader's exclusive flag is cleared.
			rdr.connections.Remove(this);
			if(rdr.connections.Count == 0)
			{
				// only default left
				rdr.exclusive = false;
			}
		}
		lock (rdr.LockSync)
		{
			// If another connection holds the lock, disposing waits for it in the same way as a
			// command does.
			checkLock();
			checkPulled();
			pulled = true;
			if(powerDown)
			{
				rdr.intPowerDownCard();
				// Every remaining connection is marked pulled and leaves the list.
				rdr.PullConnections();
			}				

			// unlock if locked, so pseudo threads are freed	
			if(connLocked)
			{
				// A connection disposed while holding the lock releases it here, and PulseAll wakes
				// every thread waiting in checkLock instead of leaving them to time out.
				rdr.locked = false;			
				Monitor.PulseAll(rdr.LockSync);
			}
		}
	}

	/* The card reader this connection belongs to. */
	public ICardReader CardReader { 
	    get { return rdr; }
	}

	/* Indicates if the card reader does not hold a smart card
	 * anymore or if the user of the system pulled the card without
	 * releasing the card.   */
	public Boolean Pulled {
	    get {
	        return pulled;
	    }
	}

	/* Indicates of this connection was shared or not. */
	public Boolean Shared {
	    get { return shared; }
	}

	/* The processor cards atr sent upon reset. */
	public Atr Atr {
	    get { return atr; }
	}

	/* Indicates of this connection is locked. This flag is always set to false after
	 * a reset and needs to be set to true after a lock and false after an Unlock. */
	public Boolean Locked {
	    get { return connLocked; }
	}
	
	
	/* Unlocks the smart card. It is not allowed to unlock the card if the
	 * card was locked by some other thread, too. This is a stack based operation, so
	 * each Unlock operation on a connection must be followed by a Lock operation on
	 * the same connection instance.
	 */
	public void Unlock()
	{
		checkPulled();

		// Unlocking a connection that does not hold the lock does nothing.
		if(connLocked)
		{
			lock (rdr.LockSync)
			{	
				if(rdr.locked)
				{
					rdr.locked = false;
					connLocked = false;			
					// PulseAll wakes every thread waiting in checkLock, each of which then rechecks the flag.
					Monitor.PulseAll(rdr.LockSync);
				}	
			}
		}
	}
	
	/* Locks the smart card. This can only be done if the card was not locked by any other
	 * thread and the connection is still valid. This is a stack based operation, so
	 * each Unlock operation on a connection must be followed by a Lock operation on
	 * the same connection instance. The card locking mechanism is typically used to
	 * ensure that commands cannot be intercepted by other programs during an active
	 * communication between a smart card and a program. As we are speaking stack based,
	 * Lock calls after multiple Unlock calls are allowed as long as no locking occured in between
	 * from a different object instance.
	 */
	public void Lock()
	{
		checkPulled();
		if(connLocked)
		{   //this is not allowed, double locking an object represents a leak
		    throw new CardReaderException(StatusWord.swAlreadyLocked);	
		}
		lock (rdr.LockSync)
		{	
			// A free reader is taken at once.
			if(!rdr.locked)
			{
				rdr.locked = true;
				connLocked = true;
			}
			else
			{ 
				// need to wait not before lock check
				checkLock();
				// When checkLock returns, the reader was unlocked during the wait, and the card is
				// checked again before this connection takes the lock.
				checkPulled();
				rdr.locked = true;
				connLocked = true;
			}
		}
	}
	
	/* implement meaningful ICardConnection Dispose with powerDown == false case. */
	void IDisposable.Dispose()
	{
		// This IDisposable form, used by using blocks, releases the connection but leaves the card
		// powered.
		Dispose(false);
	}
}
}
