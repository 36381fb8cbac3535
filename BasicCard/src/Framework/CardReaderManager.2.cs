using System;
using System.Reflection;
using System.Collections;

using BasicCard.Logging;
using BasicCard.Terminals;


namespace BasicCard.Framework
{
	/// <summary>
	/// Provides access to card readers with platform neutral routines.
	/// </summary>

	[CLSCompliant(true)]
	public class CardReaderManager : MarshalByRefObject
	{
		/// <summary>
		/// Static instance of the SystemCardReaderFactory class. This instance is used
		/// for manipulating the SytemCardReaderFactory "global" environment.
		/// </summary>

		private static SystemCardReaderFactory systemCardReaderFactory =
			new SystemCardReaderFactory();


		/// <summary>
		/// Immutable card reader manager.
		/// </summary>

		public CardReaderManager()
		{
		}


		/// <summary>
		/// Loads configured default card reader factories. Use this routine for loading
		/// external dlls that were not referenced at project link time.
		/// </summary>

		public static void LoadDefaultCardReaderFactories()
		{
			systemCardReaderFactory.LoadConfiguredFactories();
		}

		/// <summary>
		/// Loads a card reader factory from a specified class name.
		/// Factories that are already loaded are not loaded again.
		/// </summary>
		/// <param name="name">The factory class name.</param>

		public static void LoadCardReaderFactory(string name)
		{
			systemCardReaderFactory.LoadFactoryClass(name);
		}

		/// <summary>
		/// Returns an array of the reader factory's
		/// available card readers.
		/// </summary>

		public static ICardReader[] Readers
		{
			get
			{
				// The first lookup loads the configured factories automatically. The flag is set
				// even if every load fails, so this happens only once.
				if(!systemCardReaderFactory.IsFactoryLoaded)
				{
					LoadDefaultCardReaderFactories();
				}

				return systemCardReaderFactory.Readers;
			}
		}

		/// <summary>
		/// Returns a card reader object with the specfied reader name,
		/// irrespective of the manager which that reader instance belongs.
		/// </summary>
		/// <param name="name">Name of the requested reader.</param>
		/// <returns>Card reader instance.</returns>

		public static ICardReader GetReader(string name)
		{
			if(!systemCardReaderFactory.IsFactoryLoaded)
			{
				LoadDefaultCardReaderFactories();
			}

			return systemCardReaderFactory[name];
		}

		/// <summary>
		/// Returns the specified reader instance.
		/// </summary>
		/// <param name="factoryName">The manager class name.</param>
		/// <param name="readerName">The reader class name.</param>
		/// <returns>Card reader instance, or null if nothing was found.</returns>

		public static ICardReader GetReader(string factoryName, string readerName)
		{
			// Unlike the single-name lookup, this call loads factoryName on demand instead of
			// loading the configured defaults.
			return systemCardReaderFactory[factoryName, readerName];
		}



		/// <summary>
		/// Private class which allows augmented encapsulation.
		/// </summary>

		private class SystemCardReaderFactory
		{
			/// <summary>
			/// A list of loaded reader factories.
			/// </summary>

			private Hashtable factories =
				new Hashtable();

			/// <summary>
			/// A flag specifying whether factories have been loaded or not.
			/// </summary>

			private bool factoryLoaded = false;

			/// <summary>
			/// Immutable system cardreader factory constructor.
			/// Instances are not supeerclassable.
			/// </summary>

			internal SystemCardReaderFactory()
			{
			}


			/// <summary>
			/// Loads configured (file based) factories.
			/// </summary>

			public void LoadConfiguredFactories()
			{
				// Each configured name is loaded independently, and a failure is only logged, so
				// one bad entry does not stop the others from loading.
				string[] names = Properties.Instance.ReaderFactories;

				foreach(string name in names)
				{
					this.LoadFactoryClass(name);
				}
			}

			/// <summary>
			/// Loads a factory class for a given class name.
			/// </summary>
			/// <param name="name">Class name.</param>
			/// <returns>The loaded object instance.</returns>

			public ICardReaderFactory LoadFactoryClass(string name)
			{
				lock(factories)
				{
					// The flag is set before the attempt, so IsFactoryLoaded means a load was
					// tried, not that it succeeded.
					factoryLoaded = true;

					ICardReaderFactory manager =
						(ICardReaderFactory) factories[name];

					// Factories are cached by name, so a repeated name returns the same instance.
					// A failed name is not cached and is retried on the next call.
					if(manager == null)
					{
						try
						{
							// Type.GetType with throwOnError set throws when the name cannot be
							// resolved. A type with no parameterless constructor gives a null ctor
							// and then an exception. Both are caught, logged, and result in null.
							Type type = Type.GetType(name, true);
							ConstructorInfo ctor =
								type.GetConstructor(new Type[] {});

							manager = (ICardReaderFactory) ctor.Invoke(new object[] {});

							factories.Add(name, manager);
						}
						catch(Exception ex)
						{
							BasicCardLogger.Instance.LogException
								(GetType().Name, "LoadFactoryClass", ex);
						}
					}

					return manager;
				}
			}

			/// <summary>
			/// Returns a list of the loaded reader factories' card readers.
			/// </summary>

			public ICardReader[] Readers
			{
				get
				{
					lock(factories)
					{
						ArrayList readers = new ArrayList();

						foreach(ICardReaderFactory factory in factories.Values)
						{
							try
							{
								// A factory that throws while listing readers is logged and
								// skipped, so the result covers only the readers that could be
								// listed.
								ICardReader[] factReaders = factory.Readers;
								readers.AddRange(factReaders);
							}
							catch(Exception ex)
							{
								BasicCardLogger.Instance.LogException
									(GetType().Name, "GetReaders", ex);
							}
						}

						ICardReader[] list = new ICardReader[ readers.Count ];
						for(int x=0; x < list.Length; x++)
						{
							list[x] = (ICardReader) readers[x];
						}

						return list;
					}
				}
			}

			/// <summary>
			/// Returns a card reader object with a specfied name, irrespective of the
			/// reader factory that it belongs to.
			/// </summary>
			/// <param name="name">Name of the requested reader.</param>
			/// <returns>Card reader instance.</returns>

			public ICardReader this[string name]
			{
				get
				{
					lock(factories)
					{
						ICardReader res = null;

						// The first non-null match wins, and Hashtable order is unspecified, so
						// duplicate reader names across factories resolve to an arbitrary factory.
						foreach(ICardReaderFactory factory in factories.Values)
						{
							res = factory[name];
							if(res != null)
							{
								break;
							}
						}

						return res;
					}
				}
			}

			/// <summary>
			/// Returns the specified card reader instance.
			/// </summary>
			/// <param name="factoryName">The manager class name.</param>
			/// <param name="readerName">The reader class name.</param>
			/// <returns>Card reader instance, or null if nothing was found.</returns>

			public ICardReader this[string factoryName, string readerName]
			{
				get
				{
					ICardReaderFactory manager = LoadFactoryClass(factoryName);
					if(manager != null)
					{
						return manager[readerName];
					}

					return null;
				}
			}

			/// <summary>
			/// Specifies whether a reader factory has been loaded by this manager, or not.
			/// </summary>

			public bool IsFactoryLoaded
			{
				get
				{
					return factoryLoaded;
				}
			}

		}

	}
}
