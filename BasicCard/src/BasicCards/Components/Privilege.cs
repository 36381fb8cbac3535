/*
 * Component whose attributes are a PrivilegeAttributes built from the CID that ReadCidByte reads
 * at offset 0, and whose data bytes are always empty.
 */
using System;
using BasicCard.GenericCards;

namespace BasicCard.BasicCards.Components
{
	[CLSCompliant(true)]
	public class Privilege : Component
	{
		#region constructors

		public Privilege(int CID, BasicCardComponentManager mgr)
			: base(CID, mgr)
		{}


		public Privilege(BasicCardString componentName, BasicCardComponentManager mgr)
			: base(componentName, ComponentType.Privilege, mgr)
		{}
		#endregion

		protected override ComponentAttributes CreateAttributes(byte[] attrData)
		{
			// Fewer than two attribute bytes raises swBadComponentAttr before any CID is read.
			if (attrData.Length < 2)
			{
				throw new CardServiceException(StatusWord.swBadComponentAttr);
			}
			return new PrivilegeAttributes(ReadCidByte(attrData, 0));
		}

		protected override byte[] DataBytes
		{
			set
			{
				// Any non-empty data is rejected; an empty array is accepted and discarded.
				if (value.Length > 0)
				{
					throw new CardServiceException(StatusWord.swBadComponentData);
				}
			}

			get
			{
				return new byte[0];
			}
		}

	}
}
