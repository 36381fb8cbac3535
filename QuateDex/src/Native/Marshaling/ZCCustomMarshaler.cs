#region Usings

using System;
using System.Runtime.InteropServices;

#endregion Usings

namespace QuateDex.Native.Marshaling
{
	/// <summary>
	/// Custom marshaler that can also copy native data into an existing managed object.
	/// </summary>
	public interface ZCCustomMarshaler : ICustomMarshaler
	{
		/// <summary>
		/// Copies native data into the given managed object.
		/// </summary>
		/// <param name="pNativeData"></param>
		/// <param name="ManagedObj"></param>
		void MarshalNativeToManaged(IntPtr pNativeData, ref object ManagedObj);
	}
}
