/*
 * Implements key generation, public-key derivation, shared secrets, SHA-1 session keys and
 * Nyberg-Rueppel signing and verifying over GF(2^167), including the field and point arithmetic
 * underneath. SetDomainParams must succeed first: it stores a, b and the group order r and unpacks
 * the compressed generator G. Until then the key, secret, sign and verify methods throw
 * CurveUninitialised. Public methods turn byte arrays into BigNumber scalars and Points, scale
 * points with Point.SubgroupMultiply, and return compressed 21-byte points, raw x-coordinates or
 * signature bytes. Every GF167Element and Point keeps a back reference to its curve and borrows
 * the curve's work arrays W0 and W1 and its scratch elements temp0 and temp1, so arithmetic on one
 * EC167 instance has to run one call at a time.
 */
using System;
using System.Text;
using BasicCard.Crypto;

namespace BasicCard.Crypto.EC
{
    /// <summary>
    /// Represents a 167-bit elliptic curve, y^2 + xy = x^3 + ax^2 + b.
    /// </summary>
    public class EC167 : EllipticCurve
    {
        /// <summary>
        /// Field elements are polynomials of degree below 167 over GF(2); CheckGroupOrder also
        /// demands that r have exactly this many bits.
        /// </summary>
        private const int BitLength = 167;
        /// <summary>
        /// 167 / 8 + 1 = 21 bytes. This is the size of a packed element, a compressed point, a
        /// private key and each half of a signature.
        /// </summary>
        private const int ByteLength = BitLength / 8 + 1;
        /// <summary>
        /// Six 32-bit words give 192 bits, but only the low 7 bits of the top word are used (160 +
        /// 7 = 167).
        /// </summary>
        private const int IntLength = 6;
        /// <summary>
        /// Twelve words hold either an unreduced product of degree up to 332 or, in Div, a
        /// coefficient in words 0 to 5 paired with a polynomial in words 6 to 11.
        /// </summary>
        private const int WorkLength = 2 * IntLength;
        /// <summary>
        /// Shared scratch for Mul, Div, Square, Sqrt, SkewRoot and ReduceW0. Each call overwrites
        /// it and copies its result out before returning, so one field operation must finish before
        /// the next begins.
        /// </summary>
        private uint[] W0 = new uint[WorkLength];
        /// <summary>
        /// Second work array, used by Mul for the shifted multiplicand and by Div for the v pair.
        /// </summary>
        private uint[] W1 = new uint[WorkLength];
        /// <summary>
        /// Curve coefficient a, held as one byte and XORed into the low word, so only the lowest 8
        /// bits of a can be nonzero.
        /// </summary>
        private byte a;
        private GF167Element b;
        /// <summary>
        /// Group order; GenerateKeyPair, Sign, Verify and SubgroupMultiply all reduce scalars
        /// modulo it.
        /// </summary>
        private QuateDex.Math.BigNumber r;
        /// <summary>
        /// Generator, stored unpacked. Each use copies it into a new Point because the multiply
        /// routines overwrite their receiver.
        /// </summary>
        private Point G;
        /// <summary>
        /// Set only at the very end of SetDomainParams, after every parse has succeeded.
        /// </summary>
        private bool Initialised = false;
        /// <summary>
        /// Source of nonces for the Sign and HashAndSign overloads that take no nonce; it can be
        /// replaced through Random.
        /// </summary>
        private System.Security.Cryptography.RandomNumberGenerator RNG =
                        System.Security.Cryptography.RandomNumberGenerator.Create();
        /// <summary>
        /// One SHA-1 instance is reused by SessionKey and the HashAnd methods. Each resets it with
        /// Initialize first, so hashing calls on one curve must not overlap.
        /// </summary>
        private System.Security.Cryptography.HashAlgorithm SHA =
                        System.Security.Cryptography.SHA1.Create();

        /// <summary>
        /// Holds the slope lambda inside Point.Add, Point.Double and Point.Halve.
        /// </summary>
        private GF167Element temp0;
        /// <summary>
        /// Used by Solve, for the old x in Point.Double and for the product in Point.Halve; its
        /// contents never outlive the call that uses it.
        /// </summary>
        private GF167Element temp1;

        /// <summary>
        /// Leaves b, r and G null and Initialised false until SetDomainParams runs.
        /// </summary>
        public EC167()
        {
            // The scratch elements need only the back reference, not the domain parameters, so
            // they can be built before any parameters exist.
            temp0 = new GF167Element(this);
            temp1 = new GF167Element(this);
        }

        /// <summary>
        /// Constructs a new GF167 elliptic curve.
        /// </summary>
        /// <param name="a">Least significant byte of a</param>
        /// <param name="b">Big-endian byte array representing b (must be {lt} 2^167)</param>
        /// <param name="r">Big-endian byte array representing the order of the group. (must be {lt} 2^167)</param>
        /// <param name="G">Big-endian byte array representing a point on the curve.</param>
        /// <exception cref="ECException">if the parameters appear to be invalid.</exception>
        /// <exception cref="GFException">if any element is invalid (e.g. less than 2^167)</exception>
        public EC167(byte a, byte[] b, byte[] r, byte[] G)
            : this()
        {
            // Any failure escapes the constructor, so a curve built with these arguments is always
            // initialised.
            SetDomainParams(a, b, r, G);
        }


        /// <summary>
        /// Sets up EC167.
        /// </summary>
        /// <param name="domparams">Depends upon the type of n. If it is a byte then it is treated as the LSB of a.
        /// Otherwise the bytes are set as in the Init constructor.</param>
        /// <exception cref="ECException">if there is any problem with domain parameters (e.g. r &gt; 2^167)</exception>
        /// <exception cref="GFException">if there is a problem with any element such as length.</exception>
        public void SetDomainParams(params object[] domparams)
        {
            // Expects the same four-argument layout as the typed overload: a byte, then three byte
            // arrays.
            try
            {
                SetDomainParams((byte)domparams[0], (byte[])domparams[1],
                                (byte[])domparams[2], (byte[])domparams[3]);
            }
            catch (ECException e)
            {
                throw e;
            }
            catch (GFException e)
            {
                throw e;
            }
            catch (System.Exception e)
            {
                // Any other failure, such as an invalid cast or a missing argument, is reported as
                // a curve-order error, with the original exception as the inner exception.
                throw new ECException(ECErrorCode.BadCurveOrder, e);
            }
        }

        /// <summary>
        /// Sets up EC167.
        /// </summary>
        /// <param name="a">least significant byte of a</param>
        /// <param name="b">Big-endian byte array representing b (must be {lt} 2^167)</param>
        /// <param name="r">Big-endian byte array representing the order of the group. (must be {lt} 2^167)</param>
        /// <param name="G">Big-endian byte array representing a point on the curve.</param>
        /// <exception cref="ECException">if there is any problem with domain parameters (e.g. r &gt; 2^167)</exception>
        /// <exception cref="GFException">if there is a problem with any element such as length.</exception>
        public void SetDomainParams(byte a, byte[] b, byte[] r, byte[] G)
        {
            // r is range-checked on a separate BigNumber before any field is overwritten, so a bad
            // order leaves a, b, r and G as they were.
            QuateDex.Math.BigNumber rBigIgnored = new QuateDex.Math.BigNumber(r, true);
            CheckGroupOrder(rBigIgnored);
            // a and b must be stored before G, because unpacking G solves the curve equation with
            // them.
            this.a = a;
            // Throws GFException unless b is exactly 21 bytes with the top bit of its first byte
            // clear.
            this.b = new GF167Element(b, this);
            this.r = new QuateDex.Math.BigNumber(r, true);
            // Unpack recovers y from x through Solve, and throws InvalidPoint if the bytes are the
            // wrong length or x has no point on the curve.
            this.G = new Point(G, this);

            Initialised = true;
        }


        /// <summary>
        /// Checks that the group order has the expected bit length and is odd.
        /// </summary>
        private void CheckGroupOrder(QuateDex.Math.BigNumber r)
        {
            // Rejects any r whose bit length is not 167 or whose lowest bit is clear. For example,
            // 2^166 + 1 passes this first test and 2^166 does not.
            if (r.BitLength != BitLength ||             // must be BitLength bits (obviously
                !r.IsBitSet(0))   // and odd (by construction) so must have lsb set '
                throw new ECException(ECErrorCode.BadCurveOrder);
            
            r <<= 1;    // now want to test v  ery crudely that 
            r.SetBit(BitLength, !r.IsBitSet(BitLength));    // the highest bythis is a massive bodge to get around the crap cab'ility of my Nat. Lib.
            r--;
            r = r.Square();         //  (2r+1)^2 - 1 is at least twice BitLength
            if (r.BitLength > 169)
                throw new ECException(ECErrorCode.BadCurveOrder);
        }

