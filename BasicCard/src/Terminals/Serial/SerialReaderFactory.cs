/*
 * Probes serial ports for supported card readers and keeps the results in static dictionaries that
 * every factory instance shares. A reader class is registered by name. FindReader then starts one
 * ReaderChecker thread for each configured port that has no known reader yet, and each thread
 * tries every registered class on its port. A Sync counter lets the search wait, up to a
 * configured timeout, for all the threads to finish. Ports where a class answered become
 * CardReaderInfo entries, and their readers are instantiated and opened once per port, when
 * Readers or the indexer asks for them.
 */
namespace BasicCard.Terminals.Serial
{
using System;
using System.Collections;
using System.Reflection;
using System.Threading;

using BasicCard.Framework;
using BasicCard.GenericCards;
using BasicCard.Logging;
using BasicCard.ProcessorCards;

/**Class that detects supported card readers that are connected 
 * to serial ports. The set of supported card readers is defined 
 * at deployment time as it depends on the library used to 
 * implement communication with the card reader. In addition new
 * types of card readers may be made supported at anytime. 
 * The actual detection of if a card reader is connected to a port 
 * is performed by {@link SerialReader #checkIfReaderConnect()}.
 */
public class SerialReaderFactory : ICardReaderFactory
{
		
	//dictionaries with all known reader classes, serial ports and readers
	private static IDictionary serialReaderClasses = new Hashtable(); 
	/// <summary>
	/// Maps port number to the CardReaderInfo of the reader class found there; it is also the lock
	/// for the search and for reading its results.
	/// </summary>
	private static IDictionary readerInfos         = new Hashtable();
	/// <summary>
	/// Maps port number to the opened SerialReader, so each port has one reader instance shared by
	/// all callers and factories.
	/// </summary>
	private static IDictionary readerMap           = new Hashtable(); 
		
	//indicates if the search for all readers on serial ports is complete
	private static bool searchDone = false;

	//observer for the found readers
	private CardReaderObserver observer = null;
	
	/**Creates a new SerialReaderFactory object.
	 * All serial readers from the list of known serial readers 
	 * from properties are loaded via LoadSerialReaderClass.
	 */
	public SerialReaderFactory()
	{
		String[] cfgreaders = Properties.Instance.SerialReaders;
		for(int i = 0; i < cfgreaders.Length; i++)
		{
			try
			{
				// A class name that cannot be resolved is logged and skipped, so the other
				// configured readers are still loaded.
				LoadSerialReaderClass(cfgreaders[i]);
			}
			catch(Exception e)
			{
				BasicCardLogger.Instance.
				    LogException(GetType().Name,"SerialReaderFactory",e);
			}
		}
	}

	/**Method that adds a card reader class to the set of known serial readers.
	 * The card reader class must implement the {@link SerialReader} interface.
	 * @param className name of the class implementing the card reader.
	 */
	public static void LoadSerialReaderClass(String className)
	{
		lock(serialReaderClasses)
		{
		if(!serialReaderClasses.Contains(className))
		{		
			// Passing true makes GetType throw when the name cannot be resolved instead of
			// returning null.
			Type readerClass = Type.GetType(className, true);
			// Clearing the flag makes the next FindReader probe again, so the new class is tried
			// on ports with no detected reader; ports already in readerInfos are left as they are.
			searchDone = false;
			serialReaderClasses.Add(className, readerClass);
		}
		}
	}

	/* Load all readers that were detected to be connected. */
	private static void LoadAllSerialReaders()
	{
		ICollection readerinfocoll;
		// Holding readerInfos during the loop keeps a concurrent search from adding entries while
		// they are enumerated; locks are taken in the order readerInfos, then readerMap.
		lock(readerInfos)
		{
			// create an instance of each reader that was found  
			// connected to a port 
			readerinfocoll = readerInfos.Values;
			foreach(CardReaderInfo info in readerinfocoll)
			{
				try
				{
					// A reader that cannot be created or opened is logged and left out of
					// readerMap, so Readers leaves it out.
					LoadSerialReader(info);
				}
				catch(CardReaderException e)
				{
					BasicCardLogger.Instance.LogException("SerialReaderFactory",
										 "LoadAllSerialReaders", e);		
				}
			}
		}
	}

