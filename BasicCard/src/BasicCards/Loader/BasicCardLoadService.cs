/*
 * Downloads a compiled image to a card using card commands from the base service. The Image setter
 * parses the image's card-type data into version, subversion and revision. DownloadImage then
 * locks a shared connection and puts the card into the load state, and the card's reported type
 * must match the image's. SendLoadCommands reads the image sections to check the EEPROM region,
 * clear it in blocks, write the data blocks, compare CRCs and switch to the target state. The
 * progress counters are shared across all these steps and sent with every DownloadEvent, and a
 * lock on sync serialises handler registration, image changes and downloads.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Text;
using BasicCard.Terminals;
using BasicCard.Framework;
using BasicCard.GenericCards;
using BasicCard.ProcessorCards;

namespace BasicCard.BasicCards.Loader
{
	/// <summary>
	/// The BasicCardLoadService allows to download an image file
	/// to a BasicCard.
	/// </summary>
	[CLSCompliant(true)]
	public class BasicCardLoadService : AbstractBasicCardService
	{
		// States of a BasicCard
		private const int CardStateNEW = 0;
		/// <summary>
		/// Both card families share LOAD = 1; the families differ only in the numbering of the
		/// later states.
		/// </summary>
		private const int CardStateLOAD = 1;

		// Individual States for contactless BasicCards
		private const int CECardStateTEST = 2;
		/// <summary>
		/// Cards with major version 3 or lower number TEST and RUN as 2 and 3; SendLoadCommands
		/// translates between this numbering and the contact numbering below.
		/// </summary>
		private const int CECardStateRUN = 3;

		// States for contact BasicCards
		private const int PCardStatePERS = 2;
		private const int PCardStateTEST = 3;
		/// <summary>
		/// In contact numbering PERS takes 2, which pushes TEST to 3 and RUN to 4.
		/// </summary>
		private const int PCardStateRUN = 4;

		// major compiler version 8 saw some changes, like the size fields
		// for EEPR and LOAD are now 32 bit instead of 16 bit. That means
		// the LOAD section also contains the start address.
		private const int LargeSizeSupportCompilerVersion = 8;

		/// <summary>
		/// Values other than AsSpecifiedInFile use contact numbering and are translated when sent
		/// to cards with version 3 or lower.
		/// </summary>
		public enum CardState
		{
			/// <summary>
			/// Not a card state: it selects the state byte stored in the image's LOAD section.
			/// </summary>
			AsSpecifiedInFile = -1,
			LOAD = CardStateLOAD,
			PERS = PCardStatePERS,
			TEST = PCardStateTEST,
			RUN = PCardStateRUN
		};

		/// <summary>
		/// When set and InvokeRequired is true, EmitDownloadEvent marshals handler calls through
		/// it.
		/// </summary>
		private ISynchronizeInvoke invoker = null;

		/// <summary>
		/// Handlers are kept in a list rather than a delegate field, so the add and remove
		/// accessors can lock on sync. Adding the same handler twice makes it run twice, and
		/// List.Remove drops only the first matching entry.
		/// </summary>
		private List<EventHandler<DownloadEventArgs>> eventHandler =
			new List<EventHandler<DownloadEventArgs>>();

		/// <summary>
		/// Register the event handler that will be called to indicate
		/// progress during the download operation.
		/// </summary>
		public event EventHandler<DownloadEventArgs> DownloadEvent
		{
			add
			{
				lock (sync)
				{
					eventHandler.Add(value);
				}
			}
			remove
			{
				lock (sync)
				{
					eventHandler.Remove(value);
				}
			}
		}

		/// <summary>
		/// The ISynchronizeInvoke object used when invoking event handlers.
		/// </summary>
		public ISynchronizeInvoke Invoker
		{
			get
			{
				return invoker;
			}
			set
			{
				lock (sync)
				{
					invoker = value;
				}
			}
		}

		/// <summary>
		/// The card-type fields below are filled by the Image setter. CheckCardType compares
		/// cardtype with the type bytes the card reports.
		/// </summary>
		BasicCardImage image = null;
		int cardVersion = 0;
		int cardSubversion = 0;
		string cardRevision = "";
		byte[] cardtype = null;
		/// <summary>
		/// Defaults to 16-bit addressing and is overwritten from the LOAD section. It selects the
		/// 16-, 24- or 32-bit variant of the size, clear and CRC commands, so it must be read
		/// before CheckEepromSize runs.
		/// </summary>
		int addressSize = 2;
		private object sync = new object();

		/// <summary>
		/// Largest clear block for cards with major version 3 or lower.
		/// </summary>
		private const int maxWrBlock1 = 1024;

		/// <summary>
		/// Largest clear block for cards with major version 4 or later.
		/// </summary>
		private const int maxWrBlock2 = 8192;

		/// <summary>
		/// Sends class 0xC0, instruction 0x0C with the target state in P1 and no expected response
		/// length. CheckSW1SW2 turns an error status into an exception.
		/// </summary>
		private void CertifyCode(byte State, int Address, byte[] S)
		{
			BasicCardCommand cmd = new BasicCardCommand((byte)0xc0, (byte)0x0c);
			cmd.P1 = State;
			cmd.DisableLE();
			BasicCardResponse resp = DoCommandAndResponse(cmd);
			resp.CheckSW1SW2();
		}

		/// <summary>
		/// Incremented once for each step that emits an event. maxProgress starts at a provisional
		/// 1000 and is replaced once the block and CRC counts have been read.
		/// </summary>
		private int currentProgress = 0;
		private int maxProgress = 0;

		/// <summary>
		/// Points back at EmitDownloadEvent itself. A call marshalled through invoker therefore
		/// re-enters on the invoker's thread, where InvokeRequired is false and the handlers run
		/// directly.
		/// </summary>
		private EventHandler<DownloadEventArgs> eventInvoker;

		/// <summary>
		/// Constructor. Creates a BasicCardLoadService.
		/// </summary>
		public BasicCardLoadService()
		{
			// The service does not demand an exclusive connection; the private DownloadImage locks
			// a shared connection itself while it runs.
			doesNeedExclusiveConnection = false;
			eventInvoker = EmitDownloadEvent;
			// ProcessAllCards is read only here, so changing it affects only services constructed
			// afterward.
			if (ProcessAllCards)
			{
				SetCardSelector(new AcceptAllSelector());
			}
			else
			{
				SetCardSelector(new BasicCardOnlySelector(this));
			}
		}

		/// <summary>
		/// Static, so it applies to every instance; ResetCard passes it to connection.Reset.
		/// </summary>
		private static bool useColdReset = false;

		/// <summary>
        /// If set to true, <see cref="UseColdReset"/> forces all AbstractCardServices to
        /// use a Cold Reset instead of a Warm Reset whenever a card reset is necessary.
        /// WARNING: If you SWITCH this value TO TRUE, DO NOT call any card services 
        /// BEFORE WaitForCardPresent, otherwise the card will runs into an unfixable
		/// inconsistent state.
		/// The default value is FALSE.
		/// </summary>
		public static bool UseColdReset
		{
			get
			{
				return useColdReset;
			}
			set
			{
				useColdReset = value;
			}
		}

		/// <summary>
		/// Read by the constructor to pick the card selector.
		/// </summary>
		private static bool processAllCards = false;

		/// <summary>
		/// If set to true, any card to be loaded is accepted, regardless
		/// whether it is a BasicCard or not. It is the responsibility of the
		/// user of the class to ensure that the image file has been created
		/// for the intended card.
		/// </summary>
		public static bool ProcessAllCards
		{
			get
			{
				return processAllCards;
			}
			set
			{
				processAllCards = true;
			}
		}

		/// <summary>
		/// Register the BasicCardImage image to load to the card.
		/// </summary>
		/// <remarks>
		/// Normally used with the BasicCard.BasicCards.BasicCardImageReader
		/// to read the BasicCardImage from a image file.
		/// </remarks>
		public BasicCardImage Image
		{
			get
			{
				return image;
			}
			set
			{
				lock (sync)
				{
					// The value is stored first and then parsed. The parsed version numbers drive
					// the block size, the reset step and state translation during the download.
					image = value;
					if (image != null)
					{
						// first check that the card this has been
						// created for is the same (same manufacturer
						// and same ZC version
						cardtype = image.GetSectionBytes("VMTP");
						// Two-byte form: the bytes are the major and minor version, e.g. {3, 1}
						// gives version 3, subversion 1 and no revision.
						if (cardtype.Length == 2)
						{
							cardVersion = cardtype[0];
							cardSubversion = cardtype[1];
							cardRevision = "";
						}
						else
						{
							// Stays -1 when the type data has no binary version prefix, which
							// disables the consistency check further down.
							int cardtypeMajVer = -1;
							int cardtypeMinVer = -1;
							// From compiler major version 8 on, the data starts with a binary
							// major and minor byte followed by text; those two bytes are stripped
							// so that cardtype holds only the text.
							if (image.CompilerMajorVersion >= LargeSizeSupportCompilerVersion)
							{
								if (cardtype.Length < 2)
								{
									throw new BasicCardLoaderException(
										"Invalid image file. Unexpected card type data.",
										BasicCardLoaderException.ReasonEnum.InvalidImage);
								}
								cardtypeMajVer = cardtype[0];
								cardtypeMinVer = cardtype[1];
								byte[] tmp = new byte[cardtype.Length - 2];
								Array.Copy(cardtype, 2, tmp, 0, tmp.Length);
								cardtype = tmp;
							}
							// The text must start with "ZC". For example, "ZC7.5 REV A" loses the
							// prefix and splits into "7", "5" and "A", giving version 7,
							// subversion 5 and revision "A". A non-numeric version makes int.Parse
							// throw.
							string cardt = System.Text.Encoding.ASCII.GetString(cardtype);
							if (!cardt.StartsWith("ZC"))
							{
								throw new BasicCardLoaderException(
									"Invalid image file. Card type not supported.",
									BasicCardLoaderException.ReasonEnum.InvalidImage);
							}
							cardt = cardt.Substring(2);
							string[] cardtparams = cardt.Split(new String[] { ".", " REV " },
								StringSplitOptions.RemoveEmptyEntries);
							if (cardtparams.Length < 2)
							{
								throw new BasicCardLoaderException(
									"Invalid image file. Card type not supported.",
									BasicCardLoaderException.ReasonEnum.InvalidImage);
							}
							cardVersion = int.Parse(cardtparams[0]);
							cardSubversion = int.Parse(cardtparams[1]);
							if (cardtparams.Length > 2)
							{
								cardRevision = cardtparams[2];
							}
							else
							{
								cardRevision = "";
							}
							// When a binary prefix was present and non-zero, it must agree with
							// the version parsed from the text.
							if (cardtypeMajVer > 0 
								&& (cardtypeMajVer != cardVersion
								|| cardtypeMinVer != cardSubversion))
							{
								throw new BasicCardLoaderException("Invalid image file. Card type information inconsistent.",
									BasicCardLoaderException.ReasonEnum.InvalidImage);
							}
						}
					} // if there is an image
					else
					{
						// Clearing the image also clears the expected card type.
						cardtype = null;
					}
				} // lock
			}
		}

		/// <summary>
		/// Arrays match only when they have the same length and equal bytes at every index.
		/// </summary>
		private static bool CompareArray(byte[] a1, byte[] a2)
		{
			if (a1.Length != a2.Length)
				return false;
			for (int i = 0; i < a1.Length; i++)
			{
				if (a1[i] != a2[i])
					return false;
			}
			return true;
		}

		/// <summary>
		/// A first byte of 1 gives "a Compact BasicCard ZC", and 2 or 3 gives "an Enhanced
		/// BasicCard ZC". For these the second byte is appended as a minor version, e.g. {3, 1}
		/// becomes "an Enhanced BasicCard ZC3.1". Any other first byte, such as the text type data,
		/// is shown as ASCII.
		/// </summary>
		private static string CardTypeToString(byte[] typedata)
		{
			string ret;

			byte major = typedata[0];
			switch (major)
			{
				case 1:
					ret = "a Compact BasicCard ZC"; break;
				case 2:
				case 3:
					ret = "an Enhanced BasicCard ZC"; break;
				default:
					ret = "a BasicCard of type " + ASCIIEncoding.ASCII.GetString(typedata); break;
			}
			if (major <= 3)
			{
				ret += major.ToString() + "." + typedata[1].ToString();
			}
			return ret;
		}

		/// <summary>
		/// Counts as one progress step and reports the LOAD state it is entering. SetStateLoad
		/// leaves the card in LOAD and returns the card's type bytes, which must equal the image's.
		/// </summary>
		private void CheckCardType()
		{
			EmitDownloadEvent(this,
				new DownloadEventArgs(DownloadEventArgs.EventTypeEnum.SetState, CardStateLOAD,
					currentProgress++, maxProgress));
			byte[] ctb = SetStateLoad();
			if (!CompareArray(ctb, cardtype))
			{
				string type1 = CardTypeToString(cardtype);
				string type2 = CardTypeToString(ctb);

				throw new BasicCardLoaderException(
					string.Format("Image file was created for {0}, but this card is {1}!",
						type1, type2), BasicCardLoaderException.ReasonEnum.InvalidCard);
			}
		}

		/// <summary>
		/// Reads the card's EEPROM start and length with the command width selected by addressSize.
		/// Both values must equal those in the image, or the download stops before anything is
		/// cleared.
		/// </summary>
		private void CheckEepromSize(int EepromStart, int EepromLength)
		{
			int EEPRS;
			int EEPRL;
			int[] sizes;
			switch (addressSize)
			{
				case 4:
					sizes = CmdEeprom32Size(); break;
				case 3:
					sizes = CmdEeprom24Size(); break;
				default:
					sizes = CmdEepromSize(); break;
			}
			EEPRS = sizes[0];
			EEPRL = sizes[1];
			if (EEPRS != EepromStart || EEPRL != EepromLength)
			{
				throw new BasicCardLoaderException("EEPROM size mismatch", BasicCardLoaderException.ReasonEnum.InvalidCard);
			}
		}

		/// <summary>
		/// Download the registered image file to the BasicCard.
		/// If no image is currently available, the method
		/// will raise an exception.
		/// </summary>
		/// <param name="targetState">Specifies the state the card should
		/// switch to after completion.</param>
		private void DownloadImage(CardState targetState)
		{
			// The whole download runs under sync, so the Image property cannot change
			// mid-download. Progress restarts at zero for each run.
			lock (sync)
			{
				bool aquiredLock = false;
				currentProgress = 0;
				maxProgress = 1000; // preliminary max value of 1000 until actual max is known
				try
				{
					// A shared connection is locked only if it is not already locked. The finally
					// block unlocks only a lock taken here.
					if (connection.Shared && !connection.Locked)
					{
						connection.Lock();
						aquiredLock = true;
					}

					// Checked only after the connection lock, so the finally block still releases
					// it.
					if (image == null)
					{
						throw new BasicCardLoaderException("No image file specified.", BasicCardLoaderException.ReasonEnum.InvalidImage);
					}

					// Order matters: the card must be in LOAD state and of the right type before
					// any EEPROM is cleared.
					CheckCardType();
					SendLoadCommands(targetState);
				}
				catch (Exception ex)
				{
					// Every failure, including one from an event handler, is first reported as an
					// Error event carrying the exception, and is then thrown again to the caller.
					DownloadEventArgs e = new DownloadEventArgs(
						DownloadEventArgs.EventTypeEnum.Error, 1, 1);
					e.Exception = ex;
					EmitDownloadEvent(this, e);
					throw ex;
				}
				finally
				{
					if (aquiredLock)
					{
						try
						{
							connection.Unlock();
						}
						catch (Exception)
						{
							// second exception would mask the original one,
							// so eat it silently.
						}
					}
				}
			}
		}

		/// <summary>
		/// Download the registered image file to the BasicCard.
		/// If no image is currently available, the method
		/// will raise an exception.
		/// </summary>
		/// <param name="targetState">Specifies the state the card should
		/// switch to after completion.</param>
		public void DownloadImage(CardState targetState, BasicCardImage image = null)
		{
			// The lock is re-entrant, so the nested locks in the Image setter and the private
			// overload do not block.
			lock (sync)
			{
				if (image != null)
				{
					// Goes through the Image property so that the card type is parsed; a null
					// argument keeps the previously registered image.
					Image = image;
				}
				DownloadImage(targetState);
			}
		}

		/// <summary>
		/// ISynchronizeInvoke.Invoke runs synchronously, so the download waits for every handler.
		/// Handlers run in registration order, and an exception thrown by one reaches the caller
		/// and aborts the step in progress.
		/// </summary>
		private void EmitDownloadEvent(object sender, DownloadEventArgs args)
		{
			if (invoker != null && invoker.InvokeRequired)
			{
				invoker.Invoke(eventInvoker, new object[] { sender, args });
			}
			else
			{
				foreach (EventHandler<DownloadEventArgs> handler in eventHandler)
				{
					handler(sender, args);
				}
			}
		}

		/// <summary>
		/// This method is called whenever a <see cref="Card"/> has been
		/// reset. It is recommended to re-initialize the card session
		/// whenever a card is reset.
		/// </summary>
		/// <returns>The new card ATR.</returns>
		/// <exception cref="CommsException">If the reset operation has failed.</exception>
		internal protected override ProcessorCardAtr ResetCard()
		{
			// Uses the static cold-reset setting, then returns the new ATR taken from the
			// connection.
			connection.Reset(useColdReset);
			return (ProcessorCardAtr)((IProcessorCardConnection)connection).Atr;
		}

		/// <summary>
		/// Resets the card and switches it to LOAD, translating known status words into loader
		/// exceptions. It then resets again so the card starts up in the new state, and reads the
		/// state response.
		/// </summary>
		private byte[] SetStateLoad()
		{
			ResetCard();

			try
			{
				CmdSetState(CardStateLOAD);
			}
			catch (CommsException ex)
			{
				switch (ex.SW1SW2)
				{
					// Either status word means the card does not recognise the set-state command.
					case StatusWord.swINSNotFound:
					case StatusWord.swCLANotFound:
						{
							throw new BasicCardLoaderException("This card is not a loadable BasicCard.",
								BasicCardLoaderException.ReasonEnum.InvalidCard);
						}
					case StatusWord.swInvalidState:
						{
							throw new BasicCardLoaderException("This card is in state RUN, and therefore can't be reloaded.",
								BasicCardLoaderException.ReasonEnum.InvalidCard);
						}
					case StatusWord.swCardUnconfigured:
						{
							throw new BasicCardLoaderException(
									"This card is unconfigured. Please contact QuateDex for a replacement.",
									BasicCardLoaderException.ReasonEnum.InvalidCard);
						}
					// Other communication errors pass through unchanged.
					default:
						{
							throw ex;
						}
				}
			}

			ResetCard();

			// The first response byte is dropped and the rest is the card type, e.g. {x, 3, 1}
			// gives {3, 1}. A response shorter than two bytes is treated as type {1, 1}.
			byte[] tmp = CmdGetState();
			if (tmp == null || tmp.Length < 2)
				return new byte[] { 1, 1 };
			byte[] result = new byte[tmp.Length - 1];
			Array.Copy(tmp, 1, result, 0, result.Length);
			return result;
		}

		/// <summary>
		/// Reads the image's section data in a fixed order: header, then data blocks, then CRC
		/// entries, with the stream required to end exactly after the last entry. It clears the
		/// EEPROM region, writes the blocks, verifies the CRCs and switches state. Communication
		/// errors are wrapped as LoadError.
		/// </summary>
		private void SendLoadCommands(CardState cardstate)
		{
			try
			{
				int maxWrBlock;
				// Cards with major version 3 or lower are cleared in 1024-byte pieces; later cards
				// in 8192-byte pieces.
				if (cardVersion <= 3)
				{
					maxWrBlock = maxWrBlock1;
				}
				else
				{
					maxWrBlock = maxWrBlock2;
				}

				// True for compiler 9 or later, or 8.61 or later. In that case the LOAD section
				// alone holds the state, address size, EEPROM start and length and both counts.
				// Otherwise start and length come from EEPR, and the address-size byte exists only
				// from compiler 8. In both branches sec ends up on LOAD, which the block and CRC
				// loops keep reading.
				bool compilerOldFormat = image.CompilerMajorVersion > LargeSizeSupportCompilerVersion
						|| (image.CompilerMajorVersion == LargeSizeSupportCompilerVersion
							&& image.CompilerMinorVersion >= 61);
				BasicCardImage.SectionData sec;
				int addr;
				int size;
				int numBlock;
				int numCert;
				int state;
				if (compilerOldFormat)
				{
					sec = image.GetSection("LOAD");
					state = sec.ReadByte();
					addressSize = sec.ReadByte();
					addr = sec.ReadAddress();
					size = sec.ReadAddress();
					numBlock = sec.ReadAddress();
					numCert = sec.ReadAddress();
				}
				else
				{
					sec = image.GetSection("EEPR");
					addr = sec.ReadAddress();
					size = sec.ReadAddress();

					sec = image.GetSection("LOAD");
					state = sec.ReadByte();
					if (image.CompilerMajorVersion >= LargeSizeSupportCompilerVersion)
					{
						addressSize = sec.ReadByte();
					}
					else
					{
						addressSize = 2;
					}
					numBlock = sec.ReadAddress();
					numCert = sec.ReadAddress();
				}

				EmitDownloadEvent(this,
					new DownloadEventArgs(DownloadEventArgs.EventTypeEnum.EepromSize,
						currentProgress++, maxProgress));
				CheckEepromSize(addr, size);

				int len;
				// For example, size 2500 with a 1024 block clears 1024 bytes at addr, 1024 at
				// addr+1024 and 452 at addr+2048, one event each. A size of 0 clears nothing.
				while (size > 0)
				{
					len = size;
					if (len > maxWrBlock)
					{
						len = maxWrBlock;
					}

					EmitDownloadEvent(this,
						new DownloadEventArgs(DownloadEventArgs.EventTypeEnum.ClearEeprom, addr,
							currentProgress++, maxProgress));
					switch (addressSize)
					{
						case 4:
							CmdClearEeprom32(addr, len); break;
						case 3:
							CmdClearEeprom24(addr, len); break;
						default:
							CmdClearEeprom(addr, len); break;
					}

					addr += len;
					size -= len;
				}

				// Cards with major version 3 or lower are reset between clearing and writing.
				if (cardVersion <= 3)
				{
					EmitDownloadEvent(this,
						new DownloadEventArgs(DownloadEventArgs.EventTypeEnum.ResetCard,
							currentProgress++, maxProgress));
					ResetCard();
				}

				// The true total is now known: the steps done so far, one per block, one per CRC
				// entry, plus one. For example, 6 steps done with 10 blocks and 2 CRCs gives 19,
				// and the final SetState and Ready events carry 18 and 19.
				maxProgress = currentProgress + numBlock + numCert + 1;
				byte[] b;
				while (numBlock > 0)
				{
					--numBlock;
					addr = sec.ReadAddress();
					// From compiler 8 a block length is a 32-bit value; before that it is a single
					// byte, so at most 255.
					if (image.CompilerMajorVersion >= LargeSizeSupportCompilerVersion)
					{
						len = sec.ReadLong();
					}
					else
					{
						len = sec.ReadByte();
					}

					// The address is still passed with the WriteEeprom event, so progress reports
					// the real address even when the command gets 0.
					b = sec.ReadString(len);

					EmitDownloadEvent(this,
						new DownloadEventArgs(DownloadEventArgs.EventTypeEnum.WriteEeprom, addr,
							currentProgress++, maxProgress));
					if (addressSize >= 3)
					{
						// let the additional part of the address be contained
						// in first byte of tag
						CmdWriteEeprom(0, b);
					}
					else
					{
						CmdWriteEeprom(addr, b);
					}
				}

				int crc;
				// Each entry holds a start address, a length and an expected CRC. The card
				// computes the CRC over that range, and only the low 16 bits of the stored value
				// are compared.
				while (numCert > 0)
				{
					--numCert;
					addr = sec.ReadAddress();
					size = sec.ReadAddress();

					EmitDownloadEvent(this,
						new DownloadEventArgs(DownloadEventArgs.EventTypeEnum.EepromCrc, addr,
							currentProgress++, maxProgress));
					switch (addressSize)
					{
						case 4:
							crc = CmdEeprom32Crc(addr, size); break;
						case 3:
							crc = CmdEeprom24Crc(addr, size); break;
						default:
							crc = CmdEepromCrc(addr, size); break;
					}

					if (crc != (sec.ReadInteger() & 0xffff))
					{
						throw new BasicCardLoaderException(
							"Download verification failed - CRC mismatch", BasicCardLoaderException.ReasonEnum.LoadError);
					}
				}

				// should be at the end now.
				if (sec.RemainingBytes != 0)
				{
					// Leftover bytes mean the counts in the header do not match the section
					// content.
					throw new BasicCardLoaderException("Image file invalid.", BasicCardLoaderException.ReasonEnum.InvalidImage);
				}

				// csloaded holds the target in contact numbering and decides whether the card
				// leaves LOAD. cs is the value actually sent, in the older numbering for version 3
				// or lower. For example, RUN on a version 3 card gives csloaded 4 and cs 3.
				int csloaded;
				int cs;
				if (cardstate == CardState.AsSpecifiedInFile)
				{
					// the state specified in the LOAD section of the image
					csloaded = state;
					cs = state;
					// card version before 4.0 didn't use the PERS state, no translation needed for 4.0 or later
					if (cardVersion <= 3)
					{
						switch (cs)
						{
							case CECardStateTEST:
								csloaded = PCardStateTEST;
								break;
							case CECardStateRUN:
								csloaded = PCardStateRUN;
								break;
							default:
								break;
						}
					}
				}
				else
				{
					switch (cardstate)
					{
						case CardState.LOAD:
							cs = CardStateLOAD;
							break;
						case CardState.RUN:
							cs = PCardStateRUN;
							break;
						case CardState.TEST:
							cs = PCardStateTEST;
							break;
						case CardState.PERS:
							cs = PCardStatePERS;
							break;
						// Reached only for values outside the named ones, since AsSpecifiedInFile
						// is handled above.
						default:
							throw new BasicCardLoaderException("Invalid state specified.", BasicCardLoaderException.ReasonEnum.LoadError);
					}
					csloaded = cs;

					// card version before 4.0 didn't use the PERS state, 
					if (cardVersion <= 3)
					{
						switch (cs)
						{
							case PCardStatePERS:
								throw new BasicCardLoaderException("State PERS not supported in this card",
									BasicCardLoaderException.ReasonEnum.LoadError);
							case PCardStateRUN:
								cs = CECardStateRUN;
								break;
							case PCardStateTEST:
								cs = CECardStateTEST;
								break;
							default:
								break;
						}
					}
				}

				// A LOAD target sends nothing further and raises no Ready event; the card stays in
				// the LOAD state set by CheckCardType.
				if (csloaded != CardStateLOAD)
				{
					byte[] cert = null;
					// Certification applies only to version 3 cards with subversion 1, 2 or 31 and
					// a non-LOAD target. It is used only if the image gives a non-zero
					// certified-code start; an address of 0 falls back to a plain set-state.
					if (cs >= PCardStatePERS && cardVersion == 3)
					{
						if (cardSubversion == 1 || cardSubversion == 2 || cardSubversion == 31)
						{
							// card code needs to be certified in a PCard
							addr = image.CertifiedCodeStart;
							cert = image.Certificate;
						}
						else
						{
							addr = 0;
						}
					}
					else
					{
						addr = 0;
					}
					EmitDownloadEvent(this,
						new DownloadEventArgs(DownloadEventArgs.EventTypeEnum.SetState, cs,
							currentProgress++, maxProgress));
					if (addr != 0)
					{
						CertifyCode((byte)cs, addr, cert);
					}
					else
					{
						CmdSetState((byte)cs);
					}

					// The reset makes the new state take effect before Ready is reported.
					ResetCard();
					EmitDownloadEvent(this,
						new DownloadEventArgs(DownloadEventArgs.EventTypeEnum.Ready,
							currentProgress++, maxProgress));
				}
			}
			catch (CommsException ex)
			{
				// Loader exceptions are not CommsException, so they pass through without this
				// wrapping.
				throw new BasicCardLoaderException("Download failed with error: " + ex.Message, ex,
					BasicCardLoaderException.ReasonEnum.LoadError);
			}
		}

		/// <summary>
		/// Convenience method to perform card inits, entering of card
		/// presentation acknowledgment code, and loading a new
		/// image.
		/// </summary>
		/// <param name="targetState">The state the card should switch to 
		/// after completion.</param>
		/// <param name="image">The image that should be loaded.</param>
		/// <param name="srv">A card service instance that should be used
		/// for initializing.</param>
		/// <param name="eventHandler">The event handler to be installed.</param>
		/// <param name="invokeContext">The synchronization context the
		/// event handler belongs to.</param>
		public static void DownloadImage(CardState targetState, BasicCardImage image,
			AbstractCardService srv, EventHandler<DownloadEventArgs> eventHandler = null,
			ISynchronizeInvoke invokeContext = null)
		{
			// Uses the given service's connection with a new load service, through the connection
			// overload.
			DownloadImage(targetState, image, srv.connection, eventHandler, invokeContext);
		}

		/// <summary>
		/// Convenience method to perform card inits, entering of card
		/// presentation acknowledgment code, and loading a new
		/// image.
		/// </summary>
		/// <param name="targetState">The state the card should switch to 
		/// after completion.</param>
		/// <param name="image">The image that should be loaded.</param>
		/// <param name="conn">An open ProcessorCard (BasicCard) connection.</param>
		/// <param name="eventHandler">The event handler to be installed.</param>
		/// <param name="invokeContext">The synchronization context the
		/// event handler belongs to.</param>
		[Obsolete("Use method with card reader or card service instead.")]
		public static void DownloadImage(CardState targetState, BasicCardImage image,
			ICardConnection conn, EventHandler<DownloadEventArgs> eventHandler = null,
			ISynchronizeInvoke invokeContext = null)
		{
			// The handler and invoker are attached before initialising, so initialisation failures
			// are reported as Error events too.
			BasicCardLoadService srv = new BasicCardLoadService();
			if (eventHandler != null)
			{
				srv.DownloadEvent += eventHandler;
			}
			if (invokeContext != null)
			{
				srv.Invoker = invokeContext;
			}
			try
			{
				if (!(conn is IProcessorCardConnection))
				{
					throw new BasicCardLoaderException("Card connection is not valid for loading.",
						BasicCardLoaderException.ReasonEnum.InvalidCard);
				}
				// If the connection's reader has an observer, it initialises the service;
				// otherwise the service is initialised directly.
				if (conn.CardReader != null && conn.CardReader.Observer != null)
				{
					conn.CardReader.Observer.InitService(srv, conn);
				}
				else
				{
					srv.Init(conn);
				}
			}
			catch (Exception ex)
			{
				DownloadEventArgs e = new DownloadEventArgs(
					DownloadEventArgs.EventTypeEnum.Error, 1, 1);
				e.Exception = ex;
				srv.EmitDownloadEvent(srv, e);
				throw ex;
			}

			// Failures from here on are reported by the instance method's own Error event.
			srv.DownloadImage(targetState, image);
		}

		/// <summary>
		/// Convenience method to perform card inits, entering of card
		/// presentation acknowledgment code, and loading a new
		/// image.
		/// </summary>
		/// <param name="targetState">The state the card should switch to 
		/// after completion.</param>
		/// <param name="image">The image that should be loaded.</param>
		/// <param name="reader">A card reader with the card to be loaded
		/// in it.</param>
		/// <param name="eventHandler">The event handler to be installed.</param>
		/// <param name="invokeContext">The synchronization context the
		/// event handler belongs to.</param>
		public static void DownloadImage(CardState targetState, BasicCardImage image,
			ICardReader reader, EventHandler<DownloadEventArgs> eventHandler = null,
			ISynchronizeInvoke invokeContext = null)
		{
			ICardConnection conn = null;
			BasicCardLoadService srv = new BasicCardLoadService();
			if (eventHandler != null)
			{
				srv.DownloadEvent += eventHandler;
			}
			if (invokeContext != null)
			{
				srv.Invoker = invokeContext;
			}
			try
			{
				// A card must be present and not held by other software before a connection is
				// opened.
				if (!reader.Status.CardInReader)
				{
					throw new BasicCardLoaderException("No card in reader.", BasicCardLoaderException.ReasonEnum.InvalidCard);
				}
				if (!reader.Status.CardAvailableExclusive)
				{
					throw new BasicCardLoaderException("Card is used by another software. Cannot use that card.",
						BasicCardLoaderException.ReasonEnum.InvalidCard);
				}
				conn = reader.Connect(false);
				if (!(conn is IProcessorCardConnection))
				{
					throw new BasicCardLoaderException("Card connection is not valid for loading.",
						BasicCardLoaderException.ReasonEnum.InvalidCard);
				}
			}
			catch (Exception ex)
			{
				DownloadEventArgs e = new DownloadEventArgs(
					DownloadEventArgs.EventTypeEnum.Error, 1, 1);
				e.Exception = ex;
				srv.EmitDownloadEvent(srv, e); 
				// Any connection opened before the failure is disposed before the exception is
				// thrown again.
				if (conn != null) { conn.Dispose(true); }
				throw ex;
			}

			DownloadImage(targetState, image, conn, eventHandler, invokeContext);
			if (conn != null) { conn.Dispose(true); }
		}

		/// <summary>
		/// Accepts a card only if it answers the get-state command without any exception; other
		/// selector checks are turned off and sharing is refused.
		/// </summary>
		private class BasicCardOnlySelector : AbstractBasicCardSelector
		{
			public BasicCardOnlySelector(BasicCardLoadService loaderService)
				: base(loaderService)
			{
				CheckApplicationID = false;
				CheckAtr = false;
				CheckCardID = false;
				CheckCustom = true;
			}

			public override bool CanShare
			{
				get {
					return false;
				}
			}

			protected override bool AcceptThisCard(AbstractBasicCardService service)
			{
				try
				{
					// We'll just check whether card supports the command,
					// if it does, then we'll try to load it.
					service.CmdGetState();
					return true;
				}
				catch (Exception)
				{
					return false;
				}
			}
		}

		/// <summary>
		/// Wants every reader regardless of its card, and refuses sharing.
		/// </summary>
		private class AcceptAllSelector : ICardSelector
		{
			public bool WantThisCard(ICardReader reader)
			{
				return true;
			}

			public bool CanShare
			{
				get
				{
					return false;
				}
			}
		}
	}

	/// <summary>
	/// Information about progress in BasicCard download operation.
	/// </summary>
	[CLSCompliant(true)]
	public class DownloadEventArgs : EventArgs
	{
		/// <summary>
		/// Types of events that can occur.
		/// </summary>
		public enum EventTypeEnum
		{
			/// <summary>
			/// Setting the BasicCard state.
			/// </summary>
			SetState,

			/// <summary>
			/// Check the size of the EEPROM area.
			/// </summary>
			EepromSize,

			/// <summary>
			/// Clearing a portion of the EEPROM.
			/// </summary>
			ClearEeprom,

			/// <summary>
			/// Issuing a card reset.
			/// </summary>
			ResetCard,

			/// <summary>
			/// Writing to the EEPROM.
			/// </summary>
			WriteEeprom,

			/// <summary>
			/// Performing a CRC check on a portion of the EEPROM.
			/// </summary>
			EepromCrc,

			/// <summary>
			/// Load operation caused an error.
			/// </summary>
			Error,

			/// <summary>
			/// Load operation completed successfully and the card is ready for
			/// re-use.
			/// </summary>
			Ready
		}

		/// <summary>
		/// Get the number of processing steps processed so far.
		/// </summary>
		public int CurrentProgress
		{
			get {
				return currentProgress;
			}
		}

		/// <summary>
		/// Get the number of total processing steps to perform.
		/// </summary>
		public int MaxProgress
		{
			get {
				return maxProgress;
			}
		}

		/// <summary>
		/// Get the type of event.
		/// <seealso cref="EventTypeEnum"/>
		/// </summary>
		public EventTypeEnum EventType
		{
			get {
				return eventType;
			}
		}

		/// <summary>
		/// Get an additional string with information that might be relevant
		/// for the event.
		/// </summary>
		public string Info
		{
			get
			{
				return GetInfo();
			}
		}

		/// <summary>
		/// An explicit info string is returned as given. Otherwise text is built from the event
		/// type and cached in info. ClearEeprom, WriteEeprom and EepromCrc append the address as
		/// hex, e.g. 0x1A0 gives "CLEAR EEPROM 01A0". SetState appends the state in decimal, e.g.
		/// "SET STATE 1", and Ready yields an empty string.
		/// </summary>
		private string GetInfo()
		{
			if (info != null)
			{
				return info;
			}

			string ret;
			switch (eventType)
			{
				case EventTypeEnum.ClearEeprom:
					ret = "CLEAR EEPROM " + GetInfoAddressText();
					break;
				case EventTypeEnum.EepromCrc:
					ret = "EEPROM CRC " + GetInfoAddressText();
					break;
				case EventTypeEnum.EepromSize:
					ret = "EEPROM SIZE";
					break;
				case EventTypeEnum.Error:
					ret = "Error";
					break;
				case EventTypeEnum.ResetCard:
					ret = "RESET CARD";
					break;
				case EventTypeEnum.SetState:
					ret = "SET STATE " + address.ToString();
					break;
				case EventTypeEnum.WriteEeprom:
					ret = "WRITE EEPROM " + GetInfoAddressText();
					break;
				default:
					ret = "";
					break;
			}

			// TrimEnd removes the trailing space left when the address is absent, e.g. "CLEAR
			// EEPROM " becomes "CLEAR EEPROM".
			info = ret.TrimEnd();
			return info;
		}

		int currentProgress;
		int maxProgress;
		EventTypeEnum eventType;
		string info;
		/// <summary>
		/// -1 means the event has no address; GetInfoAddressText then returns an empty string.
		/// </summary>
		int address = -1;

		/// <summary>
		/// Constructor for string info event.
		/// </summary>
		/// <param name="eventType">The event type.</param>
		/// <param name="info">Information about the event.</param>
		/// <param name="currentProgress">Number of processing steps
		/// processed so far.</param>
		/// <param name="maxProgress">Total number of processing steps.</param>
		public DownloadEventArgs(EventTypeEnum eventType, string info,
			int currentProgress, int maxProgress)
		{
			this.currentProgress = currentProgress;
			this.maxProgress = maxProgress;
			// A null info falls back to the generated text.
			this.info = info;
			this.eventType = eventType;
		}

		/// <summary>
		/// Constructor for events that have an address attribute.
		/// </summary>
		/// <param name="eventType">The event type.</param>
		/// <param name="address">The related address.</param>
		/// <param name="currentProgress">Number of processing steps
		/// processed so far.</param>
		/// <param name="maxProgress">Total number of processing steps.</param>
		public DownloadEventArgs(EventTypeEnum eventType, int address,
			int currentProgress, int maxProgress)
		{
			this.currentProgress = currentProgress;
			this.maxProgress = maxProgress;
			this.address = address;
			this.eventType = eventType;
		}

		/// <summary>
		/// Constructor for boring events.
		/// </summary>
		/// <param name="eventType">The event type.</param>
		/// <param name="currentProgress">Number of processing steps
		/// processed so far.</param>
		/// <param name="maxProgress">Total number of processing steps.</param>
		public DownloadEventArgs(EventTypeEnum eventType, int currentProgress, int maxProgress)
		{
			this.currentProgress = currentProgress;
			this.maxProgress = maxProgress;
			this.eventType = eventType;
		}

		private string GetInfoAddressText()
		{
			if (address >= 0)
				return string.Format("{0:X4}", address);
			else
				return "";
		}

		/// <summary>
		/// The exception that has caused the error condition.
		/// </summary>
		public Exception Exception
		{
			get
			{
				return exception;
			}
			set
			{
				exception = value;
			}
		}
		/// <summary>
		/// Set by the loader only on Error events.
		/// </summary>
		Exception exception;
	}
}
