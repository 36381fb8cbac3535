/*
 * Static calls forward to one shared SystemCardReaderFactory, which caches reader factories in a
 * Hashtable keyed by type name. Each factory is built by reflection and given the shared
 * CardReaderObserver. Listing readers or finding one by name first loads the configured factories,
 * but only if no load has ever been attempted. The two-name lookup instead loads just the factory
 * it names. Every cache access runs under a lock on the Hashtable.
 */
using BasicCard.Logging;
using BasicCard.Terminals;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace BasicCard.Framework
{
	[CLSCompliant(true)]
	public class CardReaderManager : MarshalByRefObject
	{
		public static void LoadDefaultCardReaderFactories()
		{
			systemCardReaderFactory.LoadConfiguredFactories();
		}
		
		public static void LoadCardReaderFactory(string name)
		{
			systemCardReaderFactory.LoadFactoryClass(name);
		}
		
		public static ICardReader[] Readers
		{
			get
			{
				if (!systemCardReaderFactory.IsFactoryLoaded)
				{
					LoadDefaultCardReaderFactories();
				}
				return systemCardReaderFactory.Readers;
			}
		}
		
		public static ICardReader GetReader(string name)
		{
			if (!systemCardReaderFactory.IsFactoryLoaded)
			{
				LoadDefaultCardReaderFactories();
			}
			
			return systemCardReaderFactory[name];
		}
		
		public static ICardReader GetReader(string factoryName, string readerName)
		{
			// This skips the default load, so the configured factories stay unloaded unless
			// something else loads them.
			return systemCardReaderFactory[factoryName, readerName];
		}
		
		static SystemCardReaderFactory systemCardReaderFactory = new SystemCardReaderFactory();
		
		class SystemCardReaderFactory
		{
			bool factoryLoaded = false;
			Hashtable factories = new Hashtable();
			
			internal SystemCardReaderFactory()
			{
			}
			
			public void LoadConfiguredFactories()
			{
				string[] readerFactories = Properties.Instance.ReaderFactories;
				
				foreach(string factoryName in readerFactories)
				{
					LoadFactoryClass(factoryName);
				}
			}
			
			public ICardReaderFactory LoadFactoryClass(string name)
			{
				lock(factories)
				{
					// Set before the load is tried, so even a failed load counts. Afterwards,
					// Readers and GetReader(name) no longer load the configured factories.
					factoryLoaded = true;
					
					ICardReaderFactory factory = (ICardReaderFactory) factories[name];
					
					if (factory == null)
					{
						try
						{
							// With throwOnError true, an unknown name throws and is logged.
							// Nothing is cached, so a later call for the same name tries again.
							Type factoryType = Type.GetType(name, true);
							
							// A type with no public parameterless constructor also ends in the
							// catch, and the method returns null.
							ConstructorInfo cInfo = factoryType.GetConstructor(new Type[0]);
							factory = (ICardReaderFactory) cInfo.Invoke(new object[0]);
							factory.Observer = CardReaderObserver.Instance;
							
							// Cached only after the observer is set, so later calls reuse this
							// instance.
							factories.Add(name, factory);
						}
						catch (Exception ex)
						{
							BasicCardLogger.Instance.LogException(this.GetType().Name, "LoadFactoryClass", ex);
						}
					}
					
					return factory;
				}
			}
			
			public ICardReader[] Readers
			{
				get
				{
					lock(factories)
					{
						SortedList<string, ICardReader> sortedReaders = new SortedList<string, ICardReader>();
						
						foreach(ICardReaderFactory factory in factories.Values)
						{
							try
							{
								ICardReader[] readers = factory.Readers;
								
								foreach(ICardReader reader in readers)
								{
									// SortedList.Add throws on a duplicate key, so readers that
									// share ToString text get a numbered key and all are kept.
									string key = reader.ToString();
									int n = 1;
									while (sortedReaders.ContainsKey(key))
									{
										key = reader.ToString() + " #" + n++;
									}
									sortedReaders.Add(key, reader);
								}
							}
							catch (Exception ex)
							{
								BasicCardLogger.Instance.LogException(this.GetType().Name, "GetReaders", ex);
							}
						}

						ICardReader[] rdrs = new ICardReader[sortedReaders.Count];
						// Values come out in key order, so the array is sorted by reader text. It
						// is empty when no readers were found.
						sortedReaders.Values.CopyTo(rdrs, 0);
						
						return rdrs;
					}
				}
			}
			
			public ICardReader this[string name]
			{
				get
				{
					lock(factories)
					{
						ICardReader reader = null;
						
						// Hashtable order is unspecified, so if several factories know the name,
						// which one is returned isn't fixed. The result is null when none match.
						foreach(ICardReaderFactory factory in factories.Values)
						{
							reader = factory[name];
							
							if (reader != null)
							{
								break;
							}
						}
						
						return reader;
					}
				}
			}
			
			public ICardReader this[string factoryName, string readerName]
			{
				get
				{
					ICardReaderFactory factory = LoadFactoryClass(factoryName);
					
					if (factory != null)
					{
						return factory[readerName];
					}
					
					return null;
				}
			}
			
			public bool IsFactoryLoaded { get { return factoryLoaded; } }
		}
	}
}
