/*
 * Checks the crypto classes against published vectors or against values the comments say were
 * computed independently: EAX and OMAC tags, CBC encryption, and signing, verification and point
 * products on elliptic curves. Most tests then break an input, by flipping a bit or giving a
 * wrong-sized key, parity byte or curve parameter, and expect the check to fail or an ECException
 * with a set code.
 */
using System;
using System.Linq;
using BasicCard.Crypto.EC;
using BasicCard.Crypto.Messaging;
using Xunit;

namespace Security.Tests
{
    public class CryptoTests
    {
        /// <summary>
        /// Reads two hex digits per byte; an odd trailing digit is dropped.
        /// </summary>
        static byte[] Hex(string s)
        {
            byte[] b = new byte[s.Length / 2];
            for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(s.Substring(2 * i, 2), 16);
            return b;
        }

        // Vectors from the EAX paper (AES-128).
        [Theory]
        [InlineData("233952DEE4D5ED5F9B9C6D6FF80FF478", "62EC67F9C3A4A407FCB2A8C49031A8B3", "6BFB914FD07EAE6B", "", "E037830E8389F27B025A2D6527E79D01")]
        [InlineData("91945D3F4DCBEE0BF45EF52255F095A4", "BECAF043B0A23D843194BA972C66DEBD", "FA3BFD4806EB53FA", "F7FB", "19DD5C4C9331049D0BDAB0277408F67967E5")]
        public void EaxEncryptsTagsAndDecrypts(string key, string nonce, string header, string msg, string expected)
        {
            Eax eax = new Eax(BaseAlgorithm.Aes, Hex(key));
            byte[] data = Hex(msg);
            eax.ProvideNonce(Hex(nonce));
            eax.ProvideHeader(Hex(header));
            // Encrypts data in place; the expected string is the ciphertext followed by the tag,
            // so for the empty message it is the tag alone.
            eax.ComputeCiphertext(data);
            byte[] tag = eax.ComputeTag();
            Assert.Equal(expected, BitConverter.ToString(data).Replace("-", "") + BitConverter.ToString(tag).Replace("-", ""));

            // Nonce and header are provided again, in the same order as for encryption; decryption
            // restores the message in place and CompareTag checks the recomputed tag.
            eax.ProvideNonce(Hex(nonce));
            eax.ProvideHeader(Hex(header));
            eax.ComputePlaintext(data);
            Assert.Equal(Hex(msg), data);
            Assert.True(Eax.CompareTag(tag, eax.ComputeTag()));
        }

        // RFC 4493 (AES-CMAC, the same as OMAC1); OMAC2 computed independently: this key's
        // L = E_K(0) is odd, so a partial last block takes L·u^-1 with its reduction.
        [Fact]
        public void OmacMatchesVectors()
        {
            OmacFactory f = new OmacFactory(BaseAlgorithm.Aes, Hex("2B7E151628AED2A6ABF7158809CF4F3C"));
            OmacFactory.Omac1 omac = f.CreateOmac1();
            // Start with no Append gives the tag of the empty message.
            omac.Start();
            Assert.Equal(Hex("BB1D6929E95937287FA37D129B756746"), omac.End());
            omac.Start();
            omac.Append(Hex("6BC1BEE22E409F96E93D7E117393172A"));
            byte[] mac = omac.End();
            Assert.True(OmacFactory.CompareOmac(Hex("070A16B46B4D4144F79BDD9DD04A287C"), mac));
            // One flipped bit must make CompareOmac false.
            mac[0] ^= 1;
            Assert.False(OmacFactory.CompareOmac(Hex("070A16B46B4D4144F79BDD9DD04A287C"), mac));
            OmacFactory.Omac2 omac2 = f.CreateOmac2();
            omac2.Start();
            // Twenty bytes: one full block and a 4-byte partial one, the case the comment above
            // describes.
            omac2.Append(Hex("6BC1BEE22E409F96E93D7E117393172AAE2D8A57"));
            Assert.Equal(Hex("B65651123ABD93F81F46E5AD204D3E8E"), omac2.End());
        }

        // SP 800-38A F.2.1 (AES-128 CBC), then a message with a partial last block round trips.
        [Fact]
        public void MessageCryptChainsBlocksAndKeepsTheLength()
        {
            byte[] key = Hex("2B7E151628AED2A6ABF7158809CF4F3C"), iv = Hex("000102030405060708090A0B0C0D0E0F");
            MessageCrypt enc = new MessageCrypt(BaseAlgorithm.Aes, key);
            // With the vector's IV, one block encrypts in place to its listed ciphertext.
            enc.SetIV(iv, 0);
            byte[] block = Hex("6BC1BEE22E409F96E93D7E117393172A");
            enc.Encrypt(block, 0, 16);
            Assert.Equal(Hex("7649ABAC8119B246CEE98E9B12E9197D"), block);

            byte[] message = System.Text.Encoding.ASCII.GetBytes("twenty bytes of text");
            byte[] copy = (byte[])message.Clone();
            // The 20-byte message leaves a 4-byte partial block; a and b get no SetIV call, and b
            // decrypts what a encrypted back to the copy.
            MessageCrypt a = new MessageCrypt(BaseAlgorithm.Aes, key), b = new MessageCrypt(BaseAlgorithm.Aes, key);
            a.Encrypt(message, 0, message.Length);
            Assert.NotEqual(copy, message);
            b.Decrypt(message, 0, message.Length);
            Assert.Equal(copy, message);
        }

