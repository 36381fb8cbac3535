/*
 * Two plain value types bundle one prime-field curve's parameters with an optional table of
 * precomputed points. The curve record embeds the table record by value, and each constructor only
 * copies its arguments into fields without any check.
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
