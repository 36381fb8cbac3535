/*
 * Implements prime-field elliptic-curve key generation, public-key packing, shared secrets,
 * SHA-256 session keys and NR or DSA-style signatures, built on nested field, point and
 * accelerator classes. Curve parameters enter through Initialise, which is called from the
 * internal constructor or from SetDomainParams. It fills p, pLen, A, B, q, G, the twist settings
 * and an ECpAccelerator table, after which CurveIndex becomes nonzero; most public operations
 * check this first. Fixed-base products (public keys, signing, and the first term of verification)
 * go through ECpAccelerator.Multiply, while products of a caller's public key use
 * ECpPoint.Multiply, which works in Jacobian ECpProjectivePoint coordinates and converts back to
 * affine. GFpElement supplies all field arithmetic: its operators return new objects, while
 * Square, Invert and SquareRoot change the element in place.
 */
#region Using directives

using System;
using System.Security.Cryptography;
using QuateDex.Math;
using System.IO;

#endregion

namespace BasicCard.Crypto.EC
{

    /// <summary>
    /// Holds one set of domain parameters; an instance counts as uninitialised (CurveIndex 0) until
    /// the internal constructor or SetDomainParams has run Initialise.
    /// </summary>
    public class ECp : EllipticCurve
    {
        #region ECpPoint class
        // Internal class representing a point on the elliptic curve in prime field GF(p) where p > 3.
        // Points are represented using affine coordinates.
        internal class ECpPoint
        {
            /// <summary>
            /// The parent curve supplies p, pLen, A, B and the twist settings read by Pack, Unpack,
            /// Double, Twist and Multiply.
            /// </summary>
            internal ECp curve;		// parent curve
            /// <summary>
            /// Affine coordinates; the pair (0,0) is used as the identity by every operator and
            /// method of this class.
            /// </summary>
            internal GFpElement x, y;	// coordinates

            // constructors for internal use
            internal ECpPoint(ECp curve)
            {
                // Both coordinates start at zero with the curve's modulus, so a freshly built
                // point is the identity; callers such as PublicKey rely on this before the
                // accelerator replaces it.
                this.curve = curve;
                x = new GFpElement(curve.p);
                y = new GFpElement(curve.p);
            }
            /// <summary>
            /// Creates new GFpElement objects, so in-place Square or Invert on the copy's
            /// coordinates does not touch P's element objects.
            /// </summary>
            internal ECpPoint(ECpPoint P)	// copy constructor
            {
                curve = P.curve;
                x = new GFpElement(P.x);
                y = new GFpElement(P.y);
            }
            // convert from projective point
            internal ECpPoint(ECpProjectivePoint P)
            {
                curve = P.curve;
                // A zero Z marks the projective identity, which maps to the affine (0,0) identity.
                if (P.Z == 0)	 // handle identity...
                {
                    x = new GFpElement(curve.p, 0U);
                    y = new GFpElement(curve.p, 0U);
                }
                else
                {
                    x = new GFpElement(P.X);
                    y = new GFpElement(P.Y);
                    // Jacobian to affine uses one inversion: z holds 1/Z, y takes one factor of
                    // it, then z becomes 1/Z^2 and is applied to x and y, giving x = X/Z^2 and y =
                    // Y/Z^3.
                    GFpElement z = new GFpElement(P.Z);	//converting to affine
                    z.Invert();
                    y *= z;
                    z.Square();
                    x *= z;
                    y *= z;
                }
            }

            // overrides
            public override int GetHashCode()
            {
                // Combines only the coordinate hashes, matching == which ignores the curve.
                return x.GetHashCode() ^ y.GetHashCode();
            }
            public override bool Equals(object o)
            {
                return (o is ECpPoint) && (this == (ECpPoint)o);
            }

            // operators
            public static bool operator ==(ECpPoint P, ECpPoint Q)
            {
                // Compares coordinate values only; GFpElement equality ignores the modulus, so
                // equal numbers on different curves compare equal.
                return (P.x == Q.x) && (P.y == Q.y);
            }
            public static bool operator !=(ECpPoint P, ECpPoint Q)
            {
                return !(P == Q);
            }
            /// <summary>
            /// Comparing with the literal 0 tests for the (0,0) identity; any nonzero integer never
            /// equals a point.
            /// </summary>
            public static bool operator ==(ECpPoint P, uint zero)
            {
                return (zero == 0) && (P.x == 0) && (P.y == 0);
            }
            public static bool operator !=(ECpPoint P, uint zero)
            {
                return (zero != 0) || (P.x != 0) || (P.y != 0);
            }

            // addition
            public static ECpPoint operator +(ECpPoint P, ECpPoint Q)
            {
                // Identity cases return copies, so the result never shares objects with an
                // operand.
                if (P == 0)
                {
                    return new ECpPoint(Q);						// handle identity
                }
                else if (Q == 0)
                {
                    return new ECpPoint(P);						// handle identity
                }

                ECpPoint R = new ECpPoint(P);	// for modifying, set R equal to P

                // For points on the curve, equal x means Q is P or its negative: equal y leads to
                // a doubling, otherwise the sum is the identity (0,0).
                if (P.x == Q.x)
                {								// P = Q case...
                    if (P.y == Q.y)
                    {
                        R.Double(); 		   //P = Q, double
                    }
                    else
                    {
                        R.x = new GFpElement(P.x.p, 0U); 	  //(X,Y)+(X,-Y) = O
                        R.y = new GFpElement(P.x.p, 0U);
                    }
                    return R;
                }

                // The chord slope is (Qy - Py)/(Qx - Px); the division multiplies by the inverse
                // of the x difference modulo p.
                GFpElement lambda = new GFpElement(Q.y);
                lambda -= R.y;

                GFpElement temp = new GFpElement(Q.x);
                temp -= R.x;

                lambda /= temp;
                temp = new GFpElement(lambda);
                temp.Square();
                temp -= R.x;   //slightly naughty accessing r here itself, but (mod), ok
                temp -= Q.x;
                R.x -= temp;
                lambda *= R.x;
                lambda -= R.y;
                R.y = lambda;
                R.x = temp;
                return R;
            }

            // support for aggregate classes
            internal void SetModulus(BigNumber p)
            {
                // Rebinds both coordinates to a new modulus without reducing their values.
                x.SetModulus(p);
                y.SetModulus(p);
            }

            // conversion
            internal byte[] Pack()	// convert to a string of pLen + 1 bytes
            {
                // Output layout is pLen bytes of x followed by one byte holding bit 0 of y.
                // ToByteArray is asked for pLen + 1 bytes and only the first pLen are reversed,
                // leaving the last slot for the parity byte.
                byte[] s = x.a.ToByteArray((int)curve.pLen + 1, false);
                Array.Reverse(s, 0, (int)curve.pLen);
                s[curve.pLen] = y.a.Bit(0);
                return s;
            }
            internal Boolean Unpack(byte[] s)
            {
                // The parity byte must be 0 or 1; a larger value fails before x is read.
                if (s[curve.pLen] > 1)
                {
                    return false;
                }
                x.a = new BigNumber(s, (int)curve.pLen);	// big endian submit
                // x = 0 is accepted only with parity 0 and decodes to the identity (0,0).
                if (x.a == 0)
                {
                    if (s[curve.pLen] != 0)
                    {
                        return false;
                    }
                    y.a = (BigNumber)0;
                    return true;
                }
                // Copying x gives y the modulus p; y is then rebuilt as x^3 + A·x + B through (x^2
                // + A)·x + B.
                y = new GFpElement(x);	// need modulus...
                y.Square();
                y += curve.A;
                y *= x;
                y += curve.B;	// compute rhs of ecc equation
                // No square root means no curve point has this x, so Unpack fails; y has already
                // been overwritten at this point.
                if (!y.SquareRoot())
                {
                    return false;
                }
                // SquareRoot may return the root with the wrong parity; since p is odd, p - y is
                // the other root and has the opposite parity. Example p = 7, y^2 = 2: SquareRoot
                // gives 4 (even), and if the stored bit is 1, y becomes 7 - 4 = 3.
                if (s[curve.pLen] != y.a.Bit(0))
                {
                    BigNumber t = new BigNumber(y.a);
                    y.a = curve.p;
                    y.a -= t;
                }
                return true;
            }

