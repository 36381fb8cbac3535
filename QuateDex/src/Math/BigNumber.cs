/*
 * Stores a non-negative integer as little-endian 32-bit words in data, with length counting only
 * the significant words, so zero is length 0. AdjustLength trims zero top words after each
 * operation, and comparisons and conversions rely on that trimmed form. The array may be longer
 * than length, and CheckSize or CheckSizeAndCopy grow it with BN_DELTA_LENGTH spare words. The
 * arithmetic operators copy their left operand and return new objects, while Assign, SetBit,
 * Randomise and the quotient argument of DivRem change an existing one. The BNASM_ routines do
 * carries, borrows, shifts and word products on raw arrays. Multiplication, squaring, normalised
 * long division and modular exponentiation build on them, and the inverse and primality test build
 * on those.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;


namespace QuateDex.Math
{
    /// <summary>
    /// Arbitrary precision exact integer class.
    /// Sortable, allows conversion to/from arrays of bytes.
    /// </summary>
    public class BigNumber : ICloneable, IComparable, IConvertible
    {
        /// <summary>
        /// Initial word count that the string constructor allocates before parsing.
        /// </summary>
        private const int BN_START_LENGTH = 8;  ///< tunable
        /// <summary>
        /// Spare words added on each growth in CheckSize and CheckSizeAndCopy, so small growths
        /// that follow can reuse the same array.
        /// </summary>
        private const int BN_DELTA_LENGTH = 4;  ///< tunable

        /// <summary>
        /// Little-endian words: data[0] holds the least significant 32 bits. The array may be null
        /// for zero and may be longer than length; words at or above length are not part of the
        /// value.
        /// </summary>
        private uint[] data;
        /// <summary>
        /// Count of significant words. Zero is length 0, and AdjustLength keeps the top counted
        /// word nonzero after each operation that can shrink the value.
        /// </summary>
        private int length;

        /// <summary>
        /// Create a big number initialuised as empty (ie, zero)
        /// </summary>
        public BigNumber()
        {
            // Zero needs no storage: length 0 and no array.
            data = null;
            length = 0;
        }

        /// <summary>
        /// Create a copy of a big number.
        /// </summary>
        public BigNumber(BigNumber that)
        {
            // Clones the whole array, spare words included, so the copy can be changed without
            // touching the source.
            if (that.data != null)
                data = (uint[]) that.data.Clone();
            else
                data = null;
            length = that.length;
        }

        /// <summary>
        /// internal use for testing
        /// </summary>
        [CLSCompliant(false)]
        public BigNumber(uint startVal, int startLen)
        {
            // startLen is the capacity, while the value is only startVal; a zero startLen is
            // raised to one word for a nonzero value. Square relies on the capacity form, new
            // BigNumber(0, 2 * n), to get a zero value with room for 2n words.
            int len = startLen;
            if (0 == startLen && 0 != startVal)
                len = 1;

            if (0 != len)
            {
                data = new uint[len];
                data[0] = startVal;
            }
            // The length counts only the value, not the capacity, so zero stays length 0 however
            // many words were allocated.
            length = (0 == startVal) ? 0 : 1;
        }

        /// <summary>
        /// internal use for testing
        /// </summary>
        [CLSCompliant(false)]
        public BigNumber(uint startVal)
            : this(startVal, 1)
        { }


        [CLSCompliant(false)]
        public BigNumber(uint[] d)
        {
            // The words are taken as little-endian and high zero words are trimmed, so [5, 1, 0]
            // becomes the two-word value 2^32 + 5.
            data = (uint[]) d.Clone();
            length = d.Length;
            AdjustLength();
        }

        /// <summary>
        /// Bytes are read least significant first.
        /// </summary>
        public BigNumber(byte[] d)
            : this(d, false)
        { }

        /// <summary>
        /// Uses only the first length bytes of d, least significant first; (length + 3) / 4 rounds
        /// up to whole words, so 5 bytes need 2 words.
        /// </summary>
        public BigNumber(byte[] d, int length)
        {
            this.length = (length + 3) / 4;
            data = new uint[this.length];
            Initialise(d, length);
        }

        /// <summary>
        /// Copies the first length bytes and, when msbFirst is set, reverses the copy so Initialise
        /// always sees little-endian bytes; the caller's array is never reordered.
        /// </summary>
        public BigNumber(byte[] d, int length, bool msbFirst)
        {
            this.length = (length + 3) / 4;
            data = new uint[this.length];
            byte[] d2 = new byte[length];
            Array.Copy(d, d2, length);
            if (msbFirst)
                Array.Reverse(d2);
            Initialise(d2);
        }

        /// <summary>
        /// Big-endian input is reversed on a clone so the caller's array keeps its order;
        /// little-endian input is read directly.
        /// </summary>
        public BigNumber(byte[] d, bool msbFirst)
        {
            byte[] d2 = d;
            if (msbFirst)
            {
                d2 = (byte[]) d.Clone();
                Array.Reverse(d2);
            }
            length = (d2.Length + 3) / 4;
            data = new uint[length];
            // Copy only overwrites the bytes it has, so the top word is cleared first. That makes
            // the unfilled high bytes of a partial word zero; for example, a 6-byte input fills
            // only two bytes of data[1].
            if (0 != length)
                data[length - 1] = 0;
            Copy(d2, data);

            AdjustLength();
        }

        /// <summary>
        /// Convert a string to a BigNumber
        /// </summary>
        public BigNumber(string s)
        {
            // Starts with BN_START_LENGTH words; Initialise then assigns the parsed value,
            // replacing the array if it needs more room.
            length = BN_START_LENGTH;
            data = new uint[length];

            // The parse result is not reported, so text with a non-digit yields the number formed
            // by the digits before it, e.g. "12a3" gives 12.
            Initialise(s);
        }


        /// <summary>
        /// Rebuilds the value from little-endian bytes in the existing array, growing it with
        /// CheckSize when too small. CheckSize does not keep old words, which is fine because every
        /// counted word is then rewritten.
        /// </summary>
        private void Initialise(byte[] d)
        {
            // 4 bytes per uint
            length = (d.Length + 3) / 4;
            CheckSize(length);

            // clear for zero in 2 byte conversions case
            if (0 != length)
                data[length - 1] = 0;
            Copy(d, data);

            AdjustLength();
        }

        /// <summary>
        /// Like the one-argument form but reads only the first length bytes. The field this.length
        /// must already be set by the caller, since the parameter hides it here and AdjustLength
        /// trims from the field.
        /// </summary>
        private void Initialise(byte[] d, int length)
        {
            // 4 bytes per uint
            int ilength = (length + 3) / 4;
            CheckSize(ilength);

            // clear for zero in 2 byte conversions case
            if (0 != ilength)
                data[ilength - 1] = 0;
            Copy(d, data, length);

            AdjustLength();
        }

        private void Initialise(ushort[] d)
        {
            // 2 bytes per ushort
            length = (d.Length + 1) / 2;
            CheckSize(length);

            // clear for zero in 2 byte conversions case
            if (0 != length)
                data[length - 1] = 0;
            Copy(d, data);
            AdjustLength();
        }

        private void Initialise(uint[] d)
        {
            length = d.Length;
            data = (uint[]) d.Clone();
            AdjustLength();
        }

        /// <summary>
        /// Parses decimal digits left to right as value * 10 + digit, so "305" goes 3, 30, 305. At
        /// the first non-digit it keeps what was parsed so far and returns false, and an empty
        /// string gives zero. char.IsDigit also accepts other Unicode decimal digits, whose value
        /// comes from char.GetNumericValue.
        /// </summary>
        private bool Initialise(string s)
        {
            BigNumber tmp = new BigNumber();
            foreach (char character in s)
            {
                if (!char.IsDigit(character))
                {
                    Assign(tmp);
                    return false;
                }
                tmp *= (uint)10u;
                tmp += (uint) char.GetNumericValue(character);
            }
            Assign(tmp);
            return true;
        }


        /// <summary>
        /// Randomise the BigNumber
        /// </summary>
        public void Randomise(int nbits, RandomNumberGenerator rng)
        {
            // The bit count is rounded up to whole words, so 40 bits need 2 words. A count of zero
            // leaves the value zero without touching the generator.
            length = (nbits + 31) / 32;
            if (0 == length)
                return;
            CheckSize(length);
            // Random bytes fill every counted word: CheckSize has ensured room and Copy writes all
            // 4 * length bytes, so no old words survive.
            byte[] buffer = new byte[length * 4];
            rng.GetBytes(buffer);
            Copy(buffer, data);
            // mask is the bit at position nbits - 1 within the top word. Bits at and above it are
            // cleared and then it alone is set, so BitLength is exactly nbits. For nbits = 40,
            // mask is 0x80 and the top word ends between 0x80 and 0xFF.
            uint mask = (uint)1 << ((nbits - 1) & 31);
            data[length - 1] &= (mask - 1);
            data[length - 1] |= mask;
        }

        /// <summary>
        /// Randomise the BigNumber, providing a short default, if no provider is passed.
        /// </summary>
        public void Randomise(int nbits)
        {
            // A new system generator is created on each call, so a loop such as the primality test
            // makes one per round.
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                Randomise(nbits, rng);
        }

        #region Properties

        /// <summary>
        /// The data array containing the bits in the number.
        /// </summary>
        [CLSCompliant(false)]
        public uint[] Data { get { return data; } }

        /// <summary>
        /// The length of the array in uints.
        /// </summary>
        public int UInt32Length { get { return length; } }

        /// <summary>
        /// Actual uint length available
        /// </summary>
        private int Allocated { get { return data == null ? 0 : data.Length; } }

        /// <summary>
        /// Zero test.
        /// </summary>
        public bool IsZero {
            // Scans every counted word rather than testing length, so a value whose counted words
            // are all zero still reads as zero.
            get
            {
                for (int i = 0; i < length; i++)
                {
                    if (data[i] != 0)
                        return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Counts the bytes needed to hold the value: four for each lower word plus the significant
        /// bytes of the top word. For two words with data[1] = 0x1234 that is 4 + 2 = 6, and zero
        /// gives 0. ToByteArray(bool) uses this as the output size.
        /// </summary>
        public int ByteLength
        {
            get
            {
                int rc = UInt32Length;
                if (rc > 0)
                {
                    rc--;
                    uint val = data[rc];
                    rc *= 4;
                    while (0 != val)
                    {
                        rc++;
                        val >>= 8;
                    }
                }

                return rc;
            }
        }

        /// <summary>
        /// Get size in bits of BigNumber.
        /// </summary>
        public int BitLength
        {
            // Works like ByteLength but counts bits: 32 per lower word plus the position of the
            // highest set bit in the top word, so data[1] = 5 gives 32 + 3 = 35.
            get
            {
                int rc = UInt32Length;
                if (rc > 0)
                {
                    rc--;
                    uint val = data[rc];
                    rc *= 32;
                    while (0 != val)
                    {
                        rc++;
                        val >>= 1;
                    }
                }

                return rc;
            }
        }

        /// <summary>
        /// Get bit from BigNumber.
        /// </summary>
        /// <requires>0 &lt;= bitnum</requires>
        public byte Bit(int bitnum)
        {
            // Bits at or above BitLength read as 0, which also covers zero. Below that, bit n
            // lives in word n / 32 at position n % 32, so bit 37 is bit 5 of data[1].
            if (bitnum >= BitLength)
                return 0;
            else
            {
                int v = bitnum / 32;
                int bit = bitnum % 32;
                uint value = data[v];
                value >>= bit;
                return (byte)(value & 1);
            }
        }

        /// <summary>
        /// Determine whether a bit is set.
        /// </summary>
        /// <requires>0 &lt;= bitnum</requires>
        public bool IsBitSet(int bitnum)
        {
            return (0 != Bit(bitnum));
        }

        /// <summary>
        /// Set a bit in a BigNumber.
        /// </summary>
        /// <requires>0 &lt;= bitnum</requires>
        public void SetBit(int bitnum, byte val)
        {
            SetBit(bitnum, (0 != val));
        }

        /// <summary>
        /// Set a bit in a BigNumber.
        /// </summary>
        /// <requires>0 &lt;= bitnum</requires>
        public void SetBit(int bitnum, bool val)
        {
            // The mask picks the bit within a word and v is the word index, so bit 37 gives v = 1
            // and mask 1 << 5.
            uint mask = ((uint)1) << (bitnum & 31);

            int v = bitnum >> 5;
            if (val)
            {
                // Grows the array, keeping existing words and zero-filling new ones, so word v
                // exists before the bit is set.
                CheckSizeAndCopy(v + 1);
                for (; length <= v; length++)
                    data[length] = 0;
                data[v] |= mask;
            }
            else
            {
                // Words at or above length are not part of the value, so clearing a bit there
                // changes nothing and returns early.
                if (v >= length)
                    return;
                data[v] &= ~mask;
            }
            // Clearing the only set bit of the top word leaves that word zero, so the length is
            // trimmed again.
            AdjustLength();
        }
        #endregion

        #region Static Arithmetic

        /**
         * BigNumber squaring function: multiply a BigNumber by itself,
         * computing the cross products only once and then doubling them.
         */
        public static BigNumber Square(BigNumber a)
        {
            // Squares by splitting a^2 into twice the sum of the cross products a[i]*a[j] with j <
            // i, plus the square of each word. The copy ret becomes the 2n-word result buffer, and
            // workspace keeps the input words. For the single word 0xFFFFFFFF there are no cross
            // products and the diagonal gives [1, 0xFFFFFFFE].
            BigNumber ret = new BigNumber(a);
            if (0 == ret.length) return ret;
            // workspace needs 2n words of capacity because BNASM_SquareDiagonals later writes each
            // word's 64-bit square into positions 2v and 2v + 1 of the same array.
            BigNumber workspace = new BigNumber(0, 2 * ret.length);
            workspace.Assign(ret);

            // The assignment inside the call doubles ret.length first, then CheckSize makes room.
            // CheckSize may drop the old words, which is fine because the result is cleared next
            // and the input is kept in workspace.
            ret.CheckSize(ret.length *= 2);

            for (int i = 0; i < ret.length; i++)
                ret.data[i] = 0;
            // Row i adds a[i] times the lower words a[0..i-1] at offset i, so product a[i]*a[j]
            // lands at word i + j. BNASM_MultiplyAndAdd stores its final carry into word 2i rather
            // than adding it. Rows run in increasing i and no earlier row reaches word 2i, so
            // nothing is lost.
            for (int i = 1; i < workspace.length; i++)
                BNASM_MultiplyAndAdd(workspace.data[i], workspace.data, 0, ret.data, i, i);
            // Shifting the whole result left by one bit doubles the cross products.
            BNASM_BitShiftLeft(ret.data, 0, ret.length, 1);

            // Replaces workspace in place with the square of each word, a[v]^2 at words 2v and 2v
            // + 1.
            BNASM_SquareDiagonals(workspace.data, 0, workspace.length);

            // Counts all 2n words of the diagonal squares so the addition includes them.
            workspace.length = ret.length;

            // add the two together
            ret = ret + workspace;
            ret.AdjustLength();
            
            return ret;
        }

        /// <summary>
        /// Square, returning a new number.
        /// </summary>
        public BigNumber Square()
        {
            return Square(this);
        }

        /// <summary>
        /// compute a = a % p
        /// </summary>
        [CLSCompliant(false)]
        public static uint DivRem(BigNumber dividend, uint divisor, ref BigNumber quotient)
        {
            // Divides a copy of the dividend one word at a time from the top and returns the
            // remainder. A non-null quotient is replaced by the trimmed copy, not written into, so
            // the object it referred to is left as it was. ToString relies on this by passing the
            // same number as both dividend and quotient.
            BigNumber a = new BigNumber(dividend);
            uint rem = BNASM_Divide(a.data, 0, divisor, a.length);
            if(null != quotient )
            {
                a.AdjustLength();
                quotient = a;
            }
            return rem;
        }

        /// <summary>
        /// compute a = a % p
        /// </summary>
        /// <requires>b not zero</requires>
        public static BigNumber DivRem(BigNumber dividend, BigNumber divisor, ref BigNumber quotient)
        {
            // Works on a copy of the dividend, which becomes the remainder; the divisor is only
            // read. A non-null quotient has its existing object overwritten with the quotient
            // words. operator % passes null to get only the remainder.
            BigNumber rem = new BigNumber(dividend);
            BigNumber mod = divisor;
            if (0 == mod.length)
                throw new DivideByZeroException();

            // A dividend below the divisor is its own remainder with quotient zero, e.g. 5 divided
            // by 7 gives remainder 5.
            if (rem < mod)
            {
                if(null != quotient )
                    quotient.Assign(0u);
                return rem;     // a already less than n 
            }

            /* Special case for single-word modulus */
            if (1 == mod.length)
            {
                // Single-word divisors use plain word-by-word division: the quotient copy is
                // divided in place and the returned word becomes the remainder. Without a
                // quotient, the uint remainder operator gives the same result without storing
                // quotient words.
                if (null != quotient)
                {
                    quotient.Assign(rem);
                    rem.Assign(BNASM_Divide(quotient.data, 0, mod.data[0], rem.length));
                    quotient.AdjustLength();
                }
                else
                    rem.Assign(rem % mod.data[0]);
                return rem;
            }

            /*
             * Non-special case. Do a 64-bit division estimate at the
             * top end of each argument.
             */

            // normalise; we must ensure that mod->data[mod->length-1] has its
            // top bit set.
            BigNumber tmp = new BigNumber(mod);
            // Counts the leading zero bits of the divisor's top word, e.g. 8 for 0x00F00000.
            // Shifting both numbers by that amount sets the top bit, which keeps each
            // quotient-word estimate close to the true word. The common shift leaves the quotient
            // unchanged, and the remainder is shifted back at the end.
            int normShift = 0;
            {
                uint shiftWord = tmp.data[tmp.length - 1];
                while (0 == (shiftWord & 0x80000000))
                {
                    shiftWord <<= 1;
                    normShift++;
                }
            }

            if (0 != normShift)
            {
                /* Shift rem left by normShift. */
                rem <<= normShift;

                /* Shift mod_top left by normShift. */
                tmp <<= normShift;
            }

            // Set up copies of mod_top and mod_2ndtop so that we don't
            // have to make reference to mod. 
            uint mod_top = tmp.data[tmp.length - 1];
            Debug.Assert(0 != (mod_top & 0x80000000));

            // The second divisor word lets BNASM_BestQuotient refine each estimate; this path
            // always has at least two divisor words.
            uint mod_2ndtop = tmp.data[tmp.length - 2];

            // Repeatedly estimate the quotient and multiply-and-subtract. 
            int w_mod = tmp.length;
            // Compares rem's top tmp.length words with the divisor, word by word from the top,
            // stopping at the first difference.
            int w_rem = rem.length;
            int w_mod_base = w_mod-1;
            int w_rem_base = w_rem-1;
            
            while (w_mod_base > 0)
            {
                if (rem.data[w_rem_base] != tmp.data[w_mod_base])
                    break;
                w_mod_base--;
                w_rem_base--;
            }

            // If those top words are not below the divisor, a zero word is added above rem. That
            // keeps the highest window of tmp.length + 1 words below divisor * 2^32, so every
            // quotient word fits in 32 bits.
            if (rem.data[w_rem_base] >= tmp.data[w_mod_base])
            {
                rem.CheckSizeAndCopy(rem.length + 1);
                rem.data[rem.length++] = 0; 
            }

            // The quotient gets one word per window position, rem.length - tmp.length words; e.g.
            // a 3-word remainder and a 2-word divisor give 1 quotient word. CheckSize may drop old
            // quotient words, which is fine because each one is written in the loop below.
            w_rem_base = rem.length;
            w_mod_base = rem.length - tmp.length;

            if ( null != quotient )
            {
                quotient.CheckSize(w_mod_base);
                quotient.length = w_mod_base;
            }

            w_mod_base--;
            w_rem_base--;

            // Each pass takes the window of tmp.length + 1 words topped by rem.data[w_rem_base],
            // working from the top down. It estimates one quotient word from the window's three
            // highest words and subtracts that multiple of the divisor from the window.
            while (w_mod_base >= 0)
            {
                bool retry;
                
                // The third word is read only when w_rem_base is at least 2; otherwise 0 is
                // passed.
                uint rem_hi = w_rem_base >= 2 ? rem.data[w_rem_base - 2] : 0 ;
                uint q = BNASM_BestQuotient(rem.data[w_rem_base], rem.data[w_rem_base - 1],
                                            rem_hi, mod_top, mod_2ndtop);
                retry = BNASM_MultiplyAndSubtract(q, tmp.data, 0, rem.data, w_mod_base, tmp.length);

                // A borrow means q was one too large. q is lowered and one copy of the divisor is
                // added back, and the window's top word is set to zero because the add-back's
                // carry cancels the borrow.
                if (retry)
                {
                    q--;
                    BNASM_Add(rem.data, w_mod_base, tmp.data, 0, tmp.length);
                    rem.data[w_rem_base] = 0;
                }
                // Quotient words are filled at the window's base, from the most significant down.
                if (null != quotient)
                    quotient.data[w_mod_base] = q;

                w_mod_base--;
                w_rem_base--;
            }

            // Undoes the normalising shift; the remainder is below the shifted divisor, so it ends
            // below the original divisor.
            rem >>= normShift;
            rem.AdjustLength();

            if (null != quotient)
                quotient.AdjustLength();

            return rem;
        }

        /// <summary>
        /// compute a^p % mod. 
        /// </summary>
        public static BigNumber PowerModuloN(BigNumber b, BigNumber pow, BigNumber n)
        {
            // Binary exponentiation from the lowest exponent bit up. baseNum holds b^(2^k) mod n
            // for bit k, and each set bit multiplies it into the result, reducing after every
            // product so operands stay below n. For pow = 5 (binary 101) the result takes b, then
            // b * b^4 = b^5, and the loop stops when j reaches 8.
            BigNumber resultNum = new BigNumber(1u);           /* starts at 1 */
            BigNumber baseNum = (BigNumber)b.Clone();          /* starts at b */

            // Reduce the base first
            baseNum %= n;

            // A zero exponent gives 1 without reducing by n.
            if (pow == 0)
                return resultNum;

            for (int i = 0; i < pow.length; i++)
            {
                uint j = 1;
                // j walks the 32 bit positions of word i. After bit 31 it shifts to 0, ending the
                // word after a final squaring so baseNum is ready for bit 0 of the next word.
                while (j != 0)
                {
                    if (0 != (pow.data[i] & j))
                    {
                        resultNum *= baseNum;
                        resultNum %= n;
                    }
                    j <<= 1;

                    // Stop once no higher bits of the exponent remain
                    if (i == pow.length - 1 && (j > pow.data[i] || 0 == j))
                        break;

                    // Square the base for the next bit
                    baseNum = Square(baseNum);
                    baseNum %= n;
                }
            }

            return resultNum;
        }

        /// <summary>
        /// Compute self ^ exp % n.
        /// </summary>
        public BigNumber PowerModuloN(BigNumber pow, BigNumber n)
        {
            return PowerModuloN(this, pow, n);
        }

        /**
         * Invert a number modulo the modulus using the extended Euclidean
         * algorithm. Returns true and the inverse in b if it exists; otherwise
         * returns false and the common factor in b.
         */
        public static bool Invert(BigNumber n, BigNumber modulus, ref BigNumber b)
        {
            // Runs the extended Euclidean algorithm on unsigned values only. bigB and bigC are
            // remainders and bigD and bigM their coefficients, kept so that bigB is congruent to
            // bigD * n and bigC to -bigM * n modulo the modulus. That sign pattern lets every
            // coefficient stay non-negative. Reaching bigC = 1 gives the inverse modulus - bigM,
            // and reaching bigB = 1 gives bigD.
            BigNumber bigA = new BigNumber(n);
            bigA %= modulus;

            BigNumber bigC = modulus;
            BigNumber bigM = (BigNumber)(byte)0;

            BigNumber bigB = bigA;
            BigNumber bigD = (BigNumber)(byte)1;
            BigNumber Tmp = new BigNumber();

            // Zero has no inverse; the modulus is returned as the common factor of 0 and the
            // modulus.
            if (0 == bigB) // no inverse of zero
            {
                bigA = modulus;
                b = bigA;
                return false;
            }
            if (1 == bigB)// trivial case... return one
            {
                bigA = (BigNumber)(byte)1;
                b = bigA;
                return true;
            }

            // Example with n = 3 and modulus 7: bigC = 7 mod 3 = 1 with quotient 2, bigM = 0 + 2 *
            // 1 = 2, and bigC = 1 gives 7 - 2 = 5. Check: 3 * 5 = 15, which is 1 mod 7.
            do
            {
                // MOD reduction on both sides.
                bigC = DivRem(bigC, bigB, ref Tmp);

                // Did the loop terminate early?
                if (0 == bigC)
                {
                    // bigC divided evenly, so bigB is the greatest common divisor of n and the
                    // modulus. It is above 1 here, so no inverse exists.
                    bigA = bigB;   // no inverse, return the common factor
                    b = bigA;
                    return false;
                }

                // Fix all the in respect to the quotient
                Tmp *= bigD;
                bigM += Tmp;

                // Goal achieved?
                if (1 == bigC)
                {
                    bigA = modulus;
                    bigA -= bigM;
                    b = bigA;
                    return true;
                }

                // Now bigB is reduced by bigC, and Tmp receives the new quotient.
                bigB = DivRem(bigB, bigC, ref Tmp);

                // Did the reduction step finish without an inverse?
                if (0 == bigB)
                {
                    // bigB divided evenly, so bigC is the common divisor, and it is above 1 here.
                    bigA = bigC;   // return, remainder is the only matter
                    b = bigA;
                    return false;
                }


                // Otherwise loopty-do
                Tmp *= bigM;
                bigD += Tmp;
            }
            while (1 != bigB);   // Trivial termination at 1
            // The loop ended with bigB = 1, so bigD * n is congruent to 1.
            bigA = bigD;
            b = bigA;
            return true;
        }

        /// <summary>
        /// Invert a (possibly) numberusing modulo arithmetic.
        /// </summary>
        public bool Invert(BigNumber modexp, ref BigNumber inv)
        {
            return (Invert(this, modexp, ref inv));
        }

        /// <summary>
        /// Highest common factor (Euclid).
        /// </summary>
        public static BigNumber HCF(BigNumber _n1, BigNumber _n2)
        {
            BigNumber _tmp = _n2;
            BigNumber _result = (BigNumber)_n1.Clone();

            if (_tmp.IsZero)
                return _result;
            if (_result.IsZero)
                return (BigNumber)_tmp.Clone();

            // Alternates remainders between _result, built from the first argument, and _t2, built
            // from the second, until one becomes zero; the other is then the common factor.
            // HCF(12, 18): _t2 = 18 mod 12 = 6, then _result = 12 mod 6 = 0, so 6 is returned.
            BigNumber _t2 = (BigNumber)_tmp.Clone();
            do
            {
                _t2 %= _result;
                if (_t2.IsZero)
                    return _result;
                _result %= _t2;
            }
            while (!_result.IsZero);
            _result = _t2;
            return _result;
        }

        /// <summary>
        /// Instance method for HCF (Euclid).
        /// </summary>
        public BigNumber HCF(BigNumber b2)
        {
            return (HCF(this, b2));
        }

        /// <summary>
        /// Rabin Miller Algorithm.
        /// </summary>
        /// <param name="nrounds">Number of random witnesses to try.</param>
        public bool RabinMillerPseudoPrime(int nrounds)
        {
            // Numbers below 256 are decided exactly by lookup. Larger ones are rejected if even or
            // divisible by a small prime, then go through nrounds random-base rounds. A true
            // result means no round found a witness.
            int i;

            // Early, we use division to pre-test the candidate prime against a series of smal primes, and
            // fail early if any divisions leaves no remainder.

            int nSmallPrimes = SmallPrime.Length;

            // Below 256 the answer is exact: 2 is prime, 0 and 1 are not, and an odd number is
            // prime only when SmallPrime, which lists every odd prime below 256, contains it.
            if (this < 256)
            {
                if (this <= 2)
                    return (this == 2);      // p==2 trivially

                for (i = 0; i < nSmallPrimes; i++)
                {
                    if (this == (uint)SmallPrime[i]) // p is one
                        return true;
                }
                return false;
            }
            else
            {
                // From 256 up an even number is composite; the low bit of data[0] gives the
                // parity.
                if (0 == (data[0] & 1))   // shortcut even test
                    return false;
            }
            // Trial division by each small prime rejects many composites before any
            // exponentiation; no listed prime can equal the candidate, since the candidate is at
            // least 256.
            for (i = 0; i < nSmallPrimes; i++)
                if (this % (uint)SmallPrime[i] == 0)
                    return false;

            /*
             * Run the Rabin-Miller test the given number of times. 
             */
            BigNumber minusOne = new BigNumber(this);
            minusOne--; // don't need to clone as we are copy constructing.
            // Writes n - 1 as q * 2^m with q odd: minusOne ends as q and m counts the halvings,
            // e.g. n = 257 gives q = 1 and m = 8.
            int m = 0;
            while (0 == (minusOne.data[0] & 1))
            {
                minusOne >>= 1;
                m++;
            }

            // check one random number at a time
            BigNumber iterBigNum = new BigNumber();
            while (nrounds-- != 0)
            {
                // The base has the same bit length as the candidate, with its top bit set, so it
                // can exceed the candidate; PowerModuloN reduces it first.
                iterBigNum.Randomise(BitLength);

                /*
                 * Compute z^q modulo p.
                 */
                iterBigNum = iterBigNum.PowerModuloN(minusOne, this);

                /*
                 * If z^q != 1 modulo p, then try the algorithm for
                 * each j from 0 to m-1.
                 */
                if (!(iterBigNum == 1))
                {
                    // Comparing z + 1 with the candidate tests z = n - 1 without computing n - 1
                    // again; the decrement restores z when the test fails.
                    iterBigNum++;
                    if (!(iterBigNum == this))
                    {
                        iterBigNum--;
                        /*
                         * Now compute z^(r * 2^j) modulo p for r=q.
                         */
                        for (i = 1; i < m; i++)
                        {
                            // Each squaring moves from z^(q * 2^(i-1)) to z^(q * 2^i), so the last
                            // pass reaches z^((n - 1) / 2).
                            iterBigNum = iterBigNum.Square();
                            iterBigNum %= this;
                            // Reaching 1 without passing n - 1 shows a square root of 1 other than
                            // 1 and n - 1, which proves the candidate composite.
                            if (iterBigNum == 1)
                                return false; /* found a repeated square root */
                            else
                            {
                                iterBigNum++;
                                if (iterBigNum == this)
                                    break;
                                iterBigNum--;
                            }
                        }

                        /*
                         * If we didn't reach n-1 at the last stage, then we
                         * conclude that it's not prime.
                         */
                        if (i == m)
                            return false; /* it's definitely composite */
                    }
                }
            }

            /*
             * No witness found, so this probably is prime.
             */
            return true;
        }

        /// <summary>
        /// Convert a BigNumber to a byte array.
        /// </summary>
        /// <param name="msbFirst">Convert so that MSB is leading element in array.</param>
        public byte[] ToByteArray(int len, bool msbFirst)
        {
            // Copies the array words into exactly len bytes, little-endian, stopping when len
            // bytes are filled, so a short len keeps only the low-order bytes. With msbFirst the
            // array is reversed so the most significant byte comes first. For new
            // BigNumber(0x0102u) and len 4 that gives 02 01 00 00, or 00 00 01 02 when reversed.
            byte[] rc = new byte[len];

            if (data != null)
                Copy(data, rc);
            for (int i = length * 4; i < len; i++)
                rc[i] = 0;
            if (msbFirst)
                Array.Reverse(rc);
            return rc;
        }

        /// <summary>
        /// Convert a BigNumber to a byte array.
        /// </summary>
        /// <param name="msbFirst">Convert so that MSB is leading element in array.</param>
        public byte[] ToByteArray(bool msbFirst)
        {
            // ByteLength gives the shortest array with no leading zero bytes, which is empty for
            // zero.
            return ToByteArray(ByteLength, msbFirst);
        }

        /// <summary>
        /// Convert a BigNumber to a byte array, LSB first.
        /// </summary>
        public byte[] ToByteArray()
        {
            return ToByteArray(false);
        }

        #endregion Static Arithmetic

        #region private Methods

        /// <summary>
        /// Assure space for some certain large number.
        /// </summary>
        private void CheckSize(int size)
        {
            // Grows to size + BN_DELTA_LENGTH words without keeping the old contents, so callers
            // use it only before overwriting every counted word. An array that is already large
            // enough is left as it is, including any words beyond length.
            if (Allocated < size)
            {
                size += BN_DELTA_LENGTH;
                data = new uint[size];
            }
        }

        /// <summary>
        /// Assure space for some certain large number.
        /// </summary>
        private void CheckSizeAndCopy(int size)
        {
            // Same growth, but copies the first length words; the new array's remaining words
            // start at zero. An array that is already big enough keeps whatever lies above length.
            if (Allocated < size)
            {
                size += BN_DELTA_LENGTH;
                uint[] tmp = new uint[size]; // Automatically clear
                if (data != null)
                    Array.Copy(data, 0, tmp, 0, length);
                data = tmp;
            }
        }

        /// <summary>
        /// Discard any leading zeroes in a biggie.
        /// </summary>
        private void AdjustLength()
        {
            // Drops zero words from the top so that length counts only significant words; an
            // all-zero value ends at length 0.
            while (length > 0 && data[length - 1] == 0)
                length--;
        }


        /// <summary>
        /// Compares len words of each array from the most significant down and returns the sign of
        /// the first difference. The long difference of two words can reach plus or minus 2^32 - 1,
        /// so it is clamped to the int range to keep its sign. For example, 5 against 3 gives 2,
        /// and 0 against 0xFFFFFFFF gives int.MinValue.
        /// </summary>
        private static int CompareStrings(uint[] a, int startA, uint[] b, int startB, int len)
        {
            for (int i = len - 1; i >= 0; i--)
                if (a[i + startA] != b[i + startB])
                {
                    long rc = (long)a[i+startA] - (long)b[i+startB];
                    if ( rc > int.MaxValue ) return int.MaxValue;
                    if ( rc < int.MinValue ) return int.MinValue;
                    return (int)rc;
                }
            return 0;
        }
        #endregion

        #region Arithmetic and Conversions

        /// <summary>
        /// Create a copy of a big number.
        /// </summary>
        public object Clone()
        {
            // Makes the same copy as the copy constructor, returned as object for ICloneable.
            BigNumber that = new BigNumber();
            if (data != null)
                that.data = (uint[])data.Clone();
            else
               that.data = null;
            that.length = length;
            return that;
        }

        /// <summary>
        /// Assign from any existing BigNumber.
        /// </summary>
        public void Assign(BigNumber that)
        {
            // Copies that value into this object's own array, reusing the array when it is big
            // enough. CheckSize may drop old words since all counted words are overwritten.
            CheckSize(that.length);
            length = that.length;
            if (length > 0)
                Array.Copy(that.data, 0, data, 0, that.length);
        }

        /// <summary>
        /// Assign from uint.
        /// </summary>
        [CLSCompliant(false)]
        public void Assign(uint that)
        {
            // The word is stored even for zero, but length 0 marks zero.
            CheckSize(1);
            length = (0 == that) ? 0 : 1;
            data[0] = that;
        }

        /// <summary>
        /// Right shift a big number.
        /// </summary>
        public static BigNumber operator >>(BigNumber a, int shift)
        {
            // Shifts in two stages. BNASM_BitShiftRight moves bits by shift % 32 within the words,
            // then BNASM_LongShiftRight drops shift / 32 whole words. For a two-word value and
            // shift 40, that is 8 bits and then one word, leaving length 1 before trimming.
            BigNumber rc = new BigNumber(a);
            if (0 == rc.length || 0 == shift)
                return rc;            /* Zero */

            BNASM_BitShiftRight(rc.data, 0, rc.length, shift);

            shift >>= 5; // div by 32 - whole no of elements to move
            if (0 != shift)
                BNASM_LongShiftRight(rc.data, 0, rc.length, shift);

            rc.length = (shift >= rc.length) ? 0 : rc.length - shift;
            rc.AdjustLength();
            return rc;
        }

        /// <summary>
        /// Left shift a big number.
        /// </summary>
        public static BigNumber operator <<(BigNumber a, int shift)
        {
            BigNumber rc = new BigNumber(a);
            if (0 == rc.length || 0 == shift)
                return rc;              /* Zero */

            // Reserves room for the extra words, shift / 32 rounded up; e.g. a 1-word value
            // shifted by 33 needs 3 words.
            rc.CheckSizeAndCopy(rc.length + ((shift + 31) >> 5));

            // A shift that is not a whole number of words pushes bits out of the top word, so a
            // zero word is added to catch them.
            if (0 != (shift & 31))
                rc.data[rc.length++] = 0;                   /* reserve a high bit */

            // Example, 0x80000001 shifted by 33: the bit stage gives [2, 1] and the word stage [0,
            // 2, 1], which is 0x80000001 * 2^33.
            BNASM_BitShiftLeft(rc.data, 0, rc.length, shift);

            // Divide the shift by 32 AGAIN to shift the elements 
            shift >>= 5;
            Debug.Assert(shift >= 0);
            if (0 != shift) 
                BNASM_LongShiftLeft(rc.data, 0, rc.length, shift);

            rc.length += shift;
            rc.AdjustLength();
            return rc;
        }

        /// <summary>
        /// Add two big numbers.
        /// </summary>
        public static BigNumber operator +(BigNumber a, BigNumber b)
        {
            // Adds b's words into a copy of a, then carries past b's length.
            BigNumber rc = new BigNumber(a);

            BigNumber that = (BigNumber)b;
            if (that.length == 0)
                return rc;

            /* If we are shorter than the addend, we must expand so we don't overflow */
            rc.CheckSizeAndCopy(that.length + 1);
            // Words between a's length and b's are set to zero explicitly because CheckSizeAndCopy
            // leaves an already-large array's spare words as they were.
            if (rc.length < that.length)
            {
                for (int i = 0; i < that.length - rc.length; i++)
                    rc.data[i + rc.length] = 0;
                rc.length = that.length;
            }

            // A carry out of b's last word runs through a's higher words: each 0xFFFFFFFF becomes
            // 0, and then the first smaller word is incremented. When all of them were 0xFFFFFFFF,
            // a new top word 1 is added instead. [0xFFFFFFFF, 0xFFFFFFFF] + [1] gives [0, 0, 1].
            if (BNASM_Add(rc.data, 0, that.data, 0, that.length))
            {
                // propagate until we can stuff the carry in a single slot
                int i = that.length;

                while (i < rc.length && 0xffffffffu == rc.data[i])
                    rc.data[i++] = 0;

                if (i == rc.length)
                {
                    /* At the end of the array, thus we must expand. */
                    rc.CheckSizeAndCopy(rc.length + 1);
                    rc.length++;
                    rc.data[i] = 1;
                }
                else
                    rc.data[i]++;
            }
            return rc;
        }

        /// <summary>
        /// Add two big numbers.
        /// </summary>
        [CLSCompliant(false)]
        public static BigNumber operator +(BigNumber a, uint b)
        {
            BigNumber rc = new BigNumber(a);

            uint that = b;
            if (that == 0)
                return rc;

            // Zero plus b is simply b, which also avoids writing to a missing array.
            if (rc.length == 0)
            {
                rc = new BigNumber(that);
                return rc;
            }

            // Same carry propagation as the big-number sum, starting above word 0.
            if (BNASM_AddScalar(ref rc.data[0], that))
            {
                /* propagate until we can stuff the carry in a single slot */
                int i = 1;

                while (i < rc.length && 0xffffffffu == rc.data[i])
                    rc.data[i++] = 0;

                if (i == rc.length)
                {
                    /* At the end of the array, thus we must expand. */
                    rc.CheckSizeAndCopy(rc.length + 1);
                    rc.length++;
                    rc.data[i] = 1;
                }
                else
                    rc.data[i]++;
            }
            return rc;
        }

        [CLSCompliant(false)]
        public static BigNumber operator +(uint a, BigNumber b)
        {
            return b + a;
        }

        /// <summary>
        /// Returns a new object; in C#, x++ on this type rebinds x to it and leaves the original
        /// object unchanged.
        /// </summary>
        public static BigNumber operator ++(BigNumber a)
        {
            return a + 1u;
        }

        /// Subtract two big numbers.
        /// <requires>Second operand may not subtract to less than zero</requires>
        public static BigNumber operator -(BigNumber a, BigNumber b)
        {
            // Subtracts b's words from a copy of a. The a < b check comes first, which guarantees
            // that a borrow out of b's words finds a nonzero higher word in a, so the propagation
            // loop stops inside the value.
            BigNumber that = b;
            BigNumber rc = new BigNumber(a);

            if (that.length == 0)
                return rc;
            if (rc < that)
                throw new OverflowException("Result would be negative");

            /* propagate until we can stuff the borrow in a single slot */
            if (BNASM_Subtract(rc.data, 0, that.data, 0, that.length))
            {
                // Zero words turn into 0xFFFFFFFF until a nonzero word absorbs the borrow: [0, 1]
                // - [1] gives [0xFFFFFFFF, 0], trimmed to one word.
                int i = that.length;
                while (0 == rc.data[i])
                    rc.data[i++] = 0xffffffff;
                rc.data[i]--;
            }

            rc.AdjustLength();

            return rc;
        }

        /// <summary>
        /// Subtract a simple type.
        /// </summary>
        /// <requires>Second operand may not subtract to less than zero</requires>
        [CLSCompliant(false)]
        public static BigNumber operator -(BigNumber a, uint x)
        {
            BigNumber rc = new BigNumber(a);

            if (x == 0)
                return rc;

            // With a trimmed value, the result goes negative only when the value is zero or a
            // single word smaller than x; with two or more words, the nonzero top word absorbs any
            // borrow.
            if (rc.length == 0 || rc.length == 1 && rc.data[0] < x)
                throw new OverflowException("Result would be negative");

            if (BNASM_SubtractScalar(ref rc.data[0], x))
            {
                /* propagate until we can stuff the borrow in a single slot */
                int i = 1;
                while (rc.data[i] == 0)
                    rc.data[i++] = 0xffffffff;
                rc.data[i]--;
            }
            rc.AdjustLength();

            return rc;
        }

        /// <summary>
        /// Like ++, returns a new object, here one less; decrementing zero throws OverflowException
        /// from the subtraction.
        /// </summary>
        public static BigNumber operator --(BigNumber a)
        {
            return a - 1u;
        }

        /// Multiplication of two big numbers.
        public static BigNumber operator *(BigNumber a, BigNumber b)
        {
            BigNumber that = b;
            BigNumber rc = new BigNumber(a);

            // A zero factor makes the product zero; setting length 0 is enough, and the words need
            // not be cleared.
            if (that.length == 0)
                rc.length = 0;       /* zero */
            if (rc.length == 0)
                return rc;

            /* Special case: both operands share the same data, so square */
            if (rc.data == that.data)
            {
                rc = Square(rc);
                return rc;
            }

            /* Basically, we need to shift by whole words first, so we set the low words to zero */
            rc.CheckSizeAndCopy(rc.length + that.length);     // no auto-clear

            // a's words are moved up by b's length and the low words cleared. Row i then reads
            // a[i] from word i + b.length, adds a[i] * b at word i, and stores its carry into word
            // i + b.length, the slot just read. Words above it still hold the unread a words. For
            // a = 2 and b = 3 the array goes from [0, 2] to [6, 0].
            for (int i = rc.length - 1; i >= 0; i--)
                rc.data[i + that.length] = rc.data[i];
            for (int i = 0; i < that.length; i++)
                rc.data[i] = 0;

            for (int i = 0; i < rc.length; i++)
                BNASM_MultiplyAndAdd(rc.data[i + that.length], that.data, 0, rc.data, i, that.length);

            rc.length += that.length;
            rc.AdjustLength();

                return rc;
        }

        /// <summary>
        /// Multiplication of big number and uint.
        /// </summary>
        [CLSCompliant(false)]
        public static BigNumber operator *(BigNumber a, uint b)
        {
            uint multiple = b;
            BigNumber rc = new BigNumber(a);

            // Multiplying by 0 or 1 needs no arithmetic.
            if (rc.length == 0 || multiple == 1)
                return rc;

            if (multiple == 0)
            {
                rc.length = 0;
                return rc;
            }

            /* We need a zero-padded buffer, since multiply can carry into one more word */
            rc.CheckSizeAndCopy(rc.length + 1);

            /* Ensure zero padding to transfer the carry into */
            rc.data[rc.length++] = 0;

            // BNASM_Multiply drops its last carry, so the zero top word added above receives the
            // final high part instead. With that word zero, its own step cannot carry further.
            BNASM_Multiply(rc.data, 0, multiple, rc.length);
            rc.AdjustLength();
            return rc;
        }

        [CLSCompliant(false)]
        public static BigNumber operator *(uint a, BigNumber b)
        {
            return b * a;
        }

        /// Division of two big number.
        public static BigNumber operator /(BigNumber a, BigNumber b)
        {
            // DivRem writes the quotient into rc, and the remainder is discarded.
            BigNumber rc = new BigNumber();
            DivRem(a, b, ref rc);
            return rc;
        }

        /// Division by a simple unit integer.
        [CLSCompliant(false)]
        public static BigNumber operator /(BigNumber a, uint x)
        {
            BigNumber rc = new BigNumber(a);

            if (x == 0)
                throw new DivideByZeroException();

            if (rc.length == 0)
                return rc;

            // The copy is divided in place and the remainder ignored.
            BNASM_Divide(rc.data, 0, x, rc.length);

            rc.AdjustLength();
            return rc;
        }

        /// Mod with a simple unit integer.
        [CLSCompliant(false)]
        public static uint operator %(BigNumber a, uint x)
        {
            BigNumber rc = new BigNumber(a);
            if (x == 0)
                throw new DivideByZeroException();

            if (rc.length == 0)
                return 0;

            // Runs the same top-down division as BNASM_Divide but keeps only the remainder.
            return BNASM_Remainder(rc.data, 0, x, rc.length);
        }

        /// Mod.
        public static BigNumber operator %(BigNumber a, BigNumber b)
        {
            // A null quotient tells DivRem to skip building the quotient.
            BigNumber dummy = null;
            return DivRem(a, b, ref dummy);
        }

        /// <summary>
        /// Explicit conversions from BigNumber to primitive types.
        /// </summary>
        public static explicit operator byte(BigNumber a)
        {
            // Each narrowing conversion goes through ToUInt64, which throws OverflowException for
            // values over two words. A value that fits in 64 bits is then cast to the target type.
            return a.ToByte(null);
        }

        public static explicit operator short(BigNumber a)
        {
            return a.ToInt16(null);
        }

        public static explicit operator int(BigNumber a)
        {
            return a.ToInt32(null);
        }

        public static explicit operator long(BigNumber a)
        {
            return a.ToInt64(null);
        }

        [CLSCompliant(false)]
        public static explicit operator sbyte(BigNumber a)
        {
            return a.ToSByte(null);
        }

        [CLSCompliant(false)]
        public static explicit operator ushort(BigNumber a)
        {
            return a.ToUInt16(null);
        }

        [CLSCompliant(false)]
        public static explicit operator uint(BigNumber a)
        {
            return a.ToUInt32(null);
        }

        [CLSCompliant(false)]
        public static explicit operator ulong(BigNumber a)
        {
            return a.ToUInt64(null);
        }



        /// <summary>
        /// Implicit conversions to BigNumber from primitive types.
        /// </summary>
        public static implicit operator BigNumber(byte a)
        {
            return new BigNumber((uint)a);
        }

        [CLSCompliant(false)]
        public static implicit operator BigNumber(ushort a)
        {
            return new BigNumber((uint)a);
        }

        [CLSCompliant(false)]
        public static implicit operator BigNumber(ulong a)
        {
            // The 64-bit value is split into low and high words, and the uint[] constructor trims
            // a zero high word, so 0x100000005 gives [5, 1] and 7 gives [7].
            uint[] data = new uint[2];
            data[0] = (uint)a;
            data[1] = (uint)(a >> 32);
            return new BigNumber(data);
        }

        /// <summary>
        /// Explicit conversions to BigNumber from primitive types.
        /// </summary>
        [CLSCompliant(false)]
        public static explicit operator BigNumber(sbyte a)
        {
            // Negative values have no BigNumber form and throw OverflowException.
            if (a < 0) throw new OverflowException();
            return new BigNumber((uint)a);
        }

        public static explicit operator BigNumber(short a)
        {
            if (a < 0) throw new OverflowException();
            return new BigNumber((uint)a);
        }

        public static explicit operator BigNumber(int a)
        {
            if (a < 0) throw new OverflowException();
            return new BigNumber((uint)a);
        }

        public static explicit operator BigNumber(long a)
        {
            if (a < 0) throw new OverflowException();

            ulong A = (ulong)a;
            uint[] data = new uint[2];
            data[0] = (uint)A;
            data[1] = (uint)(A >> 32);
            return new BigNumber(data);
        }

        /// <summary>
        /// Comparison operators.
        /// </summary>
        public static bool operator ==(BigNumber a, BigNumber b)
        {
            // Each comparison operator goes through Compare. The forms with the primitive on the
            // left swap the arguments and flip the test, so 5 < b becomes Compare(b, 5) > 0.
            return (0 == Compare(a, b));
        }

        [CLSCompliant(false)]
        public static bool operator ==(BigNumber a, ulong b)
        {
            return (0 == Compare(a, b));
        }

        [CLSCompliant(false)]
        public static bool operator ==(ulong a, BigNumber b)
        {
            return (0 == Compare(b, a));
        }

        [CLSCompliant(false)]
        public static bool operator ==(BigNumber a, uint b)
        {
            return (0 == Compare(a, b));
        }

        [CLSCompliant(false)]
        public static bool operator ==(uint a, BigNumber b)
        {
            return (0 == Compare(b, a));
        }

        public static bool operator ==(BigNumber a, long b)
        {
            return (0 == Compare(a, b));
        }

        public static bool operator ==(long a, BigNumber b)
        {
            return (0 == Compare(b, a));
        }

        public static bool operator ==(BigNumber a, int b)
        {
            return (0 == Compare(a, b));
        }

        public static bool operator ==(int a, BigNumber b)
        {
            return (0 == Compare(b, a));
        }

        public static bool operator !=(BigNumber a, BigNumber b)
        {
            return (0 != Compare(a, b));
        }

        [CLSCompliant(false)]
        public static bool operator !=(BigNumber a, ulong b)
        {
            return (0 != Compare(a, b));
        }

        [CLSCompliant(false)]
        public static bool operator !=(ulong a, BigNumber b)
        {
            return (0 != Compare(b, a));
        }

        public static bool operator !=(BigNumber a, long b)
        {
            return (0 != Compare(a, b));
        }

        public static bool operator !=(long a, BigNumber b)
        {
            return (0 != Compare(b, a));
        }

        [CLSCompliant(false)]
        public static bool operator !=(BigNumber a, uint b)
        {
            return (0 != Compare(a, b));
        }

        [CLSCompliant(false)]
        public static bool operator !=(uint a, BigNumber b)
        {
            return (0 != Compare(b, a));
        }

        public static bool operator !=(BigNumber a, int b)
        {
            return (0 != Compare(a, b));
        }

        public static bool operator !=(int a, BigNumber b)
        {
            return (0 != Compare(b, a));
        }

        public static bool operator <(BigNumber a, BigNumber b)
        {
            return (Compare(a, b) < 0);
        }

        [CLSCompliant(false)]
        public static bool operator <(BigNumber a, ulong b)
        {
            return (Compare(a, b) < 0);
        }

        [CLSCompliant(false)]
        public static bool operator <(ulong a, BigNumber b)
        {
            return (Compare(b, a) > 0);
        }

        public static bool operator <(BigNumber a, long b)
        {
            return (Compare(a, b) < 0);
        }

        public static bool operator <(long a, BigNumber b)
        {
            return (Compare(b, a) > 0);
        }

        [CLSCompliant(false)]
        public static bool operator <(BigNumber a, uint b)
        {
            return (Compare(a, b) < 0);
        }

        [CLSCompliant(false)]
        public static bool operator <(uint a, BigNumber b)
        {
            return (Compare(b, a) > 0);
        }

        public static bool operator <(BigNumber a, int b)
        {
            return (Compare(a, b) < 0);
        }

        public static bool operator <(int a, BigNumber b)
        {
            return (Compare(b, a) > 0);
        }

        public static bool operator >(BigNumber a, BigNumber b)
        {
            return (Compare(a, b) > 0);
        }

        [CLSCompliant(false)]
        public static bool operator >(BigNumber a, ulong b)
        {
            return (Compare(a, b) > 0);
        }

        [CLSCompliant(false)]
        public static bool operator >(ulong a, BigNumber b)
        {
            return (Compare(b, a) < 0);
        }

        public static bool operator >(BigNumber a, long b)
        {
            return (Compare(a, b) > 0);
        }

        public static bool operator >(long a, BigNumber b)
        {
            return (Compare(b, a) < 0);
        }

        [CLSCompliant(false)]
        public static bool operator >(BigNumber a, uint b)
        {
            return (Compare(a, b) > 0);
        }

        [CLSCompliant(false)]
        public static bool operator >(uint a, BigNumber b)
        {
            return (Compare(b, a) < 0);
        }

        public static bool operator >(BigNumber a, int b)
        {
            return (Compare(a, b) > 0);
        }

        public static bool operator >(int a, BigNumber b)
        {
            return (Compare(b, a) < 0);
        }

        public static bool operator <=(BigNumber a, BigNumber b)
        {
            return (Compare(a, b) <= 0);
        }

        [CLSCompliant(false)]
        public static bool operator <=(BigNumber a, ulong b)
        {
            return (Compare(a, b) <= 0);
        }

        [CLSCompliant(false)]
        public static bool operator <=(ulong a, BigNumber b)
        {
            return (Compare(b, a) >= 0);
        }

        public static bool operator <=(BigNumber a, long b)
        {
            return (Compare(a, b) <= 0);
        }

        public static bool operator <=(long a, BigNumber b)
        {
            return (Compare(b, a) >= 0);
        }

        [CLSCompliant(false)]
        public static bool operator <=(BigNumber a, uint b)
        {
            return (Compare(a, b) <= 0);
        }

        [CLSCompliant(false)]
        public static bool operator <=(uint a, BigNumber b)
        {
            return (Compare(b, a) >= 0);
        }

        public static bool operator <=(BigNumber a, int b)
        {
            return (Compare(a, b) <= 0);
        }

        public static bool operator <=(int a, BigNumber b)
        {
            return (Compare(b, a) >= 0);
        }

        public static bool operator >=(BigNumber a, BigNumber b)
        {
            return (Compare(a, b) >= 0);
        }

        [CLSCompliant(false)]
        public static bool operator >=(BigNumber a, ulong b)
        {
            return (Compare(a, b) >= 0);
        }

        [CLSCompliant(false)]
        public static bool operator >=(ulong a, BigNumber b)
        {
            return (Compare(b, a) <= 0);
        }

        public static bool operator >=(BigNumber a, long b)
        {
            return (Compare(a, b) >= 0);
        }

        public static bool operator >=(long a, BigNumber b)
        {
            return (Compare(b, a) <= 0);
        }

        [CLSCompliant(false)]
        public static bool operator >=(BigNumber a, uint b)
        {
            return (Compare(a, b) >= 0);
        }

        [CLSCompliant(false)]
        public static bool operator >=(uint a, BigNumber b)
        {
            return (Compare(b, a) <= 0);
        }

        public static bool operator >=(BigNumber a, int b)
        {
            return (Compare(a, b) >= 0);
        }

        public static bool operator >=(int a, BigNumber b)
        {
            return (Compare(b, a) <= 0);
        }

        /// <summary>
        /// Comparison functions and inherited methods from IComparable.
        /// </summary>
        public int CompareTo(object obj)
        {
            // Compares against any object through the object overload, so a BigNumber can be
            // sorted among BigNumbers or integers. An object that is neither a BigNumber nor
            // IConvertible throws ArgumentException.
            return Compare(this, obj);
        }

        /// <summary>
        /// Static comparison function for any object passed in that 
        /// is either a big or converts to one. If it doesn't, well
        /// we assume it is something we can't / don't compare, let
        /// the conversion fail with an exception.
        /// </summary>
        public static int Compare(BigNumber a, object b)
        {
            // The same reference, including two nulls, is equal; otherwise null sorts below
            // everything.
            if (ReferenceEquals(a, b))
                return 0;
            if (ReferenceEquals(a, null))
                return -1;
            if (ReferenceEquals(b, null))
                return 1;

            // A BigNumber goes to the word-by-word comparison and any other IConvertible is
            // compared through its 64-bit value. Anything else throws ArgumentException, which
            // Equals turns into false.
            if (typeof (BigNumber).IsInstanceOfType(b))
            {
                BigNumber that = (BigNumber) b;
                return Compare(a, that);
            }
            if (typeof (IConvertible).IsInstanceOfType(b))
            {
                IConvertible c = (IConvertible) b;
                return Compare(a, c);
            }

            throw new ArgumentException();
        }

        /// <summary>
        /// Compare bigNumbers - useful for sorting.
        /// </summary>
        public static int Compare(BigNumber a, BigNumber b)
        {
            if (ReferenceEquals(a, b))
                return 0;
            if (ReferenceEquals(a, null))
                return -1;
            if (ReferenceEquals(b, null))
                return 1;

            // With trimmed lengths the number with more words is larger. The extra check lets a
            // single zero word equal an empty zero.
            if (a.length != b.length)
            {
                /* Handle zero as a special case */
                if (a.length <= 1 && b.length <= 1)
                    if (a.IsZero && b.IsZero)
                        return 0;
                if (a.length < b.length)
                    return -1;
                else
                    return 1;
            }
            else
                return CompareStrings(a.data, 0, b.data, 0, a.length);
        }

        /// <summary>
        /// Static comparison function for IConvertible arguments.
        /// <param name="b">Object that must be convertible into a BigNumber for comparison</param>
        /// </summary>
        [CLSCompliant(false)]
        public static int Compare(BigNumber a, IConvertible b)
        {
            if (ReferenceEquals(a, b))
                return 0;
            if (ReferenceEquals(a, null))
                return -1;
            if (ReferenceEquals(b, null))
                return 1;

            // A negative value is below every BigNumber, so Compare(a, long) returns 1; otherwise
            // the value is read as unsigned and compared in 64 bits.
            if (TypeCode.UInt64 == b.GetTypeCode())
                return Compare(a, b.ToUInt64(NumberFormatInfo.InvariantInfo));

            long signed = b.ToInt64(NumberFormatInfo.InvariantInfo);
            if (signed < 0)
                return Compare(a, signed);

            ulong unsigned = b.ToUInt64(NumberFormatInfo.InvariantInfo);
            return Compare(a, unsigned);
        }

        /// <summary>
        /// Static comparison function with a long integer.
        /// </summary>
        public static int Compare(BigNumber a, long b)
        {
            if (ReferenceEquals(a, null))
                return -1;

            // BigNumber has no negative values, so any negative b is smaller.
            if (b < 0)
                return 1;

            ulong B = (ulong)b;
            return Compare(a, B);
        }

        /// <summary>
        /// Static comparison function with an integer.
        /// </summary>
        public static int Compare(BigNumber a, int b)
        {
            return Compare(a, (long)b);
        }

        /// <summary>
        /// Static comparison function with an unsigned long.
        /// </summary>
        [CLSCompliant(false)]
        public static int Compare(BigNumber a, ulong b)
        {
            if (ReferenceEquals(a, null))
                return -1;

            // More than two words exceeds any ulong. Otherwise the words are joined as data[1] *
            // 2^32 + data[0], so [5, 1] gives 0x100000005; an empty value reads as 0.
            if (a.length > 2)
                return 1;

            ulong A;
            if (a.length == 2)
            {
                A = a.data[1];
                A <<= 32;
                A += a.data[0];
            }
            else
                A = (a.data != null && a.length > 0) ? a.data[0] : 0;

            if (A > b)
                return 1;
            if (A < b)
                return -1;

            return 0;
        }

        /// <summary>
        /// Static comparison function with an unsigned int.
        /// </summary>
        [CLSCompliant(false)]
        public static int Compare(BigNumber a, uint b)
        {
            return Compare(a, (ulong)b);
        }


        /// <summary>
        /// Specific type handler for comparison between two BigInteger data types.
        /// </summary>
        public virtual int CompareTo(BigNumber that)
        {
            return Compare(this, that);
        }

        /// <summary>
        /// Specific type handler for comparison between BigInteger and any type inheriting IConvertible.
        /// </summary>
        [CLSCompliant(false)]
        public virtual int CompareTo(IConvertible that)
        {
            return Compare(this, that);
        }

        /// <summary>
        /// Specific type handler for comparison between BigInteger and a long.
        /// </summary>
        public virtual int CompareTo(long that)
        {
            return Compare(this, that);
        }

        /// <summary>
        /// Specific type handler for comparison between BigInteger and a ulong.
        /// </summary>
        [CLSCompliant(false)]
        public virtual int CompareTo(ulong that)
        {
            return Compare(this, that);
        }

        /// <summary>
        /// Determines whether the specified System.Object is equal to the current System.Object.
        /// </summary>
        public override bool Equals(object obj)
        {
            // Compares by value through the object overload, so a BigNumber equals an int or long
            // of the same value. Null gives false because Compare ranks it below, and a
            // non-numeric object gives false through the caught ArgumentException.
            try
            {
                return (0 == CompareTo(obj));
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        /// <summary>
        /// Serves as a hash function for a particular type.
        /// </summary>
        public override int GetHashCode()
        {
            // Adds the counted words to the word count as a uint, so equal values in trimmed form
            // give equal hashes.
            uint tmp = (uint)length;
            for (int index = 0; index < length; index++)
                tmp += data[index];

            return (int)tmp;
        }

        /// <summary>
        /// Convert arbitrary value to ascii.
        /// </summary>
        /// <param name="radix">One of {10, 16}.</param>
        /// <returns>ASCII string representation in base radix</returns>
        private string ToString(uint radix)
        {
            // Each division by radix yields the least significant remaining digit, which is
            // inserted at the front: 305 gives 5, then 0, then 3, so "305". The initial capacity
            // allows 10 characters per word, the most a 32-bit word needs in decimal. The loop
            // works on a copy, and zero skips the loop and becomes "0".
            StringBuilder rc = new StringBuilder(length * 10);
            BigNumber TempBig = new BigNumber(this);

            while (!TempBig.IsZero)
            {
                uint remainder = DivRem(TempBig, radix, ref TempBig);
                rc.Insert(0, NumTranslationTable[remainder]);
            }

            if (rc.Length == 0)
                rc.Insert(0, '0');

            return rc.ToString();
        }

        /// Conversion to a decimal string; never returns null.
        public override string ToString()
        {
            return (ToString(10));
        }

        #endregion

        #region Asembler Routines

        /**
         * C# implementation of BNASM_AddScalar primitive: work out the sum of a large
         * number and an ordinary integer. Return the carry.
         */
        private static bool BNASM_AddScalar(ref uint result, uint x)
        {
            // Unsigned addition wraps modulo 2^32, and the wrapped sum is below x exactly when it
            // overflowed: 0xFFFFFFFF + 2 gives 1, which is below 2.
            result = result + x;
            return (result < x);
        }

        /**
         * C# implementation of BNASM_Subtract specialised primitive: work out the
         * difference between an unsigned ordinary integer and a large
         * number. Return the borrow.
         */
        private static bool BNASM_SubtractScalar(ref uint result, uint x)
        {
            // The borrow is decided before the subtraction wraps: 1 - 2 borrows and leaves
            // 0xFFFFFFFF.
            bool borrow = result < x;
            result = result - x;
            return borrow;
        }

        /**
         * C# implementation of the bit shift primitive: left-shift a large number by
         * less than a word.
         */
        private static void BNASM_BitShiftLeft(uint[] a, int start, int len, int shift)
        {
            // if no length or shifting,return immediately
            if ((len == 0) || ((shift &= 31) == 0))
                return;


            // Only shift % 32 is applied here. Words are updated from the top down, so each one
            // reads its lower neighbour before that neighbour is shifted. Bits leaving the top
            // word are lost, so callers reserve a zero word above. The early return on a zero
            // shift matters because C# masks a uint shift count to five bits, so a[v - 1] >> 32
            // would leave a[v - 1] unshifted instead of giving 0.
            int v = (len + start - 1);

            // subscripts greater than the start required
            for (; v > start; v--)
                a[v] = (a[v] << shift) + (a[v - 1] >> (32 - shift));

            a[start] <<= shift;
        }

        /// <summary>
        /// Shift operation for large numbers >= 32 bits - moves entire elements.
        /// </summary>
        private static void BNASM_LongShiftLeft(uint[] a, int start, int len, int shift)
        {
            // Moves each word up by shift positions, highest first so no word is overwritten
            // before it is moved, then zeroes the vacated low words. The array must have len +
            // shift words from start.
            for(int v = len + start - 1 ; v >= start ; v--)
                a[v + shift] = a[v];
            for(int v = start ; v < start + shift ; v++)
                a[v] = 0;
        }

        /// <summary>
        /// shift operation for small numbers.
        /// </summary>
        private static void BNASM_BitShiftRight(uint[] a, int start, int len, int shift)
        {
            // invalid shifts of lengths return immediately as well
            if ((0 == len) || ((shift &= 31) == 0))
                return;

            // Bottom-up order lets each word take the low bits of its upper neighbour before that
            // neighbour is shifted, while the top word just loses bits. The zero-shift return
            // avoids the same five-bit masking of << 32.
            for (int v = start; v < start + len - 1; v++)
                a[v] = (a[v] >> shift) + (a[v + 1] << (32 - shift));

            a[start + len - 1] >>= shift;
        }

        /// <summary>
        /// Shift operation for large numbers >= 32 bits - moves entire elements.
        /// </summary>
        private static void BNASM_LongShiftRight(uint[]a, int start, int len, int shift)
        {
            if (shift >= len)        /* shifting right by this much clears it! */
            {
               for(int v = start ; v < start + len ; v++)
                   a[v]=0;
               return;
            }
            // Words move down by shift, lowest first, and the top shift words are cleared; for len
            // 3 and shift 1, [a, b, c] becomes [b, c, 0].
            for(int v = start ; v < start + len - shift ; v++)
                a[v] = a[v + shift];
            for(int v = start + len -shift ; v < start + len ; v++)
                a[v] = 0;
        }

        /// <summary>
        /// Operator for addition of large numbers: little-endian array addition of b[] into a[].
        /// Return carry bit.
        /// Assumes len is positive
        /// </summary>
        private static bool BNASM_Add(uint[] a, int startA, uint[] b, int startB, int len)
        {
            // An overflowing word is detected by comparing the wrapped sum with the addend.
            // Without an incoming carry it overflowed when the sum is below b; with one, the extra
            // 1 makes a sum equal to b an overflow too. 0xFFFFFFFF + 0 + 1 gives 0, which is not
            // above 0, so the carry continues.
            bool carry = false;
            for (int index = 0; index < len; index++)
            {
                a[index + startA] += b[index + startB];
                if (carry)
                {
                    a[index + startA]++;
                    carry = (a[index + startA] <= b[index + startB]);
                }
                else
                {
                    carry = (a[index + startA] < b[index + startB]);
                }
            }
            return carry;
        }

        /// <summary>
        /// Operator for subtraction of large numbers: little-endian array subtraction of b[] from a[].
        /// Return borrow bit.
        /// Assumes len is positive
        /// </summary>
        private static bool BNASM_Subtract(uint[] a, int startA, uint[] b, int startB, int len)
        {
            // With an incoming borrow, a - b - 1 is negative when a <= b, so the borrow is decided
            // first and a is decremented before b is subtracted; without one, the borrow is simply
            // a < b.
            bool borrow = false;
            for (int index = 0; index < len; index++)
            {
                if (borrow)
                {
                    borrow=( a[index + startA] <= b[index +startB]);
                    a[index + startA]--;
                }
                else
                {
                    borrow = (a[index + startA] < b[index + startB]);
                }
                a[index + startA] -= b[index + startB];
            }
            return borrow;
        }

        /// <summary>
        /// Operator for multiplication of large numbers: multiply an array by x.
        /// Assumes len is positive
        /// </summary>
        private static void BNASM_Multiply(uint[] a, int startA, uint x, int len)
        {
            // Each 64-bit step is at most (2^32 - 1)^2 + (2^32 - 1) = 2^64 - 2^32, so it cannot
            // overflow; the low half is stored and the high half carried. The final carry is not
            // stored, so callers leave a zero top word to absorb it.
            uint carry = 0;
            for (int v = 0; v < len; v++)
            {
                ulong temp = a[v + startA];
                temp *= x;
                temp += carry;
                a[v+startA] = (uint)temp;
                carry = (uint)(temp >> 32);
            }
        }

        /// <summary>
        /// Operator for division of large numbers: divide an array by x in place.
        /// Return value is remainder
        /// </summary>
        private static uint BNASM_Divide(uint[] a, int startA, uint x, int len)
        {
            // Long division from the top word. The running remainder stays below x, so shifting it
            // up 32 bits and adding a word stays below x * 2^32, and each quotient word fits in 32
            // bits. Dividing [0, 1], which is 2^32, by 3 gives words [1431655765, 0] and remainder
            // 1.
            ulong workspace = 0;
            for (int v = len - 1; v >= 0; v--)
            {
                workspace <<= 32;
                workspace += a[v + startA];
                a[v + startA] = (uint)(workspace / x);
                workspace %= x;
            }
            return (uint)workspace;
        }

        /// <summary>
        /// General operator for remainder of large number when divided: divide a[] by n, find remainder
        /// </summary>
        private static uint BNASM_Remainder(uint[]a, int startA, uint x, int len )
        {
            // Same steps as BNASM_Divide without storing quotient words, so the array is left
            // unchanged.
            ulong workspace = 0;
            for (int v = len - 1; v >= 0; v--)
            {
                workspace <<= 32;
                workspace += a[v + startA];
                workspace %= x;
            }
            return (uint)workspace;
        }

        /// <summary>
        /// Operator used by multiplier from digit-by-digit paper based multiplication.
        /// General move/add operator: b += x * a.
        /// x is single, b is BigNumber
        /// </summary>
        private static void BNASM_MultiplyAndAdd(uint x, uint[] a, int startA, uint[] b, int startB, int len)
        {
            // Adds x * a into len words of b and writes the last carry into b[startB + len] rather
            // than adding it, so that word must hold nothing still needed. Each step is at most
            // (2^32 - 1)^2 + 2 * (2^32 - 1) = 2^64 - 1, which just fits a ulong.
            uint carry = 0;
            for (int v = 0; v < len; v++)
            {
                ulong temp = a[v + startA];
                temp *= x;
                temp += b[v + startB];
                temp += carry;
                b[v + startB] = (uint)temp;
                carry = (uint)(temp >> 32);
            }
            b[len + startB] = carry;
        }

        /// <summary>
        /// Multiply a[] by x and subtract the product from b[]. Return borrow.
        /// </summary>
        private static bool BNASM_MultiplyAndSubtract(uint x, uint[] a, int startA, uint[] b, int startB, int len)
        {
            // Subtracts x * a from the len + 1 word window starting at b[startB]; carry holds the
            // high half of the running product plus any borrow from the low half. It returns true
            // when the product exceeds the window, and DivRem answers that by lowering its
            // estimate and adding the divisor back.
            uint carry = 0;
            for (int v = 0; v < len; v++)
            {
                ulong temp = a[v + startA];
                temp *= x;
                temp += carry;
                carry = (uint)(temp >> 32);
                if (b[v + startB] < (uint)temp)
                    carry++;
                b[v + startB] -= (uint)temp;
            }
            bool borrow = b[len + startB] < carry;
            b[len + startB] -= carry;
            return borrow;
        }

        /// <summary>
        /// Used by squaring: squares each word of a in place, computing only the diagonal values, not the transverse.
        /// </summary>
        private static void BNASM_SquareDiagonals(uint[] a, int startA, int len)
        {
            // Runs from the top word down because word v's square is written to words 2v and 2v +
            // 1, at or above v; going upward would overwrite words not yet squared. The array
            // needs 2 * len words from startA.
            for (int v = len - 1; v >= 0; v--)
            {
                ulong adjust = a[v + startA];
                adjust *= a[v + startA];
                a[startA + (2 * v)] = (uint)adjust;
                a[startA + 2 * v + 1] = (uint)(adjust >> 32);
            }
        }

        /// <summary>
        /// Estimates one quotient word by dividing the top two remainder words by the top divisor
        /// word. It then lowers the estimate while it does not fit 32 bits, or while quotient * vlo
        /// exceeds remainder * 2^32 + ulo. Adding vhi to the uint remainder wraps once the true
        /// remainder reaches 2^32, which ends the loop because the test can no longer fail. The
        /// short-circuit computes quotient * vlo only for quotients under 2^32, keeping it below
        /// 2^64.
        /// </summary>
        private static uint BNASM_BestQuotient(uint uhi, uint umid, uint ulo,
                                               uint vhi, uint vlo)
        {
            // Estimate the quotient word from the top words of both numbers
            ulong dividend = uhi;
            dividend <<= 32;
            dividend += umid;

            ulong quotient = dividend / vhi;
            uint remainder;

            // do the fixup
            remainder = (uint)(dividend % vhi);

            do
            {
                if (quotient < 0x100000000UL
                    && quotient * vlo <= 0x100000000UL * remainder + ulo)
                    return (uint)quotient;

                quotient--;
                remainder += vhi;
            }
            while (remainder >= vhi);

            return (uint)quotient;
        }

        private static void Copy(byte[] source, uint[] target)
        {
            Copy(source, target, source.Length);
        }

        /// <summary>
        /// Convert a little-endian byte array to an integral format.
        /// </summary>
        private static void Copy(byte[] source, uint[] target, int len)
        {
            // Byte v goes to word v / 4 at bit 8 * (v % 4), replacing only that byte, so byte 5
            // fills bits 8 to 15 of word 1. Target bytes not covered keep their old contents.
            for (int v = 0; v < len; v++)
            {
                int bytepos = v;
                int intpos = bytepos / 4;
                int shift = bytepos & 3;
                uint b = source[bytepos];

                uint mask = 255;
                b <<= (8 * shift);
                mask <<= (8 * shift);
                mask = ~mask;
                target[intpos] &= mask;
                target[intpos] |= b;
            }
        }

        /// <summary>
        /// Convert an integral format to a little-endian byte array.
        /// </summary>
        private static void Copy(uint[] source, byte[] target)
        {
            // Word v supplies bytes 4v to 4v + 3, lowest first; the copy stops once target is
            // full, so a short target keeps only the low-order bytes.
            for (int v = 0; v < source.Length; v++)
            {
                int intpos = v;
                int tgt = v * 4;

                for (; tgt < (v * 4) + 4; tgt++)
                {
                    if (tgt >= target.Length)
                        return; // done if overflows
                    int shift = tgt & 3;
                    target[tgt] = (byte)((source[intpos] >> (8 * shift)) & 255);
                }
            }
        }

        /// <summary>
        /// Convert a little-endian ushort array to an uint format.
        /// </summary>
        private static void Copy(ushort[] source, uint[] target)
        {
            for (int v = 0; v < source.Length; v++)
            {
                int bytepos = v;
                int intpos = bytepos / 2;
                int shift = bytepos & 1;
                uint b = source[bytepos];

                uint mask = 0xffff;
                b <<= (16 * shift);
                mask <<= (16 * shift);
                mask = ~mask;
                target[intpos] &= mask;
                target[intpos] |= b;
            }
        }

        [CLSCompliant(false)]
        public ulong ToUInt64(IFormatProvider provider)
        {
            // Values above two words do not fit and throw OverflowException. Otherwise the low
            // word forms bits 0 to 31 and the second word bits 32 to 63, with 0 for an empty
            // value.
            if (length > 2)
                throw new OverflowException("BigNumber exceeds target size");
            ulong rc;
            if (length >= 1)
            {
                rc = data[0];
                if (length >= 2)
                    rc |= ((ulong)data[1]) << 32;
            }
            else
                rc = 0;

            return rc;
        }
        #endregion

        #region IConvertible Members

        [CLSCompliant(false)]
        public sbyte ToSByte(IFormatProvider provider)
        {
            return (sbyte)ToInt64(provider);
        }

        public double ToDouble(IFormatProvider provider)
        {
            // Only integral and byte-array conversions are supported; floating, decimal, char and
            // date conversions throw InvalidCastException.
            throw new InvalidCastException("Cannot cast BigNumber to Double");
        }

        public DateTime ToDateTime(IFormatProvider provider)
        {
            throw new InvalidCastException("Cannot cast BigNumber to DateTime");
        }

        public float ToSingle(IFormatProvider provider)
        {
            throw new InvalidCastException("Cannot cast BigNumber to Single");
        }

        public bool ToBoolean(IFormatProvider provider)
        {
            return !IsZero;
        }

        public int ToInt32(IFormatProvider provider)
        {
            return (int)ToInt64(provider);
        }

        [CLSCompliant(false)]
        public ushort ToUInt16(IFormatProvider provider)
        {
            return (ushort)ToUInt64(provider);
        }

        public short ToInt16(IFormatProvider provider)
        {
            return (short)ToInt64(provider);
        }

        /// <summary>
        /// The provider is ignored, and the result is always decimal.
        /// </summary>
        public string ToString(IFormatProvider provider)
        {
            return ToString();
        }

        public byte ToByte(IFormatProvider provider)
        {
            return (byte)ToUInt64(provider);
        }

        public char ToChar(IFormatProvider provider)
        {
            throw new InvalidCastException("Cannot cast BigNumber to Char");
        }

        [CLSCompliant(false)]
        public long ToInt64(IFormatProvider provider)
        {
            return (long)ToUInt64(provider);
        }

        public TypeCode GetTypeCode()
        {
            // Reports Object, since BigNumber is not one of the built-in type codes.
            return TypeCode.Object;
        }


        public decimal ToDecimal(IFormatProvider provider)
        {
            throw new InvalidCastException("Cannot cast BigNumber to Decimal");
        }

        /// <summary>
        /// Maps each integral target type to the matching To method, BigNumber to a fresh copy and
        /// byte[] to the little-endian bytes from ToByteArray. Any other type throws
        /// InvalidCastException.
        /// </summary>
        public object ToType(Type conversionType, IFormatProvider provider)
        {
            if (conversionType == typeof(ulong) || conversionType == typeof(ulong))
                return ToUInt64(provider);

            if (conversionType == typeof(uint) || conversionType == typeof(uint))
                return ToUInt32(provider);

            if (conversionType == typeof(ushort) || conversionType == typeof(ushort))
                return ToUInt16(provider);

            if (conversionType == typeof(byte) || conversionType == typeof(byte))
                return ToByte(provider);


            if (conversionType == typeof(long) || conversionType == typeof(long))
                return ToInt64(provider);

            if (conversionType == typeof(int) || conversionType == typeof(int))
                return ToInt32(provider);

            if (conversionType == typeof(short) || conversionType == typeof(short))
                return ToInt16(provider);

            if (conversionType == typeof(sbyte) || conversionType == typeof(sbyte))
                return ToSByte(provider);

            if (conversionType == typeof(BigNumber))
                return new BigNumber(this);

            if (conversionType == typeof(byte[]))
                return ToByteArray();

            throw new InvalidCastException("Cannot cast BigNumber to " + conversionType.Name);
        }

        [CLSCompliant(false)]
        public uint ToUInt32(IFormatProvider provider)
        {
            return (uint)ToUInt64(provider);
        }

        #endregion

        #region Private Variables
        /// <summary>
        /// Lookup table for conversion to and from characters to values.
        /// </summary>
        private static char[] NumTranslationTable = { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'A', 'B', 'C', 'D', 'E', 'F' };

        /// <summary>
        /// Lookup table for small primes of in crytographic relevance.
        /// </summary>
        private static byte[] SmallPrime = { 
              3,  5,  7, 11, 13, 17, 19, 23, 29, 31, 
             37, 41, 43, 47, 53, 59, 61, 67, 71, 73,
             79, 83, 89, 97,101,103,107,109,113,127,
            131,137,139,149,151,157,163,167,173,179,
            181,191,193,197,199,211,223,227,229,233,
            239,241,251 
        };
        #endregion
    }

}
