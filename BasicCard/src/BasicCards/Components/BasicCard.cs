using System;
using System.Reflection;
using System.Runtime.CompilerServices;

[assembly : AssemblyTitle("BasicCard")]
[assembly : AssemblyVersion("0.7.2032.21750")]
[assembly : CLSCompliant(true)]

namespace BasicCard.BasicCards.Components
{
using System;
using BasicCard.GenericCards;

///<summary>
/// <para>Represents an abstract shared object, which resides in the BasicCard.
///</para>
///
/// <para>
///It has two properties: attributes and data, these are byte[] and can be read
/// and written via ReadAttrBytes/WriteAttrBytes and the DataBytes property.
///</para>
///
/// <para>The properties attributes and data can also be treated in an object oriented
/// manner: first there are abstract classes derived from Component, implementing
/// the attributes and data, second there are derived classes of these attribute
/// and data classes that are finilly applied on the components instances.
///
/// </para>
/// <para>
/// Anywhere a CID is required, the property Cid can be used: if in the constructor a componentName
/// is passed, the CID will be queried once from the card, and used internally afterwards.
/// The method ResetCache() can be used to revalidate the cid.
///
/// </para>
/// </summary>


	[Serializable][CLSCompliant(true)]
public abstract class ComponentAttributes
{
	private int acrCID;

	internal abstract byte[] ToBytes(bool forCreate);

	public ComponentAttributes(int ACRCID)
	{
		this.acrCID = ACRCID;
	}


	public int Acr
	{
		get
		{
			return acrCID;
		}
		set
		{
			acrCID = value;
		}
	}
}



	[Serializable][CLSCompliant(true)]
public class AcrAttributes : ComponentAttributes
{
	private AcrType acrType;

	public AcrAttributes(int ACRCID, AcrType type) : base(ACRCID)
	{
		acrType = type;
	}

	protected internal AcrAttributes(byte[] attr) : base(Component.ReadCidByte(attr, 0))
	{
		// Expects at least 3 bytes: ACR CID at 0..1 and the type byte at 2. Acr.CreateAttributes
		// checks the length first.
		acrType = (AcrType)attr[2];
	}


	/// <summary>
	/// Create layout: [ACR CID hi, lo, type]. Update layout: [ACR CID hi, lo]. The type is sent
	/// only on creation.
	/// </summary>
	internal override byte[] ToBytes(bool forCreate)
	{
		byte[] attr;

		if (forCreate)
		{
			attr = new byte[3];
		}
		else
		{
			attr = new byte[2];
		}

		Component.CopyCidByte(Acr,attr,0);

		if (forCreate)
		{
			attr[2] = (byte)acrType;
		}
		return attr;
	}

	public AcrType AcrType
	{
		get
		{
			return acrType;
		}
	}
}


	[Serializable][CLSCompliant(true)]
public class AcrQualifiedEntry
{
	private AcrAccessType accessType;
	private int cid;

	public AcrQualifiedEntry(AcrAccessType accessType, int cid)
	{
		this.accessType = accessType;
		this.cid = cid;
	}

	public AcrAccessType AcrAccessType
	{
		get
		{
			return accessType;
		}
	}

	public int Cid
	{
		get
		{
			return cid;
		}
	}


	public override bool Equals(System.Object obj)
	{
		if (obj is AcrQualifiedEntry)
		{
			AcrQualifiedEntry eOther = (AcrQualifiedEntry)obj;
			// Two entries are equal when both the access type and the CID match. The hash is built
			// from the same two fields.
			return (eOther.accessType == accessType) && (eOther.cid == cid);
		}
		else
		{
			return base.Equals(obj);
		}
	}

	public override int GetHashCode()
	{
		return (int)accessType + cid;
	}
}


