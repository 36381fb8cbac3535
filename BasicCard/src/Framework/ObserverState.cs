namespace BasicCard.Framework {
    /// <summary>
    /// <para>Values which represent the internal states of a card observer
    /// object.
    /// </para>
    /// </summary>
    public enum ObserverState
    {
        /// <summary>Observer is stopped and all observer threads have stopped.
        /// </summary>
        Stopped = 0,
        /// <summary>Observer is running and is performing its proper function.</summary>
        Started = 1,
        /// <summary>Observer is running, but will not perform its proper
        /// function until it is 'resumed'.</summary>
        Suspended = 2,
    }
}
