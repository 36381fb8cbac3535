/*
 * Implements elliptic-curve key generation, shared secrets and SHA-1-based Nyberg-Rueppel
 * signatures on a binary curve whose field elements are held as 24 seven-bit coefficients in the
 * nested FieldElement type. SetDomainParams must run first: it validates the group order, stores the
 * curve constants and decodes the base point G, and the key, signing and verification methods
 * refuse to work before that. Keys and signatures flow through Point, whose Add, Double and Halve
 * call back into the curve for the constant a, for Solve and for the scratch elements temp0 and
 * temp1. Key and signature scalar products go through SubgroupMultiply, which reduces the scalar
 * modulo r and walks its bits with point halvings; ScalarMultiply uses doublings and serves the
 * order check.
 */
using System;
using System.Security.Cryptography;
using QuateDex.Math;

namespace BasicCard.Crypto.EC
{
    public class EC161 : EllipticCurve
    {
        /// <summary>
        /// Allocates the two scratch elements that Point arithmetic and Solve borrow; they must
        /// exist before any point is built, which is why the parameterised constructor chains here
        /// first.
        /// </summary>
        public EC161()
            : base()
        {
            temp0 = new FieldElement();
            temp1 = new FieldElement();
        }

        /// <summary>
        /// Chaining to the default constructor makes temp0 and temp1 exist before SetDomainParams
        /// decodes G through Solve.
        /// </summary>
        public EC161(byte a, byte[] b, byte[] r, byte k, byte[] Gx, byte Gy)
            : this()
        {
            SetDomainParams(a, b, r, k, Gx, Gy);
        }

        /// <summary>
        /// Unboxes six arguments in the order a, b, r, k, Gx, Gy; each must be boxed with exactly
        /// the parameter's type, because unboxing a boxed int as byte throws. Curve and field
        /// errors propagate unchanged; any other failure, such as a wrong type, a null array or
        /// fewer than six entries, is reported as BadCurveOrder.
        /// </summary>
        public void SetDomainParams(params object[] domparams)
        {
            try
            {
                SetDomainParams(
                    (byte)domparams[0],
                    (byte[])domparams[1],
                    (byte[])domparams[2],
                    (byte)domparams[3],
                    (byte[])domparams[4],
                    (byte)domparams[5]
                    );
            }
            catch (ECException e)
            {
                throw e;
            }
            catch (GFException e)
            {
                throw e;
            }
            catch (Exception e)
            {
                throw new ECException(ECErrorCode.BadCurveOrder, e);
            }
        }

        /// <summary>
        /// Validates r before storing anything, so a rejected order leaves the previous parameters
        /// in place. a and b must be assigned before G, because the Point constructor finds Gy's
        /// partner through Solve, which reads both; Initialised is set only after G has been built.
        /// Gy selects which of the two y values for Gx is used.
        /// </summary>
        public void SetDomainParams(byte a, byte[] b, byte[] r, byte k, byte[] Gx, byte Gy)
        {
            BigNumber cgo = new BigNumber(r, true);
            CheckGroupOrder(cgo, k);
            this.a = a;
            this.b = new FieldElement(b);
            this.r = new BigNumber(r, true);
            this.k = k;
            G = new Point(Gx, Gy, this);
            Initialised = true;
        }

        /// <summary>
        /// Requires r to be exactly 161 bits and odd. It then forms v = r·k − 1 + 2^85 and flips
        /// bit 168: for v in [2^168, 2^168 + 2^86) the flip clears that bit and leaves a value
        /// below 2^86; for v below 2^168 the flip sets it and the length becomes 169. So the test
        /// passes only when 2^168 − 2^85 ≤ r·k − 1 &lt; 2^168 + 2^85.
        /// </summary>
        private void CheckGroupOrder(BigNumber r, byte k)
        {
            if (r.BitLength != 161 || !r.IsBitSet(0))
            {
                throw new ECException(ECErrorCode.BadCurveOrder);
            }
            r *= (uint)k;
            r--;
            BigNumber r2 = 1;
            r2 <<= 85;
            r += r2;
            r.SetBit(168, !r.IsBitSet(168));
            if (r.BitLength > 86)
            {
                throw new ECException(ECErrorCode.BadCurveOrder);
            }
        }

        /// <summary>
        /// Heavier validation than SetDomainParams: repeats the size test, requires r to pass 100
        /// Rabin-Miller rounds, rejects G equal to (0, 0), which Point treats as the identity, and
        /// requires r·G to be the identity.
        /// </summary>
        public void CheckDomainParams()
        {
            if (!Initialised)
            {
                throw new ECException(ECErrorCode.CurveUninitialised);
            }
            CheckGroupOrder(r, k);
            if (!r.RabinMillerPseudoPrime(100))
            {
                throw new ECException(ECErrorCode.BadCurveOrder);
            }
            if (G.x == 0 && G.y == 0)
            {
                throw new ECException(ECErrorCode.BadG);
            }
            // ScalarMultiply is used rather than SubgroupMultiply, because SubgroupMultiply
            // reduces its scalar modulo r first and would turn r into zero, returning the identity
            // whatever G is.
            Point temp = new Point(G, this);
            temp.ScalarMultiply(r);
            if (temp.x != 0 || temp.y != 0)
            {
                throw new ECException(ECErrorCode.BadG);
            }
        }

        /// <summary>
        /// Returns { private key, public key }: the private key is a random number reduced modulo
        /// r, written big-endian and left-padded with zeros to 21 bytes; the public key is the
        /// 22-byte packed form of private·G.
        /// </summary>
        public byte[][] GenerateKeyPair()
        {
            if (!Initialised)
            {
                throw new ECException(ECErrorCode.CurveUninitialised);
            }
            BigNumber Private = new BigNumber();
            Private.Randomise(200);
            // The reduction puts the key in [0, r); r has 161 bits, so the big-endian form needs
            // at most 21 bytes.
            Private %= r;

            byte[][] result = new byte[2][];
            result[0] = new byte[21];
            byte[] temp = Private.ToByteArray(true);
            // Right-aligns the bytes: a 20-byte value is copied to offset 1, leaving result[0][0]
            // zero.
            Array.Copy(temp, 0, result[0], 21 - temp.Length, temp.Length);
            result[1] = PublicKey(Private);

            return result;
        }

        /// <summary>
        /// Reads the key in the same byte order GenerateKeyPair writes; the length is not fixed,
        /// since SubgroupMultiply reduces the scalar modulo r.
        /// </summary>
        public byte[] PublicKey(byte[] PrivateKey)
        {
            if (!Initialised)
            {
                throw new ECException(ECErrorCode.CurveUninitialised);
            }
            BigNumber Private = new BigNumber(PrivateKey, true);
            return PublicKey(Private);
        }