	[CLSCompliant(true)] public abstract class Component
{
	/// <summary>
	/// component reference 
	/// </summary>
	private int CID;
	/// <summary>
	/// component name 
	/// </summary>
	private BasicCardString	componentName;

	private int cachedCID = -1;
	private BasicCardString cachedComponentName;
	/// <summary>
	/// attributes 
	/// </summary>
	private ComponentAttributes attributes;

	/// <summary>
	/// component type 
	/// </summary>
	private ComponentType componentType;

	/// <summary>
	/// Manager responisble for this component. Technically it is resposible
	/// for this component implementation 
	/// </summary>
	private BasicCardComponentManager mgr;

	/// <summary>
	/// Constructor. 
	/// </summary>
	private Component(int CID,BasicCardString componentname,
	ComponentType componenttype,
	BasicCardComponentManager mgr)
	{
		this.CID						 = CID;
		this.componentName = componentname;
		this.componentType = componenttype;
		this.mgr = mgr;
	}


	/// <summary>
	/// Constructor. Class to be created by a cid 
	/// </summary>
	protected Component(int CID,BasicCardComponentManager mgr) : this(CID,null,ComponentType.Unknown,mgr)
	{
	}

	/// <summary>
	/// Constructor. Class to be created by name, class implementation specify type 
	/// </summary>
	protected Component(BasicCardString componentName,
						ComponentType componentType,
						BasicCardComponentManager mgr) : this (-1,
															   componentName,
															   componentType,
															   mgr)
	{
	}


	/// <summary>
	/// Resets the cached the cid queried 
	/// from the card by the component name 
	/// </summary>
	public void ResetCache()
	{
		cachedCID = -1;
		cachedComponentName = null;
	}

	/// <summary>
	/// Returns the cid of the component 
	/// </summary>
	public int Cid
	{
		get
		{
			// The lookup order is: CID given to the constructor, then the cached CID, then a query
			// to the card by name. The query result is cached, so later calls make no card access
			// until ResetCache.
			if (-1 != CID)
			{
				//there was a cid passed via the constructor
				return CID;
			}
			else if (-1 != cachedCID)
			{
				//there is a cachedCID
				return cachedCID;
			}
			else if (mgr != null && componentName != null)
			{
				//manager and componentname must be setted in this case
				cachedCID = mgr.FindComponent(componentType,componentName);
				return cachedCID;
			}
			else
			{
				// A component with neither a constructor CID nor a manager and name cannot be
				// resolved.
				throw new CardServiceException(StatusWord.swComponentNotFound);
			}

		}
	}

	/// <summary>
	/// Returns the CID. In contrary to the Cid property, this method does not throw
	/// an exception if the comms channel is down.
	/// If there are no corresponding cids, -1 is returned
	/// </summary>
	public int GetCidNoCommsException()
	{
		// Only CommsException is turned into -1. A CardServiceException, such as component not
		// found, still propagates.
		try
		{
			return this.Cid;
		}
		catch (CommsException)
		{
			return -1;
		}
	}


	/// <summary>
	/// Returnes the component name 
	/// </summary>
	public BasicCardString ComponentName
	{
		get
		{
			// This mirrors Cid. A name given to the constructor wins, then the cache, then a query
			// to the card by CID.
			if (componentName != null)
			{
				//there is a component if specified
				return componentName;
			}
			else if (cachedComponentName != null)
			{
				//there is a cached component name
				return cachedComponentName;
			}
			else if (mgr != null && (-1 != CID))
			{
				//manager and CID must be setted in this case
				cachedComponentName = mgr.ComponentName(CID);
				return cachedComponentName;
			}

			throw new CardServiceException(StatusWord.swComponentNotFound);
		}
	}


	/// <summary>
	/// Returns the ComponentName. In contrary to the ComponentName property, 
	/// this method does not throw
	///	an exception if the comms channel is down.
	/// If there are no corresponding cids, null is returned
	/// </summary>
	public BasicCardString GetComponentNameNoCommsException()
	{
		try
		{
			return this.ComponentName;
		}
		catch (CommsException)
		{
			return null;
		}
	}



	/// <summary>
	/// Returns the component type.
	/// </summary>
	public ComponentType ComponentType
	{
		get
		{
			// When the type is Unknown, it is taken from the CID. That may query the card when the
			// component was built by name.
			if (ComponentType.Unknown != componentType)
			{
				//the component is a type which is not determinable
				//with the cid. because of the cid-encoding of the type,
				//a type can be extracted from an established cid
				return componentType;
			}
			else
			{
				return ComponentTypeOf(Cid);
			}
		}
	}

	/// <summary>
	/// Returns the ComponentType. In contrary to the ComponentType property,
	/// this method does not throw
	/// an exception if the comms channel is down.
	/// If there are no corresponding cids, ComponentType.Unknown is returned
	/// </summary>
	public ComponentType GetComponentTypeNoCommsException()
	{
		try
		{
			return this.ComponentType;
		}
		catch (CommsException)
		{
			return ComponentType.Unknown;
		}
	}


	/// <summary>
	/// determines the type of a component from its cid
	/// </summary>
	public static ComponentType ComponentTypeOf(int CID)
	{
		// The component type is held in the top nibble of the 16-bit CID. Shifting right by 8 maps
		// it to 0x00..0xF0 in steps of 0x10. For example, CID 0x2345 masks to 0x2000 and becomes
		// 0x20. No card access is needed.
		int num = CID & 0xF000;

		return (ComponentType)((num & 0xF000) >> 8);
	}


	///<summary>
	/// the manager in which the component resides
	///</summary>
	public BasicCardComponentManager Manager
	{
		get
		{
			return mgr;
		}
		set
		{
			// A different manager may map the same name to another CID, so the cached values are
			// dropped.
			mgr = value;
			ResetCache();
		}
	}

	/// <summary>
	/// reads the binary attributes of the component
	/// </summary>
	protected byte[] ReadAttrBytes()
	{
		if (mgr == null)
		{
			throw new CardServiceException(StatusWord.swComponentNotFound);
		}
		return mgr.ReadAttr(Cid);
	}

	/// <summary>
	/// Reads the attributes from the card
	/// </summary>
	public void ReadAttributes()
	{
		if (mgr == null)
		{
			throw new CardServiceException(StatusWord.swComponentNotFound);
		}

		byte[] attr = mgr.ReadAttr(Cid);

		attributes = CreateAttributes(attr);
	}

	/// <summary>
	/// writes the binary attributes of the component
	/// </summary>
	protected void WriteAttrBytes(byte[] attr)
	{
		if (mgr == null)
		{
			throw new CardServiceException(StatusWord.swComponentNotFound);
		}

		mgr.WriteAttr(Cid,attr);
	}


	/// <summary>
	/// writes the attributes to the card
	/// </summary>
	protected void WriteAttributes(ComponentAttributes attr)
	{
		// The update form (forCreate false) is sent. For some attribute types it carries only the
		// ACR CID.
		WriteAttrBytes(attr.ToBytes(false));
	}

	/// <summary>
	/// creates the attribute storing object from the binary data
	/// </summary>
	protected abstract ComponentAttributes CreateAttributes(byte[] attrData);

	public ComponentAttributes Attributes
	{
		get
		{
			return attributes;
		}
		set
		{
			attributes = value;
		}
	}

	/// <summary>
	/// writes the attributes the cards
	/// </summary>
	public void WriteAttributes()
	{
		ComponentAttributes attr = Attributes;

		WriteAttributes(attr);
	}

	/// <summary>
	/// reads the binary data of the component
	/// </summary>
	protected byte[] ReadDataBytes()
	{
		if (mgr == null)
		{
			throw new CardServiceException(StatusWord.swComponentNotFound);
		}
		return mgr.ReadData(Cid);
	}

	/// <summary>
	/// writes binary data of the component into the card
	/// </summary>
	protected void WriteDataBytes(byte[] data)
	{
		if (mgr == null)
		{
			throw new CardServiceException(StatusWord.swComponentNotFound);
		}
		this.mgr.WriteData(Cid,data);
	}

	protected virtual byte[] GetDataBytes(bool forCreate)
	{
		return DataBytes;
	}

	protected abstract byte[] DataBytes {get; set;}

	public void WriteData()
	{
		WriteDataBytes(this.DataBytes);
	}

	/// <summary>
	/// Reads the data the card
	/// </summary>
	public void ReadData()
	{
		byte[] data = ReadDataBytes();
		DataBytes = data;
	}


	protected internal static void CopyCidByte(int CID, byte[] target, int start)
	{
		// Writes the low 16 bits big-endian, so 0x1234 becomes {0x12, 0x34}. Any bits above 0xFFFF
		// are dropped. The target needs two free bytes from start.
		target[start]	= (byte)((CID & 0xFF00) >> 8);
		target[start+1] = (byte)(CID & 0xFF);
	}


	protected internal static int ReadCidByte(byte[] source, int start)
	{
		// Reads two bytes big-endian, so {0x12, 0x34} gives 0x1234. The result is always 0..65535,
		// so it is never -1.
		int cid=((int)source[start] << 8) |
		   source[start + 1];

		return cid;
	}


	/// <summary>
	///  Creates a new component on the card
	/// </summary>
	public void Create()
	{
		if (mgr == null || componentName == null)
		{
			throw new CardServiceException(StatusWord.swComponentNotFound);
		}

		// The CID returned by the card is cached, so Cid works straight after Create without
		// another lookup. Attributes must be set beforehand; the create form of the attributes is
		// used here.
		cachedCID = mgr.CreateComponent(componentType,componentName,
			Attributes.ToBytes(true),
											   GetDataBytes(true));
	}


	/// <summary>
	/// Deletes this component 
	/// </summary>
	public void Delete()
	{
		if (mgr == null)
		{
			throw new CardServiceException(StatusWord.swComponentNotFound);
		}
		mgr.DeleteComponent(Cid);
	}

}


