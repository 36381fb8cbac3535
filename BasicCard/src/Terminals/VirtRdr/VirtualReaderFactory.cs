/*
 * Builds a fixed list of four debug-pipe virtual readers, numbered 201 to 204, once per process
 * and serves them through the reader-factory contract. The static constructor fills the shared
 * static array. Each instance looks readers up by exact name and passes its observer to every
 * reader. If building throws a CommsException, it is logged and the list stays empty.
 */
using System;
using System.Collections;
using BasicCard.Logging;

namespace BasicCard.Terminals.VirtRdr
{
	public class VirtualReaderFactory : ICardReaderFactory
	{
		public VirtualReaderFactory() {}
		
		public ICardReader this[string name]
		{
			get
			{
				for(int i=0; i < vrdr.Length; i++)
				{
					// Matching is exact and case-sensitive. A null name throws here unless the
					// list is empty, and a missing name returns null.
					if(name.Equals(vrdr[i].Name)) return vrdr[i];
				}
				return null;
			}
		}

		public ICardReader[] Readers => vrdr;

		public Framework.CardReaderObserver Observer
		{
			get => observer;
			set
			{
				// Once a non-null observer is set, any later set throws. The reader array is
				// static, so a second factory instance overwrites the observer held by the same
				// readers.
				if(observer != null) throw new InvalidOperationException();
				observer = value;
				foreach(ICardReader r in vrdr)
				{
					// The cast holds because the static constructor only ever stores
					// DebugPipeReader instances.
					DebugPipeReader d = (DebugPipeReader)r;
					d.observer = value;
				}
			}
		}

		private static ICardReader[] vrdr = new ICardReader[0];
		private Framework.CardReaderObserver observer = null;

		static VirtualReaderFactory()
		{
			try
			{
				ArrayList lst = new ArrayList();
				for(int i=201; i <= 204; i++)
				{
					DebugPipeReader val = new DebugPipeReader(i);
					lst.Add(val);
				}
				vrdr = (ICardReader[])lst.ToArray(typeof(ICardReader));
			}
			catch(CommsException e)
			{
				BasicCardLogger.Instance.LogException(typeof(VirtualReaderFactory).Name, "static VirtualReaderFactory",e);
				// no exception
			}
		}
	}
}
