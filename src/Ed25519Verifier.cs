/*
 * Verifies Ed25519 signatures with plain BigInteger arithmetic over the prime field P = 2^255 -
 * 19. Verify decodes the public key and the first half of the signature (R) into curve points with
 * Decode, and reads the second half (S) as a little-endian integer. It rejects out-of-range or
 * small-order inputs, hashes R, key and message with SHA-512, and checks that S·B equals R + h·A.
 * Any malformed encoding raises ArgumentException from Decode, which Verify turns into false.
 */
using System;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;

namespace RoShopWatcher.Client
{
    internal static class Ed25519Verifier
    {
        private static readonly BigInteger P = (BigInteger.One << 255) - 19;
        /// <summary>
        /// L is the order of the prime-order subgroup. S must be below it, and the hash h is
        /// reduced modulo it.
        /// </summary>
        private static readonly BigInteger L = (BigInteger.One << 252) + BigInteger.Parse("27742317777372353535851937790883648493");
        /// <summary>
        /// D is the curve constant -121665/121666 mod P. The division is done by multiplying by the
        /// inverse, computed as x^(P-2).
        /// </summary>
        private static readonly BigInteger D = Mod(-121665 * BigInteger.ModPow(121666, P - 2, P));
        private struct Point { public BigInteger X, Y; public Point(BigInteger x, BigInteger y) { X = x; Y = y; } }

        private static BigInteger Mod(BigInteger a) { a %= P; return a.Sign < 0 ? a + P : a; }
        /// <summary>
        /// Appends a zero byte so the little-endian bytes always read as non-negative; for example
        /// {0xFF} gives 255 rather than -1.
        /// </summary>
        private static BigInteger Integer(byte[] a) { return new BigInteger(a.Concat(new byte[] { 0 }).ToArray()); }
        private static Point Add(Point a, Point b)
        {
            // Twisted Edwards addition with a = -1, dividing by (1 ± c) through modular inverses.
            // The same formula serves for doubling and for the identity (0,1).
            var c = Mod(D * a.X * b.X * a.Y * b.Y);
            return new Point(Mod((a.X * b.Y + a.Y * b.X) * BigInteger.ModPow(Mod(1 + c), P - 2, P)), Mod((a.Y * b.Y + a.X * b.X) * BigInteger.ModPow(Mod(1 - c), P - 2, P)));
        }
        private static Point Mul(Point p, BigInteger k)
        {
            var r = new Point(0, 1);
            // Double-and-add from the lowest bit. For k = 5 (binary 101), the loop adds p and then
            // 4p.
            while (k > 0) { if (!k.IsEven) r = Add(r, p); p = Add(p, p); k >>= 1; }
            return r;
        }
        private static bool Equal(Point a, Point b) { return a.X == b.X && a.Y == b.Y; }
        private static Point Decode(byte[] bytes)
        {
            if (bytes.Length != 32) throw new ArgumentException();
            var x = (byte[])bytes.Clone();
            // The top bit of the last byte carries the parity of x. Clearing it leaves the
            // little-endian y.
            var sign = x[31] >> 7;
            x[31] &= 127;
            var y = Integer(x);
            if (y >= P) throw new ArgumentException();
            var y2 = Mod(y * y);
            var u = Mod(y2 - 1);
            var v = Mod(D * y2 + 1);
            var x2 = Mod(u * BigInteger.ModPow(v, P - 2, P));
            // Computes a square-root candidate of x^2. If it squares to -x^2 instead, multiplying
            // by 2^((P-1)/4), a root of -1, corrects it.
            var candidate = BigInteger.ModPow(x2, (P + 3) / 8, P);
            if (Mod(candidate * candidate) != x2) candidate = Mod(candidate * BigInteger.ModPow(2, (P - 1) / 4, P));
            // Fails when x^2 has no root, meaning y is not on the curve, or when x = 0 is encoded
            // with sign bit 1.
            if (Mod(candidate * candidate) != x2 || (candidate.IsZero && sign == 1)) throw new ArgumentException();
            if ((candidate.IsEven ? 0 : 1) != sign) candidate = P - candidate;
            return new Point(candidate, y);
        }
        public static bool Verify(byte[] key, byte[] message, byte[] signature)
        {
            try
            {
                if (key.Length != 32 || signature.Length != 64) return false;
                var a = Decode(key);
                var r = Decode(signature.Take(32).ToArray());
                var s = Integer(signature.Skip(32).ToArray());
                // Rejects the identity as a key, and any A or R that does not give the identity
                // when multiplied by L, i.e. points outside the prime-order subgroup.
                if (s >= L || Equal(a, new Point(0, 1)) || !Equal(Mul(a, L), new Point(0, 1)) || !Equal(Mul(r, L), new Point(0, 1))) return false;
                var basePoint = Enumerable.Repeat((byte)0x66, 32).ToArray(); basePoint[0] = 0x58;
                BigInteger h;
                // The 64-byte digest of R, key and message is read little-endian and reduced
                // modulo L.
                using (var sha = SHA512.Create()) h = Integer(sha.ComputeHash(signature.Take(32).Concat(key).Concat(message).ToArray())) % L;
                return Equal(Mul(Decode(basePoint), s), Add(r, Mul(a, h)));
            }
            catch (ArgumentException) { return false; }
        }
    }
}