	[CLSCompliant(true)]
public class Acr : Component
{
	/// <summary>
	/// Item encoding: a simple item is 2 bytes (CID), and a qualified item is 3 bytes (access type,
	/// CID). Items are not tagged. A single ACR should use only one kind, or the counts and indexes
	/// no longer line up.
	/// </summary>
	private ByteBuffer data = new ByteBuffer();

	public Acr(BasicCardString componentName,
		BasicCardComponentManager mgr):
		base(componentName,ComponentType.Acr,mgr)
	{
	}

	/// <summary>
	/// Constructor Class to be created by a cid
	/// </summary>
	public Acr(int CID, BasicCardComponentManager mgr) : base(CID,mgr)
	{
	}

	/// <summary>
	/// Constructor. Creation without naming.
	/// Name is auto-generated while creation
	/// </summary>
	public Acr(BasicCardComponentManager mgr) : base(new BasicCardString(),
																		   ComponentType.Acr,
																		   mgr)
	{
	}

	protected override ComponentAttributes CreateAttributes(byte[] attrData)
	{
		if (attrData.Length < 3)
		{
			throw new CardServiceException(StatusWord.swBadComponentAttr);
		}

		return new AcrAttributes(attrData);
	}

	protected override byte[] DataBytes
	{
		get
		{
			return data.GetData();
		}
		set
		{
			// Replaces the content. Clearing first keeps old items from staying in front of the
			// new data.
			data.Length = 0;
			data.Append(value);
		}
	}

	public void AddSimpleDataItem(int cid)
	{
		byte[] cidBytes = new byte[2];

		CopyCidByte(cid,cidBytes,0);

		data.Append(cidBytes);
	}

	public void AddQualifiedDataItem(AcrAccessType accessType,int cid)
	{
		// The access type goes first, then the CID big-endian. GetQualifiedDataItem relies on that
		// order.
		data.Append((byte)accessType);
		AddSimpleDataItem(cid);
	}

