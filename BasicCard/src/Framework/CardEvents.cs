using System;
using BasicCard.Terminals;

namespace BasicCard.Framework {

    /// <summary>
    /// <para>Event types for card observer events.</para>
    /// </summary>
    [CLSCompliant(true)]
    [Serializable()]
    public enum CardEventType
    {
        /// <summary>Card removed event</summary>
        Remove = 0,
        /// <summary>Card inserted event</summary>
        Insert = 1,
        /// <summary>Card status changed event</summary>
        StatusChange = 2,
    }

    /// <summary>
    /// <para>The bridge between observed card events and a registed event sink.
    /// </para>
    /// </summary>
    [CLSCompliant(true)]
    public delegate void CardEventHandler(object sender, CardEvent e);
}