        /// <summary>
        /// Checks the integrity of the domain parameters, in particular that order is a prime in the
        /// correct range and that it divides the group order exactly. The primality calculation uses
        /// 100 iterations of Rabin-Miller - which is enough to satisfy any cryptographic requirement for
        /// most key sizes.
        /// </summary>
        /// <exception cref="ECException">if there is any problem</exception>
        public void CheckDomainParams()
        {
            // SetDomainParams only range-checks r; this slower check adds primality and the order
            // of G.
            if (!Initialised)
                throw new ECException(ECErrorCode.CurveUninitialised);

            CheckGroupOrder(r);                                // ensure the order is in range

            // Runs 100 rounds of the library's Rabin-Miller test; a composite r is rejected with
            // BadCurveOrder.
            if (!r.RabinMillerPseudoPrime(100))              // Ensure it is a prime
                throw new ECException(ECErrorCode.BadCurveOrder);

            // (0,0) encodes the point at infinity, so a generator that decodes to it is rejected.
            if (G.x.Equals(0) && G.y.Equals(0))
                throw new ECException(ECErrorCode.BadG);

            // Full double-and-add is used rather than SubgroupMultiply. That method reduces its
            // scalar mod r, which would turn r into zero and return infinity for any G.
            Point p = new Point(G, this);
            p.ScalarMultiply(r);
            // r·G must be infinity, meaning the order of G divides the prime r.
            if (!p.x.Equals(0) || !p.y.Equals(0))
                throw new ECException(ECErrorCode.BadG);
        }

        /// <summary>
        /// Generates a 21-byte private key and its corresponding 21-byte public key.
        /// </summary>
        /// <returns>1st row is private key, 2nd row is public key.</returns>
        public byte[][] GenerateKeyPair()
        {
            if (!Initialised)
                throw new ECException(ECErrorCode.CurveUninitialised);

            // A 200-bit value reduced mod a 167-bit r makes residues differ in likelihood by at
            // most about r / 2^200, below 2^-33.
            QuateDex.Math.BigNumber pr = new QuateDex.Math.BigNumber();   // get a random r value
            pr.Randomise(200);          // must have sufficient bits to remove modular bias
            // pr now lies in 0 to r-1, below 2^167, so it fits in 21 bytes.
            pr %= r;

            byte[][] kp = new byte[2][];    // return array - first private, second public

            // The library's bytes are right-aligned in a 21-byte buffer, which leaves leading zero
            // bytes when the value is short.
            kp[0] = new byte[ByteLength];
            byte[] temp = pr.ToByteArray(true);   // ignore the sign, need le format 
            System.Array.Copy(temp, 0, kp[0], ByteLength - temp.Length, temp.Length);
                    // store the private key in the first element
            kp[1] = PublicKey(pr);  // get the public key

            // Both rows are 21 bytes: kp[0] holds the scalar and kp[1] the compressed point pr·G
            // produced by PublicKey.
            return kp;
        }

        /// <summary>
        /// Finds the public key corresponding to a private key. Does no actual verification.
        /// </summary>
        /// <param name="PrivateKey">Little-endian byte array representing the scalar.</param>
        /// <returns>Little-endian byte array representing the corresponding public key.</returns>
        /// <exception cref="ECException">if there is any problem</exception>
        public byte[] PublicKey(byte[] PrivateKey)
        {
            if (!Initialised)
                throw new ECException(ECErrorCode.CurveUninitialised);

            // The scalar need not be below r. SubgroupMultiply reduces it mod r, so k and k + r
            // give the same public key.
            QuateDex.Math.BigNumber scalar = new QuateDex.Math.BigNumber(PrivateKey, true);    // le format
            return PublicKey(scalar);
        }

        /// <summary>
        /// Finds the public key corresponding to a private key. Does no actual verification.
        /// </summary>
        /// <param name="PrivateKey">NatLib representing the private key.</param>
        /// <returns>Little-endian byte array representing the corresponding public key.</returns>
        /// <exception cref="ECException">if there is any problem</exception>
        internal byte[] PublicKey(QuateDex.Math.BigNumber privKey)
        {
            if (!Initialised)
                throw new ECException(ECErrorCode.CurveUninitialised);

            // Copy of G, because SubgroupMultiply overwrites its receiver.
            Point P = new Point(G, this);
            P.SubgroupMultiply(privKey);
            // Pack returns x as 21 big-endian bytes, with the top bit of the first byte selecting
            // between the two y values.
            return P.Pack();
        }

        /// <summary>
        /// Calculates a session key. Computes H(SharedSecret || KDP). 
        /// H denotes the hash function associated with the underlying SignatureAlgorithm.
        /// If the underlying algorithm is SHA1, then the result is a 20-byte array and so this can be
        /// used as 3 3DES keys with 4 bytes spare - and then some padding.
        /// </summary>
        /// <param name="KDP">Key derivation parameter about which the two parties must agree.</param>
        /// <param name="SharedSecret">Shared secret agreed between the two parties</param>
        /// <returns>A byte array of length according to the underlying signature algorithm.</returns>
        public byte[] SessionKey(byte[] KDP, byte[] SharedSecret)
        {
           // Hashes SharedSecret and then KDP as one SHA-1 stream, so the 20-byte result is
           // SHA-1(SharedSecret || KDP). It needs no curve state and has no Initialised check.
           SHA.Initialize();
            // The output buffer is the input array at the same offset, so TransformBlock copies
            // the bytes onto themselves and SharedSecret keeps its contents.
            SHA.TransformBlock(SharedSecret, 0, SharedSecret.Length, SharedSecret, 0);

            SHA.TransformFinalBlock(KDP, 0, KDP.Length);
            // Hash is only available after TransformFinalBlock has run.
            return SHA.Hash;
        }

        /// <summary>
        /// Hashes the data with the underlying hash function (SHA1 is current) and performs the
        /// signature of this by using the given private key.
        /// </summary>
        /// <param name="PrivateKey">a 21-byte representation of the private key</param>
        /// <param name="data">an array of bytes to hash and sign</param>
        /// <returns>The signature defined by the SignatureAlgorithm</returns>
        /// <exception cref="ECException">if the private key is invalid</exception>
        public byte[] HashAndSign(byte[] PrivateKey, byte[] data)
        {
            if (!Initialised)
                throw new ECException(ECErrorCode.CurveUninitialised);

            // Draws a fresh 160-bit nonce from RNG on every call.
            QuateDex.Math.BigNumber rand = new QuateDex.Math.BigNumber();
            rand.Randomise(160, RNG);

            // Converts the nonce to bytes so that it goes through the caller-nonce overload.
            return HashAndSign(PrivateKey, data, rand.ToByteArray(true));
        }
        /// <summary>
        /// Hashes the data with the underlying hash function (SHA1 is current) and performs the
        /// signature of this by using the given private key.
        /// </summary>
        /// <param name="PrivateKey">a 21-byte representation of the private key</param>
        /// <param name="data">an array of bytes to hash and sign</param>
        /// <param name="rand">a 20-byte (160-bit) random number, little-endian format.</param>
        /// <returns>The signature defined by the SignatureAlgorithm</returns>
        /// <exception cref="ECException">if the private key is invalid</exception>
        public byte[] HashAndSign(byte[] PrivateKey, byte[] data, byte[] rand)
        {
            if (!Initialised)
                throw new ECException(ECErrorCode.CurveUninitialised);

            // The SHA-1 digest is 20 bytes (160 bits), which Sign reads as the number e.
            SHA.Initialize();
            return Sign(PrivateKey, SHA.ComputeHash(data), rand);
        }

