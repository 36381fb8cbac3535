/*
 * Adds to ICustomMarshaler a native-to-managed conversion that writes its result through a ref
 * parameter.
 */
using System;
using System.Runtime.InteropServices;

namespace QuateDex.Native.Marshaling
{
	public interface ZCCustomMarshaler: ICustomMarshaler
	{
		void MarshalNativeToManaged(IntPtr pNativeData, ref object ManagedObj);
	}
}