	public void AddQualifiedDataItem(AcrQualifiedEntry entry)
	{
		AddQualifiedDataItem(entry.AcrAccessType, entry.Cid);
	}

	public int CountSimpleDataItems()
	{
		// Integer division, so trailing bytes that do not fill a whole item are not counted.
		return data.Length / 2;
	}

	public int CountQualifiedDataItems()
	{
		return data.Length / 3;
	}

	public int GetSimpleDataItem(int index)
	{
		int offset = index * 2;
		int cid = ReadCidByte(data.GetBuffer(),offset);
		return cid;
	}

	public AcrQualifiedEntry GetQualifiedDataItem(int index)
	{
		int offset = index * 3;
		byte[] d = data.GetBuffer();
		AcrAccessType accessType = (AcrAccessType)d[offset];
		int cid = ReadCidByte(d,offset+1);

		return new AcrQualifiedEntry(accessType,cid);
	}

	public void RemoveQualifiedDataItem(int index)
	{
		int offset = index * 3;

		// An index past the end is ignored silently.
		if (offset >= data.Length)
		{
			return;
		}

		// Shifts the tail left over the removed item. For the last item nothing needs moving, so
		// only the length shrinks.
		if (offset < data.Length-3)
		{
			Array.Copy(data.GetBuffer(),offset + 3,
					   data.GetBuffer(),offset,data.Length - offset - 3);
		}
		data.Length = data.Length - 3;
	}

	public void RemoveSimpleDataItem(int index)
	{
		int offset = index * 2;

		if (offset >= data.Length)
		{
			return;
		}
		// Same as the qualified case, with a 2-byte stride.
		if (offset < data.Length-2)
		{
			System.Array.Copy(data.GetBuffer(),offset + 2,
							  data.GetBuffer(),offset,data.Length - offset - 2);
		}

		data.Length = data.Length - 2;
	}

}


	[Serializable][CLSCompliant(true)]
public class FileAttributes : ComponentAttributes
{
	protected bool directory;
	protected int blockLen;
	protected int fileLen;

	public FileAttributes(int ACRCID,bool directory,int blocklen) : base(ACRCID)
	{
		this.directory = directory;
		this.blockLen = blocklen;
	}

	protected internal FileAttributes(byte[] attr) : base(Component.ReadCidByte(attr,0))
	{
		// Expects at least 7 bytes: ACR 0..1, dir 2, block length 3..4, file length 5..6.
		directory = (0 != attr[2]) ;
		blockLen = Component.ReadCidByte(attr,3);
		fileLen = Component.ReadCidByte(attr,5);
	}


	/// <summary>
	/// Create layout: [ACR hi, lo, dir flag, blockLen hi, lo], 5 bytes. Update sends only the ACR.
	/// fileLen is read from the card but never written.
	/// </summary>
	internal override byte[] ToBytes(bool forCreate)
	{
		byte[] attr;

		if (forCreate)
		{
			attr = new byte[5];
		}
		else
		{
			attr = new byte[2];
		}
		//binary encoding of class features
		Component.CopyCidByte(Acr,attr,0);

		if (forCreate)
		{
			// A directory is encoded as 0x80. When reading, any non-zero byte counts as a
			// directory.
			attr[2] = (byte)(directory?0x80:0x00);
			Component.CopyCidByte(blockLen,attr,3);
		}

		return attr;
	}

}


	[CLSCompliant(true)]
public class File : Component
{
	/// <summary>
	/// files are not allowed to have data attached
	/// </summary>
	private byte[] data = new byte[0];

	public File(int CID,BasicCardComponentManager mgr) : base(CID,mgr)
	{
	}

	public File(BasicCardString componentName,
				BasicCardComponentManager mgr):
												base(componentName,
			 										ComponentType.File,
													mgr)
	{}

	protected override ComponentAttributes CreateAttributes(byte[] attr)
	{
		if (attr.Length < 7)
		{
			throw new CardServiceException(StatusWord.swBadComponentAttr);
		}
		return new FileAttributes(attr);
	}

	protected override byte[] DataBytes
	{
		get
		{
			return data;
		}
		set
		{
			//files are not allowed to contain data
			if (value.Length != 0)
			{
				throw new CardServiceException(StatusWord.swBadComponentData);
			}
		}
	}
}


	[Serializable][CLSCompliant(true)]
public class FlagAttributes : ComponentAttributes
{
	private FlagAttributeValue attribute;

	public FlagAttributes(int ACRCID,FlagAttributeValue attribute) : base(ACRCID)
	{
		this.attribute = attribute;
	}

	protected internal FlagAttributes(byte[] attr) : base(Component.ReadCidByte(attr,0))
	{
		attribute = (FlagAttributeValue)attr[2];
	}


	/// <summary>
	/// The flag layout is the same for create and update: [ACR hi, lo, attribute byte].
	/// </summary>
	internal override byte[] ToBytes(bool forCreate)
	{
		byte[] attr = new byte[3];
		Component.CopyCidByte(Acr,attr,0);
		attr[2] = (byte)attribute;
		return attr;
	}