        /// <summary>
        /// Hashes the data with the underlying hash function (SHA1 is current) and verifies the
        /// signature of this by using the given public key.
        /// </summary>
        /// <param name="PublicKey">21-byte array corresponding to the public key</param>
        /// <param name="data">a byte array of data to be hashed and verified</param>
        /// <param name="signature">the signature to be verified.</param>
        /// <returns>true iff the parameters verify correctly</returns>
        public bool HashAndVerify(byte[] PublicKey, byte[] data, byte[] signature)
        {
            if (!Initialised)
                throw new ECException(ECErrorCode.CurveUninitialised);

            SHA.Initialize();
            // Verify sees the same digest that HashAndSign signed, so both must hash identical
            // data.
            return Verify(PublicKey, SHA.ComputeHash(data), signature);
        }
        /// <summary>
        /// Generates a shared secret using the given public and private keys.
        /// </summary>
        /// <param name="PrivateKey">A 21-byte array corresponding to the private key.</param>
        /// <param name="PublicKey">A 21-byte array corresponding to the public key.</param>
        /// <returns>21 bytes of shared secret.</returns>
        /// <exception cref="ECException">if the keys are invalid or this has not been initialised</exception>
        public byte[] SharedSecret(byte[] PrivateKey, byte[] PublicKey)
        {
            if (!Initialised)
                throw new ECException(ECErrorCode.CurveUninitialised);

            // Private scalar; it is not range-checked here.
            QuateDex.Math.BigNumber scalar = new QuateDex.Math.BigNumber(PrivateKey, true);    // le format
            // Unpacking throws InvalidPoint if PublicKey is not 21 bytes or its x has no point on
            // the curve.
            Point P = new Point(PublicKey, this);
            if (scalar.IsBitSet(0))
                scalar += r;

            // The result is priv·PublicKey. Because a·(b·G) = b·(a·G), both parties reach the same
            // point.
            P.SubgroupMultiply(scalar);
            // Only x is returned, as 21 big-endian bytes; y is discarded.
            return P.x.toByteArray();
        }

        /// <summary>
        /// Sets/gets the Signature Algorithm. The only allowed value is SignatureAlgorithm.NR (unless this
        /// property is set, this class behaves as if it were configured to use NR).
        /// </summary>
        public SignatureAlgorithm SignatureAlgorithm
        {
            // NR is returned regardless of any earlier set, because nothing is stored.
            get { 
                return SignatureAlgorithm.NR; 
            }
            set {
                // Assigning NR is accepted and stores nothing; any other value throws
                // NotSupportedException.
                if (value != SignatureAlgorithm.NR)
                    throw new System.NotSupportedException("Algorithm not supported. Use NR signature algorithm instead");
            }
        }

        /// <summary>
        /// Performs the signature of a pre-hashed value using the given private key.
        /// </summary>
        /// <param name="PrivateKey">a 21-byte representation of the private key</param>
        /// <param name="hash">a pre-hashed value to sign (same as the underlying hash function length)</param>
        /// <returns>The signature defined by the SignatureAlgorithm</returns>
        /// <exception cref="ECException">if the private key is invalid</exception>
        public byte[] Sign(byte[] PrivateKey, byte[] hash)
        {
            if (!Initialised)
                throw new ECException(ECErrorCode.CurveUninitialised);

            // Draws a fresh 160-bit nonce from RNG on every call.
            QuateDex.Math.BigNumber rand = new QuateDex.Math.BigNumber();
            rand.Randomise(160, RNG);

            return Sign(PrivateKey, hash, rand);
        }
        /// <summary>
        /// Performs the signature of a pre-hashed value using the given private key.
        /// </summary>
        /// <param name="PrivateKey">a 21-byte representation of the private key</param>
        /// <param name="hash">a pre-hashed value to sign (same as the underlying hash function length)</param>
        /// <param name="rand">a 20-byte (160-bit) random number, little-endian format.</param>
        /// <returns>The signature defined by the SignatureAlgorithm</returns>
        /// <exception cref="ECException">if the private key is invalid</exception>
        public byte[] Sign(byte[] PrivateKey, byte[] hash, byte[] rand)
        {
            // Reads the caller's nonce with the same library flag used for keys and hashes.
            return Sign(PrivateKey, hash, new QuateDex.Math.BigNumber(rand, true));
        }
        /// <summary>
        /// Performs the signature of a pre-hashed value using the given private key.
        /// </summary>
        /// <param name="PrivateKey">a 21-byte representation of the private key</param>
        /// <param name="hash">a pre-hashed value to sign (same as the underlying hash function length)</param>
        /// <param name="rand">a 20-byte (160-bit) random number, little-endian format.</param>
        /// <returns>The signature defined by the SignatureAlgorithm</returns>
        /// <exception cref="ECException">if the private key is invalid</exception>
        private byte[] Sign(byte[] PrivateKey, byte[] hash, QuateDex.Math.BigNumber rand)
        {
            if (!Initialised)
                throw new ECException(ECErrorCode.CurveUninitialised);

            // e: the hash read as a number.
            QuateDex.Math.BigNumber val = new QuateDex.Math.BigNumber(hash, true);
            QuateDex.Math.BigNumber c, d;
            QuateDex.Math.BigNumber privateKey = new QuateDex.Math.BigNumber(PrivateKey, true);    // le format
            Point P;

            // Nyberg-Rueppel: c = (x(kG) + e) mod r and s = (k - c·priv) mod r. If c comes out
            // zero, the loop retries with k + 1.
            for (; ; )
            {
                // Keeps only the top 160 bits of the nonce. For example, a 170-bit value is
                // shifted right by 10.
                if (rand.BitLength > 160)
                    rand >>= rand.BitLength - 160;  // only 160 bits are allowed, to avoid bias pick the top 160 bits.
                
                P = new Point(G, this);
                P.SubgroupMultiply(rand);

                // Reads P's x coordinate back as a number from its 21 big-endian bytes.
                c = new QuateDex.Math.BigNumber(P.x.toByteArray(), true);
                c += val;                                   // c = (e+w(x_1)) mod r
                c %= r;
                // With c = 0, s would equal k and not involve the key at all, and Verify rejects
                // such a signature, so another nonce is tried.
                if (!c.IsZero)
                    break;
                rand++;
            }
            // d = c·priv mod r, so 0 <= d <= r-1.
            d = (privateKey * c) % r;
            // Adding r first keeps the BigNumber nonnegative. k is below 2^160 < r, so when k < d
            // the value k - d + r lies in 1 to r-1.
            if (rand < d)
                rand += r;                                  // d = (ck-w) mod r
            rand -= d;
            

            // The signature is 42 bytes: c right-aligned in bytes 0 to 20 and s right-aligned in
            // bytes 21 to 41, each zero-padded in front.
            byte[] ret = new byte[2 * ByteLength];
            byte[] temp = c.ToByteArray(true);   // ignore the sign, need le format 
            System.Array.Copy(temp, 0, ret, ByteLength - temp.Length, temp.Length);
            temp = rand.ToByteArray(true);   // ignore the sign, take the new number
            System.Array.Copy(temp, 0, ret, 2 * ByteLength - temp.Length, temp.Length);

            return ret;
        }

        /// <summary>
        /// Verifies a signature created using Sign.
        /// </summary>
        /// <param name="PublicKey">21-byte array corresponding to the public key</param>
        /// <param name="hash">a pre-hashed value (the same length as the underlying hash function)</param>
        /// <param name="signature">the signature to be verified.</param>
        /// <returns>true iff the parameters verify correctly</returns>
        public bool Verify(byte[] PublicKey, byte[] hash, byte[] signature)
        {
            if (!Initialised)
                throw new ECException(ECErrorCode.CurveUninitialised);

            // Splits the signature into two 21-byte halves, c first; a signature shorter than 42
            // bytes makes Array.Copy throw.
            byte[] temp = new byte[ByteLength];
            System.Array.Copy(signature, 0, temp, 0, ByteLength);
            QuateDex.Math.BigNumber c = new QuateDex.Math.BigNumber(temp, true);
            // Sign never emits c = 0, so such a signature is refused before any point arithmetic.
            if (c.IsZero)
                return false;               // perhaps do better checking here?

            System.Array.Copy(signature, ByteLength, temp, 0, ByteLength);
            QuateDex.Math.BigNumber d = new QuateDex.Math.BigNumber(temp, true);

            Point Q,P;
            try {
                // An invalid public key throws ECException, which is reported as a failed
                // verification rather than an error.
                Q = new Point(PublicKey, this);     // will fail if the public key does not contain a valid point
                P = new Point(G, this);
            }
            catch(ECException){ return false;}

            // SubgroupMultiply reduces both c and s mod r internally.
            Q.SubgroupMultiply(c);     // Calculate Q := c.Q  , (Q = Pkey)
            P.SubgroupMultiply(d);      // Calcualte P := d.P

            // Calculate P := Q + P  = c.Q + d.P  = c.k.P + d.P    (Q = k.P)

            P.Add(Q);

            // For a valid signature, c·Q + s·G = (c·priv + k - c·priv)·G = k·G, so this x equals
            // the one Sign added to e.
            d = new QuateDex.Math.BigNumber(P.x.toByteArray(), true);    // calculate c := x_1 + e mod n
            d %= r;

            // Computes (c - x) mod r without a negative intermediate, which undoes c = x + e.
            if (c < d)
                c += r;
            c -= d;
            c %= r;
            // The recovered e must equal the hash read as a number.
            d = new QuateDex.Math.BigNumber(hash, true); // and test c == e?
            return (c == d);
        }