	/* Load a serial reader from a class loader using information in the specified 
	 * {@link CardReaderInfo}.
	 */
	private static SerialReader LoadSerialReader(CardReaderInfo info)
	{
		SerialReader reader = null;
		lock(readerMap)
		{			
			// if not yet loaded, load it now!
			reader = (SerialReader)readerMap[info.portID];
			// The instance is created only once per port; later calls return the cached reader.
			if (null == reader)
			{
				// create an instance of reader and call intOpen on it  
				try
				{
					Type readerClass = info.readerClass;
					// obtain constructor and create a new object calling it
					ConstructorInfo constructor = readerClass.GetConstructor(new Type[]{});
					// Any failure here, including a class without a parameterless constructor
					// (GetConstructor then returns null), becomes a CardReaderException with
					// swCardReaderError.
					reader = (SerialReader)constructor.Invoke(new Object[]{});
				}
				catch(Exception)
				{
					// reader could not be instantiated
					CardReaderException e = new CardReaderException(StatusWord.swCardReaderError);
					throw e;
				}
				reader.PortID = info.portID;
				// The reader is cached only after IntOpen returns, so a reader whose opening
				// throws is not stored and the next request tries again.
				reader.IntOpen();
				readerMap.Add(info.portID, reader);
			}
		}
		return reader;
	}
	
	/* The core of the dynamic reader detection process. This method search
	 * the set of serial ports for readers. For all ports having a card reader connected,
	 * it attaches a ReaderChecker thread to the port which later checks if it is any
	 * of the known card readers. This method is synchronized by the readerinfos dictionary
	 * as it accesses the dictionary.
	 * @param name name of reader to search for, may be null indicating all.
	 */
	private static void FindReader(String name)
	{
		// The whole search runs under readerInfos, so concurrent callers wait and then find
		// searchDone set instead of starting a second probe.
		lock(readerInfos)
		{
			//if search not complete, do a search now
			if(searchDone)
			{
				//done already!
				return;
			}
			// get basic card logger
			BasicCardLogger logger = BasicCardLogger.Instance;
			logger.Log(BasicCardLogLevel.Finer,"Enter SerialReaderFactory.FindAllReaders");
			
			// get the array of serial ports that shall be tested
			int[] cfgports = Properties.Instance.SerialPorts;
			// dynamic collection of ReaderCheckers
			ArrayList checkerlist = new ArrayList();
			
			// create a sync object storing the number of ReaderCheckers
			// Sync object implements the monitor used to wait for all ReaderCheckers to finish. 
			Sync sync = new Sync(); 
			// check each port
			foreach(int port in cfgports)
			{
				// With a name, only the port whose PortNameFromID result equals it is probed, for
				// example "COM1" for port 1.
				if(name == null || SerialReader.PortNameFromID(port).Equals(name))
				{
					// Ports that already have a detected reader are not probed again.
					if(!readerInfos.Contains(port))
					{
						// create and add a new ReaderChecker to the collection 
						logger.Log(BasicCardLogLevel.Finest,"Add ReaderChecker for COM{0}.",port); 
						// The ReaderChecker constructor registers with sync and starts its thread
						// at once, so the ports are probed in parallel while this loop continues.
						checkerlist.Add(new ReaderChecker(port,sync));
					}
				}
			}
			
			logger.Log(BasicCardLogLevel.Finest,"All ports processed, wait for ReaderCheckers to finish."); 
			// wait for all readers to finish, synchronize on sync object before
			lock(sync)
			{
				logger.Log(BasicCardLogLevel.Finest,"ReaderCheckers have finished."); 
				// only sleep if any ReaderCheckers are left
				try
				{
					// If every checker has already deregistered, the count is zero and no pulse
					// will come, so waiting would only use up the full timeout.
					if(sync.Count != 0)
					{
						// Wait releases the lock on sync, which lets the checkers' Deregister
						// calls run; the last one pulses and ends the wait early, otherwise it
						// ends after SerialReaderTimeout milliseconds.
						Monitor.Wait(sync, Properties.Instance.SerialReaderTimeout);
					}
				} 
				catch(ThreadInterruptedException)
				{ 
				    // just ignore it!
				}
			}
			// all finished or timed out, create CardReaderInfo for all ports that 
			// have a connected reader its counterpart in the readerinfos hashmap.  
			foreach(ReaderChecker checker in checkerlist)
			{	
				CardReaderInfo info = new CardReaderInfo();
				info.portID = checker.PortID;
				info.readerClass = checker.ReaderType;
				// A checker that found nothing, or has not set a type by the time the wait ends,
				// gives a null type, and its port gets no entry.
				if(null != info.readerClass)
				{
					readerInfos.Add(info.portID, info);
				}
			}
			
			logger.Log(BasicCardLogLevel.Finer,"Exit SerialReaderFactory.FindAllReaders");
			if(name == null)
			{
				searchDone = true;
			}
		}
	}
	