        /// <summary>
        /// Multiplies a copy of G, so G itself is unchanged, and packs the product as 21 bytes of x
        /// plus one y selector byte from Point.Pack.
        /// </summary>
        internal byte[] PublicKey(BigNumber PrivateKey)
        {
            if (!Initialised)
            {
                throw new ECException(ECErrorCode.CurveUninitialised);
            }
            Point Public = new Point(G, this);
            Public.SubgroupMultiply(PrivateKey);
            return Public.Pack();
        }

        /// <summary>
        /// SHA-1 over the shared secret followed by KDP, giving a 20-byte key. Initialize resets
        /// the curve's hash object, which the hashing signature methods also use; no domain
        /// parameters are needed here.
        /// </summary>
        public byte[] SessionKey(byte[] KDP, byte[] SharedSecret)
        {
            SHA.Initialize();
            SHA.TransformBlock(SharedSecret, 0, SharedSecret.Length, SharedSecret, 0);
            SHA.TransformFinalBlock(KDP, 0, KDP.Length);
            return SHA.Hash;
        }

        /// <summary>
        /// Draws a 160-bit nonce from the shared RNG and signs the SHA-1 hash of data with it.
        /// </summary>
        public byte[] HashAndSign(byte[] PrivateKey, byte[] data)
        {
            if (!Initialised)
            {
                throw new ECException(ECErrorCode.CurveUninitialised);
            }
            BigNumber Rand = new BigNumber();
            Rand.Randomise(160, RNG);
            return HashAndSign(PrivateKey, data, Rand.ToByteArray(true));
        }

        /// <summary>
        /// The caller supplies the nonce, so equal key, data and nonce give equal signatures; the
        /// 20-byte SHA-1 hash of data is what Sign receives.
        /// </summary>
        public byte[] HashAndSign(byte[] PrivateKey, byte[] data, byte[] rand)
        {
            if (!Initialised)
            {
                throw new ECException(ECErrorCode.CurveUninitialised);
            }
            SHA.Initialize();
            byte[] hash = SHA.ComputeHash(data);
            return Sign(PrivateKey, hash, rand);
        }

        /// <summary>
        /// Recomputes the SHA-1 hash of data and checks it against the signature with Verify,
        /// mirroring HashAndSign.
        /// </summary>
        public bool HashAndVerify(byte[] PublicKey, byte[] data, byte[] signature)
        {
            if (!Initialised)
            {
                throw new ECException(ECErrorCode.CurveUninitialised);
            }
            SHA.Initialize();
            byte[] hash = SHA.ComputeHash(data);
            return Verify(PublicKey, hash, signature);
        }

        /// <summary>
        /// Multiplies the peer's packed public point by the private scalar and returns the x
        /// coordinate of the product in its 21-byte packed form; both parties reach the same point
        /// because d1·(d2·G) = d2·(d1·G).
        /// </summary>
        public byte[] SharedSecret(byte[] PrivateKey, byte[] PublicKey)
        {
            if (!Initialised)
            {
                throw new ECException(ECErrorCode.CurveUninitialised);
            }
            BigNumber Private = new BigNumber(PrivateKey, true);
            Point Public = new Point(PublicKey, this);
            if (Private.IsBitSet(0))
            {
                Private += r;
            }
            Public.SubgroupMultiply(Private);
            return Public.x.toByteArray();
        }

        /// <summary>
        /// Only Nyberg-Rueppel is offered: the getter reports NR and the setter accepts NR alone,
        /// throwing NotSupportedException for anything else.
        /// </summary>
        public SignatureAlgorithm SignatureAlgorithm
        {
            get
            {
                return SignatureAlgorithm.NR;
            }
            set
            {
                if (value != SignatureAlgorithm.NR)
                {
                    throw new NotSupportedException("Algorithm not supported. Use NR signature algorithm instead");
                }
            }
        }

        /// <summary>
        /// Signs an already computed hash with a fresh 160-bit nonce from RNG.
        /// </summary>
        public byte[] Sign(byte[] PrivateKey, byte[] hash)
        {
            if (!Initialised)
            {
                throw new ECException(ECErrorCode.CurveUninitialised);
            }
            BigNumber Rand = new BigNumber();
            Rand.Randomise(160, RNG);
            return Sign(PrivateKey, hash, Rand);
        }

        /// <summary>
        /// Takes the nonce as bytes; the private overload trims and, if needed, advances it.
        /// </summary>
        public byte[] Sign(byte[] PrivateKey, byte[] hash, byte[] rand)
        {
            return Sign(PrivateKey, hash, new BigNumber(rand));
        }

        /// <summary>
        /// With nonce n and private key d: SigR = (x(n·G) + hash) mod r and the second value is (n
        /// − d·SigR) mod r. A nonce that yields SigR = 0 is advanced by one and the point
        /// recomputed, because Verify rejects a zero SigR. The output is 42 bytes, SigR then the
        /// second value, each big-endian and left-padded to 21 bytes.
        /// </summary>
        private byte[] Sign(byte[] PrivateKey, byte[] hash, BigNumber rand)
        {
            if (!Initialised)
            {
                throw new ECException(ECErrorCode.CurveUninitialised);
            }
            BigNumber HashBN = new BigNumber(hash, true);
            BigNumber SigR;
            BigNumber Private = new BigNumber(PrivateKey, true);
            Point Comm;
            while (true)
            {
                // Keeps only the top 160 bits: a 163-bit nonce is shifted right by 3. This also
                // re-trims the nonce if rand++ below carries it past 160 bits.
                if (rand.BitLength > 160)
                {
                    rand >>= rand.BitLength - 160;
                }
                Comm = new Point(G, this);
                Comm.SubgroupMultiply(rand);
                // The x coordinate is read through its 21-byte packed form, the same bytes
                // SharedSecret returns.
                SigR = new BigNumber(Comm.x.toByteArray(), true);
                SigR += HashBN;
                SigR %= r;
                if (!SigR.IsZero)
                {
                    break;
                }
                rand++;
            }
            BigNumber SigS = Private * SigR % r;
            // The nonce is below 2^160 and r has 161 bits, so the nonce is already less than r;
            // adding r when it is smaller than SigS keeps the difference in [0, r). Example: nonce
            // 5 and SigS 9 give 5 + r − 9 = r − 4.
            if (rand < SigS)
            {
                rand += r;
            }
            rand -= SigS;

            // Bytes 0–20 hold SigR and bytes 21–41 the second value, each right-aligned as in
            // GenerateKeyPair.
            byte[] result = new byte[42];
            byte[] temp = SigR.ToByteArray(true);
            Array.Copy(temp, 0, result, 21 - temp.Length, temp.Length);
            temp = rand.ToByteArray(true);
            Array.Copy(temp, 0, result, 42 - temp.Length, temp.Length);
            return result;
        }

