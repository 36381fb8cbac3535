/*
 * Builds and parses the payload of the vrmConnected message, an eight-byte list with four version
 * bytes followed by a process ID. CreateConnectMessage puts Major, Minor, CompMajor and CompMinor
 * at indexes 0 to 3 and the process ID at index 4 through NativeTool.CopyIntNative. The getters
 * read the same positions back, the process ID through ParseNativeInt. The constructor accepts
 * only vrmConnected messages whose IOLength is at least 8. For example, version arguments 1, 2, 1,
 * 0 give MajorVersion 1, MinorVersion 2, CompatibleSoftwareMajorVersion 1 and
 * CompatibleSoftwareMinorVersion 0.
 */
namespace BasicCard.Terminals.VirtRdr
{
using System;
using System.Collections.Generic;

/* Class defining the protocol between client and host representing the
 * Acknowledge message sent from host to client for an established connection. */
internal class ConnectMessage
{
	/* Datastructure holding the major protocol version of the greater equal
	 * communication counterpart. */
	IList<byte> data;

	/* Create a connect message of type VirtualReaderMessage.vrmConnected. */
	public ConnectMessage(VirtualMessage m)
	{
		if(m.VRM != VirtualReaderMessage.vrmConnected)
			throw new ArgumentException("Not a connect message!");
		if(m.IOLength < 8)
			throw new ArgumentException("No valid data in connect message");
		data = m.IOData;
	}
	
	/* This method should be used by the card reader host interface to create a connect message.
	 * @param Major the major protocol version of the host
	 * @param Minor the minor protocol version of the host
	 * @param CompMajor the major protocol version of compatible smart card client software
	 * @param CompMinor the minor protocol version of compatible smart card client software
	 * @param ProcessID process ID, where the smart card resource manager client is located
	 */
	public static VirtualMessage CreateConnectMessage(Byte Major, Byte Minor, Byte CompMajor, Byte CompMinor, int ProcessID)
	{
		VirtualMessage m = new VirtualMessage(VirtualReaderMessage.vrmConnected);
		List<byte> data = new List<byte>(8);
		data.Add(Major);
		data.Add(Minor);
		data.Add(CompMajor);
		data.Add(CompMinor);
		Byte[] p = new Byte[4];
		// Fills the four bytes of p from offset 0; the ProcessID property reads them back from
		// index 4 of the list.
		NativeTool.CopyIntNative(ProcessID,p,0);
		data.AddRange(p);
		m.IOData = data;
		return m;
	}

	/* Returns the major version of the VirtReader protocol. */
	public int MajorVersion {
		get { return data[0]; }
	}
	
	/* Returns the minor version of the VirtReader protocol. */
	public int MinorVersion { 
		get { return data[1]; }
	}

	/* Returns the major version of the VirtReader client the card reader server
	 * is running. */
	public int CompatibleSoftwareMajorVersion {
		get { return data[2]; }
	}

	/* Returns the minor version of the VirtReader client the card reader server
	 * is running. */
	public int CompatibleSoftwareMinorVersion {
		get { return data[3]; }
	}

	/* Process ID, where the smart card resource manager client is located. */
	public int ProcessID {
		get { return NativeTool.ParseNativeInt(data,4); }
	}
}
}