	/**Returns the {@link CardReaderObserver} to observe newly created {@link ICardReader}
	 * obejcts.
	 */
	public BasicCard.Framework.CardReaderObserver Observer { 
		get { return observer; } 
		// Assignment succeeds only while no observer is set; after that, any assignment, even of
		// null, throws InvalidOperationException.
		set {
			if(observer != null)
				throw new InvalidOperationException();
			observer = value;
		}
	}

	/**Property representing the available readers as an array of {@link ICardReader} objects.
	 * @return The array of Readers.
	 */
	public ICardReader[] Readers {
		get {
			// Searches all configured ports, which does nothing after a completed search, then
			// creates and opens every detected reader before the cache is copied.
			FindReader(null);
			LoadAllSerialReaders();
			lock(readerMap)
			{
				// create a copy of the actual values for the result
				ICollection c = readerMap.Values;
				ICardReader[] readers = new ICardReader[c.Count];
				int i = 0;
				// copy the values into result array
				foreach(ICardReader reader in c)
				{
					// Readers are shared across factories through the static cache, so each
					// handout sets this factory's observer on the reader.
					if(reader != null && typeof(SerialReader).IsInstanceOfType(reader))
					{
						((SerialReader)reader).observer = this.Observer;
					}
					readers[i++] = reader;
				}
				return readers;
			}		
		}	
	}
	
    /**Property that returns the reader of the speicfied name, or null if not found.
       Specifying "COM1" for example as reader name could return
       that reader if such a reader was found at that port.
       @param name the name of the port of the card reader to search for.
	      @return the reader of the specified name, or null if not found
    */
	public ICardReader this[String name] { 
		get {
			// Probes only the named port; the result is then found in readerInfos by comparing
			// port names.
			FindReader(name);
			CardReaderInfo info = null;
			lock(readerInfos)
			{
				foreach(CardReaderInfo candidate in readerInfos.Values)
				{
					if(SerialReader.PortNameFromID(candidate.portID).Equals(name))
					{
						info = candidate;
						break;
					}
				}
			}		
			if(info == null)
			{
				// No configured port with that name has a detected reader.
				return null;
			}	
			// Reuses the cached reader for the port, or creates and opens it on first request; a
			// creation failure propagates as CardReaderException.
			SerialReader reader = LoadSerialReader(info);
			if(reader != null)
			{
				reader.observer = this.observer;
			}
			return reader;
		}
	}

	
	/* class representing serial card reader data.*/
	private class CardReaderInfo
	{
	    /* number of serial port */
	    public int portID;
	    /* SerialReader class of reader connected to port COM{portID} */
	    public Type readerClass;
	}

	/* class wrapping an integer that hold the number of ReaderChecker threads left
	* in the system.  */
	private class Sync
	{
	    // the actual number of ReaderCheckers
	    int count;

	    /* constructor*/
	    internal Sync()
	    {
		count = 0;
	    }