        /// <summary>
        /// Recomputes the commitment as SigS·G + SigR·Q, Q being the public point: substituting
        /// SigS = n − d·SigR and Q = d·G gives n·G, so (SigR − x(n·G)) mod r must equal the hash.
        /// Returns false for a zero SigR or when decoding the public key throws ECException; a
        /// signature shorter than 42 bytes makes Array.Copy throw instead.
        /// </summary>
        public bool Verify(byte[] PublicKey, byte[] hash, byte[] signature)
        {
            if (!Initialised)
            {
                throw new ECException(ECErrorCode.CurveUninitialised);
            }
            byte[] t = new byte[21];
            // t is reused for both halves: first the 21 bytes of SigR, then the 21 bytes of the
            // second value.
            Array.Copy(signature, 0, t, 0, 21);
            BigNumber SigR = new BigNumber(t, true);
            if (SigR.IsZero)
            {
                return false;
            }
            Array.Copy(signature, 21, t, 0, 21);
            BigNumber SigS = new BigNumber(t, true);
            Point Public, Sig;
            try
            {
                Public = new Point(PublicKey, this);
                Sig = new Point(G, this);
            }
            catch (ECException)
            {
                return false;
            }
            Public.SubgroupMultiply(SigR);
            Sig.SubgroupMultiply(SigS);
            Sig.Add(Public);
            SigS = new BigNumber(Sig.x.toByteArray(), true);
            SigS %= r;
            // SigR may be smaller than the reduced x value; adding r first keeps the subtraction
            // non-negative before the final reduction.
            if (SigR < SigS)
            {
                SigR += r;
            }
            SigR -= SigS;
            SigR %= r;
            // A 20-byte SHA-1 hash is below 2^160 and so below r, which lets it be compared with
            // the reduced value directly.
            SigS = new BigNumber(hash, true);
            return SigR == SigS;
        }

        /// <summary>
        /// Finds y on y² + xy = x³ + A·x² + b for a given x, A being the byte a placed by Add_a.
        /// Writing y = x·w turns this into w² + w = z with z = x + A + b/x², which is solvable only
        /// when Trace(z) is 0; SkewRoot supplies w, the other solution is w + 1, and which picks
        /// between them. Returns null when no point has this x. The result is a new element, but z
        /// borrows temp1, so nothing held in temp1 survives this call.
        /// </summary>
        private FieldElement Solve(FieldElement x, bool which)
        {
            // Starts as x² and is reused later for the root and then for y.
            FieldElement tsqrtz = new FieldElement(x);
            tsqrtz.Square();
            FieldElement z = temp1;
            z.Copy(tsqrtz);
            try
            {
                z.Invert();
            }
            catch (GFException)
            { // x = 0
                if (which)
                { // s = 1
                    tsqrtz.Copy(b);
                    tsqrtz.Sqrt();
                }
                else
                { // s = 0
                    tsqrtz.Zero();
                }
                return tsqrtz;
            }
            z.Mul(b);
            z.Add_a(a);
            z.Add(x);
            if (z.Trace() != 0)
            { // Zero if solution exists, else one
                return null;
            }
            tsqrtz.Copy(z);
            tsqrtz.SkewRoot();
            if (which)
            {
                tsqrtz.Add((byte)1);
            }
            tsqrtz.Mul(x);
            return tsqrtz;
        }

        public RandomNumberGenerator Random
        {
            set
            {
                RNG = value;
            }
        }

        /// <summary>
        /// A field element stored as 24 bytes, each a 7-bit coefficient, in groups of three: a
        /// group is c0·X² + c1·X + c2 reduced by X³ = X + 1. Larger blocks are split in halves
        /// meaning high·Y + low, with Y² = c·Y + 1, c being 1 over three-byte halves and otherwise
        /// the value MulByX multiplies by. Arithmetic works in place on the array, using a static
        /// work stack for temporaries.
        /// </summary>
        private class FieldElement
        {
            /// <summary>
            /// Byte 23 is the constant term, which Add(byte), == byte and &amp; read or change.
            /// </summary>
            private byte[] a;

            public FieldElement()
            {// Constructs a zero element
                a = new byte[24];
            }

            public FieldElement(byte[] r)
            {
                a = new byte[24];
                Unpack(r);
            }

            public FieldElement(FieldElement x)
            {
                a = new byte[24];
                Array.Copy(x.a, a, 24);
            }

            /// <summary>
            /// Writes 21 bytes: bytes 0–20 of the element go into s[0..20], and the 21 bits of
            /// bytes 21–23, taken from 0x40 down to 0x01, are ORed one each into the top bit of
            /// s[0], s[1], …, s[20]. Example: bit 0x40 of byte 21 lands in s[0], bit 0x01 of byte
            /// 23 in s[20].
            /// </summary>
            public void Pack(byte[] s)
            {
                Array.Copy(a, s, 21);
                int i = 0;
                for (int p = 21; p < 24; p++)
                {
                    for (byte m = 0x40; m != 0x00; m >>= 1)
                    {
                        if ((a[p] & m) != 0)
                        {
                            s[i] |= 0x80;
                        }
                        i++;
                    }
                }
            }

            /// <summary>
            /// Reverses Pack: needs at least 21 bytes (the 22-byte point encoding is accepted),
            /// keeps the low 7 bits of s[0..20] and rebuilds bytes 21–23 from their top bits.
            /// </summary>
            public void Unpack(byte[] s)
            {
                int j = 0;
                for (; j < 21; j++)
                {
                    a[j] = (byte)(s[j] & 0x7f);
                }
                int i = 0;
                for (; j < 24; j++)
                {
                    a[j] = 0;
                    for (byte m = 0x40; m != 0x00; m >>= 1)
                    {
                        if ((s[i] & 0x80) != 0)
                        {
                            a[j] |= m;
                        }
                        i++;
                    }
                }
            }

            internal byte[] toByteArray()
            {
                byte[] result = new byte[21];
                Pack(result);
                return result;
            }

            internal void Copy(FieldElement x)
            {
                Array.Copy(x.a, a, 24);
            }

            internal void Zero()
            {
                for (int i = 0; i < 24; i++)
                {
                    a[i] = 0;
                }
            }

            /// <summary>
            /// Compares all 24 coefficient bytes and dereferences both operands, so neither may be
            /// null.
            /// </summary>
            public static bool operator == (FieldElement x, FieldElement y)
            {
                for (int i = 0; i < 24; i++)
                {
                    if (x.a[i] != y.a[i])
                    {
                        return false;
                    }
                }
                return true;
            }

            public static bool operator != (FieldElement x, FieldElement y)
            {
                return !(x == y);
            }

            public override int GetHashCode()
            {
                return a.GetHashCode();
            }

            public override bool Equals(object o)
            {
                return (o is FieldElement && this == (FieldElement)o);
            }

            /// <summary>
            /// True when the element equals the constant y: bytes 0–22 zero and byte 23 equal to y.
            /// Point uses it with 0 to recognise the identity (0, 0).
            /// </summary>
            public static bool operator == (FieldElement x, byte y)
            {
                for (int i = 0; i < 23; i++)
                {
                    if (x.a[i] != 0)
                    {
                        return false;
                    }
                }
                return (x.a[23] == y);
            }

            public static bool operator != (FieldElement x, byte y)
            {
                return !(x == y);
            }