	public FlagAttributeValue Attribute
	{
		get
		{
			return attribute;
		}
		set
		{
			attribute = value;
		}
	}
}


	public class Flag : Component
{
	private byte[] data = new byte[0];

	public Flag(int CID,BasicCardComponentManager mgr) : base(CID,mgr)
	{
	}

	public Flag(BasicCardString componentName ,
				BasicCardComponentManager mgr) : base(componentName,
													  ComponentType.Flag,
													  mgr)
	{}

	protected override ComponentAttributes CreateAttributes(byte[] attrData)
	{
		if (attrData.Length < 3)
		{
			throw new CardServiceException(StatusWord.swBadComponentAttr);
		}

		return new FlagAttributes(attrData);
	}

	protected override byte[] DataBytes
	{
		get
		{
			return data;
		}
		set
		{
			//the invalidation state is represented as an empty byte[]
			if (value.Length > 1)
			{
				throw new CardServiceException(StatusWord.swBadComponentData);
			}
			data = value;
		}
	}

	protected override byte[] GetDataBytes(bool forCreate)
	{
		// On creation the flag is sent with no data, which is the invalidated state.
		if (forCreate)
		{
			return new byte[0];
		}
		else
		{
			return DataBytes;
		}
	}


	public bool State
	{
		get
		{
			// An empty value (invalidated or never read) reports false.
			if (DataBytes.Length < 1)
			{
				//data empty? give false
				return false;
			}
			else
			{
				return (0 != DataBytes[0]);
			}
		}
		set
		{
			byte[] _value = {value ? (byte) 1 : (byte) 0};
		    DataBytes = _value;

		}
	}

}


	[Serializable][CLSCompliant(true)]
public class KeyAttributes : ComponentAttributes
{
	private KeyUsageMask keyUsageMask;
	private KeyAlgorithmMask algorithmMask;

	private byte errorCounter;

	private byte ecResetValue;

	public KeyAttributes(int ACRCID,
						 KeyUsageMask keyUsageMask,
						 KeyAlgorithmMask algorithmMask,
						 byte errorCounter,
						 byte ecResetValue) : base(ACRCID)
	{
		this.keyUsageMask = keyUsageMask;
		this.algorithmMask = algorithmMask;
		this.errorCounter = errorCounter;
		this.ecResetValue = ecResetValue;
	}

	/// <summary>
	/// Layout of the 8 bytes: ACR 0..1, usage mask 2..3, algorithm mask 4..5, error counter 6,
	/// error counter reset value 7.
	/// </summary>
	protected internal KeyAttributes(byte[] attr) : base(Component.ReadCidByte(attr,0))
	{
		keyUsageMask = (KeyUsageMask)(Component.ReadCidByte(attr,2) & 0xFFFF);
		algorithmMask = (KeyAlgorithmMask)(Component.ReadCidByte(attr,4) & 0xFFFF);
		errorCounter = attr[6];
		ecResetValue = attr[7];
	}


	internal override byte[] ToBytes(bool forCreate)
	{
		byte[] attr = new byte[8];
		Component.CopyCidByte(Acr,attr,0);
		// Each mask is truncated to 16 bits when written.
		Component.CopyCidByte((int)keyUsageMask,attr,2);
		Component.CopyCidByte((int)algorithmMask,attr,4);
		attr[6] = errorCounter;
		attr[7] = ecResetValue;
		return attr;
	}

	public KeyAlgorithmMask AlgorithmMask
	{
		get
		{
			return algorithmMask;
		}
		set
		{
			algorithmMask = value;
		}
	}

	public byte EcResetValue
	{
		get
		{
			return ecResetValue;
		}
		set
		{
			ecResetValue = value;
		}
	}

	public byte ErrorCounter
	{
		get
		{
			return errorCounter;
		}
		set
		{
			errorCounter = value;
		}
	}

	public KeyUsageMask KeyUsageMask
	{
		get
		{
			return keyUsageMask;
		}
		set
		{
			keyUsageMask = value;
		}
	}
}


	[CLSCompliant(true)] public class Key : Component
{
	/// <summary>
	/// component data 
	/// </summary>
	private byte[] data;

	public Key(int CID,BasicCardComponentManager mgr) : base(CID,mgr)
	{}

	public Key(BasicCardString componentName,
			   BasicCardComponentManager mgr) : base(componentName,
													 ComponentType.Key,
													 mgr)
	{}

	protected override ComponentAttributes CreateAttributes(byte[] attr)
	{
		if (attr.Length < 8)
		{
			throw new CardServiceException(StatusWord.swBadComponentAttr);
		}
		return new KeyAttributes(attr);
	}

	protected override byte[] DataBytes
	{
		get
		{
			return data;
		}
		set
		{
			data = value;
		}
	}

	public byte[] Data
		{
			get
			{
				return data;
			}
			set
			{
				data = value;
			}
		}
	}


	internal class NamespaceDoc
	{
		private NamespaceDoc()
		{
		}
	}


	[Serializable][CLSCompliant(true)]
public class PrivilegeAttributes : ComponentAttributes
{
	public PrivilegeAttributes(int ACRCID) : base(ACRCID)
	{
	}