            // operations
            internal void Twist() 	// Twist coordinates if required....
            {
                // Returns at once when Twisted is set; otherwise x is scaled by Ztwist^2 and y by
                // Ztwist^3, and ECpProjectivePoint.Untwist later cancels these factors by scaling
                // Z.
                if (curve.Twisted)
                {
                    return;
                }
                x *= curve.Ztwist;
                x *= curve.Ztwist;
                y *= curve.Ztwist;
                y *= curve.Ztwist;
                y *= curve.Ztwist;
            }
            internal void Double()	// doubling
            {
                if ((x == 0) && (y == 0))	// check for identity
                {
                    return;
                }

                // first, compute lambda = (3x^2+a)/(2y)
                GFpElement lambda = new GFpElement(x);
                lambda.Square();
                lambda *= (BigNumber)3;
                lambda += curve.A;

                // The tangent denominator is 2y; the shift doubles it modulo p.
                GFpElement denominator = new GFpElement(y);
                denominator <<= 1;
                lambda /= denominator;

                // to compute new x coord., we need lambda, x.
                denominator = new GFpElement(lambda);
                denominator.Square();
                denominator -= x;
                denominator -= x;
                x -= denominator;

                // compute new y coordinate
                lambda *= x;
                lambda -= y;

                // done, so return values in correct registers
                y = lambda;
                x = denominator;
            }
            internal void Multiply(BigNumber n)	// multiply internal point by BigNumber n
            {
                // A zero multiplier gives the identity (0,0) directly.
                if (n == 0)
                {
                    x = new GFpElement(x.p, 0U);
                    y = new GFpElement(x.p, 0U);
                    return;
                }
                // Signed-digit recoding compares each bit of m = 3n with the same bit of n: a bit
                // set only in m means add the point, a bit set only in n means subtract it, and
                // equal bits mean neither. Twist() then rewrites this point's own x and y, and R
                // starts as the twisted point, which accounts for the top bit of m.
                BigNumber m = new BigNumber(n);
                m <<= 1;
                m += n;   // m = 3n

                //	twist if necessary
                Twist();

                // store this in projective coords
                ECpProjectivePoint R = new ECpProjectivePoint(this);
                // The loop starts below m's top bit, which R already covers, and stops before bit
                // 0, where m and n always agree because 3n and n have the same parity. Example n =
                // 5: m = 15 (1111), i = 2 doubles to 2P with no add, and i = 1 doubles to 4P and
                // adds P, giving 5P. With n = 3 and m = 9 (1001), it doubles to 2P, then 4P, then
                // subtracts P, giving 3P.
                for (int i = m.BitLength - 2; i >= 1; i--)
                {
                    // DoubleTwisted is used because the point has been moved into twisted
                    // coordinates above.
                    R.DoubleTwisted();

                    if (m.Bit(i) != 0)
                    {
                        if (n.Bit(i) == 0)
                        {
                            R += this;
                        }
                    }
                    else
                    {
                        if (n.Bit(i) != 0)
                        {
                            R -= this;
                        }
                    }
                }
                // Untwist folds Ztwist into Z so that the affine conversion below cancels the
                // earlier Twist.
                R.Untwist();
                // convert back to internal affine rep
                ECpPoint result = new ECpPoint(R);
                // Only the BigNumber values are written back, so x and y keep their own GFpElement
                // objects and modulus; the caller sees the product in place of the original point.
                x.a = new BigNumber(result.x.a);
                y.a = new BigNumber(result.y.a);
            }
        }
        #endregion

        #region ECpProjectivePoint class
        // Internal class representing a point on the elliptic curve in prime field GF(p) where p > 3.
        // Points are represented using Jacobian coordinates (X,Y,Z), for the affine point (x,y) where
        // x = X/Z^2 and y = Y/Z^3.
        internal class ECpProjectivePoint
        {
            /// <summary>
            /// Jacobian coordinates; Z = 0 marks the identity whatever X and Y hold.
            /// </summary>
            internal ECp curve;			// parent curve
            internal GFpElement X, Y, Z;	// coordinates

            // constructors for internal use
            internal ECpProjectivePoint(ECp curve)
            {
                this.curve = curve;
                X = new GFpElement(curve.p);
                Y = new GFpElement(curve.p);
                // Z starts at zero, so a new projective point is the identity;
                // ECpAccelerator.Multiply starts from such a point.
                Z = new GFpElement(curve.p, 0U);
            }
            internal ECpProjectivePoint(ECpProjectivePoint P)	// copy constructor
            {
                curve = P.curve;
                X = new GFpElement(P.X);
                Y = new GFpElement(P.Y);
                Z = new GFpElement(P.Z);
            }
            internal ECpProjectivePoint(ECpPoint P)	// convert from affine
            {
                curve = P.curve;
                X = new GFpElement(P.x);
                Y = new GFpElement(P.y);
                // Z is 1 for an ordinary point and 0 for the (0,0) identity, so the two identity
                // encodings stay in step.
                Z = new GFpElement(curve.p,
                    (uint)(((P.x == 0) && (P.y == 0)) ? 0 : 1));
            }

            // overrides
            public override int GetHashCode()
            {
                // Hashes through the affine form, so different Jacobian triples for the same point
                // hash alike, as == requires.
                return new ECpPoint(this).GetHashCode();
            }
            public override bool Equals(object o)
            {
                return (o is ECpProjectivePoint) && (this == (ECpProjectivePoint)o);
            }

            // operators
            public static bool operator ==(ECpProjectivePoint P, ECpProjectivePoint Q)
            {
                // The (uint)0 operand selects the identity test, which looks only at Z.
                if (P == (uint)0)
                // check for identity
                {
                    return Q == 0;
                }
                if (Q == 0)
                {
                    return false;
                }
                // have to work a bit to see if P = Q
                GFpElement t1 = new GFpElement(P.Z);
                t1.Square();
                GFpElement t2 = new GFpElement(t1);
                t2 *= Q.X;
                GFpElement t3 = new GFpElement(Q.Z);
                t3.Square();
                GFpElement t4 = new GFpElement(t3);
                t4 *= P.X;
                if (t2 != t4)
                {
                    return false;
                }
                t1 *= P.Z;
                t1 *= Q.Y;
                t3 *= Q.Z;
                t3 *= P.Y;
                return t1 == t3;
            }
            public static bool operator !=(ECpProjectivePoint P, ECpProjectivePoint Q)
            {
                return !(P == Q);
            }
            public static bool operator ==(ECpProjectivePoint P, ECpPoint Q)
            {
                if (P == (uint)0)
                // check for identity
                {
                    return Q == 0;
                }
                if (Q == 0)
                {
                    return false;
                }
                // have to work a bit to see if P = Q
                GFpElement t1 = new GFpElement(P.Z);
                t1.Square();
                GFpElement t2 = new GFpElement(t1);
                t2 *= Q.x;
                if (t2 != P.X)
                {
                    return false;
                }
                t1 *= P.Z;
                t1 *= Q.y;
                return t1 == P.Y;
            }
            public static bool operator ==(ECpPoint P, ECpProjectivePoint Q)
            {
                return Q == P;
            }
            public static bool operator !=(ECpProjectivePoint P, ECpPoint Q)
            {
                return !(P == Q);
            }
            public static bool operator !=(ECpPoint P, ECpProjectivePoint Q)
            {
                return Q != P;
            }
            public static bool operator ==(ECpProjectivePoint P, uint zero)
            {
                // Any point with Z = 0 is the identity; comparing with a nonzero integer is always
                // false.
                return zero == 0 && P.Z == 0;
            }
            public static bool operator !=(ECpProjectivePoint P, uint zero)
            {
                return zero != 0 || P.Z != 0;
            }