            /// <summary>
            /// Addition in characteristic 2 is coefficient-wise XOR, so adding an element to itself
            /// gives zero.
            /// </summary>
            internal void Add(FieldElement x)
            {
                FieldElement.Add(a, 0, x.a, 0, 24);
            }

            internal void Add(byte x)
            {
                a[23] ^= x;
            }

            /// <summary>
            /// Puts the curve byte into coefficient byte 11, not the constant term; the parameter
            /// shadows the field, hence this.a.
            /// </summary>
            internal void Add_a(byte a)
            {
                this.a[11] ^= a;
            }

            /// <summary>
            /// Masks the constant term; Point.Pack reads its lowest bit with &amp; 0x01.
            /// </summary>
            public static byte operator &(FieldElement x, byte y)
            {
                return (byte)(x.a[23] & y);
            }

            /// <summary>
            /// r refers to the same object as x, so the left operand is updated in place and
            /// returned; the same holds for the * and byte + operators below.
            /// </summary>
            public static FieldElement operator +(FieldElement x, FieldElement y)
            {
                FieldElement r = x;
                r.Add(y);
                return r;
            }

            internal void Mul(FieldElement x)
            {
                FieldElement.Multiply(a, 0, x.a, 0, 24);
            }

            public static FieldElement operator *(FieldElement x, FieldElement y)
            {
                FieldElement r = x;
                r.Mul(y);
                return r;
            }

            public void Invert()
            {
                FieldElement.Invert(a, 0, 24);
            }

            public static FieldElement operator +(FieldElement x, byte y)
            {
                FieldElement r = x;
                r.Add(y);
                return r;
            }

            public void Square()
            {
                FieldElement.Square(a, 0, 24);
            }

            public void Sqrt()
            {
                FieldElement.Sqrt(a, 0, 24);
            }

            /// <summary>
            /// Solves w² + w = this in place through the half-size recursion of the static
            /// SkewRoot.
            /// </summary>
            public void SkewRoot()
            {
                FieldElement.SkewRoot(a, 0, 24);
            }

            public byte Trace()
            {
                return FieldElement.Trace(a, 0, 24);
            }

            /// <summary>
            /// Static scratch shared by every element: routines take space by lowering WorkStackPtr
            /// and give it back before returning, so it grows downward from 42. A full 24-byte
            /// Invert uses all of it: 24 bytes for its frame, 12 for the nested 12-byte inverse and
            /// 6 for the 6-byte one.
            /// </summary>
            private static byte[] WorkStack = new byte[42];
            private static int WorkStackPtr = 42;

            /// <summary>
            /// Karatsuba step: splits both operands into halves of len/2 bytes and makes three
            /// half-size products instead of four, W = (sH + sL)(tH + tL), sH·tH and sL·tL. With Y²
            /// = c·Y + 1 the result is high = W + sH·tH + sL·tL + c·sH·tH and low = sH·tH + sL·tL.
            /// Only s is changed.
            /// </summary>
            public static void Multiply(byte[] s, int sp, byte[] t, int tp, int len)
            {
                if (len == 3)
                {
                    Multiply(s, sp, t, tp);
                    return;
                }
                len >>= 1;
                WorkStackPtr -= len;
                Array.Copy(t, tp, WorkStack, WorkStackPtr, len);
                Add(WorkStack, WorkStackPtr, t, (tp + len), len);
                // sH becomes sH + sL for the cross product and is restored right after, because
                // the two plain products need the original halves.
                Add(s, sp, s, (sp + len), len);
                Multiply(WorkStack, WorkStackPtr, s, sp, len);
                Add(s, sp, s, (sp + len), len);
                Multiply(s, sp, t, tp, len);
                Multiply(s, (sp + len), t, (tp + len), len);
                Add(s, (sp + len), s, sp, len);
                // Over three-byte halves c is 1, so no multiplication by it is needed.
                if (len != 3)
                {
                    MulByX(s, sp, len);
                }
                Add(s, sp, s, (sp + len), len);
                Add(s, sp, WorkStack, WorkStackPtr, len);
                WorkStackPtr += len;
            }

            /// <summary>
            /// Multiplies two three-coefficient polynomials, byte sp being the X² coefficient and
            /// sp + 2 the constant. The X⁴ term bc0 and X³ term bc1 are folded back with X³ = X + 1
            /// (so X⁴ = X² + X). Each new byte is computed from bytes not yet overwritten: s[sp]
            /// first, then s[sp + 1] and s[sp + 2] from their original values.
            /// </summary>
            public static void Multiply(byte[] s, int sp, byte[] t, int tp)
            {
                byte bc0 = Multiply(s[sp], t[tp]);
                byte bc1 = (byte)(Multiply(s[sp], t[tp + 1]) ^ Multiply(s[sp + 1], t[tp]));
                s[sp] = (byte)(Multiply(s[sp], t[tp + 2])
                    ^ Multiply(s[sp + 1], t[tp + 1])
                    ^ Multiply(s[sp + 2], t[tp]));
                s[sp + 1] = (byte)(Multiply(s[sp + 1], t[tp + 2])
                    ^ Multiply(s[sp + 2], t[tp + 1]));
                s[sp + 2] = Multiply(s[sp + 2], t[tp + 2]);
                s[sp] ^= bc0;
                s[sp + 1] ^= bc0;
                s[sp + 1] ^= bc1;
                s[sp + 2] ^= bc1;
            }

            private static byte[] LogTable = {
                0, 0, 1, 7, 2, 14, 8, 56, 3, 63, 15, 31, 9, 90, 57, 21,
				4, 28, 64, 67, 16, 112, 32, 97, 10, 108, 91, 70, 58, 38, 22, 47,
				5, 54, 29, 19, 65, 95, 68, 45, 17, 43, 113, 115, 33, 77, 98, 117,
				11, 87, 109, 35, 92, 74, 71, 79, 59, 104, 39, 100, 23, 82, 48, 119,
				6, 126, 55, 13, 30, 62, 20, 89, 66, 27, 96, 111, 69, 107, 46, 37,
				18, 53, 44, 94, 114, 42, 116, 76, 34, 86, 78, 73, 99, 103, 118, 81,
				12, 125, 88, 61, 110, 26, 36, 106, 93, 52, 75, 41, 72, 85, 80, 102,
				60, 124, 105, 25, 40, 51, 101, 84, 24, 123, 83, 50, 49, 122, 120, 121
			};