        /// <summary>
        /// Solves the elliptic curve equation y^2+xy = x^3+a.x^2+b over GF(2^167). Essentially finds
        /// square roots using linear algebra with the sparse array techniques due to Schroeppel,
        /// Orman, O'Malley and Spatscheck, modified by Fong, Hankerson, Lopez and Menezes.
        /// </summary>
        /// <param name="x">a defining element, x</param>
        /// <param name="which">which of y1 and y2 to return</param>
        /// <returns>y, or null if no such value.</returns>
        private GF167Element Solve(GF167Element x, bool which)
        {
            // Substituting y = x·z into y^2 + xy = x^3 + ax^2 + b and dividing by x^2 gives z^2 +
            // z = x + a + b/x^2. SkewRoot solves this for z.
            GF167Element y = new GF167Element(x, this);

            // y holds x^2 here, as the divisor of b.
            y.Square();

            GF167Element temp = temp1;
            temp.Copy(b);

            try
            {
                // Div throws when x^2 is zero, which happens only when x = 0.
                temp.Div(y);
            }
            catch (GFException)
            {
                // b/a is undefined - ie b != 0 and a = 0
                // so one of the solutions is infinity. this - looking
                // at the GF code it still does Trace on zero so will return 0
                // anyway (which is the right answer for f(x) = x^2 + c).
                // one of these is zero and the other is b^{2^{n-1}}

                if (which)
                {
                    // With x = 0, which = true gives sqrt(b), the y with y^2 = b. Otherwise the
                    // caller gets (0,0), which the Point code treats as infinity.
                    y.Copy(b);
                    y.Sqrt();
                }
                else
                    y.Initialise(0);

                return y;
            }

            temp.Add(a);
            temp.Add(x);
            // A nonzero Trace means z^2 + z = c has no root in the field, so no curve point has
            // this x.
            if (temp.Trace() != 0)
                return null;

            y.Copy(temp);
            // SkewRoot gives one root z; the other root is z + 1, chosen when which is true.
            y.SkewRoot();

            if (which)
                y.Add(1);

            // y = x·z.
            y.Mul(x);

            return y;
        }

        /// <summary>
        /// Returns the degree of the polynomial in words 6 to 11, with bit 0 of word 6 as degree 0.
        /// It throws DivideByZero when those words are all zero, which is how Div reports a zero
        /// divisor.
        /// </summary>
        private static uint Degree(uint[] W)
        {
            for (uint i = WorkLength - 1; i >= IntLength; i--)
                if (W[i] != 0)
                {
                    // The top bit of word i has degree 32(i-6) + 31 = 32i - 161, e.g. 31 for word
                    // 6 and 191 for word 11.
                    uint retn = i * 32 - 161;
                    uint mask = 1u << 31;
                    for (; ; )
                    {
                        if ((W[i] & mask) != 0)
                            return retn;
                        retn--;
                        mask >>= 1;
                    }
                }
            throw new GFException(GFErrorCode.DivideByZero);
        }

        /// <summary>
        /// Divides a 12-word pair by x. The high half (words 6 to 11) is shifted exactly, and the
        /// low half is divided by x modulo the field polynomial.
        /// </summary>
        private static void ShiftRight12(uint[] W)
        {
            // An odd low half first has x^167 + x^6 + 1 added: XOR 64 sets x^6, XOR 128 into word
            // 5 sets x^167, and the x^0 term cancels bit 0, which the shift then drops.
            if ((W[0] & 1) != 0)
            {
                W[0] ^= 64;
                W[5] ^= 128;
            }
            for (int i = 0; i < WorkLength; i++)
            {
                W[i] >>= 1;
                // Moves the lowest bit of each higher word into bit 31 of the word below, treating
                // the twelve words as one number.
                if (i < WorkLength - 1 && (W[i + 1] & 1) != 0)
                    W[i] |= 1u << 31;
            }
        }

        /// <summary>
        /// Adds two pairs over GF(2). Both halves are XORed, so the relation Div keeps between them
        /// also holds for the sum.
        /// </summary>
        private static void Xor12(uint[] W0, uint[] W1)
        {
            for (int i = 0; i < WorkLength; i++)
                W0[i] ^= W1[i];
        }

        /// <summary>
        /// Used for code testing
        /// </summary>
        public System.Security.Cryptography.RandomNumberGenerator Random
        {
            set 
            {
                // Only the Sign and HashAndSign overloads that draw their own nonce read RNG.
                RNG = value;
            }
        }

