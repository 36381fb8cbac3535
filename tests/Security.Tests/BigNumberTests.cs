/*
 * Checks BigNumber arithmetic against System.Numerics.BigInteger on the same decimal inputs,
 * comparing decimal strings.
 */
using System.Numerics;
using QuateDex.Math;
using Xunit;

namespace Security.Tests
{
    public class BigNumberTests
    {
        [Fact]
        public void ArithmeticAgreesWithBigInteger()
        {
            string sa = "123456789012345678901234567890", sb = "987654321";
            BigNumber a = new BigNumber(sa), b = new BigNumber(sb);
            BigInteger ia = BigInteger.Parse(sa), ib = BigInteger.Parse(sb);
            Assert.Equal((ia * ib + 12345).ToString(), (a * b + 12345u).ToString());
            BigNumber q = new BigNumber();
            // DivRem returns the remainder and fills the quotient through q.
            BigNumber r = BigNumber.DivRem(a, b, ref q);
            Assert.Equal((ia / ib).ToString(), q.ToString());
            Assert.Equal((ia % ib).ToString(), r.ToString());
            Assert.Equal((ia - ib).ToString(), (a - b).ToString());
            Assert.Equal(BigInteger.ModPow(ia, 65537, ib).ToString(),
                BigNumber.PowerModuloN(a, new BigNumber(65537u), b).ToString());
            // A zero on either side of HCF yields the other number, 987654321.
            Assert.Equal(sb, BigNumber.HCF(new BigNumber(0u), b).ToString());
            Assert.Equal(sb, BigNumber.HCF(b, new BigNumber(0u)).ToString());
            // b is below 2^64, so shifting right by 64 leaves zero, and adding 1 gives "1".
            Assert.Equal("1", ((b >> 64) + 1u).ToString());
            BigNumber bit = new BigNumber();
            // Setting bit 40 in an empty number must equal one shifted left by 40.
            bit.SetBit(40, true);
            Assert.Equal((BigInteger.One << 40).ToString(), bit.ToString());
        }
    }
}