            private static byte[] AntilogTable = {
                1, 2, 4, 8, 16, 32, 64, 3, 6, 12, 24, 48, 96, 67, 5, 10,
				20, 40, 80, 35, 70, 15, 30, 60, 120, 115, 101, 73, 17, 34, 68, 11,
				22, 44, 88, 51, 102, 79, 29, 58, 116, 107, 85, 41, 82, 39, 78, 31,
				62, 124, 123, 117, 105, 81, 33, 66, 7, 14, 28, 56, 112, 99, 69, 9,
				18, 36, 72, 19, 38, 76, 27, 54, 108, 91, 53, 106, 87, 45, 90, 55,
				110, 95, 61, 122, 119, 109, 89, 49, 98, 71, 13, 26, 52, 104, 83, 37,
				74, 23, 46, 92, 59, 118, 111, 93, 57, 114, 103, 77, 25, 50, 100, 75,
				21, 42, 84, 43, 86, 47, 94, 63, 126, 127, 125, 121, 113, 97, 65, 1
			};

            /// <summary>
            /// Multiplies two 7-bit coefficients by adding their logs modulo 127 and looking up the
            /// antilog; zero has no log, hence the early return.
            /// </summary>
            public static byte Multiply(byte a, byte b)
            {
                if (a == 0 || b == 0)
                {
                    return 0;
                }
                byte ab = (byte)((LogTable[a] + LogTable[b]) % 127);
                return AntilogTable[ab];
            }

            /// <summary>
            /// Inverts a = sH·Y + sL through its conjugate: the other root of Y² = c·Y + 1 is Y +
            /// c, so a·(sH·Y + sL + c·sH) = N with N = sH² + c·sH·sL + sL² in the half-size field.
            /// N is inverted recursively and multiplied into both halves of the conjugate.
            /// </summary>
            public static void Invert(byte[] s, int sp, int len)
            {
                if (len == 3)
                {
                    Invert(s, sp);
                    return;
                }
                // Reserves len bytes before halving len, so the frame holds two half-size values:
                // N in the first half and sL·(sL + c·sH) in the second.
                WorkStackPtr -= len;
                len >>= 1;
                Array.Copy(s, sp, WorkStack, WorkStackPtr, len);
                if (len != 3)
                {
                    MulByX(WorkStack, WorkStackPtr, len);
                }
                Array.Copy(s, sp + len, WorkStack, WorkStackPtr + len, len);
                Add(s, sp + len, WorkStack, WorkStackPtr, len);
                Multiply(WorkStack, WorkStackPtr + len, s, sp + len, len);
                Array.Copy(s, sp, WorkStack, WorkStackPtr, len);
                Square(WorkStack, WorkStackPtr, len);
                Add(WorkStack, WorkStackPtr, WorkStack, WorkStackPtr + len, len);
                Invert(WorkStack, WorkStackPtr, len);
                Multiply(s, sp, WorkStack, WorkStackPtr, len);
                Multiply(s, sp + len, WorkStack, WorkStackPtr, len);
                WorkStackPtr += len << 1;
            }

            /// <summary>
            /// Inverse of c1·X² + c2·X + c3 modulo X³ + X + 1, built from single-coefficient
            /// products and inverses; when both higher coefficients are zero only the constant
            /// needs inverting.
            /// </summary>
            public static void Invert(byte[] s, int sp)
            {
                byte c1 = s[sp];
                byte c2 = s[sp + 1];
                byte c3 = s[sp + 2];
                if (c1 == 0 && c2 == 0)
                {
                    s[sp + 2] = FieldElement.Invert(c3);
                    return;
                }
                byte c12 = FieldElement.Square(c1);
                byte beta = (byte)(c12 ^ Multiply(c2, c3));
                c12 ^= (byte)(FieldElement.Square(c2) ^ Multiply(c1, c3));
                byte recipD, phi, theta;
                if (c12 == 0)
                {
                    int temp = 0;
                    theta = (byte)temp;
                    phi = (byte)temp;
                    recipD = FieldElement.Invert(beta);
                }
                else
                {
                    theta = Multiply(beta, FieldElement.Invert(c12));
                    recipD = FieldElement.Square(theta);
                    recipD ^= 0x01;
                    phi = FieldElement.Invert((byte)(c12 ^ Multiply(recipD, beta)));
                    theta = Multiply(theta, phi);
                    recipD = Multiply(recipD, phi);
                }
                s[sp] = (byte)(Multiply(c1, theta) ^ Multiply(c2, phi));
                s[sp + 1] = (byte)(Multiply(c1, recipD)
                    ^ Multiply(c2, theta)
                    ^ Multiply(c1, phi));
                s[sp + 2] = (byte)(Multiply(c2, recipD) ^ Multiply(c1, phi));
            }

            /// <summary>
            /// The log of the inverse is 127 minus the log; index 127 is still inside the 128-entry
            /// antilog table.
            /// </summary>
            public static byte Invert(byte a)
            {
                return AntilogTable[127 - LogTable[a]];
            }

            /// <summary>
            /// In characteristic 2 the cross term vanishes: (sH·Y + sL)² = c·sH²·Y + (sH² + sL²),
            /// so both halves are squared, sH² is added to the low half and the high half is
            /// multiplied by c.
            /// </summary>
            public static void Square(byte[] s, int sp, int len)
            {
                if (len == 3)
                {
                    Square(s, sp);
                    return;
                }
                len >>= 1;
                Square(s, sp, len);
                Square(s, (sp + len), len);
                Add(s, (sp + len), s, sp, len);
                if (len != 3)
                {
                    MulByX(s, sp, len);
                }
            }

            /// <summary>
            /// (c0X² + c1X + c2)² = c0²X⁴ + c1²X² + c2² = (c0² + c1²)X² + c0²X + c2²; since
            /// squaring a coefficient is additive, c0 + c1 can be formed before squaring.
            /// </summary>
            public static void Square(byte[] s, int sp)
            {
                byte temp = s[sp];
                s[sp] ^= s[sp + 1];
                s[sp + 1] = temp;
                s[sp] = FieldElement.Square(s[sp]);
                s[sp + 1] = FieldElement.Square(s[sp + 1]);
                s[sp + 2] = FieldElement.Square(s[sp + 2]);
            }

            /// <summary>
            /// Doubles the log modulo 127.
            /// </summary>
            public static byte Square(byte a)
            {
                if (a == 0)
                {
                    return 0;
                }
                byte a2 = (byte)((LogTable[a] << 1) % 127);
                return AntilogTable[a2];
            }

            /// <summary>
            /// Undoes Square step by step: divides the high half by c to get sH², adds it to the
            /// low half to leave sL², then takes square roots of both halves.
            /// </summary>
            public static void Sqrt(byte[] s, int sp, int len)
            {
                if (len == 3)
                {
                    Sqrt(s, sp);
                    return;
                }
                len >>= 1;
                if (len != 3)
                {
                    DivByX(s, sp, len);
                }
                Add(s, (sp + len), s, sp, len);
                Sqrt(s, sp, len);
                Sqrt(s, (sp + len), len);
            }

            /// <summary>
            /// Reverses the base Square: the swap with addition turns (c0² + c1², c0², c2²) back
            /// into (c0², c1², c2²) before the coefficient roots.
            /// </summary>
            public static void Sqrt(byte[] s, int sp)
            {
                byte temp = s[sp + 1];
                s[sp + 1] ^= s[sp];
                s[sp] = temp;
                s[sp] = FieldElement.Sqrt(s[sp]);
                s[sp + 1] = FieldElement.Sqrt(s[sp + 1]);
                s[sp + 2] = FieldElement.Sqrt(s[sp + 2]);
            }

