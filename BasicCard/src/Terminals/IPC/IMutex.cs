namespace BasicCard.Terminals.IPC
{
	/// <summary>
	/// Provides an API for handling resource by requesting them
	/// </summary>
	internal interface IMutex
	{
		/// <summary>
		/// Request the resource
		/// </summary>
		/// <param name="ms">Timeout</param>
		/// <returns>true if the call is successful</returns>
		bool Request(int ms);

		/// <summary>
		/// Release the resource
		/// </summary>
		void Release();
	}
}
