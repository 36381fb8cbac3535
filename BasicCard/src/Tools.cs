/*
 * Static helpers that turn bytes into space-separated, two-digit, uppercase hex and back, and that
 * convert strings to and from bytes with a given Encoding through its Encoder or Decoder. The
 * private constructor keeps the class from being instantiated.
 */
using System;
using System.Text;

namespace BasicCard
{
	[CLSCompliant(true)]
	public class Tools
	{
		private Tools() {}

	    public static string HexString(byte[] data) 
	    {
	        if(data == null) return "null";

	        StringBuilder hex = new StringBuilder();
	        for(int i=0; i < data.Length; i++) 
	        {
	            // Single-digit values get a leading zero, so {0x0A, 0xFF} becomes "0A FF". A null
	            // array gives the text "null" and an empty one gives "".
	            if(i > 0) hex.Append(' ');
	            string h = data[i].ToString("X");
                if(h.Length < 2) hex.Append('0');
	            hex.Append(h);
	        }
	        return hex.ToString();
	    }

        public static byte[] HexBytes(string str)
        {
            str = str.Trim();
            // Split() with no arguments splits on whitespace. "0a ff" gives {0x0A, 0xFF}, but two
            // spaces in a row produce an empty token and byte.Parse throws FormatException. An
            // empty or blank string also throws FormatException, and a token above FF throws
            // OverflowException.
            string[] h = str.Split();
            byte[] val = new byte[h.Length];
            for(int i=0; i < h.Length ;i++)
            {
                val[i] = byte.Parse(h[i], System.Globalization.NumberStyles.HexNumber);
            }
            return val;
        }

        // in .NET 2.0 this can be replaced by enc.GetBytes(str)
        // and enc.GetString(data)
        public static byte[] GetStringBytes(string str, Encoding enc)
        {
            Encoder encoder = enc.GetEncoder();
            char[] chars = str.ToCharArray();
            // The bytes are counted first, flushing with true, so the array is sized exactly
            // before the encoder fills it.
            int n = encoder.GetByteCount(chars, 0, chars.Length, true);
            byte[] b = new byte[n];
            encoder.GetBytes(chars, 0, chars.Length, b, 0, true);
            return b;
        }

        public static string GetStringFromBytes(byte[] data, Encoding enc)
        {
            Decoder decoder = enc.GetDecoder();
            // The chars are counted first so the array matches the decoded length exactly.
            int n = decoder.GetCharCount(data, 0, data.Length);
            char[] chars = new char[n];
            decoder.GetChars(data, 0, data.Length, chars, 0);
            return new string(chars);
        }
	}
}