            /// <summary>
            /// An odd log l is made even by adding 127 before halving. Example: l = 3 gives 130,
            /// half 65, and 2·65 = 130 ≡ 3 mod 127.
            /// </summary>
            public static byte Sqrt(byte a)
            {
                if (a == 0)
                {
                    return 0;
                }
                byte l = LogTable[a];
                if ((l & 1) != 0)
                {
                    l += 127;
                }
                return AntilogTable[l >> 1];
            }

            /// <summary>
            /// Solves w² + w = z half by half, z = (zH, zL). Since the high half of w² + w is c·wH²
            /// + wH, wH is u/c where u solves u² + u = c·zH; of the roots u and u + 1 it keeps the
            /// one whose TraceOverX bit matches Trace of zL, so the low-half equation has a
            /// solution. That equation is wL² + wL = zL + wH², and wH² is obtained as (zH + wH)/c.
            /// </summary>
            public static void SkewRoot(byte[] s, int sp, int len)
            {
                if (len == 3)
                {
                    SkewRoot(s, sp);
                    return;
                }
                len >>= 1;
                WorkStackPtr -= len;
                Array.Copy(s, sp, WorkStack, WorkStackPtr, len);
                if (len != 3)
                {
                    MulByX(s, sp, len);
                }
                FieldElement.SkewRoot(s, sp, len);
                if (FieldElement.TraceOverX(s, sp, len) != FieldElement.Trace(s, sp + len, len))
                {
                    // Adding 1 to u flips the lowest bit of its constant term, the last byte of
                    // the half.
                    s[sp + len - 1] ^= 0x01;
                }
                if (len != 3)
                {
                    DivByX(s, sp, len);
                }
                // zH + wH equals c·wH², so dividing by c below leaves wH² in the work slot.
                Add(WorkStack, WorkStackPtr, s, sp, len);
                if (len != 3)
                {
                    DivByX(WorkStack, WorkStackPtr, len);
                }
                Add(s, (sp + len), WorkStack, WorkStackPtr, len);
                FieldElement.SkewRoot(s, (sp + len), len);
                WorkStackPtr += len;
            }

            /// <summary>
            /// One bit from the lowest bit of the half's last byte, XORed for 12-byte halves with
            /// that of byte 8; SkewRoot compares it with Trace of the low half.
            /// </summary>
            public static byte TraceOverX(byte[] s, int sp, int len)
            {
                byte bc = s[sp + len - 1];
                if (len == 12)
                {
                    bc ^= s[sp + 8];
                }
                return (byte)(bc & 0x01);
            }

            /// <summary>
            /// Three-coefficient case by table lookups: the constant through SkewRootTable, then
            /// the X² coefficient, after adding the square of the X coefficient, through
            /// QuarticRootTable, then the X coefficient corrected by the square of the new X²
            /// value. Each step reads the byte updated just before it.
            /// </summary>
            public static void SkewRoot(byte[] s, int sp)
            {
                s[sp + 2] = FieldElement.SkewRoot(s[sp + 2]);
                s[sp] ^= FieldElement.Square(s[sp + 1]);
                s[sp] = FieldElement.QuarticRootTable[s[sp]];
                s[sp + 1] ^= FieldElement.Square(s[sp]);
            }

            private static byte[] SkewRootTable = {
                0x00, 0x14, 0x16, 0x02, 0x72, 0x66, 0x64, 0x70, 0x12, 0x06,
				0x04, 0x10, 0x60, 0x74, 0x76, 0x62, 0x40, 0x54, 0x56, 0x42,
				0x32, 0x26, 0x24, 0x30, 0x52, 0x46, 0x44, 0x50, 0x20, 0x34,
				0x36, 0x22, 0x7a, 0x6e, 0x6c, 0x78, 0x08, 0x1c, 0x1e, 0x0a,
				0x68, 0x7c, 0x7e, 0x6a, 0x1a, 0x0e, 0x0c, 0x18, 0x3a, 0x2e,
				0x2c, 0x38, 0x48, 0x5c, 0x5e, 0x4a, 0x28, 0x3c, 0x3e, 0x2a,
				0x5a, 0x4e, 0x4c, 0x58
			};

            /// <summary>
            /// Indexes by a &gt;&gt; 1, so a and a ^ 1 give the same entry and the 64 entries cover
            /// every 7-bit input.
            /// </summary>
            public static byte SkewRoot(byte a)
            {
                return FieldElement.SkewRootTable[a >> 1];
            }

            /// <summary>
            /// Multiplies a len-byte block by its Y, with Y² = c·Y + 1: (aH·Y + aL)·Y = (c·aH +
            /// aL)·Y + aH. Over three-byte halves c is 1, giving a swap and one addition; larger
            /// blocks save aH, multiply it by c recursively, add aL, and move the saved aH into the
            /// low half.
            /// </summary>
            public static void MulByX(byte[] s, int sp, int len)
            {
                len >>= 1;
                if (len == 3)
                {
                    Swap(s, sp, s, (sp + len), 3);
                    Add(s, sp, s, (sp + len), 3);
                    return;
                }
                WorkStackPtr -= len;
                Array.Copy(s, sp, WorkStack, WorkStackPtr, len);
                MulByX(s, sp, len);
                Add(s, sp, s, (sp + len), len);
                Array.Copy(WorkStack, WorkStackPtr, s, sp + len, len);
                WorkStackPtr += len;
            }

            /// <summary>
            /// Reverses MulByX: from (H, L) = (c·aH + aL, aH) it recovers aH = L and aL = H + c·L.
            /// </summary>
            public static void DivByX(byte[] s, int sp, int len)
            {
                len >>= 1;
                if (len == 3)
                {
                    Swap(s, sp, s, (sp + len), 3);
                    Add(s, (sp + len), s, sp, 3);
                    return;
                }
                WorkStackPtr -= len;
                Array.Copy(s, sp + len, WorkStack, WorkStackPtr, len);
                MulByX(s, (sp + len), len);
                Add(s, (sp + len), s, sp, len);
                Array.Copy(WorkStack, WorkStackPtr, s, sp, len);
                WorkStackPtr += len;
            }

            /// <summary>
            /// XORs len bytes of t into s; s and t may be the same array at different offsets, as
            /// the halving routines use it.
            /// </summary>
            public static void Add(byte[] s, int sp, byte[] t, int tp, int len)
            {
                while (len-- != 0)
                {
                    s[sp++] ^= t[tp++];
                }
            }

            public static void Swap(byte[] s, int sp, byte[] t, int tp, int len)
            {
                while (len-- != 0)
                {
                    byte temp = s[sp];
                    s[sp++] = t[tp];
                    t[tp++] = temp;
                }
            }