            // addition
            public static ECpProjectivePoint operator +(ECpProjectivePoint P, ECpProjectivePoint Q)
            {
                // The identity is recognised by Z alone, so its X and Y values never matter.
                if (Q.Z == 0)
                {
                    return new ECpProjectivePoint(P);		// handle identity
                }
                else if (P.Z == 0)
                {
                    return new ECpProjectivePoint(Q);		// handle identity
                }

                ECpProjectivePoint R = new ECpProjectivePoint(P);	// for modifying, set R equal to P

                // The temporaries are t1 = X_P·Z_Q^2, t3 = X_Q·Z_P^2, t2 = Y_P·Z_Q^3 and t4 =
                // Y_Q·Z_P^3, and the differences t5 = t1 - t3 and t6 = t2 - t4 decide the case
                // below.
                GFpElement t1 = new GFpElement(Q.Z);
                t1.Square();
                GFpElement t2 = new GFpElement(t1);
                t1 *= R.X;
                GFpElement t3 = new GFpElement(R.Z);
                t3.Square();
                GFpElement t4 = new GFpElement(t3);
                t3 *= Q.X;
                GFpElement t5 = new GFpElement(t1);
                t5 -= t3;
                t2 *= R.Y;
                t2 *= Q.Z;
                t4 *= Q.Y;
                t4 *= R.Z;
                GFpElement t6 = new GFpElement(t2);
                t6 -= t4;

                // t5 = 0 means equal affine x: if t6 is also 0 the points are equal and get
                // doubled, otherwise they are negatives and Z is set to 0.
                if (t5 == 0)
                {
                    if (t6 == 0)
                    {
                        R.Double(); // doubling case...
                    }
                    else
                    {
                        R.Z = new GFpElement(P.X.p, 0U); // (X,Y,Z) + (X,-Y,Z) = O
                    }
                    return R;
                }

                // The sum is built from t1 + t3 and t2 + t4, with Z_R = Z_P·Z_Q·t5.
                R.Y = new GFpElement(t1);
                R.Y += t3;
                GFpElement t7 = new GFpElement(t2);
                t7 += t4;
                R.Z *= Q.Z;
                R.Z *= t5;
                t1 = t5;
                t1.Square();
                R.Y *= t1;
                R.X = t6;
                R.X.Square();
                R.X -= R.Y;
                R.Y -= R.X;
                R.Y -= R.X;
                R.Y *= t6;
                t1 *= t7;
                t1 *= t5;
                R.Y -= t1;
                // The >>= 1 halves modulo p through GFpElement's >> operator; it is not an integer
                // division.
                R.Y >>= 1;

                return R;
            }
            public static ECpProjectivePoint operator +(ECpProjectivePoint P, ECpPoint Q)
            {
                if (Q == 0)
                {
                    return new ECpProjectivePoint(P);		// handle identity
                }
                else if (P.Z == 0)
                {
                    return new ECpProjectivePoint(Q);		// handle identity
                }

                // With Q affine (Z = 1): t1 = x_Q·Z_P^2, t3 = X_P - t1, t2 = y_Q·Z_P^3 and t4 =
                // Y_P - t2.
                GFpElement t1 = new GFpElement(P.Z);
                t1.Square();
                GFpElement t2 = new GFpElement(t1);
                t1 *= Q.x;
                GFpElement t3 = new GFpElement(P.X);
                t3 -= t1;

                t2 *= Q.y;
                t2 *= P.Z;
                GFpElement t4 = new GFpElement(P.Y);
                t4 -= t2;

                ECpProjectivePoint R = new ECpProjectivePoint(P);	// for modifying, set R equal to P
                // Same case split as the general addition: zero t3 and t4 mean a doubling, zero t3
                // alone means P and Q are negatives.
                if (t3 == 0)
                {
                    if (t4 == 0)
                    {
                        R.Double(); //doubling case
                    }
                    else
                    {
                        R.Z = new GFpElement(P.X.p, 0U); // (X,Y,Z) + (X,-Y,Z) = O
                    }
                    return R;
                }

                // T5 = Y_P + t2, R.Y first holds X_P + t1, and Z_R = Z_P·t3.
                GFpElement T5 = new GFpElement(R.Y);
                T5 += t2;

                R.Y = new GFpElement(R.X);
                R.Y += t1;
                R.Z *= t3;
                // A fresh copy is made, so squaring t1 leaves t3 intact for the final t1 *= t3.
                t1 = new GFpElement(t3);
                t1.Square();
                R.Y *= t1;
                // X_R = t4^2 - (X_P + t1)·t3^2. R.Y then becomes t4·((X_P + t1)·t3^2 - 2·X_R) -
                // T5·t3^3, halved modulo p.
                R.X = new GFpElement(t4);
                R.X.Square();
                R.X -= R.Y;
                R.Y -= R.X;
                R.Y -= R.X;
                R.Y *= t4;
                t1 *= T5;
                t1 *= t3;
                R.Y -= t1;
                R.Y >>= 1;
                return R;
            }

            // subtraction...
            public static ECpProjectivePoint operator -(ECpProjectivePoint P, ECpProjectivePoint Q)
            {
                // Subtraction adds the negated point: a copy of Q gets Y replaced by p - Y (zero
                // stays zero), so Q itself is left unchanged.
                ECpProjectivePoint R = new ECpProjectivePoint(Q);
                R.Y = -Q.Y;
                return P + R;
            }
            public static ECpProjectivePoint operator -(ECpProjectivePoint P, ECpPoint Q)
            {
                // Same as above for an affine Q: a copy with y negated modulo p is added.
                ECpPoint R = new ECpPoint(Q);
                R.y = -R.y;
                return P + R;
            }

            // operations
            internal void Untwist() // Untwist coordinates if required....
            {
                // Scaling Z by Ztwist gives x = X/(Z·Ztwist)^2 and y = Y/(Z·Ztwist)^3, cancelling
                // Twist's factors Ztwist^2 and Ztwist^3. It does nothing when Twisted is set, the
                // same condition under which Twist does nothing.
                if (!curve.Twisted)
                {
                    Z *= curve.Ztwist;
                }
            }
            internal void Double()	// Double Projective Point
            {
                if (Z == 0)	// handle identity
                {
                    return;
                }

                // Jacobian doubling: M = 3X^2 + A·Z^4 (Z2 is squared twice before the multiply by
                // A), S = 4·X·Y^2 in XZ2, Z' = 2·Y·Z, X' = M^2 - 2S, and Y' = M·(S - X') - 8·Y^4.
                // Z is multiplied by Y before Y is squared, and XZ2 copies X before X is squared,
                // so the order of these lines matters.
                GFpElement Z2 = new GFpElement(Z);
                Z2.Square();

                GFpElement XZ2 = new GFpElement(X);
                Z2.Square();
                Z2 *= curve.A;
                X.Square();
                X *= (BigNumber)3;
                Z2 += X;
                Z *= Y;
                Z <<= 1;
                Y.Square();
                XZ2 *= Y;
                XZ2 <<= 2;
                Y.Square();
                Y <<= 3;
                X = new GFpElement(Z2);
                X.Square();
                X -= XZ2;
                X -= XZ2;
                XZ2 -= X;
                Z2 *= XZ2;
                Z2 -= Y;
                Y = Z2;
            }
            internal void DoubleTwisted()	// Double Projective Point on Twisted curve
            {
                if (Z == 0)	// handle identity
                {
                    return;
                }

                // Same as Double except that M is computed as 3·(X - Z^2)·(X + Z^2) = 3X^2 - 3Z^4.
                // This equals Double's 3X^2 + A·Z^4 exactly when A ≡ -3 (mod p); A is never read
                // here.
                GFpElement YXdYZ = new GFpElement(Z);
                YXdYZ.Square();
                GFpElement XZ2 = new GFpElement(X);
                X -= YXdYZ;
                YXdYZ += XZ2;
                YXdYZ *= X;
                YXdYZ *= (BigNumber)3;

                Z *= Y;
                Z <<= 1;
                Y.Square();
                XZ2 *= Y;
                XZ2 <<= 2;
                Y.Square();
                Y <<= 3;
                X = new GFpElement(YXdYZ);
                X.Square();
                X -= XZ2;
                X -= XZ2;
                XZ2 -= X;
                YXdYZ *= XZ2;
                YXdYZ -= Y;
                Y = YXdYZ;
            }
            /// <summary>
            /// Replaces (X, Y, Z) by (w^2·X, w^3·Y, w·Z) for a random nonzero w; the factors of w
            /// cancel in X/Z^2 and Y/Z^3, so the affine point is unchanged.
            /// </summary>
            internal void RandomiseZ()
            {
                if (Z == 0) // identity - do nothing
                {
                    return;
                }
                GFpElement w = new GFpElement(X.p);
                do
                {
                    w.Randomise();
                }
                while (w == 0);

                Z *= w;

                Y *= w;

                w.Square();

                X *= w;

                Y *= w;
            }
        }
        #endregion

