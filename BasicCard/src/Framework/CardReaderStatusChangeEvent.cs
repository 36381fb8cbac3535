/*
 * Holds a reader's status before and after a change as a StatusChange card event. Observer threads
 * raise it whenever two polls differ, and OnCardEvent casts back to it to compare
 * CardAvailableShared and CardAvailableExclusive when updating reader availability. Both statuses
 * are stored exactly as passed and are returned unchanged by NewStatus and OldStatus.
 */
namespace BasicCard.Framework {
    using System;

    using BasicCard.Logging;
    using BasicCard.Terminals;

    [Serializable]
    [CLSCompliant(true)]
    public class CardReaderStatusChangeEvent : CardEvent {
        private CardReaderStatus oldstat;
        private CardReaderStatus newstat;

        /// <summary>
        /// Creates a card event of the type StatusChange and allows retrieval of the new and old status.
        /// </summary>
        /// <param name="oldstat">The old card reader status.</param>
        /// <param name="newstat">The new card reader satus.</param>
        public CardReaderStatusChangeEvent(CardReaderStatus oldstat, CardReaderStatus newstat)
            : base(CardEventType.StatusChange) {
            this.oldstat = oldstat;
            this.newstat = newstat;
        }

        /// <summary>
        /// Gives back the new status.
        /// </summary>
        public CardReaderStatus NewStatus {
            get {
                return newstat;
            }
        }
        /// <summary>
        /// Gives back the old status.
        /// </summary>
        public CardReaderStatus OldStatus {
            get {
                return oldstat;
            }
        }
    }
} 
