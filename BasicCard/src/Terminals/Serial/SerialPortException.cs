/*
 * Wraps a failed serial-port status in a CardReaderException. The constructor maps the PortStatus
 * to one of the library's status words for the base exception and also keeps the original value.
 * Both the PortStatus property and the Message text are taken from that original value.
 */
namespace BasicCard.Terminals.Serial
{
    /// <summary>
    /// The <c>SerialPortException</c> class encapsulates serial port 
    /// errors in C# exceptions.
    /// </summary>
    public class SerialPortException : CardReaderException
    {
        /// <summary>
        /// Kept alongside the mapped status word because several port statuses share one word, such
        /// as PARITY_ERROR and NO_CHAR.
        /// </summary>
        private PortStatus status;

        /// <summary>
        /// Retrieves the status returned by the serial port.
        /// </summary>
        /// <value>The port status.</value>
        public PortStatus PortStatus
        {
            get { return status; }
        }

        /// <summary>
        /// COMPORT_BUSY maps to swComPortBusy, and unsupported or invalid ports map to
        /// swNoCardReader. Overruns map to swDataOverrun, while parity errors and missing
        /// characters map to swUnexpectedResponse. OPEN_PORT_ERROR, TIMED_OUT and any other value
        /// fall through to swOther.
        /// </summary>
        private static StatusWord MapStatus(PortStatus status)
        {
            switch (status)
            {
                case PortStatus.COMPORT_BUSY:
                    return StatusWord.swComPortBusy;
                case PortStatus.COMPORT_NOT_SUPPORTED:
                case PortStatus.INVALID_COMPORT:
                    return StatusWord.swNoCardReader;
                case PortStatus.DATA_OVERRUN:
                    return StatusWord.swDataOverrun;
                case PortStatus.PARITY_ERROR:
                case PortStatus.NO_CHAR:
                    return StatusWord.swUnexpectedResponse;
                default:
                    return StatusWord.swOther;
            }
        }

        /// <summary>
        /// Class constructor that takes the status value of the 
        /// serial port as argument.
        /// </summary>
        /// <param name="status">The serial port status.</param>
        public SerialPortException(PortStatus status)
            : base(MapStatus(status))
        {
            // The mapping runs in the base-constructor call, before the raw status is stored here.
            this.status = status;
        }

        /// <inheritdoc/>
        public override string Message
        {
            // The text depends only on the stored port status, not on the mapped status word. OK
            // has its own text, and values outside the listed cases get a generic one.
            get
            {
                switch (status)
                {
                    case PortStatus.COMPORT_BUSY:
                        return "The serial port is busy, e.g. because "
                            + "it is opened by another application.";
                    case PortStatus.COMPORT_NOT_SUPPORTED:
                        return "The serial port is not supported.";
                    case PortStatus.DATA_OVERRUN:
                        return "Serial port error: Data was overwritten"
                            + " before read. Computer is too slow or baud"
                            + " rate is too fast.";
                    case PortStatus.INVALID_COMPORT:
                        return "Specified serial port does not exist.";
                    case PortStatus.NO_CHAR:
                        return "Serial port error: No data was received.";
                    case PortStatus.OK:
                        return "No error.";
                    case PortStatus.OPEN_PORT_ERROR:
                        return "Failed to open serial port for use.";
                    case PortStatus.PARITY_ERROR:
                        return "Serial port error: A parity error has occurred.";
                    case PortStatus.TIMED_OUT:
                        return "Serial port error: Timed out while" 
                            + " waiting for data.";
                    default:
                        return "Serial port error: Unexpected error.";
                }
            }
        }
    }
}       