	    /* increment */
	    public void Register()
	    {
		lock(this)
		{
			count++;
		}
	    }

	    /* decrement */
	    public void Deregister()
	    {
	    	lock(this)
		{
			count--;
			// When the last registered checker deregisters, PulseAll wakes FindReader, which waits
			// on this same object.
			if(count == 0)
			{
				Monitor.PulseAll(this);
			}	
		}
	    }
	    
	    public int Count {
	    	// FindReader reads this while it holds the lock on this object, so the value cannot
	    	// change between the read and the wait.
	    	get {return count;}
	    }
	}

	/* {@link Runnable} class checking if a reader is connected to a certain port
	 * by testing the port with all known reader implementations. Each check
	 * is performed through {@link SerialReader#checkIfReaderConnected()}.
	 */
	private class ReaderChecker
	{
	    //the port number to check for card readers
	    private int portID;
	    //the detected reader type or null if not known
	    private Type readerClass;
	    //sync object counting ReaderCheckers  
	    private Sync sync;
		
	    private Thread thread;
	    
	    internal ReaderChecker(int portID, Sync sync)
	    {
	    	// The thread is created here but started only after the fields are set and the count
	    	// is registered.
	    	thread = new Thread(new ThreadStart(Run));
	    	thread.Name = String.Format("SerialReaderCheckerCOM{0}", portID);
	        this.portID = portID;
	        readerClass = null;
	        this.sync = sync;
	        // increment the sync
	        this.sync.Register();
	        // Starting after Register means a thread can never deregister before its own
	        // registration, which would otherwise let the count drop below its true value.
	        thread.Start();
	    }
		
	    public void Run()
	    {
	    	// get basic card logger
	    	BasicCardLogger logger = BasicCardLogger.Instance;
	        
	       	logger.Log(BasicCardLogLevel.Finer,String.Format("Enter {0} Run",thread.Name));
	        
	        // Classes are tried in the Hashtable's enumeration order, which is unspecified; the
	        // first class whose probe reports a reader wins.
	        ICollection readerClasses;
	        lock(serialReaderClasses)
	        {
	        	readerClasses = new ArrayList(serialReaderClasses.Values);
	        }
	        foreach(Type readerClass in readerClasses)
	        {
	        	try
	        	{
	        	    logger.Log(BasicCardLogLevel.Finer,String.Format("Check port COM{0} for {1}",
				portID, readerClass.Name));

	        	    ConstructorInfo constructor = readerClass.GetConstructor(new Type[]{});
	        	    // This probe instance is used only for detection; LoadSerialReader later
	        	    // creates a separate instance for the port.
	        	    SerialReader reader =(SerialReader) constructor.Invoke(new Object[]{});
	        	    reader.PortID = portID;
	        	    	
	            	    if (reader.CheckIfReaderConnected())
	            	    {
				    logger.Log(BasicCardLogLevel.Fine,
				    	           String.Format("Reader {0} is connected to COM{1}.",
			                                    readerClass.Name, portID));
				    this.readerClass = readerClass;
					break;	
			    }
			    else
			    {
				 logger.Log(BasicCardLogLevel.Fine,
				   String.Format("Reader {0} is not connected to COM{1}.",
			                                    readerClass.Name, portID));  
			    }
			}
			catch(Exception e)
			{
		    	    // Exceptions are caught for each class, so one failing probe does not stop the
		    	    // others, and the loop still reaches Deregister.
		    	    logger.LogException(GetType().Name,"Run",e);
		    	    // ignore and try next
			}	
	        }

	        // signal end of thread to sync 
		sync.Deregister();
	        logger.Log(BasicCardLogLevel.Finer,String.Format("Exit {0} Run",thread.Name));
	    }
	    
	    // get the port number being checked for connected readers 
	    public int PortID {
	    	get { return portID;}
	    }
	    
	    // The detected reader type or null, if no known reader is connected 
	    public Type ReaderType {
	    	get {return readerClass;}
	    }
	}
}
}