        /// <summary>
        /// Precomputed rows of six words for SkewRoot. Row i is XORed into the result when bit 83 +
        /// i of the remaining value is set, for i from 0 to 83.
        /// </summary>
        private static uint[,] SkewRootTable = new uint[,]
        {
            { 2387881504u, 1616165178u, 1832988492u, 2518717368u, 2901777010u, 3u },
            { 2859338240u, 1726354556u, 721428304u, 3065410718u, 158669218u, 2u },
            { 3470110468u, 4208750873u, 923503041u, 3589045242u, 3269685931u, 103u },
            { 4198878116u, 3722850489u, 634015211u, 2037478430u, 989460047u, 102u },
            { 1957224626u, 2677173440u, 509235882u, 3948268452u, 1001155812u, 102u },
            { 4225621976u, 2103964123u, 1588287821u, 503036949u, 971716827u, 79u },
            { 4213037016u, 2103943643u, 1286297933u, 503036949u, 971716827u, 79u },
            { 1501224142u, 459912516u, 1664823442u, 737123913u, 620815108u, 77u },
            { 3012448988u, 1202675966u, 346087412u, 440387157u, 4085110162u, 42u },
            { 296637178u, 58969214u, 3799686526u, 705677839u, 1669043676u, 102u },
            { 3501376658u, 4076881188u, 404431888u, 3710189576u, 2258241824u, 101u },
            { 683936256u, 2890027032u, 1526770112u, 1817874436u, 1279916032u, 0u },
            { 1285268740u, 2566447469u, 1544229977u, 1802000224u, 2207431489u, 101u },
            { 768096328u, 2801004608u, 1595936808u, 1688106276u, 16811584u, 0u },
            { 3153288682u, 4025441581u, 426845435u, 4132787415u, 238747629u, 43u },
            { 1687725108u, 3032017250u, 1581323308u, 1840956774u, 51547856u, 41u },
            { 988629890u, 233198681u, 990911435u, 7959702u, 2748314319u, 40u },
            { 3800662308u, 4102473835u, 2051675245u, 3720006158u, 725228793u, 102u },
            { 2091442354u, 2675600482u, 509228068u, 1811389798u, 655535760u, 100u },
            { 233388362u, 2188465355u, 1001411173u, 3224158187u, 3003948601u, 40u },
            { 2190082048u, 3399762022u, 805353108u, 3672958104u, 1161617842u, 2u },
            { 1833023864u, 486225931u, 627704047u, 728781903u, 2292250333u, 78u },
            { 2665312144u, 1767690715u, 2072730055u, 348894072u, 971733151u, 79u },
            { 1418978692u, 2568012175u, 1485529847u, 3955434914u, 2517400893u, 101u },
            { 2086137732u, 896668055u, 59493175u, 2274999718u, 3661989181u, 101u },
            { 2324299776u, 3403956324u, 805353104u, 3672958106u, 1161617826u, 2u },
            { 2103180760u, 1030951399u, 598431253u, 2413542831u, 832480057u, 77u },
            { 3994199092u, 2128521478u, 1849795260u, 3075879420u, 1177448306u, 43u },
            { 2657054608u, 1767674335u, 1804294615u, 348894072u, 971733407u, 79u },
            { 233388362u, 2188989643u, 1001411141u, 3223691243u, 3003947577u, 40u },
            { 1356779168u, 419985908u, 365035410u, 2177573056u, 4118276516u, 3u },
            { 1890763922u, 3171566892u, 404423792u, 1341596228u, 2190621952u, 101u },
            { 3090171026u, 1875019048u, 1075523266u, 2491242508u, 2399064580u, 103u },
            { 2109077502u, 2675666195u, 1047628071u, 1097309551u, 3773378205u, 3u },
            { 1166390136u, 2964973595u, 2120919911u, 1191888235u, 3436027037u, 76u },
            { 3129033136u, 4025378953u, 919257163u, 1553290334u, 3491893839u, 78u },
            { 1777573226u, 919338381u, 1978753753u, 2903931085u, 378296809u, 41u },
            { 1505810652u, 826896514u, 933281956u, 2894705355u, 4194880560u, 40u },
            { 1174642980u, 817670317u, 1850404435u, 117622130u, 2127860015u, 100u },
            { 1884146596u, 922892505u, 97188715u, 2744976004u, 2143622893u, 100u },
            { 3530541974u, 3508835445u, 1662000409u, 3676384410u, 158403051u, 2u },
            { 1296152940u, 309409835u, 627704901u, 3106193195u, 708483769u, 102u },
            { 1967782392u, 489887969u, 569013761u, 2883268525u, 2501812905u, 76u },
            { 2103180760u, 3178435047u, 598431285u, 2413018543u, 832481081u, 77u },
            { 2753176608u, 1821518308u, 104953530u, 3060845484u, 3174458820u, 3u },
            { 3079041756u, 3852419254u, 278940948u, 1989405557u, 3128525723u, 42u },
            { 142413622u, 2822782419u, 231865103u, 3966407298u, 4249299581u, 1u },
            { 3932131088u, 4276490621u, 587939803u, 3713823902u, 626392043u, 77u },
            { 808666550u, 125996303u, 1112612989u, 10471942u, 2759857625u, 1u },
            { 964255210u, 625679691u, 695308911u, 750366799u, 1258692175u, 41u },
            { 2754618386u, 1689945474u, 1083916812u, 347260910u, 2586086000u, 103u },
            { 16715574u, 2852683253u, 500301587u, 3966640320u, 4250348525u, 1u },
            { 4291952088u, 4158083457u, 330031233u, 1429690679u, 1956790795u, 79u },
            { 8519680u, 16388u, 268435472u, 0u, 0u, 0u },
            { 747184420u, 746219619u, 373961893u, 106077542u, 791834265u, 102u },
            { 3312171338u, 1387369679u, 1672509655u, 463922595u, 3210769725u, 42u },
            { 3688553704u, 3655694788u, 367129264u, 1405187603u, 4112968962u, 3u },
            { 959271882u, 801342585u, 1613798731u, 752703501u, 3824918605u, 42u },
            { 4264814006u, 1602104709u, 777109649u, 2474614142u, 4029309739u, 3u },
            { 2548725998u, 1637710958u, 494581374u, 2620123633u, 3317486966u, 78u },
            { 481977490u, 737731948u, 1411060952u, 114120544u, 2207415104u, 101u },
            { 3793323268u, 1546551625u, 1745590505u, 2977042142u, 3286496491u, 103u },
            { 3658663072u, 2036640166u, 1858201110u, 927710744u, 4097057686u, 3u },
            { 1165671502u, 447845870u, 1673221756u, 2873419179u, 832223088u, 77u },
            { 2752562u, 136883302u, 1188705462u, 2730626114u, 656076724u, 100u },
            { 4155306734u, 1603759186u, 511318926u, 3109931957u, 2314561654u, 78u },
            { 481977490u, 737731948u, 1411060952u, 114120544u, 2341632832u, 103u },
            { 2146105594u, 3177184326u, 1434103996u, 1198764541u, 1866622834u, 100u },
            { 31594606u, 2829679620u, 1039802384u, 3326657609u, 2215125280u, 76u },
            { 808666550u, 125996303u, 1112612989u, 10471942u, 2912949721u, 3u },
            { 29890632u, 2692862050u, 2065700006u, 1686816779u, 51564180u, 0u },
            { 4263110020u, 1465287139u, 1754002471u, 834507068u, 3543174303u, 103u },
            { 0u, 0u, 0u, 0u, 0u, 2u },
            { 3689995470u, 3519927714u, 1396426246u, 4043536977u, 1614545590u, 79u },
            { 31594618u, 2829679620u, 1039802384u, 3326657609u, 67641632u, 100u },
            { 481977490u, 737731948u, 1411060952u, 114120544u, 3415374656u, 101u },
            { 20u, 0u, 0u, 0u, 0u, 40u },
            { 29890652u, 2692862050u, 2065700006u, 1686816779u, 51564180u, 41u },
            { 1766693744u, 374020691u, 558807303u, 599044207u, 3320416413u, 94u },
            { 971594206u, 2380485867u, 993154799u, 1114731663u, 295106141u, 0u },
            { 940261796u, 625617135u, 113800959u, 2218373318u, 362731389u, 96u },
            { 1166390136u, 2964974099u, 2121181487u, 1193985355u, 3303608029u, 78u },
            { 940261808u, 625617135u, 113800959u, 2218373318u, 362731389u, 64u },
            { 2387881504u, 1616165178u, 1833512780u, 2518717368u, 2901777010u, 3u }
        };

        /// <summary>
        /// An element of GF(2^167), held as six 32-bit words, least significant word first.
        /// </summary>
        private class GF167Element
        {
            /// <summary>
            /// Back reference, used to reach the curve's shared W0 and W1.
            /// </summary>
            private EC167 outer;
            /// <summary>
            /// Word 0 holds bits 0 to 31; the top word keeps only bits 160 to 166.
            /// </summary>
            private uint[] a = new uint[IntLength];

            /// <summary>
            /// Copies the words, so later changes to either element leave the other unaffected.
            /// </summary>
            internal GF167Element(GF167Element that, EC167 outer)
            {
                this.outer = outer;
                Copy(that);
            }

            /// <summary>
            /// The element starts as zero, since a new uint array is zero-filled.
            /// </summary>
            internal GF167Element(EC167 outer)
            {
                this.outer = outer;
            }

            /// <summary>
            /// Sets only the lowest word; for example, 1 gives the field's one.
            /// </summary>
            internal GF167Element(uint x, EC167 outer)
            {
                this.outer = outer;
                a[0] = x;
            }

            internal GF167Element(byte[] b, EC167 outer)
            {
                this.outer = outer;
                Initialise(b);
            }

            /// <summary>
            /// Resets to the small value x by clearing words 1 to 5.
            /// </summary>
            internal void Initialise(uint x)
            {
                for (int i = 1; i < IntLength; i++)
                    a[i] = 0;
                a[0] = x;
            }

            /// <summary>
            /// Loads the element from a big-endian byte array of ByteLength bytes.
            /// </summary>
            internal void Initialise(byte[] b)
            {
                // 21 bytes hold 168 bits, and only the highest is out of range, so rejecting a set
                // top bit keeps values below 2^167.
                if (b.Length != ByteLength || (b[0] & 0x80) != 0)
                    throw new GFException(GFErrorCode.InvalidLength);

                // Byte 0 supplies bits 160 to 166. Bytes 1 to 4 form word 4, and so on down to
                // bytes 17 to 20 for word 0, each read big-endian.
                a[5] = b[0];
                int pos = 1;
                for (int i = 4; i >= 0; i--)
                {
                    uint word = 0;
                    for (int j = 0; j < 4; j++)
                        word = (word << 8) | b[pos++];
                    a[i] = word;
                }
            }

            /// <summary>
            /// Returns the element as a big-endian byte array of ByteLength bytes.
            /// </summary>
            internal byte[] toByteArray()
            {
                // Exact inverse of Initialise(byte[]): words 0 to 4 fill bytes 20 down to 1, with
                // the least significant byte last.
                byte[] bytes = new byte[ByteLength];
                int pos = ByteLength;
                for (int i = 0; i < 5; i++)
                {
                    uint word = a[i];
                    for (int j = 0; j < 4; j++)
                    {
                        bytes[--pos] = (byte)word;
                        word >>= 8;
                    }
                }
                // The top word fits in one byte because reduction keeps it at 127 or below.
                bytes[0] = (byte)a[5];
                return bytes;
            }

            internal void Copy(GF167Element that)
            {
                System.Array.Copy(that.a, 0, a, 0, IntLength);
            }

