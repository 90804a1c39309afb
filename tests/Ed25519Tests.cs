/*
 * Checks Ed25519.Verify with a fixed public key, one-byte message and signature. The matching
 * message must be accepted. Changing the message byte, or flipping one bit of the signature, must
 * be refused.
 */
using System;
using DorleNex.Components;
using Xunit;

namespace DorleNex.Tests
{
    public class Ed25519Tests
    {
        // RFC 8032, 7.1, TEST 2
        private static readonly byte[] Pub = Bytes("3d4017c3e843895a92b70aa74d1b7ebc9c982ccf2ec4968cc0cd55f12af4660c");
        private static readonly byte[] Sig = Bytes("92a009a9f0d4cab8720e820b5f642540a2b27b5416503f8fb3762223ebdb69da085ac1e43e15996e458f3613d0f11d8c387b2eaeb4302aeeb00d291612bb0c00");

        /// <summary>
        /// Reads two hex digits per byte. If the string has an odd length, the last digit is
        /// dropped because Length / 2 rounds down.
        /// </summary>
        private static byte[] Bytes(string hex)
        {
            byte[] b = new byte[hex.Length / 2];
            for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return b;
        }

        [Fact]
        public void Rfc8032VectorIsAccepted()
        {
            Assert.True(Ed25519.Verify(Pub, new byte[] { 0x72 }, Sig));
        }

        [Fact]
        public void AlteredMessageOrSignatureIsRefused()
        {
            Assert.False(Ed25519.Verify(Pub, new byte[] { 0x73 }, Sig));
            byte[] bad = (byte[])Sig.Clone();
            // Flips the lowest bit of one byte in the second half of the 64-byte signature.
            bad[40] ^= 1;
            Assert.False(Ed25519.Verify(Pub, new byte[] { 0x72 }, bad));
        }
    }
}
