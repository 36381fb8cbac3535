using System;

using BasicCard.Terminals;

namespace BasicCard.Framework
{
    /// <summary>
    /// CardReaderEvent which contain CardReaderStatus that is changed, thats why the
    /// class contains a field for the old status and the new status.
    /// </summary>
    [Serializable()]
    [CLSCompliant(true)]
    public class CardReaderStatusChangeEvent : CardEvent
    {
        private CardReaderStatus oldstat;
        private CardReaderStatus newstat;

        /// <summary>
        /// Constructor for a card vent with event type statuschange
        /// </summary>
        /// <param name="oldstat">old cardreader status</param>
        /// <param name="newstat">new cardreader status</param>
        public CardReaderStatusChangeEvent(CardReaderStatus oldstat, CardReaderStatus newstat)
            : base(CardEventType.StatusChange)
        {
            // Both references are kept as given; the observer reuses its status objects on the
            // next poll, so handlers that must keep these values should copy them.
            this.oldstat = oldstat;
            this.newstat = newstat;
        }

        /// <summary>
        /// Returns the new status of the reader
        /// </summary>
        /// <value>new reader status</value>
        public CardReaderStatus NewStatus
        {
            get
            {
                return newstat;
            }
        }

        /// <summary>
        /// Returns the old status of the reader
        /// </summary>
        /// <value>old reader status</value>
        public CardReaderStatus OldStatus
        {
            get
            {
                return oldstat;
            }
        }
    }
}
