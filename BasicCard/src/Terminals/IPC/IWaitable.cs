namespace BasicCard.Terminals.IPC
{
	/// <summary>
	/// Defines an Interface for waitable objects, the open-ended intention of which
	/// is to abstract the implementation of different types of things that can be
	/// used for synchronising.
	/// </summary>
	/// <remarks>
	/// The normal application is to implement semaphores etc.
	/// </remarks>
	/// <seealso cref="System.Threading.WaitHandle" />
	internal interface IWaitable
	{
		/// <summary>
		/// Obtain or wait till the awaited condition,
		/// </summary>
		/// <param name="ms">timeout in ms</param>
		/// <returns>true if the object was successfully obtained</returns>
		bool WaitFor(int ms);
	}

}
