using BasicCard;

namespace BasicCard.Terminals.IPC
{
	/// <summary>
	/// An event semaphore that can be set, reset and waited for.
	/// </summary>
	internal interface IEventSemaphore
	{
		/// <summary>
		/// Set the semaphore value to false.
		/// </summary>
		void ResetValue();

		/// <summary>
		/// Get the semaphore value
		/// </summary>
		bool Value { get; }

		/// <summary>
		/// Set the value of the semaphore and call the method
		/// <see cref="IWaitable.WaitFor" />.
		/// </summary>
		bool SetValueAndWait(ISystemWaitable waitSem, int ms);

		/// <summary>
		/// set the value of the semaphore.
		/// </summary>
		/// <param name="value">default <c>true</c></param>
		void SetValue(bool value = true);

		/// <summary>
		/// Await the value of the semaphore to be set.
		/// </summary>
		/// <param name="ms">
		/// Timeout maximum duration in ms to wait
		/// </param>
		/// <returns>
		/// true if the wait worked
		/// </returns>
		bool WaitForEvent(int ms);
	}

}
