/*
 * Holds one pipe message: its type, its flags, a run/step mode and a byte payload. ConvertToBinary
 * and ParseBinary map it to and from an 8-byte header followed by the payload. The header stores
 * the payload length in 16 bits and the mode in 32 bits, both little-endian.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace BasicCard.Terminals.VirtRdr
{

    class VirtualMessage
    {
        /// <summary>
        /// Header length is: 1 byte message type
        ///                   1 byte flags
        ///                   2 bytes length
        ///                   4 bytes run/step mode
        ///                   = 8 bytes
        /// </summary>
        public const int HeaderLength = 8;

        /// <summary>
        /// Set to a new list by each InitIOData call; it is null only on a message made with the
        /// parameterless constructor until data is set.
        /// </summary>
        private IList<byte> iodata;

        private VirtualReaderMessage vrm;

        private MessageFlags flags;

        private RunStepMode rs;
        
        public VirtualMessage()
        { }
 
        /// <summary>
        /// The payload bytes are copied into a new list, so later changes to the caller's array do
        /// not affect the message.
        /// </summary>
        public VirtualMessage(VirtualReaderMessage vrm, MessageFlags flags = MessageFlags.NoFlags, byte[] iodata = null, RunStepMode rs = RunStepMode.rsRun)
        {
            this.vrm = vrm;
            this.flags = flags;
            this.rs = rs;
            InitIOData(iodata);
        }

        public VirtualReaderMessage VRM
        {
            get{return vrm;}
            set
            {
                vrm = value;
            }
        }

        public MessageFlags Flags
        {
            get { return flags; }
            set
            {
                flags = value;
            }
        }

        public RunStepMode rsMode
        {
            get { return rs; }
            set
            {
                rs = value;
            }
        }

        public int IOLength
        {
            get
            {
                if (iodata != null)
                {
                    return iodata.Count;
                }
                else
                {
                    return 0;
                }
            }
        }

        public IList<byte> IOData
        {
            get { return iodata; }
            set
            {
                iodata = value;
            }
        }

        /// <summary>
        /// A null source gives an empty payload, not a null one.
        /// </summary>
        public void InitIOData(IEnumerable<byte> source)
        {
            List<byte> data = new List<byte>();

            if (source != null)
            {
                data.AddRange(source);
            }

            iodata = data;
        }

        /// <summary>
        /// A null source is accepted only when length is 0; otherwise bytes start..start+length-1
        /// are copied.
        /// </summary>
        public void InitIOData(IList<byte> source, int start, int length)
        {
            if (source == null && length != 0)
            {
                throw new ArgumentException();
            }

            List<byte> data = new List<byte>();

            for (int i = 0; i < length; i++)
            {
                data.Add(source[i + start]);
            }

            iodata = data;
        }







        /// <summary>
        /// The first prefixlength bytes are left zero for the caller to fill in. Example: 3 data
        /// bytes with prefix 4 give 15 bytes, with the header at 4..11 and the data at 12..14.
        /// </summary>
        public static byte[] ConvertToBinary(VirtualMessage m, int prefixlength)
        {
            if (m == null)
            {
                throw new ArgumentNullException();
            }

            int dlen = m.IOLength;
            byte[] mem = new byte[HeaderLength + dlen + prefixlength];

            mem[0 + prefixlength] = (byte)m.VRM;
            mem[1 + prefixlength] = (byte)m.Flags;
            mem[2 + prefixlength] = (byte)(dlen & 0x000000FF);
            mem[3 + prefixlength] = (byte)((dlen >> 8) & 0x000000FF);
            UInt32 rrs = (UInt32)m.rsMode;
            mem[4 + prefixlength] = (byte)(rrs & 0x000000FF);
            mem[5 + prefixlength] = (byte)((rrs >> 8) & 0x000000FF);
            mem[6 + prefixlength] = (byte)((rrs >> 16) & 0x000000FF);
            mem[7 + prefixlength] = (byte)((rrs >> 24) & 0x000000FF);

            if (dlen > 0)
            {
                Array.Copy(m.IOData.ToArray(), 0, mem, HeaderLength + prefixlength, dlen);
            }

            return mem;
        }

        /// <summary>
        /// Checks that the buffer holds length bytes from offset and that the header's length field
        /// equals length minus 8; for example, a length of 11 needs a field of 3. The enum fields
        /// are cast without any validation.
        /// </summary>
        public static VirtualMessage ParseBinary(byte[] data, int offset, int length)
        {
            if (data == null)
            {
                throw new ArgumentNullException();
            }

            if (data.Length - offset < length)
            {
                throw new ArgumentException();
            }

            int dl = NativeTool.ParseNativeWord(data, offset + 2);

            if (dl != length - HeaderLength)
            {
                throw new ArgumentException();
            }

            VirtualMessage m = new VirtualMessage();

            m.VRM = (VirtualReaderMessage)data[offset];
            m.Flags = (MessageFlags)data[1 + offset];
            m.rsMode = (RunStepMode)NativeTool.ParseNativeInt(data, offset + 4);
            m.InitIOData(data, offset + HeaderLength, dl);

            return m;
        }
    }
}