            /// <summary>
            /// Returns 0 or 1 as the XOR of the lowest bits of fixed coefficient bytes for the
            /// block size; any len other than 12 or 24 is treated as a three-byte block.
            /// </summary>
            public static byte Trace(byte[] s, int sp, int len)
            {
                switch (len)
                {
                    case 12:
                        return (byte)((s[sp + 2] ^ s[sp + 5]) & 0x01);
                    case 24:
                        return (byte)((s[sp + 5] ^ s[sp + 8] ^ s[sp + 11]) & 0x01);
                    default:
                        return (byte)(s[sp + 2] & 0x01);
                }
            }

            private static byte[] QuarticRootTable = {
                0x00, 0x01, 0x10, 0x11, 0x06, 0x07, 0x16, 0x17, 0x7e, 0x7f,
				0x6e, 0x6f, 0x78, 0x79, 0x68, 0x69, 0x14, 0x15, 0x04, 0x05,
				0x12, 0x13, 0x02, 0x03, 0x6a, 0x6b, 0x7a, 0x7b, 0x6c, 0x6d,
				0x7c, 0x7d, 0x76, 0x77, 0x66, 0x67, 0x70, 0x71, 0x60, 0x61,
				0x08, 0x09, 0x18, 0x19, 0x0e, 0x0f, 0x1e, 0x1f, 0x62, 0x63,
				0x72, 0x73, 0x64, 0x65, 0x74, 0x75, 0x1c, 0x1d, 0x0c, 0x0d,
				0x1a, 0x1b, 0x0a, 0x0b, 0x2a, 0x2b, 0x3a, 0x3b, 0x2c, 0x2d,
				0x3c, 0x3d, 0x54, 0x55, 0x44, 0x45, 0x52, 0x53, 0x42, 0x43,
				0x3e, 0x3f, 0x2e, 0x2f, 0x38, 0x39, 0x28, 0x29, 0x40, 0x41,
				0x50, 0x51, 0x46, 0x47, 0x56, 0x57, 0x5c, 0x5d, 0x4c, 0x4d,
				0x5a, 0x5b, 0x4a, 0x4b, 0x22, 0x23, 0x32, 0x33, 0x24, 0x25,
				0x34, 0x35, 0x48, 0x49, 0x58, 0x59, 0x4e, 0x4f, 0x5e, 0x5f,
				0x36, 0x37, 0x26, 0x27, 0x30, 0x31, 0x20, 0x21
			};
        }

        /// <summary>
        /// An affine point; (0, 0) stands for the identity, which Add, Double and Halve test for
        /// and produce. Each point keeps its curve for a, Solve and the scratch elements temp0 and
        /// temp1, so all points of one curve share those two elements.
        /// </summary>
        private class Point
        {
            private EC161 outer;
            internal FieldElement x;
            internal FieldElement y;

            internal Point(EC161 outer)
            {
                this.outer = outer;
                this.x = new FieldElement();
                this.y = new FieldElement();
            }

            /// <summary>
            /// Copies coordinates into the new point's own elements, so arithmetic on the copy
            /// leaves that unchanged.
            /// </summary>
            internal Point(Point that, EC161 outer)
                : this(outer)
            {
                x.Copy(that.x);
                y.Copy(that.y);
            }

            /// <summary>
            /// Decodes a 21-byte x and picks the y returned by Solve according to sy, replacing the
            /// element made by the chained constructor.
            /// </summary>
            internal Point(byte[] sx, byte sy, EC161 outer)
                : this(outer)
            {
                x.Unpack(sx);
                y = outer.Solve(x, sy != 0);
            }

            /// <summary>
            /// Decodes Pack's 22-byte form: x from bytes 0–20, the y selector from byte 21.
            /// </summary>
            internal Point(byte[] s, EC161 outer)
                : this(outer)
            {
                Unpack(s);
            }

            /// <summary>
            /// Throws InvalidPoint unless s is exactly 22 bytes and Solve finds a y for x.
            /// </summary>
            internal void Unpack(byte[] s)
            {
                if (s.Length != 22)
                {
                    throw new ECException(ECErrorCode.InvalidPoint);
                }
                x.Unpack(s);
                y = outer.Solve(x, s[21] != 0);
                // ReferenceEquals is used because FieldElement's == operators dereference their
                // operands.
                if (ReferenceEquals(y, null))
                {
                    throw new ECException(ECErrorCode.InvalidPoint);
                }
            }

            /// <summary>
            /// 22 bytes: packed x, then one byte holding the lowest bit of the constant term of
            /// y/x, which together with x selects one of the two y values. For x = 0, where y/x is
            /// undefined, the byte is 1 when y is nonzero.
            /// </summary>
            internal byte[] Pack()
            {
                byte[] result = new byte[22];
                x.Pack(result);
                result[21] = 0;
                // Works on a copy so x stays intact; t *= y updates t in place.
                FieldElement t = new FieldElement(x);
                try
                {
                    t.Invert();
                    t *= y;
                }
                catch (GFException)
                { // x == 0
                    if (y != 0)
                    {
                        result[21] = 1;
                    }
                    return result;
                }
                result[21] = (byte)(t & 0x01);
                return result;
            }

            public void Copy(Point that)
            {
                x.Copy(that.x);
                y.Copy(that.y);
            }

            public bool Equals(Point that)
            {
                return (x == that.x && y == that.y);
            }

            /// <summary>
            /// Chord rule for y² + xy = x³ + A·x² + b: λ = (y1 + y2)/(x1 + x2), x3 = λ² + λ + x1 +
            /// x2 + A, y3 = λ·(x2 + x3) + x3 + y2, computed in place. Equal x with different y
            /// means the points are negatives, giving the identity; equal points go to Double.
            /// temp0 and temp1 are touched only after these checks, so the Double call cannot clash
            /// with them.
            /// </summary>
            public void Add(Point that)
            {
                if (x == 0 && y == 0)
                { // Zero
                    Copy(that);
                    return;
                }
                if (that.x == 0 && that.y == 0)
                { // Zero
                    return;
                }
                if (that.x == x)
                {
                    if (that.y == y)
                    {
                        Double();
                        return;
                    }
                    x.Zero();
                    y.Zero();
                    return;
                }
                FieldElement t = outer.temp0, t2 = outer.temp1;
                x.Add(that.x);
                t.Copy(x);
                t.Invert();
                t2.Copy(y);
                t2.Add(that.y);
                t.Mul(t2);
                x.Add(t);
                x.Add_a(outer.a);
                y.Copy(t);
                y.Square();
                x.Add(y);
                // y3 is formed from that's coordinates, since this point's x and y have already
                // been overwritten.
                y.Copy(that.x);
                y.Add(x);
                y.Mul(t);
                y.Add(x);
                y.Add(that.y);
            }

            /// <summary>
            /// Negation is (x, y) → (x, x + y). This negates itself, adds that, then negates the
            /// sum: −(−P + Q) = P − Q, leaving that unchanged.
            /// </summary>
            public void Subtract(Point that)
            {
                y.Add(x);
                Add(that);
                y.Add(x);
            }