            /// <summary>
            /// Prints hex words from most to least significant, separated by spaces and without
            /// zero padding, so the output is for display only.
            /// </summary>
            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();
                for (int i = IntLength - 1; i >= 0; i--)
                {
                    if (i < IntLength - 1)
                        sb.Append(" ");
                    sb.Append(a[i].ToString("X"));
                }
                return sb.ToString();
            }

            internal bool Equals(GF167Element that)
            {
                for (int i = 0; i < IntLength; i++)
                    if (a[i] != that.a[i])
                        return false;
                return true;
            }

            /// <summary>
            /// Compares with a small constant; Equals(0) on both coordinates is how the point at
            /// infinity (0,0) is detected.
            /// </summary>
            internal bool Equals(uint x)
            {
                for (int i = 1; i < IntLength; i++)
                    if (a[i] != 0)
                        return false;
                return a[0] == x;
            }

            internal bool testBit(int n)
            {
                // n counts from bit 0 of word 0 and must be below 192.
                return (a[n / 32] & (1u << (n % 32))) != 0;
            }

            /// <summary>
            /// Field addition is XOR, which is also subtraction, so adding the same value twice
            /// restores the original.
            /// </summary>
            internal void Add(GF167Element that)
            {
                for (int i = 0; i < IntLength; i++)
                    a[i] ^= that.a[i];
            }

            internal void Add(uint x)
            {
                // Adds a small constant, such as the curve coefficient a or 1, by XOR into the low
                // word.
                a[0] ^= x;
            }

            /// <summary>
            /// Multiplies by that, using shift-and-add into the work array followed by reduction.
            /// </summary>
            internal void Mul(GF167Element that)
            {
                // Comb multiplication: product accumulates this·that, and shifted holds this
                // shifted left by the current bit offset s.
                uint[] product = outer.W0;
                uint[] shifted = outer.W1;

                // The degree is at most 166 + 166 = 332, which fits in words 0 to 10.
                for (int i = 0; i < 11; i++)
                    product[i] = 0;
                System.Array.Copy(a, 0, shifted, 0, IntLength);
                // A seventh word catches the bits pushed out of word 5 by up to 31 shifts.
                shifted[IntLength] = 0;

                uint mask = 1;
                for (; ; )
                {
                    // If word i of that has bit s set, the term this·x^(32i + s) is added by
                    // XORing shifted, already moved left by s, in at word offset i.
                    for (int i = 0; i < IntLength; i++)
                        if ((that.a[i] & mask) != 0)
                            for (int j = 0; j <= IntLength; j++)
                                product[i + j] ^= shifted[j];

                    mask <<= 1;
                    // After 32 bit positions the mask overflows to zero, by which point every bit
                    // of that has been used.
                    if (mask == 0)
                        break;

                    for (int j = IntLength; j > 0; j--)
                        shifted[j] = (shifted[j] << 1) | (shifted[j - 1] >> 31);
                    shifted[0] <<= 1;
                }
                // Reduces the product and writes it back into this element.
                ReduceW0();
            }

            /// <summary>
            /// Divides by that using a binary extended Euclidean algorithm.
            /// </summary>
            /// <exception cref="GFException">if that is zero</exception>
            internal void Div(GF167Element that)
            {
                // u and v are pairs (L, H), with L in words 0 to 5 and H in words 6 to 11, kept so
                // that H·this ≡ L·that modulo the field polynomial. When some H reaches 1, its L
                // equals this/that.
                uint[] u = outer.W0;
                uint[] v = outer.W1;

                // u starts as (this, that), which satisfies the relation trivially.
                System.Array.Copy(a, 0, u, 0, IntLength);
                System.Array.Copy(that.a, 0, u, IntLength, IntLength);
                for (int i = 0; i < WorkLength; i++)
                    v[i] = 0;
                // v starts as (0, f). Bit 7 of word 11 is degree 167 and bits 0 and 6 of word 6
                // are degrees 0 and 6, so H = x^167 + x^6 + 1 ≡ 0 and the relation holds with L =
                // 0.
                v[11] = 128;
                v[6] = 65;

                uint degU;
                // 167 is the degree of the polynomial held in v.
                uint degV = BitLength;
                for (; ; )
                {
                    // Throws DivideByZero on the first pass if that is zero.
                    degU = Degree(u);
                    // Strips factors of x from u's H. ShiftRight12 also divides L by x modulo f,
                    // so the relation survives.
                    while ((u[6] & 1) == 0)
                    {
                        ShiftRight12(u);
                        degU--;
                    }
                    // H = 1 means this ≡ L·that, so L is the quotient.
                    if (degU == 0)
                    {
                        System.Array.Copy(u, 0, a, 0, IntLength);
                        return;
                    }

                    // Lowers whichever pair has the higher degree toward the other's degree,
                    // XORing in the other pair when its H is odd and then dividing by x.
                    for (; ; )
                    {
                        if (degV > degU)
                        {
                            if ((v[6] & 1) != 0)
                                Xor12(v, u);
                            ShiftRight12(v);
                            degV--;
                            continue;
                        }

                        for (; degU > degV; degU--)
                        {
                            if ((u[6] & 1) != 0)
                                Xor12(u, v);
                            ShiftRight12(u);
                        }

                        // With matching degrees, an even H in u lets u be folded into v and then
                        // shifted; otherwise v is folded into u, provided v's H is even.
                        if ((u[6] & 1) == 0)
                        {
                            Xor12(v, u);
                            degV = Degree(v);
                            if (degV == 0)
                            {
                                // v's H has reached 1, so its L is the quotient.
                                System.Array.Copy(v, 0, a, 0, IntLength);
                                return;
                            }
                            ShiftRight12(u);
                            degU--;
                        }
                        else
                        {
                            // Both H are odd, so the inner loop exits and the outer XOR cancels
                            // their shared low term.
                            if ((v[6] & 1) != 0)
                                break;
                            Xor12(u, v);
                            degU = Degree(u);
                            if (degU == 0)
                            {
                                System.Array.Copy(u, 0, a, 0, IntLength);
                                return;
                            }
                            ShiftRight12(v);
                            degV--;
                        }
                    }
                    // XOR of two odd H values makes u's H even, so the next pass can shift it.
                    Xor12(u, v);
                }
            }

            /// <summary>
            /// Squares the element by spreading its bits and reducing.
            /// </summary>
            internal void Square()
            {
                // Squaring over GF(2) has no cross terms: bit k moves to bit 2k, and the result is
                // then reduced.
                uint[] w = outer.W0;
                for (int i = 0; ; i++)
                {
                    uint word = a[i];
                    uint spread = 0;
                    // Each step shifts spread right by two and inserts the next input bit at bit
                    // 30. The first bit taken ends at bit 0 and the sixteenth at bit 30; for
                    // example, input bit 3 lands on bit 6.
                    for (int j = 0; j < 16; j++)
                    {
                        spread >>= 2;
                        if ((word & 1) != 0)
                            spread |= 0x40000000;
                        word >>= 1;
                    }
                    w[2 * i] = spread;
                    // The top word has only 7 bits, so its low 16 bits suffice; w[10] is both the
                    // last word written here and the highest word ReduceW0 reads.
                    if (i == IntLength - 1)
                        break;
                    for (int j = 0; j < 16; j++)
                    {
                        spread >>= 2;
                        if ((word & 1) != 0)
                            spread |= 0x40000000;
                        word >>= 1;
                    }
                    w[2 * i + 1] = spread;
                }
                ReduceW0();
            }

            /// <summary>
            /// Consumes two bits from word: the even-indexed one goes into the top of even and the
            /// odd-indexed one into the top of odd. A set odd bit also toggles the bit six places
            /// above it in word, so that bit reaches odd three steps later.
            /// </summary>
            private static void SqrtStep(ref uint word, ref uint even, ref uint odd)
            {
                even >>= 1;
                if ((word & 1) != 0)
                    even |= 0x80000000;
                word >>= 1;
                odd >>= 1;
                if ((word & 1) != 0)
                {
                    odd |= 0x80000000;
                    word ^= 64;
                }
                word >>= 1;
            }

