/*
 * Checks Ed25519Verifier against a published test vector and against three kinds of tampering: a
 * different message byte, a flipped bit in each half of the signature, and a signature whose S is
 * raised by the group order.
 */
using System;
using System.Linq;
using System.Numerics;
using Xunit;

namespace RoShopWatcher.Client.Tests
{
    public class Ed25519VerifierTests
    {
        private static byte[] Hex(string value)
        {
            // Reads two hex digits per byte; an odd trailing digit would be dropped.
            return Enumerable.Range(0, value.Length / 2).Select(i => Convert.ToByte(value.Substring(i * 2, 2), 16)).ToArray();
        }

        // RFC 8032, section 7.1, TEST 2 (a one-byte message).
        private static readonly byte[] Key = Hex("3d4017c3e843895a92b70aa74d1b7ebc9c982ccf2ec4968cc0cd55f12af4660c");
        private static readonly byte[] Signature = Hex("92a009a9f0d4cab8720e820b5f642540a2b27b5416503f8fb3762223ebdb69da" +
            "085ac1e43e15996e458f3613d0f11d8c387b2eaeb4302aeeb00d291612bb0c00");

        private static byte[] Changed(int index)
        {
            var copy = (byte[])Signature.Clone();
            // Flips the lowest bit of one byte in a copy; index 0 lies in the R half of the
            // 64-byte signature and index 32 in the S half.
            copy[index] ^= 1;
            return copy;
        }

        [Fact]
        public void RfcVectorPassesAndAChangedMessageOrSignatureFails()
        {
            Assert.True(Ed25519Verifier.Verify(Key, new byte[] { 0x72 }, Signature));
            Assert.False(Ed25519Verifier.Verify(Key, new byte[] { 0x73 }, Signature));
            Assert.False(Ed25519Verifier.Verify(Key, new byte[] { 0x72 }, Changed(0)));
            Assert.False(Ed25519Verifier.Verify(Key, new byte[] { 0x72 }, Changed(32)));
            // S + L is the same point equation in a second encoding, which must be refused.
            var l = (BigInteger.One << 252) + BigInteger.Parse("27742317777372353535851937790883648493");
            // l is the group order L, a little over 2^252. The appended zero byte makes BigInteger
            // read the little-endian S as non-negative, and S + L stays below 2^253, so it still
            // fits in 32 bytes.
            var s = new BigInteger(Signature.Skip(32).Concat(new byte[] { 0 }).ToArray()) + l;
            // Padding the little-endian bytes with zeros and taking 32 keeps the signature exactly
            // 64 bytes long.
            var second = Signature.Take(32).Concat(s.ToByteArray().Concat(new byte[32]).Take(32)).ToArray();
            Assert.False(Ed25519Verifier.Verify(Key, new byte[] { 0x72 }, second));
        }
    }
}
