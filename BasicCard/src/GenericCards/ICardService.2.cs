using System;

using BasicCard.Terminals;
using BasicCard.Framework;

namespace BasicCard.GenericCards {
	
    /// <summary>
    /// <para>Encapsulates card services provider functionality of a high level
    /// card services provider.</para>
    /// </summary>
    [CLSCompliant(true)]
    public interface ICardService:IDisposable
    {
        /// <summary>
        /// <para>get a suitable card selector object for this service.</para>
        /// <para>A card selector object is used by the Framework classes to
        /// watch for the insertion of certain types of card.</para>
        /// </summary>
	    ICardSelector CardSelector {
            // Used by the Framework to decide which inserted cards this service should be offered.
            get;
        }
        /// <summary>
        /// <para>Initialises the service with respect to a connection to a
        /// card.</para>
        /// </summary>
	    void Init(ICardConnection conn);

        /// <summary>
        /// <para>Indicates that this service expects to have exclusive access
        /// to its card in situations where the service is to function 
        /// correctly.</para>
        /// </summary>
        bool IsExclusive {
            // Distinct from NeedExclusiveConnection: this reports whether the service works
            // correctly only with exclusive use of the card.
            get;
        }

        /// <summary>
        /// <para>Indicates that this service expects to be able to establish an
        /// exclusive connection to its card.</para>
        /// </summary>
        bool NeedExclusiveConnection {
            // Tells the caller whether to request an exclusive, non-shared connection before
            // calling Init.
            get;
        }
    }
}
