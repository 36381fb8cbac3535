/*
 * Two plain value types bundle one prime-field curve's parameters with an optional table of
 * precomputed points. The curve record embeds the table record by value. The constructors copy
 * their arguments into fields without any check; the one for the predefined table also builds the
 * point table from G.
 */
using System.Numerics;

namespace BasicCard.Crypto.EC
{
    public partial class ECpCurveData
    {
        internal struct ECpData // not a class;
        {
            internal string Name;
            internal int pLen;
            internal byte[] p;
            internal byte[] A;
            internal byte[] B;
            internal byte[] q;
            internal byte[][] G;
            internal byte[] Z;
            internal ECpAcceleratorData AcceleratorData;

            /// <summary>
            /// Arrays are kept by reference, not copied, so a caller that changes an array
            /// afterwards changes the stored curve too.
            /// </summary>
            internal ECpData(string Name, int pLen, byte[] p, byte[] A, byte[] B, byte[] q,
                byte[][] G, byte[] Z, ECpAcceleratorData ad)
            {
                this.Name = Name;
                this.pLen = pLen;
                this.p = p;
                this.A = A;
                this.B = B;
                this.q = q;
                this.G = G;
                this.Z = Z;
                AcceleratorData = ad;
            }

            /// <summary>
            /// Form of the predefined table: bit length, two sizes, the domain parameters p, A, B,
            /// q and G as hex text, two verification pairings, and accelerator numbers. The table
            /// carries no twist (Z stays empty) and no precomputed points, so the point table that
            /// ECpAccelerator.Multiply needs is built here from G (see Table).
            /// </summary>
            internal ECpData(int bits, int wordBits, int cofactor, string p, string A, string B,
                string q, string Gx, string Gy, string c1, string x1, string y1, string c2,
                string x2, string y2, int nPoints, int StartBit, int EndBit, int v0, int v1,
                int v2, int v3)
                : this("P" + bits, (bits + 7) / 8, Hex(p, (bits + 7) / 8), Hex(A, (bits + 7) / 8),
                    Hex(B, (bits + 7) / 8), Hex(q, (bits + 7) / 8),
                    new byte[][] { Hex(Gx, (bits + 7) / 8), Hex(Gy, (bits + 7) / 8) }, new byte[0],
                    Table(p, A, q, Gx, Gy, (bits + 7) / 8))
            {
            }

            /// <summary>
            /// The fixed-base table of ECpAccelerator.Multiply for k = 4 index bits spaced BitGap
            /// apart: entry e is (2^(k·BitGap) + sum over t &lt; k of ±2^(t·BitGap))·G, the sign + where
            /// bit t of e is set. With StartBit = (k+1)·BitGap above the bit length of 2q and EndBit =
            /// k·BitGap + 1, Multiply then adds every bit j of the odd scalar as ±2^(j-1)·G, which
            /// sums to the scalar.
            /// </summary>
            private static ECpAcceleratorData Table(string p, string A, string q, string Gx, string Gy, int len)
            {
                const int k = 4;
                BigInteger P = Big(p), a = Big(A);
                int qBits = 0;
                for (BigInteger t = Big(q); t > 0; t >>= 1) qBits++;
                int gap = (qBits + 1 + k) / (k + 1);
                BigInteger[][] powers = new BigInteger[k + 1][];	// 2^(t·gap)·G
                powers[0] = new BigInteger[] { Big(Gx), Big(Gy) };
                for (int t = 1; t <= k; t++) {
                    powers[t] = powers[t - 1];
                    for (int i = 0; i < gap; i++) powers[t] = Add(powers[t], powers[t], P, a);
                }
                byte[,][] table = new byte[1 << k, 2][];
                for (int e = 0; e < (1 << k); e++) {
                    BigInteger[] sum = powers[k];
                    for (int t = 0; t < k; t++)
                        sum = Add(sum, (e >> t & 1) != 0 ? powers[t]
                            : new BigInteger[] { powers[t][0], P - powers[t][1] }, P, a);
                    table[e, 0] = Bytes(sum[0], len);
                    table[e, 1] = Bytes(sum[1], len);
                }
                return new ECpAcceleratorData(1 << k, (k + 1) * gap, k * gap + 1, gap, table);
            }

            /// <summary>Affine sum of two points (null is the identity) on y^2 = x^3 + a·x + b mod p.</summary>
            private static BigInteger[] Add(BigInteger[] u, BigInteger[] v, BigInteger p, BigInteger a)
            {
                if (u == null) return v;
                if (v == null) return u;
                BigInteger l;
                if (u[0] == v[0]) {
                    if ((u[1] + v[1]) % p == 0) return null;
                    l = (3 * u[0] * u[0] + a) * BigInteger.ModPow(2 * u[1] % p, p - 2, p) % p;
                } else {
                    l = (v[1] - u[1] + p) * BigInteger.ModPow((v[0] - u[0] + p) % p, p - 2, p) % p;
                }
                BigInteger x = ((l * l - u[0] - v[0]) % p + p) % p;
                return new BigInteger[] { x, ((l * (u[0] - x) - u[1]) % p + p) % p };
            }

            private static BigInteger Big(string hex)
            {
                return BigInteger.Parse("0" + hex, System.Globalization.NumberStyles.HexNumber);
            }

            /// <summary>Big-endian bytes of v, len long.</summary>
            private static byte[] Bytes(BigInteger v, int len)
            {
                byte[] le = v.ToByteArray();
                byte[] r = new byte[len];
                for (int i = 0; i < len && i < le.Length; i++) r[len - 1 - i] = le[i];
                return r;
            }

            /// <summary>Big-endian bytes of the hex text, left-padded with zeros to len.</summary>
            private static byte[] Hex(string hex, int len)
            {
                if (hex.Length % 2 != 0) hex = "0" + hex;
                byte[] r = new byte[System.Math.Max(len, hex.Length / 2)];
                int start = r.Length - hex.Length / 2;
                for (int i = 0; i < hex.Length / 2; i++)
                    r[start + i] = System.Convert.ToByte(hex.Substring(2 * i, 2), 16);
                return r;
            }
    }

        internal struct ECpAcceleratorData // not a class
        {
            internal int nPoints;
            internal int StartBit;
            internal int EndBit;
            internal int BitGap;
            /// <summary>
            /// A two-dimensional grid whose every cell holds its own byte array; its sizes are
            /// whatever the caller built.
            /// </summary>
            internal byte[,][] PointTable;

            internal ECpAcceleratorData(int nPoints, int StartBit, int EndBit, int BitGap, byte[,][] PointTable)
            {
                this.nPoints = nPoints;
                this.StartBit = StartBit;
                this.EndBit = EndBit;
                this.BitGap = BitGap;
                this.PointTable = PointTable;
            }
        }
    }
}
