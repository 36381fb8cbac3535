/*
 * Two plain value types bundle one prime-field curve's parameters with an optional table of
 * precomputed points. The curve record embeds the table record by value. The constructors copy
 * their arguments into fields without any check.
 */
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
            /// carries no twist (Z stays empty) and no precomputed points, so ECpAccelerator builds
            /// the point table that its Multiply needs from G.
            /// </summary>
            internal ECpData(int bits, int wordBits, int cofactor, string p, string A, string B,
                string q, string Gx, string Gy, string c1, string x1, string y1, string c2,
                string x2, string y2, int nPoints, int StartBit, int EndBit, int v0, int v1,
                int v2, int v3)
                : this("P" + bits, (bits + 7) / 8, Hex(p, (bits + 7) / 8), Hex(A, (bits + 7) / 8),
                    Hex(B, (bits + 7) / 8), Hex(q, (bits + 7) / 8),
                    new byte[][] { Hex(Gx, (bits + 7) / 8), Hex(Gy, (bits + 7) / 8) }, new byte[0],
                    new ECpAcceleratorData())
            {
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
