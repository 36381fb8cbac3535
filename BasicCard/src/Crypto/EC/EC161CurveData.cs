/*
 * Keeps a static table of three parameter sets and turns a one-based number into an EC161 built
 * from the matching entry. LoadCurve lowers the number by one and passes that entry's six fields
 * to the EC161 constructor in the order a, b, r, k, Gx, Gy.
 */
namespace BasicCard.Crypto.EC {
    public class EC161CurveData {
        internal class DomainParams {
            internal byte a, k, Gy;
            internal byte[] b, r, Gx;
            /// <summary>
            /// Each array argument is cloned, so later changes to the caller's arrays do not reach
            /// the stored entry; the single-byte values are kept as given.
            /// </summary>
            internal DomainParams(byte a, byte[] b, byte[] r, byte k, byte[] Gx, byte Gy) {
                this.a = a;
                this.b = (byte[])b.Clone();
                this.r = (byte[])r.Clone();
                this.k = k;
                this.Gx = (byte[])Gx.Clone();
                this.Gy = Gy;
            }
        }

        /// <summary>
        /// Entry order fixes the numbering: the first entry is curve 1 and the third is curve 3.
        /// </summary>
        private static DomainParams[] dp = {
            new DomainParams(45,
                             new byte[]{33, 36, 41, 141, 108, 196, 8, 105, 199, 45, 115, 220, 96, 109, 130, 97, 225, 183, 243, 225, 149},
                             new byte[]{1, 233, 19, 26, 191, 11, 118, 114, 160, 122, 68, 190, 106, 161, 247, 189, 70, 139, 66, 123, 17},
                             134,
                             new byte[]{226, 182, 7, 196, 148, 62, 43, 40, 185, 110, 76, 182, 35, 157, 91, 249, 101, 170, 201, 45, 208},
                             1),
            new DomainParams(57,
                             new byte[]{127, 91, 91, 114, 251, 163, 208, 3, 90, 84, 42, 192, 21, 15, 35, 98, 255, 118, 12, 243, 153},
                             new byte[]{1, 112, 46, 5, 192, 184, 23, 2, 224, 92, 11, 162, 229, 199, 236, 197, 209, 243, 114, 105, 131},
                             178,
                             new byte[]{68, 95, 105, 170, 102, 93, 247, 124, 192, 160, 93, 22, 186, 30, 50, 227, 127, 230, 45, 157, 81},
                             1),
            new DomainParams(5,
                             new byte[]{169, 80, 206, 169, 247, 223, 42, 119, 119, 51, 44, 38, 151, 140, 210, 189, 221, 181, 172, 59, 0},
                             new byte[]{1, 56, 19, 129, 56, 19, 129, 56, 19, 129, 56, 21, 30, 159, 164, 69, 227, 184, 205, 80, 33},
                             210,
                             new byte[]{123, 191, 36, 154, 120, 161, 176, 17, 62, 21, 37, 166, 63, 202, 178, 135, 180, 22, 237, 133, 222},
                             1)
        };

        public static EC161 LoadCurve(int index) {
            // Converts the one-based number to an array position, e.g. LoadCurve(2) reads dp[1];
            // 0, negatives or values above 3 end in an IndexOutOfRangeException.
            index--;
            return new EC161(dp[index].a, dp[index].b, dp[index].r, dp[index].k, dp[index].Gx, dp[index].Gy);
        }
    }
}