        #region GFpElement class
        // Internal class representing an element of GF(p) where p > 3 is prime and Z is Integers mod p.
        internal class GFpElement
        {
            /// <summary>
            /// p is held by reference and shared with the curve and other elements; a holds the
            /// value, which the add and subtract operators expect to be below p.
            /// </summary>
            internal BigNumber p;// field modulus
            internal BigNumber a;	// field element
            internal GFpElement(BigNumber p)
            {	// initial constructor
                this.p = p;
                a = new BigNumber(0U);
            }
            /// <summary>
            /// None of the constructors reduce the value modulo p, so callers pass numbers already
            /// below p.
            /// </summary>
            internal GFpElement(BigNumber p, BigNumber a)
            {	// worth having this one...
                this.p = p;
                this.a = new BigNumber(a);
            }
            internal GFpElement(BigNumber p, uint a)
            {
                this.p = p;
                this.a = new BigNumber(a);
            }
            internal GFpElement(GFpElement x)
            {
                p = x.p;
                a = new BigNumber(x.a);
            }

            // support for other classes
            internal void SetModulus(BigNumber p)
            {
                this.p = p;
            }
            internal void Randomise()
            {
                // Draws 32 more bits than the 32-bit words of p hold, then reduces modulo p; zero
                // can come out, so callers needing a nonzero value loop.
                a.Randomise((int)(32 * p.UInt32Length + 32));	// <- security parameter
                a %= p;			// <- could be biased....
            }

            // operators...
            // additions
            public static GFpElement operator +(GFpElement x, GFpElement y)
            {
                // Adding two elements assumes both values are below p, so one conditional
                // subtraction is enough. Example p = 7: 5 + 4 = 9, and subtracting 7 gives 2.
                GFpElement z = new GFpElement(x);
                z.a += y.a;
                if (z.a >= z.p)
                {
                    z.a -= z.p;
                }
                return z;
            }
            public static GFpElement operator +(GFpElement x, BigNumber n)
            {
                // handle case in which n > p as well
                GFpElement z = new GFpElement(x);
                // Adding a raw BigNumber uses a full % reduction, so n may be of any size.
                z.a += n;
                z.a %= z.p;
                return z;
            }

            // subtractions
            public static GFpElement operator -(GFpElement x)
            {
                // Negation maps 0 to 0 and any other a to p - a, keeping the result below p.
                GFpElement z = new GFpElement(x);
                if (z.a != 0)
                {
                    z.a = new BigNumber(z.p);
                    z.a -= x.a;
                }
                return z;
            }
            public static GFpElement operator -(GFpElement x, GFpElement y)
            {
                GFpElement z = new GFpElement(x);
                // p is added first when y is larger, so the BigNumber never goes negative. Example
                // p = 7: 2 - 5 becomes 9 - 5 = 4.
                if (z.a < y.a)
                {
                    z.a += z.p;
                }
                z.a -= y.a;
                return z;
            }
            public static GFpElement operator -(GFpElement x, BigNumber n)
            {
                GFpElement z = new GFpElement(x);
                // n is reduced modulo p first, so a single conditional addition of p suffices.
                BigNumber t = new BigNumber(n);
                t %= z.p;
                if (z.a < t)
                {
                    z.a += z.p;
                }
                z.a -= t;
                return z;
            }

            // multiplications
            public static GFpElement operator *(GFpElement x, GFpElement y)
            {
                GFpElement z = new GFpElement(x);
                z.a *= y.a;
                z.a %= z.p;
                return z;
            }
            public static GFpElement operator *(GFpElement x, BigNumber n)
            {
                // handle case in which n > p as well
                GFpElement z = new GFpElement(x);
                z.a *= n;
                z.a %= z.p;
                return z;
            }

            // inversion
            public static GFpElement operator /(GFpElement x, GFpElement y)
            {
                // Multiplies by the inverse of y modulo x.p, which BigNumber.Invert computes into
                // a copy of y's value, so y is left unchanged.
                GFpElement r = new GFpElement(x);
                BigNumber y1 = new BigNumber(y.a);
                y1.Invert(x.p, ref y1);
                r *= y1;
                return r;
            }

            // shifts
            public static GFpElement operator <<(GFpElement x, int shift)
            {
                // Multiplies by 2^shift and reduces; Double and DoubleTwisted use it for the
                // factors 2, 4 and 8.
                GFpElement r = new GFpElement(x);
                r.a <<= shift;
                r.a %= r.p;
                return r;
            }
            public static GFpElement operator >>(GFpElement x, int shift)
            {
                // Halving modulo p: an odd value has p added first (p is odd, so the sum is even)
                // and is then shifted. Example p = 7, a = 3: 3 + 7 = 10 shifts to 5, and 2·5 = 10
                // ≡ 3.
                GFpElement r = new GFpElement(x);
                while ((shift--) != 0)
                {
                    if (x.a.IsBitSet(0))
                    {
                        r.a += r.p;	// to keep it absolutely even
                    }
                    r.a >>= 1;	// shift right by 1
                }
                return r;
            }

            // overrides
            public override int GetHashCode()
            {
                return a.GetHashCode() ^ p.GetHashCode();
            }
            public override bool Equals(object o)
            {
                return (o is GFpElement) && (this == (GFpElement)o);
            }

            // comparisons
            public static bool operator ==(GFpElement x, GFpElement y)
            {
                // Equality compares values only, not moduli.
                return x.a == y.a;
            }
            public static bool operator !=(GFpElement x, GFpElement y)
            {
                return x.a != y.a;
            }
            public static bool operator ==(GFpElement x, uint n)
            {
                return (x.a == n);
            }
            public static bool operator !=(GFpElement x, uint n)
            {
                return (x.a != n);
            }

            // other operations
            internal void Square()	// in place squaring operator
            {
                // Changes this object's value, so every variable that refers to the same
                // GFpElement sees the squared value.
                a = a.Square();
                a %= p;
            }
            internal void Invert()	// in place inversion
            {
                // In-place inverse modulo p, through BigNumber.Invert.
                a.Invert(p, ref a);
            }
            internal bool SquareRoot()	// in place squaring root operator, if available
            {
                // Zero is its own square root, so this returns true with a unchanged.
                if (a == 0)
                {
                    return true;	// bad API !!!
                }

                // For p ≡ 3 (mod 4), a^((p+1)/4) is a square root of a when one exists; the
                // candidate is squared and compared with a, because a non-residue also yields some
                // value. Example p = 7: (7+1)/4 = 2; a = 2 gives 4, and 4^2 = 16 ≡ 2 succeeds; a =
                // 3 gives 2, and 2^2 = 4 ≠ 3, so it returns false and a is left unchanged.
                BigNumber p2 = new BigNumber(p);
                p2++;
                p2 >>= 2;	// works if p = 3 (mod 4)
                BigNumber tmp = new BigNumber(a);
                tmp = tmp.PowerModuloN(p2, p);
                p2 = new BigNumber(tmp);
                p2 = p2.Square();
                p2 %= p;
                if (p2 != a)
                {
                    return false;
                }
                a = tmp;
                return true;
            }
        }
        #endregion