            /// <summary>
            /// Replaces the element by its square root.
            /// </summary>
            internal void Sqrt()
            {
                // Even-indexed input bits give the root's low bits directly (bit 2k to bit k).
                // Odd-indexed bits, after the running toggles in SqrtStep, are placed from bit 84
                // upward.
                uint[] w = outer.W0;
                uint word = 0;
                uint even = 0;
                uint odd = 0;

                for (int i = 0; i < IntLength; i++)
                    w[i] = 0;

                // Each pass takes a[2i] and a[2i+1]; word also carries toggles still pending from
                // the previous input word.
                for (int i = 0; ; i++)
                {
                    word ^= a[2 * i];
                    for (int j = 0; j < 16; j++)
                    {
                        SqrtStep(ref word, ref even, ref odd);
                        // Twelve steps into each pass, the 32 most recent odd bits form a full
                        // output word: word 2 for the first pass, then words 3 and 4.
                        if (j == 11)
                            w[i + 2] = odd;
                    }
                    word ^= a[2 * i + 1];
                    // The last pass takes only four steps (eight bits) into a[5], then ORs its 20
                    // newest even bits, output bits 64 to 83, below the odd bits already in word
                    // 2.
                    if (i == 2)
                    {
                        for (int j = 0; j < 4; j++)
                            SqrtStep(ref word, ref even, ref odd);
                        w[i] |= even >> 12;
                        break;
                    }
                    for (int j = 0; j < 16; j++)
                        SqrtStep(ref word, ref even, ref odd);
                    // 32 even bits make output word i: words 0 and 1 come from the first two
                    // passes.
                    w[i] = even;
                }

                // The final odd bits are moved down, and seven of them become output bits 160 to
                // 166.
                odd >>= 24;
                w[5] = odd & 127;
                // Odd and pending bits that would land above bit 166 are folded back into the low
                // word by these XORs.
                if ((odd & 128) != 0)
                    w[0] ^= 9;
                if ((word & 2) != 0)
                    w[0] ^= 18;
                if ((word & 8) != 0)
                    w[0] ^= 36;
                System.Array.Copy(w, 0, a, 0, IntLength);
            }

            /// <summary>
            /// Replaces the element c by a solution z of z^2 + z = c.
            /// </summary>
            internal void SkewRoot()
            {
                // Finds z with z^2 + z = c. Bits 1 to 82 are solved directly, and whatever remains
                // in bits 83 to 166 is solved from SkewRootTable.
                uint[] w = outer.W0;
                System.Array.Copy(a, 0, w, 0, IntLength);

                // Bit 0 is cleared and ignored; callers rely on Trace being zero. Each set bit k
                // among bits 1 to 15 toggles bit 2k within the same word.
                uint word = w[0] & 0xFFFFFFFE;
                uint bit = 2;
                uint target = 4;
                for (; target != 0; target <<= 2)
                {
                    // Example: for c = x^3, bit 3 sets bit 6, which sets 12, then 24, 48 and
                    // finally 96. z = x^3 + x^6 + x^12 + x^24 + x^48 then gives z^2 + z = x^3 +
                    // x^96, which leaves x^96 for the table.
                    if ((word & bit) != 0)
                        word ^= target;
                    bit <<= 1;
                }
                w[0] = word;

                // The second phase covers k = 16 to 82. Bit k is read from word, and its toggle
                // goes to bit 2k in current, the copy of w[writeIndex].
                int readIndex = 1;
                int writeIndex = 1;
                uint current = w[writeIndex];
                target = 1;
                for (int i = 16; i < 83; i++)
                {
                    if ((word & bit) != 0)
                        current ^= target;
                    bit <<= 1;
                    target <<= 2;
                    // Sixteen targets fill one output word, which is stored before the next one is
                    // loaded.
                    if (target == 0)
                    {
                        target = 1;
                        w[writeIndex] = current;
                        current = w[++writeIndex];
                        // Once 32 source bits are used, the next source word is one that has
                        // already been written back, so toggles chain across words.
                        if (bit == 0)
                        {
                            bit = 1;
                            word = w[readIndex++];
                        }
                    }
                }
                // Stores the partly filled word, which holds targets up to position 164.
                w[writeIndex] = current;

                // z starts as bits 1 to 82 of the processed value, with a[2] masked to positions
                // 64 to 82. z^2 + z then matches c on those bits, and bits 83 to 166 of w hold
                // what is still unsolved.
                for (int i = 0; i < 3; i++)
                    a[i] = w[i];
                a[2] &= 0x7FFFF;
                for (int i = 3; i < IntLength; i++)
                    a[i] = 0;

                // bit and word resume at position 83, where the second phase stopped. Each set bit
                // from 83 to 166 adds its table row to z.
                for (int i = 0; i < 84; i++)
                {
                    if ((bit & word) != 0)
                        for (int j = 0; j < IntLength; j++)
                            a[j] ^= SkewRootTable[i, j];
                    bit <<= 1;
                    if (bit == 0)
                    {
                        word = w[readIndex++];
                        bit = 1;
                    }
                }
            }

            /// <summary>
            /// Returns bit 0 XOR bit 161. Solve treats a nonzero result as meaning no root exists,
            /// and Halve branches on it.
            /// </summary>
            internal uint Trace()
            {
                return (a[0] ^ (a[5] >> 1)) & 1;
            }

            /// <summary>
            /// Reduces the double-length value in W0 modulo the field polynomial into this element.
            /// </summary>
            private void ReduceW0()
            {
                // Reduces the up to 333-bit value in W0 words 0 to 10 using x^167 = x^6 + 1. A bit
                // at position p >= 167 folds into p - 161 and p - 167, and words run from 10
                // downward so that bits folded into a lower word are reduced in turn.
                uint[] w = outer.W0;
                for (int i = 10; ; i--)
                {
                    uint word = w[i];
                    // Word 5 holds bits 160 to 191. Only bits 167 and up need folding, and they
                    // all land in word 0.
                    if (i == 5)
                    {
                        word &= 0xFFFFFF80;
                        word >>= 1;
                        w[i - 5] ^= word;
                        word >>= 6;
                        w[i - 5] ^= word;
                        break;
                    }
                    // Shifting right by 1 and then 6 more places the word's bits 161 and 167
                    // positions lower, in word i - 5.
                    word >>= 1;
                    w[i - 5] ^= word;
                    word >>= 6;
                    w[i - 5] ^= word;

                    // Shifting left by 25 and then 6 more carries the bits shifted out above into
                    // the top of word i - 6.
                    word = w[i];
                    word <<= 25;
                    w[i - 6] ^= word;
                    word <<= 6;
                    w[i - 6] ^= word;
                }
                for (int i = 0; i < IntLength; i++)
                    a[i] = w[i];
                // Clears the already-folded bits 167 to 191, leaving a value below 2^167.
                a[5] &= 127;
            }
        }

        /// <summary>
        /// A point on the curve; (0,0) represents the point at infinity.
        /// </summary>
        private class Point
        {
            /// <summary>
            /// Back reference, used to reach a, Solve and the shared scratch elements.
            /// </summary>
            private EC167 outer;
            /// <summary>
            /// Affine coordinates, with (0,0) standing for the point at infinity.
            /// </summary>
            internal GF167Element x;
            internal GF167Element y;

            internal Point(EC167 outer)
            {
                this.outer = outer;
                x = new GF167Element(outer);
                y = new GF167Element(outer);
            }

            internal Point(Point that, EC167 outer)
                : this(outer)
            {
                // Copies the coordinate words, so the new point is independent of that.
                x.Copy(that.x);
                y.Copy(that.y);
            }

            internal Point(byte[] s, EC167 outer)
                : this(outer)
            {
                Unpack(s);
            }

            /// <summary>
            /// Loads a compressed point: x with the top bit selecting the y solution.
            /// </summary>
            internal void Unpack(byte[] s)
            {
                // Compressed form: 21 bytes of x, whose top bit selects between the two y values
                // for that x.
                if (s.Length != ByteLength)
                    throw new ECException(ECErrorCode.InvalidPoint);

                // Works on a copy so the caller's array keeps its flag bit; clearing the bit lets
                // the x bytes pass Initialise's range check.
                byte[] xBytes = (byte[])s.Clone();
                xBytes[0] &= 0x7F;
                try
                {
                    x.Initialise(xBytes);
                }
                catch (GFException)
                {
                    throw new ECException(ECErrorCode.InvalidPoint);
                }

                // y is replaced by the new element Solve returns; null means x is not on the
                // curve.
                y = outer.Solve(x, (s[0] & 0x80) != 0);
                if (y == null)
                    throw new ECException(ECErrorCode.InvalidPoint);
            }