	internal override byte[] ToBytes(bool forCreate)
	{
		byte[] attr = new byte[2];
		Component.CopyCidByte(Acr,attr,0);
		return attr;
	}
}


	[CLSCompliant(true)] public class Privilege : Component
{
	public Privilege(int CID,BasicCardComponentManager mgr) : base(CID,mgr)
	{
	}

	public Privilege(BasicCardString componentName,
			 BasicCardComponentManager mgr) : base(componentName,
												   ComponentType.Privilege,
												   mgr)
	{
	}

	protected override ComponentAttributes CreateAttributes(byte[] attrData)
	{
		if (attrData.Length < 2)
		{
			throw new CardServiceException(StatusWord.swBadComponentAttr);
		}

		// Only bytes 0..1 (the ACR) carry meaning. Longer input is accepted, and the bytes after
		// the ACR are ignored.
		return new PrivilegeAttributes(ReadCidByte(attrData,0));
	}

	protected override byte[] DataBytes
	{
		get
		{
			// A new empty array on every call. Privileges never hold data.
			return new byte[0];
		}
		set
		{
			//privileges are not allowed to contain attached data
			if (value.Length > 0)
			{
				throw new CardServiceException(StatusWord.swBadComponentData);
			}
		}
	}
}
}
namespace BasicCard.BasicCards.FileSys
{
using System;
using System.Text;