        #region ECpAccelerator
        // nested class for accelerator
        internal class ECpAccelerator
        {
            // basic description...
            private int nPoints;
            /// <summary>
            /// All of these come from the curve data: the outer loop runs from StartBit down to
            /// EndBit, BitGap is the spacing of the bits that form each table index, and nPoints is
            /// the table size.
            /// </summary>
            private int StartBit;
            private int EndBit;
            private int BitGap;
            private ECp curve;
            private ECpPoint[] PointTable = null;

            /// <summary>
            /// Leaves curve unset; Initialise creates points from curve, and this class builds
            /// accelerators only with the ECp-taking constructor.
            /// </summary>
            internal ECpAccelerator()
            {
            }
            internal ECpAccelerator(ECp curve)
            {
                this.curve = curve;
            }

            /// <summary>
            /// Copies the precomputed affine points from the curve data; each entry gets the
            /// curve's modulus from the ECpPoint constructor, then has its x and y values replaced.
            /// Data without a table (the predefined curves) get one built from G.
            /// </summary>
            internal void Initialise(ECpCurveData.ECpAcceleratorData AD)
            {
                if (AD.PointTable == null)
                {
                    Build();
                    return;
                }
                // initialise fields
                nPoints = AD.nPoints;
                StartBit = AD.StartBit;
                EndBit = AD.EndBit;
                BitGap = AD.BitGap;
                PointTable = new ECpPoint[nPoints];
                for (int i = 0; i < nPoints; i++)
                {
                    PointTable[i] = new ECpPoint(curve);
                    PointTable[i].x.a = new BigNumber(AD.PointTable[i, 0], true);
                    PointTable[i].y.a = new BigNumber(AD.PointTable[i, 1], true);
                }
            }
            /// <summary>
            /// The fixed-base table for k = 4 index bits spaced BitGap apart: entry e is
            /// (2^(k·BitGap) + sum over t &lt; k of ±2^(t·BitGap))·G, the sign + where bit t of e is
            /// set. With StartBit = (k+1)·BitGap above the bit length of 2q and EndBit = k·BitGap +
            /// 1, Multiply then adds every bit j of the odd scalar as ±2^(j-1)·G, which sums to the
            /// scalar.
            /// </summary>
            private void Build()
            {
                const int k = 4;
                nPoints = 1 << k;
                BitGap = (curve.q.BitLength + 1 + k) / (k + 1);
                StartBit = (k + 1) * BitGap;
                EndBit = k * BitGap + 1;
                ECpPoint[] powers = new ECpPoint[k + 1];	// 2^(t·BitGap)·G
                powers[0] = curve.G;
                for (int t = 1; t <= k; t++)
                {
                    powers[t] = new ECpPoint(powers[t - 1]);
                    for (int i = 0; i < BitGap; i++)
                    {
                        powers[t].Double();
                    }
                }
                PointTable = new ECpPoint[nPoints];
                for (int e = 0; e < nPoints; e++)
                {
                    PointTable[e] = powers[k];
                    for (int t = 0; t < k; t++)
                    {
                        ECpPoint term = new ECpPoint(powers[t]);
                        if ((e >> t & 1) == 0)
                        {
                            term.y = -term.y;
                        }
                        PointTable[e] += term;
                    }
                }
            }
            /// <summary>
            /// The incoming P is never read: the result depends only on m and PointTable, and
            /// replaces P.
            /// </summary>
            internal void Multiply(ref ECpPoint P, BigNumber m)
            {
                ECpProjectivePoint Q = new ECpProjectivePoint(curve);
                // m2 is m reduced modulo q; when even, q is added to it, which sets bit 0 whenever
                // q is odd.
                BigNumber m2 = new BigNumber(m);
                m2 %= curve.q;
                if (m2.Bit(0) == 0)
                {
                    m2 += curve.q;
                }
                // One twisted doubling per position from StartBit to EndBit. At each position, the
                // bits at i - BitGap, i - 2·BitGap and so on (positive positions only) are packed
                // into the index positive, the first of them ending up as its highest bit.
                for (int i = StartBit; i >= EndBit; i--)
                {	// z BIG loop
                    Q.DoubleTwisted();
                    int positive = 0;
                    int count = i - BitGap;
                    while (count > 0)
                    {
                        positive <<= 1;

                        if (m2.Bit(count) != 0)
                        {
                            positive++;
                        }
                        count -= BitGap;
                    }

                    // The first position, and any position whose bit i is set, adds
                    // PointTable[positive]; otherwise the entry mirrored from the end of the table
                    // is subtracted. Example nPoints = 4, positive = 1: entry 1 is added, or entry
                    // 2 is subtracted.
                    if ((i == StartBit) || (m2.Bit(i) != 0))
                    {
                        Q += PointTable[positive];
                    }
                    else
                    {
                        Q -= PointTable[nPoints - positive - 1];
                    }
                }				// z end BIG loop
                // The twist factor is folded into Z before conversion, as in ECpPoint.Multiply.
                Q.Untwist();
                P = new ECpPoint(Q);
            }
        }
        #endregion

        #region ECp Class Fields

        // used for signing / verifying
        private SHA256 SHA256 =
                SHA256.Create();
        // used for cross-module verifications
        private int CurveIndex;
        // data
        private BigNumber p;
        /// <summary>
        /// pLen is the byte length of every coordinate, scalar and key half this class writes; p is
        /// the field prime, and q the modulus for scalars and signature parts.
        /// </summary>
        private int pLen;
        private BigNumber q;
        /// <summary>
        /// A and B are the coefficients of y^2 = x^3 + A·x + B, used by point validation, unpacking
        /// and doubling.
        /// </summary>
        private BigNumber A;
        private BigNumber B;
        /// <summary>
        /// Base point, checked by CheckDomainParams.
        /// </summary>
        private ECpPoint G;
        /// <summary>
        /// Initialise sets Twisted false with Ztwist taken from the data, or Twisted true with
        /// Ztwist 1; when Twisted is true, Twist and Untwist do nothing.
        /// </summary>
        private bool Twisted;
        private BigNumber Ztwist;
        /// <summary>
        /// Null until Initialise runs; every method that calls Accelerator.Multiply first checks
        /// CurveIndex, which Initialise precedes.
        /// </summary>
        private ECpAccelerator Accelerator = null;
        // (new in vers. 2.0 of the C# library)
        private SignatureAlgorithm signatureAlgorithm;

        #endregion

        #region public constructors

        // for external dagterms
        internal ECp(ECpCurveData.ECpData data, int CurveIndex)
        {
            // Initialise runs before CurveIndex is set, so if it throws, CurveIndex keeps its
            // default 0.
            Initialise(data);
            this.CurveIndex = CurveIndex;
        }

        // for dynamically sized curves
        public ECp()
        {
            // A curve built this way throws CurveUninitialised from the checked operations until
            // SetDomainParams is called.
            CurveIndex = 0;
            pLen = 0;
        }

        #endregion

        #region public methods

