/*
 * The card's String type: the characters as raw bytes, with no length or terminator of their own.
 * Text converts through a named charset, kept in CharsetID for ToString(); BasicCardStringN is the
 * fixed-length String*N form.
 */
using System;
using System.Text;

namespace BasicCard.BasicCards
{
	[Serializable]
	[CLSCompliant(true)]
	public class BasicCardString
	{
		private const string defaultCharset = "iso-8859-1";
		private readonly byte[] characters;
		private string charsetID = defaultCharset;

		public BasicCardString() : this(new byte[0])
		{
		}

		public BasicCardString(byte[] characters)
		{
			this.characters = characters == null ? new byte[0] : (byte[])characters.Clone();
		}

		public BasicCardString(string str) : this(str, defaultCharset)
		{
		}

		public BasicCardString(string str, string charset)
			: this(Encoding.GetEncoding(charset).GetBytes(str))
		{
			charsetID = charset;
		}

		public string CharsetID
		{
			get { return charsetID; }
			set { charsetID = value; }
		}

		public byte[] Characters
		{
			get { return (byte[])characters.Clone(); }
		}

		public int Length
		{
			get { return characters.Length; }
		}

		public string ToString(string charset)
		{
			return Encoding.GetEncoding(charset).GetString(characters);
		}

		public override string ToString()
		{
			return ToString(charsetID);
		}

		/// <summary>Equal when the characters are the same bytes; the charset is not compared.</summary>
		public override bool Equals(object obj)
		{
			BasicCardString other = obj as BasicCardString;
			if (other == null || other.characters.Length != characters.Length) return false;
			for (int i = 0; i < characters.Length; i++)
				if (characters[i] != other.characters[i]) return false;
			return true;
		}

		public override int GetHashCode()
		{
			int hash = 17;
			foreach (byte b in characters) hash = hash * 31 + b;
			return hash;
		}
	}

	/// <summary>
	/// String*N: always N bytes on the card, shorter text padded with the fill char.
	/// </summary>
	[Serializable]
	[CLSCompliant(true)]
	public class BasicCardStringN : BasicCardString
	{
		private readonly int n;
		private readonly byte fillchar;

		public BasicCardStringN(int N, byte[] characters) : this(N, characters, 0)
		{
		}

		public BasicCardStringN(int N, byte[] characters, byte fillchar) : base(characters)
		{
			this.n = N;
			this.fillchar = fillchar;
		}

		public int N
		{
			get { return n; }
		}

		public byte Fillchar
		{
			get { return fillchar; }
		}

		public byte[] FilledCharacters
		{
			get
			{
				byte[] filled = new byte[n];
				byte[] chars = Characters;
				int length = Math.Min(n, chars.Length);
				Array.Copy(chars, filled, length);
				for (int i = length; i < n; i++) filled[i] = fillchar;
				return filled;
			}
		}
	}
}
