/*
 * Forwards each request to the matching command method of the card service passed to the
 * constructor and returns that method's result unchanged. No checks, caching or state are kept
 * beyond the service reference. Components are identified by an integer CID returned by
 * FindComponent or CreateComponent and passed to the other methods. How errors and access
 * conditions are reported is up to the service.
 */
using System;
using BasicCard.BasicCards;
using BasicCard.ProcessorCards;


namespace BasicCard.BasicCards.Components
{
	/// <summary>
	/// The BasicCardComponentManager is a component management service for basic cards.
	/// This service wraps the low level commands defined by basic card specification to an easy to use manager methods.
	/// The class is bound to the card by specifiing an <see cref="AbstractBasicCardService"/>. 
	/// </summary>
	/// <remarks>
	/// The methods defined in this class by themselves do not open a secure channel
	/// to the basic card. It is up to the developer to check the write conditions of 
	/// particular file in the basic card and open needed secure channel to 
	/// accomplish the task.
	/// </remarks>
	[CLSCompliant(true)]
	public class BasicCardComponentManager
	{
		/// <summary>
		/// Bound <see cref="AbstractBasicCardService"/> service for the communication with the basic card.
		/// </summary>
		private AbstractBasicCardService service;
		
		/// <summary>
		/// The service is stored without a null check, so a null service fails with
		/// NullReferenceException only when a method is called.
		/// </summary>
		public  BasicCardComponentManager(AbstractBasicCardService service)
		{
			this.service = service;
		}

		#region basic card commands definitions

		/// <summary>
		/// The Method lookups for the component with the specified name. This method works for any component on the 
		/// card as well as for the parent file.
		/// </summary>
		/// <param name="componenttype">type of component to be looked for.</param>
		/// <param name="componentname">name of component to be looked for.</param>
		/// <returns>return CID</returns>
		public int  FindComponent(ComponentType componenttype, BasicCardString componentname)
		{
			// The returned CID is the handle the other methods take; the result when nothing
			// matches is whatever the service returns.
			return service.CmdFindComponent(componenttype, componentname);
		}

		/// <summary>
		/// The Method returns the name of the component.
		/// </summary>
		/// <param name="CID">CID of the component to retrieve name of this component.</param>
		/// <returns>return the name of the component</returns>
		public BasicCardString ComponentName(int CID)
		{
			return service.CmdComponentName(CID);
		}


		/// <summary>
		/// The Method returns the attributes of the component.
		/// </summary>
		/// <param name="CID">CID of the component to retrieve the attributes of this component.</param>
		/// <returns>return the attributes of the component</returns>
		public byte[]  ReadAttr(int CID)
		{			
			// The attribute bytes come back exactly as the service returns them; their layout is
			// not interpreted here.
			return service.CmdReadComponentAttr(CID);
		}
		
		/// <summary>
		/// The Method sets the attributes of the component.
		/// </summary>
		/// <param name="CID">CID of the component to set the attributes.</param>
		/// <param name="attributes">component attributes.</param>
		public void  WriteAttr(int CID, byte[] attributes)
		{
			// The attributes are sent as given, with no length or content check here.
			service.CmdWriteComponentAttr(CID, attributes);
		}

		/// <summary>
		/// The Method returns the data of the component.
		/// </summary>
		/// <param name="CID">CID of the component to retrieve the data of that component.</param>
		/// <returns>return the data of the component</returns>
		public byte[]  ReadData(int CID)
		{
			return service.CmdReadComponentData(CID);
		}
		
		/// <summary>
		/// The Method sets the data of the component.
		/// </summary>
		/// <param name="CID">CID of the component to set the data.</param>
		/// <param name="data">component data.</param>
		public void  WriteData(int CID, byte[] data)		
		{
			// The data is passed through as given; any size limit is enforced by the service or
			// the card.
			service.CmdWriteComponentData(CID, data);
		}

		/// <summary>
		/// The Method creates new component in the card.
		/// </summary>
		/// <param name="componenttype">type of component to be created.</param>
		/// <param name="componentname">name of component to be created.</param>
		/// <param name="attributes">component attributes.</param>
		/// <param name="data">component data - can be null; or empty field</param>
		/// <returns>return CID</returns>
		public int  CreateComponent(ComponentType componenttype, BasicCardString componentname, byte[] attributes, byte[] data)
		{
			// Per the documented contract, data may be null or empty; the arguments reach the
			// service unchanged.
			return service.CmdCreateComponent(componenttype, componentname, attributes, data);
		}

		/// <summary>
		/// The Method deletes the specified component in the card.
		/// </summary>
		/// <param name="cid">CID of the component to delete in the card.</param>
		public void  DeleteComponent(int cid)
		{
			// Only the service call is made; no CID-related state exists here to clear.
			service.CmdDeleteComponent(cid);
		}

		#endregion
	}
}