        // set domain paramaters...
        public void CheckDomainParams()	// see draft ANSI X9.62-2004
        {
            // Only CurveIndex 0 is rejected, so built-in (positive) and stream-loaded (-1) curves
            // can both be checked.
            if (CurveIndex == 0)
            {
                throw new ECException(ECErrorCode.CurveUninitialised);
            }
            // (2)
            GFpElement lhs1 = new GFpElement(G.x);
            // G must satisfy y^2 = x^3 + A·x + B modulo p; the right side is built as (x^2 + A)·x
            // + B.
            lhs1.Square();
            lhs1 += A;
            lhs1 *= G.x.a;
            lhs1 += B;
            GFpElement lhs2 = new GFpElement(G.y);
            lhs2.Square();
            if (lhs1 != lhs2)
            {
                throw new ECException(ECErrorCode.BadG);
            }

            // (3)
            ECpPoint qG = new ECpPoint(G);
            // q times the base point must be the identity (0,0); the accelerator computes the
            // product, and its result replaces qG.
            Accelerator.Multiply(ref qG, q);
            if (qG.x != 0 || qG.y != 0)
            {       //not zero
                throw new ECException(ECErrorCode.BadG);
            }

        }
        public void SetDomainParams(params object[] domparams)
        {	// for user specified curves
            // see above for description....
            try
            {
                // A Stream first argument loads a curve from data; anything else is cast to int as
                // a built-in curve number. A non-int value, a null argument or an empty array
                // therefore raises a runtime exception, which the last catch turns into
                // BadCurveOrder.
                if (typeof(Stream).IsInstanceOfType(domparams[0]))
                {
                    SetDomainParams((Stream)domparams[0]);
                }
                else
                {
                    SetDomainParams((int)domparams[0]);
                }
            }
            catch (ECException e)
            {
                // ECException and GFException pass through as they are; only other exceptions are
                // wrapped.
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
        /// index is 1-based, so 1 selects the first entry of PredefinedCurveData; CurveIndex
        /// changes only after Initialise returns.
        /// </summary>
        public void SetDomainParams(int index)
        {
            // (1) q, A, B, G (2)
            Initialise(ECpCurveData.PredefinedCurveData[index - 1]);
            // (3)
            // not required for builtin
            // (4)
            CurveIndex = index;
        }
        public void SetDomainParams(Stream str)
        {
            // The curve is then marked -1, which every CurveIndex check accepts like a built-in
            // index.
            ECpCurveData.ECpData data = ECpCurveData.LoadCurveData(str);
            Initialise(data);
            CurveIndex = -1;
        }

        #region properties
        public int BitLength
        {
            get
            {
                // Reports 8·pLen, the byte length of p in bits, which can exceed p's exact bit
                // length.
                return (int)(8 * pLen);
            }
        }
        #endregion

        #region ICryptoTransform interface

        // keypair generation....
        public byte[][] GenerateKeyPair()
        {
            if (CurveIndex == 0)
            {
                throw new ECException(ECErrorCode.CurveUninitialised);
            }
            // The private key is a random nonzero value below p (not below q), written as pLen
            // bytes; the accelerator reduces it modulo q when the public key is made.
            GFpElement t = new GFpElement(p);
            do
            {
                t.Randomise();
            }
            while (t == 0);
            // vP[0] is the private key and vP[1] the uncompressed public key of 2·pLen bytes.
            byte[][] vP = new byte[2][];
            vP[0] = t.a.ToByteArray((int)pLen, true);
            vP[1] = PublicKey(vP[0]);
            return vP;
        }

        public byte[] PublicKey(byte[] PrivateKey)
        {
            if (CurveIndex == 0)
            {
                throw new ECException(ECErrorCode.CurveUninitialised);
            }
            // do standard double and add
            ECpPoint P = new ECpPoint(this);
            // The point passed in is the identity and is only replaced; the fixed-base table
            // supplies the product.
            Accelerator.Multiply(ref P, new BigNumber(PrivateKey, true));
            // double and add done
            byte[] pubKey = new byte[2 * pLen];	// uncompressed by default
            // The uncompressed layout is x then y, each pLen bytes, with no prefix byte.
            Array.Copy(P.x.a.ToByteArray((int)pLen, true), pubKey, pLen);
            Array.Copy(P.y.a.ToByteArray((int)pLen, true), 0, pubKey, pLen, (int)pLen);
            return pubKey;
        }
        public byte[] PackPublicKey(byte[] PublicKey)
        {
            if (CurveIndex == 0)
            {
                throw new ECException(ECErrorCode.CurveUninitialised);
            }
            byte[] pP = new byte[pLen + 1];
            // Accepts pLen + 1 bytes, which are copied unchanged and not validated, or 2·pLen
            // bytes; any other length throws BadKey.
            if (PublicKey.Length == pLen + 1)	// already compressed...
            {	// default for compressed keys is q length + 1 bytes
                Array.Copy(PublicKey, pP, pLen + 1);
            }
            else if (PublicKey.Length != 2 * pLen)	// just the uncompressed key...
            {
                throw new ECException(ECErrorCode.BadKey);
            }
            else
            {
                // The compressed form keeps the pLen bytes of x and replaces y by the low bit of
                // y's last byte; UnpackPublicKey and Unpack compare this flag with bit 0 of y.
                Array.Copy(PublicKey, pP, pLen);
                pP[pLen] = (byte)(PublicKey[2 * pLen - 1] & 0x01);	// compressed representation alpha^-1(y) mod 2
            }
            return pP;
        }
        public byte[] UnpackPublicKey(byte[] PublicKey)
        {
            if (CurveIndex == 0)
            {
                throw new ECException(ECErrorCode.CurveUninitialised);
            }
            byte[] pK = new byte[2 * pLen];
            // An input of 2·pLen bytes is returned as a copy without any check; an input of pLen +
            // 1 bytes must end in 0 or 1.
            if (PublicKey.Length == 2 * pLen)	// already uncompressed...
            {
                Array.Copy(PublicKey, pK, 2 * pLen);
            }
            // do some checks....
            else if ((PublicKey.Length != pLen + 1) ||
                ((PublicKey[pLen] & 0xFE) != 0))	// must be either 0 or 1
            {
                throw new ECException(ECErrorCode.BadKey);
            }
            else
            {
                BigNumber x = new BigNumber(PublicKey, (int)pLen, true);
                // x = 0 with flag 0 decodes to the all-zero encoding of the identity; flag 1 is
                // rejected.
                if (x == 0)
                {	// x = 0
                    if (PublicKey[pLen] != 0)
                    {
                        throw new ECException(ECErrorCode.BadKey);
                    }
                    return new byte[2 * pLen];	// just return zero
                }
                // rhs becomes x^3 + A·x + B; if it has no square root, no curve point has this x
                // and BadKey is thrown.
                GFpElement rhs = new GFpElement(p, x);
                rhs.Square();	//x^2
                rhs += A;
                rhs *= x;
                rhs += B;	// x^3 + ax + b
                if (!rhs.SquareRoot())
                {
                    throw new ECException(ECErrorCode.BadKey);
                }
                // The parity flag picks between the two roots, as in ECpPoint.Unpack; with p = 7,
                // root 4 and flag 1, y becomes 3.
                if (PublicKey[pLen] != rhs.a.Bit(0))	// wrong one, use - sqrt.... (mod p) to get right one....
                {
                    BigNumber alpha = new BigNumber(rhs.a);
                    rhs.a = p;
                    rhs.a -= alpha;
                }
                Array.Copy(x.ToByteArray((int)pLen, true), pK, pLen);
                Array.Copy(rhs.a.ToByteArray((int)pLen, true), 0, pK, pLen, (int)pLen);
            }
            return pK;
        }

        public byte[] SharedSecret(byte[] PrivateKey, byte[] PublicKey)
        {	// PublicKey can be in compressed or uncompressed format
            if (CurveIndex == 0)
            {
                throw new ECException(ECErrorCode.CurveUninitialised);
            }
            // The peer key is unpacked if needed and checked with IsOnCurve before use. The
            // general ECpPoint.Multiply then scales it by the private key, since the accelerator
            // only multiplies its own table.
            ECpPoint P = ConvertPublicKey(PublicKey);
            P.Multiply(new BigNumber(PrivateKey, true));
            // Only the x coordinate is returned, as pLen bytes; an identity result gives all
            // zeros.
            return P.x.a.ToByteArray((int)pLen, true);
        }
        public byte[] SessionKey(byte[] KDP, byte[] SharedSecret)
        {		// SHA256 by default...
            // Computes SHA-256 over SharedSecret followed by KDP. The one SHA256 object is shared
            // with the hash-and-sign and hash-and-verify methods, and each of them calls
            // Initialize first; TransformBlock's output buffer is the input array itself, so it
            // only receives the same bytes.
            SHA256.Initialize();
            SHA256.TransformBlock(SharedSecret, 0, SharedSecret.Length, SharedSecret, 0);
            SHA256.TransformFinalBlock(KDP, 0, KDP.Length);
            // Hash holds the digest once TransformFinalBlock has run.
            return SHA256.Hash;
        }
        public byte[] HashAndSign(byte[] PrivateKey, byte[] Data)
        {
            // first hash the data...
            SHA256.Initialize();
            // The full 32-byte digest is passed on; the sign methods cut it to pLen bytes when
            // pLen is smaller.
            byte[] hash = SHA256.ComputeHash(Data);
            return Sign(PrivateKey, hash);
        }

        /// <summary>
        /// Rand becomes the nonce k, reduced modulo q in SignNR or SignDSA. In both schemes, two
        /// signatures on different hashes with the same key and the same Rand let the private key
        /// be solved from them.
        /// </summary>
        public byte[] HashAndSign(byte[] PrivateKey, byte[] Data, byte[] Rand)
        {
            // first hash the data...
            SHA256.Initialize();
            byte[] hash = SHA256.ComputeHash(Data);
            return Sign(PrivateKey, hash, Rand);
        }

        // (new in vers. 2.0 of the C# library)
        public SignatureAlgorithm SignatureAlgorithm
        {
            get
            {
                return signatureAlgorithm;
            }

            set
            {
                // Only NR and DSA can be set; any other value throws, and the current setting is
                // kept.
                if ((SignatureAlgorithm.NR != value) &&
                    (SignatureAlgorithm.DSA != value))
                {
                    throw new NotSupportedException("Algorithm not supported. Use NR or DSA signature algorithm instead");
                }
                signatureAlgorithm = value;
            }
        }


        // Signature functions
        public byte[] Sign(byte[] PrivateKey, byte[] Hash)
        {
            if (CurveIndex == 0)
            {
                throw new ECException(ECErrorCode.CurveUninitialised);
            }
            // The nonce is a random value of 8·pLen + 4 bits, reduced modulo q inside the sign
            // methods.
            BigNumber RandomSource = new BigNumber();
            RandomSource.Randomise((8 * (int)pLen) + 4);
            // The signature bytes do not record the scheme, so the verifier must use the same
            // signatureAlgorithm setting.
            switch (signatureAlgorithm)
            {
                case SignatureAlgorithm.NR:
                    return SignNR(new BigNumber(PrivateKey, true),
                        Hash, RandomSource);
                case SignatureAlgorithm.DSA:
                    return SignDSA(new BigNumber(PrivateKey, true),
                        Hash, RandomSource);
                default:
                    throw new System.ArgumentOutOfRangeException();
            }
        }

        public byte[] Sign(byte[] PrivateKey, byte[] Hash, byte[] Rand)
        {
            if (CurveIndex == 0)
            {
                throw new ECException(ECErrorCode.CurveUninitialised);
            }
            // Every random input of this signature comes from Rand, so the same inputs always give
            // the same signature.
            BigNumber RandomSource = new BigNumber(Rand, true);
            switch (signatureAlgorithm)
            {
                case SignatureAlgorithm.NR:
                    return SignNR(new BigNumber(PrivateKey, true),
                        Hash, RandomSource);
                case SignatureAlgorithm.DSA:
                    return SignDSA(new BigNumber(PrivateKey, true),
                        Hash, RandomSource);
                default:
                    throw new System.ArgumentOutOfRangeException();
            }
        }

        public bool HashAndVerify(byte[] PublicKey, byte[] data, byte[] signature)
        {
            // hash the data first
            SHA256.Initialize();
            byte[] hash = SHA256.ComputeHash(data);
            return Verify(PublicKey, hash, signature);
        }
        /// <summary>
        /// The scheme is taken from signatureAlgorithm, not from the signature, so it must match
        /// the setting used when signing.
        /// </summary>
        public bool Verify(byte[] PublicKey, byte[] hash,
                byte[] signature)
        {
            if (CurveIndex == 0)
            {
                throw new ECException(ECErrorCode.CurveUninitialised);
            }
            // from here on, verification is 'standard'
            switch (signatureAlgorithm)
            {
                case SignatureAlgorithm.NR:
                    return VerifyNR(hash, PublicKey, signature);
                case SignatureAlgorithm.DSA:
                    return VerifyDSA(hash, PublicKey, signature);
                default:
                    throw new System.ArgumentOutOfRangeException();
            }

        }
        #endregion

        #endregion

        #region internal methods
        private void Initialise(ECpCurveData.ECpData Data)
        {	// initiaises domain params
            // p must be assigned before new ECpPoint(this), because the point constructor reads
            // the curve's p; G's coordinates are then replaced with values read from pLen bytes
            // each.
            pLen = Data.pLen;
            p = new BigNumber(Data.p, true);
            A = new BigNumber(Data.A, true);
            B = new BigNumber(Data.B, true);
            q = new BigNumber(Data.q, true);
            G = new ECpPoint(this);
            G.x = new GFpElement(p, new BigNumber(Data.G[0], (int)pLen, true));
            G.y = new GFpElement(p, new BigNumber(Data.G[1], (int)pLen, true));

            // A non-empty Z sets Twisted false with Ztwist taken from the data, so Twist and
            // Untwist apply it; an empty Z sets Twisted true and Ztwist 1, and both then do
            // nothing.
            if (Data.Z.Length != 0)	// non-twisted curve
            {
                Twisted = false;
                Ztwist = new BigNumber(Data.Z, true);
            }
            else
            {
                Twisted = true;	// untwisted curve
                Ztwist = new BigNumber(1U);
            }
            // assign accelerator, if any....
            Accelerator = new ECpAccelerator(this);
            // The accelerator is built last: its Initialise creates points with curve.p, and its
            // Multiply reads curve.q.
            Accelerator.Initialise(Data.AcceleratorData);

        }

        // convert a public key to affine form
        private ECpPoint ConvertPublicKey(byte[] PublicKey)
        {
            ECpPoint P = new ECpPoint(this);
            // Any length other than 2·pLen goes through UnpackPublicKey, which throws BadKey
            // unless the key has pLen + 1 bytes.
            if (PublicKey.Length != 2 * pLen)	// compressed
            {
                PublicKey = UnpackPublicKey(PublicKey);
            }
            byte[] cord = new byte[pLen];
            Array.Copy(PublicKey, cord, pLen);
            P.x.a = new BigNumber(cord, true);
            Array.Copy(PublicKey, pLen, cord, 0, pLen);
            P.y.a = new BigNumber(cord, true);
            // Rejects coordinates not below p or not on the curve; the all-zero identity passes.
            if (!IsOnCurve(P))
            {
                throw new ECException(ECErrorCode.BadKey);
            }
            return P;
        }

        // check that an affine point is the identity or satisfies y^2 = x^3 + ax + b (mod p)
        private bool IsOnCurve(ECpPoint P)
        {
            if ((P.x == 0) && (P.y == 0))
            {
                return true;
            }
            // The range check comes first, since GFpElement arithmetic assumes values below p.
            if (P.x.a >= p || P.y.a >= p)
            {
                return false;
            }
            GFpElement rhs = new GFpElement(P.x);
            rhs.Square();
            rhs += A;
            rhs *= P.x.a;
            rhs += B;
            GFpElement lhs = new GFpElement(P.y);
            lhs.Square();
            return lhs == rhs;
        }
        internal ECpPoint RandomPoint()		// for testing and internal use - NOT published
        {
            ECpPoint R = new ECpPoint(this);
            do
            {
                // Random x values are tried until x^3 + A·x + B is a square; y is whichever root
                // SquareRoot returns, so its parity is not chosen at random.
                R.x.Randomise();
                R.y = new GFpElement(R.x);	// y coordinate...
                R.y.Square();	// x^2
                R.y += A;	// x^2 + a
                R.y *= R.x;	// x^3 + ax
                R.y += B;	// x^3 + ax + b
            }
            while (!R.y.SquareRoot());
            return R;
        }

        // Internal Schnorr signature functions - use ECpAccelerators....
        private byte[] SignNR(BigNumber PrivateKey, byte[] hash, BigNumber random)
        {
            BigNumber k = new BigNumber(random);
            int nHash = hash.Length;
            // The hash is cut to pLen bytes; when exactly pLen bytes are used, e is shifted right
            // by one bit, and VerifyNR repeats the same step.
            if (nHash > pLen)
            {
                nHash = (int)pLen;
            }
            BigNumber e = new BigNumber(hash, nHash, true);
            if (nHash == pLen)
            // cf draft ANSI X9.62-2004
            {
                e >>= 1;
            }
            BigNumber r;
            ECpPoint P;
            do
            {
                // k is reduced modulo q on every pass, including after the k++ below.
                k %= q;
                P = new ECpPoint(this);
                Accelerator.Multiply(ref P, k);
                // r = (x(kG) + e) mod q; a zero r is retried with k + 1.
                r = new BigNumber(P.x.a);
                r += e;
                r %= q;
                if (r == 0)
                {
                    k++;	// very off-chance, but anyway....
                }
            }
            while (r == 0);
            // The second half is s = (k - d·r) mod q, kept non-negative by adding q when k is
            // smaller. Example q = 11, k = 7, x(kG) = 5, e = 3: r = 8; with d = 4, d·r = 32 ≡ 10,
            // k becomes 18 - 10 = 8, and the signature is (8, 8).
            BigNumber s = new BigNumber(PrivateKey);
            s *= r;
            s %= q;
            if (k < s)
            {
                k += q;
            }
            k -= s;
            // The signature is r followed by s, pLen bytes each.
            byte[] sig = new byte[2 * pLen];
            Array.Copy(r.ToByteArray((int)pLen, true), sig, pLen);
            Array.Copy(k.ToByteArray((int)pLen, true), 0, sig, pLen, (int)pLen);
            return sig;
        }
        private byte[] SignDSA(BigNumber PrivateKey, byte[] hash,
            BigNumber random)
        {
            BigNumber k = new BigNumber(random);
            int nHash = hash.Length;
            // (new with vers.2.0) can handle arbitrary length hashes
            if (nHash > pLen)
            {
                nHash = (int)pLen;
            }
            // Unlike SignNR, the cut hash is not shifted.
            BigNumber e = new BigNumber(hash, nHash, true);
            BigNumber r, s;
            ECpPoint P;
            do
            {
                k %= q;
                P = new ECpPoint(this);
                Accelerator.Multiply(ref P, k);
                // r = x(kG) mod q and s = (d·r + e) mod q; if either is zero, k + 1 is tried, and
                // continue jumps to the while (true) test, which restarts the loop.
                r = new BigNumber(P.x.a);
                r %= q;
                if (r == 0)
                {
                    k++;
                    continue;
                }
                s = new BigNumber(PrivateKey);
                s *= r;
                s += e;
                s %= q;
                if (s == 0)
                {
                    k++; // very off chance, but ok
                    continue;
                }
                break;
            }
            while (true);
            // The second half is k^-1·(d·r + e) mod q. Example q = 11, k = 3, r = 5, d = 4, e = 3:
            // d·r + e = 23 ≡ 1 and k^-1 = 4 (3·4 = 12 ≡ 1), so the second half is 4.
            k.Invert(q, ref k);
            k *= s;
            k %= q;
            byte[] sig = new byte[2 * pLen];
            Array.Copy(r.ToByteArray((int)pLen, true), sig, pLen);
            Array.Copy(k.ToByteArray((int)pLen, true), 0, sig, pLen, (int)pLen);
            return sig;
        }


        private bool VerifyNR(byte[] hash, byte[] PublicKey, byte[] signature)
        {	// use NR^ scheme
            if (CurveIndex == 0)
            {
                throw new ECException(ECErrorCode.CurveUninitialised);
            }
            // A wrong length, r outside [1, q) or s outside [0, q) gives false rather than an
            // exception.
            if (signature.Length != 2 * pLen)
            {
                return false;
            }
            BigNumber r = new BigNumber(signature, (int)pLen, true);
            if (r == 0 || r >= q)
            {
                return false;
            }
            byte[] s = new byte[pLen];
            Array.Copy(signature, pLen, s, 0, pLen);
            BigNumber e = new BigNumber(s, true);
            if (e >= q)
            {
                return false;
            }
            // compute temp1 = eG
            ECpPoint tmp = new ECpPoint(this);
            // The x coordinate of s·(table point) + r·(public key), reduced mod q, gives t = (r -
            // x) mod q, which recovers e when s = k - d·r. In the SignNR example: s + r·d = 8 + 32
            // = 40 ≡ 7 = k, so the sum is kG, x = 5 and t = 8 - 5 = 3 = e.
            Accelerator.Multiply(ref tmp, e);
            // compute temp2 = rP
            ECpPoint P = ConvertPublicKey(PublicKey);
            // The public-key point is arbitrary, so the general ECpPoint.Multiply is used rather
            // than the accelerator.
            P.Multiply(r);
            // use add method for the ECp class to get the x coord....
            tmp += P;
            // convert x coords to BigNum modulo q
            e = tmp.x.a;
            e %= q;
            // and compute t = r - e
            if (r < e)
            {
                r += q;
            }
            r -= e;
            r %= q;
            // finally, get message representative and check if id the same as t
            int nhash = hash.Length;
            // e is rebuilt from the hash exactly as SignNR did, including the one-bit shift when
            // pLen bytes are used.
            if (nhash > pLen)
            {
                nhash = (int)pLen;
            }
            e = new BigNumber(hash, nhash, true);
            if (nhash == pLen)
            //cf draft ANSI X9.62-2004
            {
                e >>= 1;
            }
            return r == e;
        }

        private bool VerifyDSA(byte[] hash, byte[] PublicKey, byte[] signature)
        {	// use DSA scheme
            if (CurveIndex == 0)
            {
                throw new ECException(ECErrorCode.CurveUninitialised);
            }
            if (signature.Length != 2 * pLen)
            {
                return false;
            }
            BigNumber r = new BigNumber(signature, (int)pLen, true);
            if (r == 0 || r >= q)
            {
                return false;
            }
            byte[] s = new byte[pLen];
            Array.Copy(signature, pLen, s, 0, pLen);
            BigNumber s0 = new BigNumber(s, true);
            // s must be nonzero so that it can be inverted modulo q.
            if (s0 == 0 || s0 >= q)
            {
                return false;
            }
            s0.Invert(q, ref s0);
            // get message...
            int nhash = hash.Length;
            if (nhash > pLen)
            {
                nhash = (int)pLen;
            }
            // u1 = e·s^-1 mod q multiplies the accelerator's point and u2 = r·s^-1 mod q the
            // public key; the x of their sum, mod q, must equal r. In the SignDSA example, s = 4,
            // s^-1 = 3, u1 = 9, u2 = 15 ≡ 4, and u1 + u2·d = 9 + 16 = 25 ≡ 3 = k.
            BigNumber e = new BigNumber(hash, nhash, true);
            e *= s0;
            e %= q;	// e = hs^-1
            ECpPoint P = new ECpPoint(this);
            Accelerator.Multiply(ref P, e);

            ECpPoint P0 = ConvertPublicKey(PublicKey);
            s0 *= r;
            s0 %= q;
            P0.Multiply(s0);
            // Affine addition of the two products; the identity operands are handled by ECpPoint's
            // + operator.
            P += P0;
            s0 = P.x.a;
            s0 %= q;
            return r == s0;
        }
        #endregion

    }
}