	[CLSCompliant(true)] public abstract class BasicCardFileSystemObject : ICloneable
{
	#region fields
	/// <summary>
	/// the io abstraction object of the BasicCard filesystem. 
	/// </summary>
	internal BasicCardFileIO io;

	/// <summary>
	/// the name of this filesystemobject 
	/// </summary>
	internal string filename;

	/// <summary>
	/// parent object of the filesystemobject. may be null 
	/// </summary>
	private BasicCardDirectory parent;

	/// <summary>
	/// is this object the root of the filesystem? 
	/// </summary>
	private bool isRoot;


	/// <summary>
	/// character that seperates filenames and directoryes 
	/// </summary>
	public static char SeparatorChar
	{
		get
		{
			return '\\';
		}
	}

	/// <summary>
	/// seperator character as string 
	/// </summary>
	public static string SeparatorCharString
	{
		get
		{
			string s = "" + SeparatorChar;
			return s;
		}
	}
	#endregion

	#region fields_reset_on_refresh
	/// <summary>
	/// attribute of the filesystemobject. avalable after getAttrib is 
	/// called. reseted on getAttrib 
	/// </summary>
	private BasicCardFileAttrib attrib = (BasicCardFileAttrib)(-1);

	/// <summary>
	/// lockinfo of filesys object. avalible after lock is requested.
	/// reseted on requestLock
	/// </summary>
	private BasicCardFileLockInfo lockinfo = null;
	#endregion


	/// <summary>
	/// constructor
	/// </summary>
	protected BasicCardFileSystemObject(string filename,
										BasicCardDirectory parent,
										BasicCardFileIO io)
	{
		this.io = io;

		// All objects that share this io object use it as their monitor. Locks taken again by the
		// same thread, through nested properties, do not block.
		lock (io)
		{
			if (filename == null || filename.Length == 0)
			{
				throw new BasicCardFileIOException(BasicCardFileError.feBadFilename);
			}

			string[] seps = SplitPath(filename);

			// Without a parent, the path decides the anchor. "\" is the root, a leading separator
			// starts from the root, and anything else is relative to the current directory of the
			// card.
			if (parent == null)
			{
				//parent empty. determine directory
				isRoot = false;
				if (filename.Equals(SeparatorCharString))
				{
					isRoot = true;
					this.filename = SeparatorCharString;
					this.parent = null;
				}
				else if (filename[0] == SeparatorChar)
				{
					//absolute name, create dir objects for referenced objs
					BasicCardDirectory dir = BasicCardDirectory.RootDirectory(io);

					BasicCardDirectory t = dir;
					int seprno;
					// Every segment but the last becomes a directory object in a chain. The last
					// segment is this object's own name; the first, before the leading separator,
					// is empty and stands for the root.
					for (seprno = 1; seprno < seps.Length - 1; seprno++)
					{
						t = new BasicCardDirectory(seps[seprno],t, io);
					}
					this.parent = t;

					this.filename = seps[seprno];
				}
				else
				{
					//no seperator, current directory is parent
					BasicCardDirectory t = null;
					int seprno;
					for (seprno = 0; seprno < seps.Length - 1; seprno++)
					{
						t = new BasicCardDirectory(seps[seprno],t, io);
					}
					this.parent = t;

					this.filename = seps[seprno];
				}
			}
			else
			{
				//parentname given, filename is relative, create dir objects
				//for referenced objects
				if (filename[0] == SeparatorChar)
				{
					throw new BasicCardFileIOException(BasicCardFileError.feBadFilename);
				}
				BasicCardDirectory t = parent;
				int seprno;
				for (seprno = 0; seprno < seps.Length - 1; seprno++)
				{
					t = new BasicCardDirectory(seps[seprno],t, io);
				}
				this.parent = t;

				this.filename = seps[seprno];
			}
		}
	}

	protected BasicCardFileSystemObject(BasicCardFileSystemObject copy)
	{
		attrib = copy.attrib;
		filename = copy.filename;
		io = copy.io;
		isRoot = copy.isRoot;
		lockinfo = copy.lockinfo;
		parent = copy.parent;
	}

	/// <summary>
	/// returns the existance of the underlying fs object 
	/// </summary>
	public bool Exists
	{
		get
		{
			lock (io)
			{
				int _at = (int) this.Attrib;
				
				// Both -1 (not fetched) and 0 count as "does not exist". Every other attribute
				// value means the object is there.
				return -1 != _at && 0 != _at;
			}
		}
	}


	/// <summary>
	/// rename this objects filename
	/// </summary>
	public void Rename(string newName)
	{
		lock (io)
		{
			string oldname = AbsolutFilename;
			// The new name is resolved against the same parent, which also checks its syntax. Only
			// the last segment is stored, and the parent is kept.
			BasicCardFile f = new BasicCardFile(newName,this.parent,io);
			string newname = f.AbsolutFilename;
			io.RenameFile(oldname,newname);
			filename = f.filename;
		}
	}

	/// <summary>
	/// returns if this is a directory 
	/// </summary>
	public bool IsDirectory
	{
		get
		{
			lock (io)
			{
				if (!Exists)
				{
					return false;
				}
				return Attrib == BasicCardFileAttrib.Dir;
			}
		}
	}

	/// <summary>
	/// returns if this instance is the root of queried filesystem 
	/// </summary>
	public bool IsRootDirectory
	{
		get
		{
			return isRoot;
		}
	}


	/// <summary>
	/// returns if this is a file 
	/// </summary>
	public bool IsFile
	{
		get
		{
			lock (io)
			{
				if (!Exists)
				{
					return false;
				}
				return Attrib == BasicCardFileAttrib.File;
			}
		}
	}

	/// <summary>
	/// reset the attribute of the filesystemobject, read the attribute from
	/// the filesystem again
	/// </summary>
	public virtual void Refresh()
	{
		lock (io)
		{
			attrib = (BasicCardFileAttrib)(-1);
			lockinfo = null;
		}
	}


	private BasicCardFileAttrib Attrib
	{
		get
		{
			lock (io)
			{
				if ((BasicCardFileAttrib)(-1) == attrib)
				{
					// The value -1 marks the attribute as not fetched yet. The card is asked only
					// once, and the answer stays cached until Refresh resets it to -1.
					attrib = io.GetFileAttrib(AbsolutFilename);
				}
				return attrib;
			}
		}
	}

	/// <summary>
	/// returns the lock information of this filesystemobject 
	/// </summary>
	public BasicCardFileLockInfo LockInfo
	{
		get
		{
			lock (io)
			{
				if (lockinfo == null)
				{
					lockinfo = io.GetLockInfo(AbsolutFilename);
				}
				return lockinfo;
			}
		}
	}

	/// <summary>
	/// Set a custom lock on the object.
	/// </summary>
	public void SetCustomLock()
	{
		lock (io)
		{
			io.SetCustomLock(AbsolutFilename);
			// The cached lock info is dropped, so the next LockInfo read fetches the new state.
			this.lockinfo = null;
		}
	}

	/// <summary>
	/// Set or clear the read lock on the object.
	/// </summary>
	public void SetReadLock(bool lockval,int[] keys)
	{
		lock (io)
		{
			io.SetReadLock(AbsolutFilename,lockval,keys);
			this.lockinfo = null;
		}
	}

	/// <summary>
	/// Set or clear the write lock on the object.
	/// </summary>
	public void SetWriteLock(bool lockval,int[] keys)
	{
		lock (io)
		{
			io.SetWriteLock(AbsolutFilename,lockval,keys);
			lockinfo = null;
		}
	}

	/// <summary>
	/// Set or clear the read/write lock on the object.
	/// </summary>
	public void SetReadWriteLock(bool lockval,int[] keys)
	{
		lock (io)
		{
			io.SetReadWriteLock(AbsolutFilename,lockval,keys);
			lockinfo = null;
		}
	}


	/// <summary>
	/// returns the name of the fs object 
	/// </summary>
	public string Filename
	{
		get
		{
			return filename;
		}
	}

	/// <summary>
	/// returns the absolut filename of the fs object 
	/// </summary>
	public string AbsolutFilename
	{
		get
		{
			lock (io)
			{
				// For the root, the result is just the separator.
				if (isRoot)
				{
					return SeparatorCharString;
				}
				else if (parent == null)
				{
					// With no parent, the name follows the current directory at the time of the
					// call, so it can change between calls.
					return Concat(io.GetCurrentDirectory(), filename);
				}
				else
				{
					string s = parent.AbsolutFilename;

					// This avoids a doubled separator under the root: "\" + "a" gives "\a", and
					// "\d" + "a" gives "\d\a".
					if (s.Equals(SeparatorCharString))
					{
						return s + filename;
					}
					else
					{
						return s + SeparatorCharString + filename;
					}
				}
			}
		}
	}

	/// <summary>
	/// append a seperator char if name has not one as suffix 
	/// </summary>
	protected static StringBuilder AppendSeparatorChar(string name)
	{
		StringBuilder sb = new StringBuilder();

		if (name == null || name.Length == 0)
		{
			sb.Append(SeparatorChar);
			return sb;
		}

		if (name[name.Length - 1] == SeparatorChar)
		{
			sb.Append(name);
		}
		else
		{
			sb.Append(name);
			sb.Append(SeparatorChar);
		}
		return sb;
	}

	/// <summary>
	/// Concatenate two path-names, paying attention to the seperator char 
	/// </summary>
	protected static string Concat(string path, string name)
	{
		if (name == null)
		{
			name = "";
		}
		//since we concat with a seperator
		if (name.Length > 0 && name[0] == SeparatorChar)
		{
			name = name.Substring(1);
		}

		return AppendSeparatorChar(path).Append(name).ToString();
	}

	/// <summary>
	/// slice path-name into its parts 
	/// </summary>
	public string[] SplitPath()
	{
		return SplitPath(this.filename);
	}

	public static string[] SplitPath(string filename)
	{
		char[] sep={SeparatorChar};
		return filename.Split(sep);
	}

	public override string ToString()
	{
		return base.ToString() + ":" + filename;
	}


	/// <summary>
	/// Sets/Gets the parent directory object of this object. May be null on filesystem root 
	/// </summary>
	public BasicCardDirectory Parent
	{
		get
		{
			return parent;
		}
		set
		{
			// The root has no parent, and it cannot be given one.
			if (isRoot)
			{
				throw new BasicCardFileIOException(BasicCardFileError.feRenameError);
			}
			this.parent = value;
		}
	}


	public object Clone()
	{
		// A shallow copy. The clone shares io and parent, and for files it also holds the same
		// file number.
		return MemberwiseClone();
	}

	/// <summary>
	/// removes the fs object from the fs 
	/// </summary>
	public abstract void Remove();
}