            /// <summary>
            /// Tangent rule: λ = x + y/x, x' = λ² + λ + A, y' = y + x' + λ·(x + x'); t2 keeps the
            /// old x for the last term. Overwrites temp0 and temp1.
            /// </summary>
            public void Double()
            {
                FieldElement t = outer.temp0;
                t.Copy(x);
                try
                {
                    t.Invert();
                }
                catch (GFException)
                { // Zero
                    y.Zero();
                    return;
                }
                t.Mul(y);
                t.Add(x);
                FieldElement t2 = outer.temp1;
                t2.Copy(x);
                x.Copy(t);
                x.Square();
                x.Add(t);
                x.Add_a(outer.a);
                t2.Add(x);
                t2.Mul(t);
                y.Add(x);
                y.Add(t2);
            }

            /// <summary>
            /// Reverses Double: λ solves λ² + λ = x + A, and the trace of y + λ·x decides the case;
            /// when it is 0, λ is kept and x is added, otherwise λ + 1 is used. The half is x_h =
            /// √y with y holding that sum, and y_h = x_h² + λ·x_h, where x_h² is the value y holds
            /// just before the square root. Overwrites temp0 and temp1.
            /// </summary>
            public void Halve()
            {
                if (x == 0 && y == 0)
                { // Zero
                    return;
                }
                FieldElement x_ = outer.temp0;
                x_.Copy(x);
                x_.Add_a(outer.a);
                x_.SkewRoot();
                FieldElement tempx = outer.temp1;
                tempx.Copy(x_);
                tempx.Mul(x);
                y.Add(tempx);
                if (y.Trace() == 0)
                {
                    y.Add(x);
                }
                else
                {
                    x_.Add(0x01);
                }
                x.Copy(y);
                x.Sqrt();
                x_.Mul(x);
                y.Add(x_);
            }

            /// <summary>
            /// Right-to-left signed-digit multiplication: A runs through P, 2P, 4P, … and t records
            /// nothing pending (0), a +1 digit pending at the previous bit (2), or a carry
            /// propagating (1). A pending digit becomes +A, or −A with a carry if the next bit is
            /// also set, and A is then doubled twice. Example n = 3: bit 0 sets t = 2; bit 1
            /// subtracts P, sets t = 1 and makes A = 4P; the final Add gives 3P.
            /// </summary>
            public void ScalarMultiply(BigNumber n)
            {
                Point A = new Point(this, outer);
                x.Zero();
                y.Zero();
                if (n.IsZero)
                {
                    return;
                }
                int bl = n.BitLength;
                byte t = 0;
                for (int i = 0; i < bl; i++)
                {
                    switch (t)
                    {
                        case 0:
                            if (n.IsBitSet(i))
                            {
                                t = 2;
                            }
                            else
                            {
                                A.Double();
                            }
                            break;
                        case 1:
                            if (n.IsBitSet(i))
                            {
                                A.Double();
                            }
                            else
                            {
                                t = 2;
                            }
                            break;
                        case 2:
                            if (n.IsBitSet(i))
                            {
                                Subtract(A);
                                t = 1;
                            }
                            else
                            {
                                Add(A);
                                t = 0;
                            }
                            A.Double();
                            A.Double();
                            break;
                    }
                }
                // The top bit is always 1, so the loop ends in state 1 (a carry worth A) or state
                // 2 (a pending +1 worth A); either way one last Add(A) is needed.
                Add(A);
            }

            /// <summary>
            /// Computes n·P for a point of order r by halving: with bl = 160 (r has 161 bits), t =
            /// n·2^160 mod r, and n·P = t·2^−160·P. The bits of t below bl are read from the lowest
            /// up with ScalarMultiply's digit states, but the accumulator is halved, Horner style,
            /// instead of A being doubled, so each digit ends up divided by the power of two still
            /// ahead of it. A scalar that is a multiple of r gives the identity.
            /// </summary>
            public void SubgroupMultiply(BigNumber n)
            {
                Point A = new Point(this, outer);
                x.Zero();
                y.Zero();
                int bl = (outer.r.BitLength - 1);
                BigNumber t = n << bl;
                t %= outer.r;
                if (t.IsZero)
                {
                    return;
                }
                byte h = 0;
                for (int i = 0; i < bl; i++)
                {
                    switch (h)
                    {
                        case 0:
                            if (t.IsBitSet(i))
                            {
                                h = 2;
                            }
                            else
                            {
                                Halve();
                            }
                            break;
                        case 1:
                            if (t.IsBitSet(i))
                            {
                                Halve();
                            }
                            else
                            {
                                h = 2;
                            }
                            break;
                        case 2:
                            if (t.IsBitSet(i))
                            {
                                Subtract(A);
                                h = 1;
                            }
                            else
                            {
                                Add(A);
                                h = 0;
                            }
                            Halve();
                            Halve();
                            break;
                    }
                }
                // A pending carry adds P at weight 1; a pending +1 at bit bl − 1 adds P and then
                // takes the one halving it had not yet received.
                byte last2bits = h;
                switch (last2bits)
                {
                    case 1:
                        Add(A);
                        break;
                    case 2:
                        Add(A);
                        Halve();
                        break;
                }
                // Bit bl of t, weight 2^0, lies outside the loop and adds P once more; t is below
                // r, so no higher bit is set.
                if (t.IsBitSet(bl))
                {
                    Add(A);
                }
            }

            public override string ToString()
            {
                return "(" + x.ToString() + "," + y.ToString() + ")";
            }
        }

        /// <summary>
        /// Static, so shared by all instances; Random replaces it.
        /// </summary>
        private static RandomNumberGenerator RNG = RandomNumberGenerator.Create();
        /// <summary>
        /// One SHA-1 object per curve, reset with Initialize before each use by SessionKey and the
        /// hashing signature methods.
        /// </summary>
        private HashAlgorithm SHA = SHA1.Create();
        /// <summary>
        /// Curve byte that Add_a places into coefficient byte 11 in Solve, Add, Double and Halve.
        /// </summary>
        private byte a;
        private FieldElement b;
        /// <summary>
        /// Group order: checked by CheckGroupOrder and CheckDomainParams, the modulus for Sign and
        /// Verify, and the reducer of scalars in SubgroupMultiply.
        /// </summary>
        private BigNumber r;
        /// <summary>
        /// Multiplies r in CheckGroupOrder's size test.
        /// </summary>
        private byte k;
        private Point G;
        /// <summary>
        /// Set by SetDomainParams once G is decoded; until then the key and signing methods throw
        /// CurveUninitialised.
        /// </summary>
        private bool Initialised;
        /// <summary>
        /// Scratch owned by the curve: Point.Add, Double and Halve use both, Solve uses temp1, and
        /// each of these calls overwrites them.
        /// </summary>
        private FieldElement temp0;
        private FieldElement temp1;
    }
}
