using System.Threading;

namespace BasicCard.Terminals.IPC
{
	/// <summary>
	/// A ISystemWaitable that describes an IWaitable that is based on
	/// the underlying system <see cref="System.Threading.WaitHandle" />.
	/// </summary>
	internal interface ISystemWaitable : IWaitable
	{
		/// <summary>
		/// The system Handle
		/// </summary>
		WaitHandle Handle { get; }
		
		/// <summary>
		/// Determine whether abandoned waits are accepted
		/// </summary>
		bool AcceptAbandoned { get; }
	}
}