            /// <summary>
            /// Returns the compressed form of the point.
            /// </summary>
            internal byte[] Pack()
            {
                // x goes out unchanged. The flag is bit 0 of y/x, the root z of z^2 + z = c that
                // Solve chooses between.
                byte[] packed = x.toByteArray();
                GF167Element ratio = new GF167Element(y, outer);
                try
                {
                    ratio.Div(x);
                }
                catch (GFException)
                {
                    // x = 0 has no y/x, so the flag is set for the nonzero y = sqrt(b) and left
                    // clear for infinity, mirroring Solve.
                    if (!y.Equals(0))
                        packed[0] |= 0x80;
                    return packed;
                }
                if (ratio.testBit(0))
                    packed[0] |= 0x80;
                return packed;
            }

            public void Copy(Point that)
            {
                x.Copy(that.x);
                y.Copy(that.y);
            }

            public bool Equals(Point that)
            {
                return x.Equals(that.x) && y.Equals(that.y);
            }

            /// <summary>
            /// that must be a different object from this point, because x is changed before that.x
            /// is read again.
            /// </summary>
            public void Add(Point that)
            {
                // Infinity is the identity: adding to it copies that, and adding it changes
                // nothing.
                if (x.Equals(0) && y.Equals(0))
                {
                    Copy(that);
                    return;
                }
                if (that.x.Equals(0) && that.y.Equals(0))
                    return;

                GF167Element lambda = outer.temp0;
                lambda.Copy(y);
                lambda.Add(that.y);
                // x temporarily holds x1 + x2, the divisor of the slope.
                x.Add(that.x);
                try
                {
                    // Fails only when x1 = x2.
                    lambda.Div(x);
                }
                catch (GFException)
                {
                    // Equal y means the two points are equal, so x is restored and the point
                    // doubled. Otherwise y2 = x1 + y1, so that is the negation of this point and
                    // the sum is infinity.
                    if (y.Equals(that.y))
                    {
                        x.Add(that.x);
                        Double();
                    }
                    else
                    {
                        x.Initialise(0);
                        y.Initialise(0);
                    }
                    return;
                }

                // x3 = lambda^2 + lambda + x1 + x2 + a, built on the x1 + x2 already in x.
                x.Add(lambda);
                x.Add(outer.a);
                y.Copy(lambda);
                y.Square();
                x.Add(y);

                // y3 = lambda·(x2 + x3) + x3 + y2.
                y.Copy(that.x);
                y.Add(x);
                y.Mul(lambda);
                y.Add(x);
                y.Add(that.y);
            }

            /// <summary>
            /// Negation on this curve is (x, x + y). The point is negated, that is added, and the
            /// result negated again, giving this - that.
            /// </summary>
            public void Subtract(Point that)
            {
                y.Add(x);
                Add(that);
                y.Add(x);
            }

            public void Double()
            {
                // Tangent doubling with lambda = x + y/x: x3 = lambda^2 + lambda + a and y3 =
                // lambda·(x1 + x3) + x3 + y1.
                GF167Element lambda = outer.temp0;
                lambda.Copy(y);
                try
                {
                    // x = 0 covers both infinity and the point of order two, and each doubles to
                    // infinity.
                    lambda.Div(x);
                }
                catch (GFException)
                {
                    y.Initialise(0);
                    return;
                }
                lambda.Add(x);

                GF167Element oldX = outer.temp1;
                oldX.Copy(x);
                x.Copy(lambda);
                x.Square();
                x.Add(lambda);
                x.Add(outer.a);

                oldX.Add(x);
                oldX.Mul(lambda);
                y.Add(x);
                y.Add(oldX);
            }

            public void Halve()
            {
                // Half of infinity is infinity.
                if (x.Equals(0) && y.Equals(0))
                    return;

                // Finds P with 2P equal to this point (x, v): lambda solves lambda^2 + lambda = x
                // + a, then x_P = sqrt(v + x·lambda + x) and y_P = lambda·x_P + x_P^2.
                GF167Element lambda = outer.temp0;
                lambda.Copy(x);
                lambda.Add(outer.a);
                lambda.SkewRoot();

                GF167Element product = outer.temp1;
                product.Copy(lambda);
                product.Mul(x);
                y.Add(product);

                // The trace chooses between the roots lambda and lambda + 1. Switching to lambda +
                // 1 adds x to the sum, so both branches leave y = v + x·lambda + x for the chosen
                // lambda.
                if (y.Trace() == 0)
                    y.Add(x);
                else
                    lambda.Add(1);

                // x_P is the square root of that value; y_P is then lambda·x_P plus x_P^2, which y
                // still holds.
                x.Copy(y);
                x.Sqrt();
                lambda.Mul(x);
                y.Add(lambda);
            }

            /// <summary>
            /// Replaces the point by n times itself, using a signed-digit double-and-add.
            /// </summary>
            public void ScalarMultiply(QuateDex.Math.BigNumber n)
            {
                // multiple holds 2^j·P for the position j of the next signed digit, and the
                // receiver, starting at infinity, accumulates the sum.
                Point multiple = new Point(this, outer);
                x.Initialise(0);
                y.Initialise(0);
                // Zero times any point is infinity.
                if (n.IsZero)
                    return;

                int bits = n.BitLength;
                // State 0 means no digit is pending, state 2 means a 1 is pending at multiple's
                // position, and state 1 means a carry from a -1 digit runs into the current bit.
                // Runs of ones thus become +1 at the top and -1 at the bottom.
                int state = 0;
                for (int i = 0; i < bits; i++)
                {
                    if (state == 0)
                    {
                        if (n.IsBitSet(i))
                            state = 2;
                        else
                            multiple.Double();
                    }
                    else if (state == 1)
                    {
                        if (n.IsBitSet(i))
                            multiple.Double();
                        else
                            state = 2;
                    }
                    else
                    {
                        // The pending 1 is settled by the next bit: 11 gives -1 plus a carry, and
                        // 10 gives +1. Either way two positions are consumed, so multiple is
                        // doubled twice.
                        if (n.IsBitSet(i))
                        {
                            Subtract(multiple);
                            state = 1;
                        }
                        else
                        {
                            Add(multiple);
                            state = 0;
                        }
                        multiple.Double();
                        multiple.Double();
                    }
                }
                // The top bit of n is 1, so the loop ends in state 1 or 2, and one more addition
                // settles the last digit. For n = 5 (101): bit 0 pends, bit 1 adds P, bit 2 pends
                // with multiple = 4P, and this line adds 4P, giving 5P.
                Add(multiple);
            }

            /// <summary>
            /// Replaces the point by n times itself, for points in the subgroup of order r,
            /// using a signed-digit halve-and-add.
            /// </summary>
            public void SubgroupMultiply(QuateDex.Math.BigNumber n)
            {
                // Halve-and-add: with k = n·2^top mod r, n·P = the sum of k_i·2^(i - top)·P. This
                // is evaluated from bit 0 upward, halving the accumulator between digits.
                Point original = new Point(this, outer);
                x.Initialise(0);
                y.Initialise(0);

                // top is 166 for a 167-bit r.
                int top = outer.r.BitLength - 1;
                QuateDex.Math.BigNumber k = n << top;
                // Any n is reduced here, and n ≡ 0 mod r returns infinity. For n = 1, k = 2^166,
                // which is below the odd 167-bit r: the accumulator stays at infinity through
                // every halving and the final step adds P.
                k %= outer.r;
                if (k.IsZero)
                    return;

                // Uses the same signed-digit states as ScalarMultiply, but each move to the next
                // bit position halves the accumulator instead of doubling a multiple.
                int state = 0;
                for (int i = 0; i < top; i++)
                {
                    if (state == 0)
                    {
                        if (k.IsBitSet(i))
                            state = 2;
                        else
                            Halve();
                    }
                    else if (state == 1)
                    {
                        if (k.IsBitSet(i))
                            Halve();
                        else
                            state = 2;
                    }
                    else
                    {
                        if (k.IsBitSet(i))
                        {
                            Subtract(original);
                            state = 1;
                        }
                        else
                        {
                            Add(original);
                            state = 0;
                        }
                        Halve();
                        Halve();
                    }
                }

                // Settles what the loop left open. A carry into bit 166 adds P; a 1 pending at bit
                // 165 adds P and then halves once to reach weight 2^0.
                if (state == 1)
                {
                    Add(original);
                }
                else if (state == 2)
                {
                    Add(original);
                    Halve();
                }

                // Bit 166 of k has weight 2^0, so it is added last without halving.
                if (k.IsBitSet(top))
                    Add(original);
            }

            public override string ToString()
            {
                // Display only; the coordinates use the element's unpadded hex format.
                return "(" + x.ToString() + "," + y.ToString() + ")";
            }
        }
    }
}