	public class BasicCardFile : BasicCardFileSystemObject
{
	/// <summary>
	/// if the file is opened the field holds the filenumber, -1 otherwise 
	/// </summary>
	internal int filenumber = -1;

	/// <summary>
	/// the length of the file. is resetted on refresh 
	/// </summary>
	private int size = -1;

	public BasicCardFile(string filename,
						 BasicCardDirectory parent,
						 BasicCardFileIO io) : base(filename,parent,io)
	{
	}

	protected BasicCardFile(BasicCardFile copy) : base(copy)
	{
		filenumber = copy.filenumber;
		size = copy.size;
	}

	/// <summary>
	/// Open the file 
	/// </summary>
	protected int Open(BasicCardFileOpenMode mode,int recordLength)
	{
		lock (io)
		{
			// A second Open on the same object throws feFileOpen. Close it first.
			if (-1 == filenumber)
			{
				filenumber = io.OpenFile(AbsolutFilename,mode,recordLength);
				return filenumber;
			}
			else
			{
				throw new BasicCardFileIOException(BasicCardFileError.feFileOpen);
			}
		}
	}

	/// <summary>
	/// Close the open file 
	/// </summary>
	public virtual void Close()
	{
		lock (io)
		{
			if (-1 == filenumber)
			{
				throw new BasicCardFileIOException(BasicCardFileError.feFileNotOpen);
			}
			// filenumber is reset only after CloseFile returns, so a failed close leaves the
			// object still marked open.
			io.CloseFile(filenumber);
			filenumber = -1;
		}
	}

	/// <summary>
	/// returns true if the file is open 
	/// </summary>
	public bool IsOpen
	{
		get
		{
			return -1 != filenumber;
		}
	}

	/// <summary>
	/// The length of the file in Byte. When the Size is first queried, it is gathered
	/// transparently from the fs, opening the file for that if it is not open.
	/// Subsequent queries are taken from cache 
	/// </summary>
	public int Size
	{
		get
		{
			lock (io)
			{
				if (-1 != size)
				{
					return size;
				}
				else
				{
					// If the file is not open, it is opened read-only just for the query and
					// always closed again in finally. If it is already open, that handle is used
					// and left open.
					if (-1 == filenumber)
					{
						Open(BasicCardFileOpenMode.
								ModeBinary | BasicCardFileOpenMode.
								AccessRead,0);
						try
						{
							size = io.GetFileLength(filenumber);
						}
						finally
						{
							Close();
						}
					}
					else
					{
						size = io.GetFileLength(filenumber);
					}
					return size;
				}
			}
		}
	}


	/// <summary>
	/// Reset the attrib, size and lockinfo of this file. After this
	/// method is called the size field will be recived from fs next time queried
	/// </summary>
	public override void Refresh()
	{
		lock (io)
		{
			// The size cache is cleared, then the attribute and lock info through the base class.
			size = -1;
			base.Refresh();
		}
	}

	/// <summary>
	/// removes the file from the fs 
	/// </summary>
	public override void Remove()
	{
		lock (io)
		{
			io.DeleteFile(AbsolutFilename);
			// This clears the attribute cache, so Exists queries the card again after deletion.
			base.Refresh();
		}
	}

	/// <summary>
	/// may return -1 if file not open 
	/// </summary>
	internal int FileNumber
	{
		get
		{
			return filenumber;
		}
	}
}
}