        [Fact]
        public void EC161SignsAndVerifies()
        {
            // The private key is 20 bytes.
            EC161 curve = EC161CurveData.LoadCurve(1);
            byte[] priv = Hex("0123456789ABCDEF0123456789ABCDEF01234567");
            byte[] pub = curve.PublicKey(priv);
            byte[] data = System.Text.Encoding.ASCII.GetBytes("message");
            byte[] sig = curve.HashAndSign(priv, data);
            Assert.True(curve.HashAndVerify(pub, data, sig));
            data[0] ^= 1;
            Assert.False(curve.HashAndVerify(pub, data, sig));
            Assert.False(curve.HashAndVerify(new byte[21], data, sig));        // a key of the wrong length
        }

        // P-256 (second predefined curve): products of a caller's point, checked against values
        // computed independently; a compressed key (x and the parity of y) is unpacked on the curve;
        // the public key from the fixed-base table (built by doubling and adding G) matches, and
        // signatures verify; so on P-521.
        [Fact]
        public void ECpMultipliesPointsAndUnpacksKeys()
        {
            ECp curve = ECpCurveData.LoadCurve(2);
            byte[] g = Hex("6B17D1F2E12C4247F8BCE6E563A440F277037D812DEB33A0F4A13945D898C296"
                + "4FE342E2FE1A7F9B8EE7EB4A7C0F9E162BCE33576B315ECECBB6406837BF51F5");
            // Scalar 2 times the 64-byte point g, given as x then y; SharedSecret returns only the
            // 32-byte x.
            Assert.Equal(Hex("7CF27B188D034F7E8A52380304B51AC3C08969E277F21B35A60B48FC47669978"),
                curve.SharedSecret(new byte[] { 2 }, g));
            byte[] b = curve.SharedSecret(Hex("89ABCDEF"), g);
            // Thirty-three bytes: the x of 0x89ABCDEF times g, then a parity byte for y, left 0
            // here.
            byte[] compressed = new byte[33];
            Array.Copy(b, compressed, 32);
            Assert.Equal(Hex("F4F16BF4627005EEF70D0159824070BF26167FCA8B8ADE7AAB87CFFA1D232E9F"),
                curve.SharedSecret(Hex("01234567"), compressed));
            byte[] priv = Hex("89ABCDEF");
            byte[] pub = curve.PublicKey(priv);                          // fixed-base table
            // PublicKey of the same scalar matches b on its first 32 bytes, so the fixed-base
            // result agrees with the product of g.
            Assert.Equal(b, pub.Take(32).ToArray());
            byte[] data = System.Text.Encoding.ASCII.GetBytes("message");
            byte[] sig = curve.HashAndSign(priv, data);
            Assert.True(curve.HashAndVerify(pub, data, sig));
            data[0] ^= 1;
            Assert.False(curve.HashAndVerify(pub, data, sig));
            ECp p521 = ECpCurveData.LoadCurve(4);                       // P-521, d·G computed independently
            byte[] pub521 = p521.PublicKey(priv);
            Assert.Equal(Hex("0126CD78B6E68C408524166618713B5D19E2C9A7A955314A47B77C13F2477F35910B26F8BE65F53D0FC2942486EF74448E4047F82D04E763EAB5A37FFE894EC36DA1"
                + "0146CF77E1C0DD6916494003453B15CFF5BE1D30F0999D6941BB73C7B6282B9B05AE034B77E629D220CD5EB00C15D59014A924810222B05F443BE739E65F7113C15F"), pub521);
            Assert.True(p521.HashAndVerify(pub521, data, p521.HashAndSign(priv, data)));
            compressed[32] = 2;                                         // parity byte must be 0 or 1
            ECException e = Assert.Throws<ECException>(() => curve.SharedSecret(Hex("01234567"), compressed));
            Assert.Equal(ECErrorCode.BadKey, e.ErrorCode);
        }

        [Fact]
        public void EC167RejectsAGroupOrderOfTheWrongSize()
        {
            // The sizes are checked at construction, so the constructor itself throws
            // BadCurveOrder, before any key operation.
            ECException e = Assert.Throws<ECException>(() => new EC167(1, new byte[21], new byte[] { 3 }, new byte[22]));
            Assert.Equal(ECErrorCode.BadCurveOrder, e.ErrorCode);
        }
    }
}
