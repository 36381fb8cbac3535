using System;
using System.Text;
using System.Globalization;

namespace BasicCard {

    /// <summary>
    /// <para>The Tools class provides utlitity methods and constants typically
    /// used by basic card related classes.</para>
    /// </summary>
    [CLSCompliant(true)]
    public class Tools
    {
        private Tools() {
        }

        /// <summary>
        /// <para>Return a string of hexidecimal characters made from an
        /// array of bytes.</para>
        /// </summary>
        public static string HexString(byte[] data) {
            if (data == null) {
                return "null";
            }
            StringBuilder str = new StringBuilder();
            for (int i=0; i<data.Length; i++) {
                if (i > 0) {
                    str.Append(' ');
                }
                // "X" gives no leading zero, so single digits are padded to keep two hex digits
                // per byte. For example, 0x0A gives "0A".
                string value = ((int)data[i]).ToString("X");
                if (value.Length < 2) {
                    str.Append('0');
                }
                str.Append(value);
            }
            return str.ToString();
        }

        /// <summary>
        /// <para>Return an array of bytes from a hexidecimal string.</para>
        /// </summary>
        public static byte[] HexBytes(string str) {
            // Split(null) splits on any whitespace, so repeated spaces give empty entries and
            // Byte.Parse throws on them. The input must use single separators. An empty string
            // also throws.
            str = str.Trim();
            string[] data = str.Split(null);
            byte[] bytes = new byte[data.Length];
            for (int i=0; i<data.Length; i++) {
                bytes[i] = Byte.Parse(data[i], NumberStyles.HexNumber);
            }
            return bytes;
        }

        /// <summary>
        /// <para>Convert a string to a byte array using the specified encoding
        /// rules.</para>
        /// </summary>
        /// <param name="str">A string to be converted into bytes.</param>
        /// <param name="enc">The encoding rules to use when converting.</param>
        public static byte[] GetStringBytes(string str, Encoding enc) {
            Encoder encoder = enc.GetEncoder();
            char[] chars = str.ToCharArray();
            // Flush is true so a complete string is encoded in one call, leaving no pending
            // encoder state.
            int length = encoder.GetByteCount(chars, 0, chars.Length, true);
            byte[] dest = new byte[length];
            encoder.GetBytes(chars, 0, chars.Length, dest, 0, true);
            return dest;
        }

        /// <summary>
        /// <para>Convert a byte array to a string using the specified encoding
        /// rules.
        /// </para>
        /// </summary>
        /// <param name="data">A byte array to be converted into a string.</param>
        /// <param name="enc">The encoding rules to use when converting.</param>
        public static string GetStringFromBytes(byte[] data, Encoding enc) {
            Decoder decoder = enc.GetDecoder();
            // Uses a fresh decoder without flushing, so a trailing incomplete multibyte sequence
            // may be left out of the result.
            int length = decoder.GetCharCount(data, 0, data.Length);
            char[] dest = new char[length];
            decoder.GetChars(data, 0, data.Length, dest, 0);
            return new String(dest);
        }

    }
}
