/*
 * Verifies Ed25519 signatures, preferring a native verifier and otherwise falling back to
 * BigInteger arithmetic over the prime field. Points use extended (X, Y, Z, T) coordinates, built
 * by Decode and combined by Add and Twice. Verify decodes the key and R, checks that s and both
 * points are in range and in the prime-order subgroup, and then tests whether [s]B − [h]A equals
 * R.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace Nortavia.Core;

public static class Ed25519
{
    static readonly BigInteger P = (BigInteger.One << 255) - 19, L = (BigInteger.One << 252) + BigInteger.Parse("27742317777372353535851937790883648493");
    /// <summary>
    /// Root is a square root of −1 mod P, used during decoding when the first candidate root
    /// squares to −x².
    /// </summary>
    static readonly BigInteger D = M(-121665 * BigInteger.ModPow(121666, P - 2, P)), Root = BigInteger.ModPow(2, (P - 1) / 4, P);
    static readonly Point Identity = new(0, 1, 1, 0), Base = Decode(Convert.FromHexString("5866666666666666666666666666666666666666666666666666666666666666"));
    static BigInteger M(BigInteger n) { var r = n % P; return r.Sign < 0 ? r + P : r; }
    readonly record struct Point(BigInteger X, BigInteger Y, BigInteger Z, BigInteger T);
    static Point Decode(byte[] bytes)
    {
        if (bytes.Length != 32) throw new InvalidDataException();
        // Bit 255 holds the sign of x and is cleared before reading y; the input array is cloned
        // so the caller's bytes are left untouched.
        var copy = (byte[])bytes.Clone(); int sign = copy[31] >> 7; copy[31] &= 0x7f;
        // A y value at or above P is a non-canonical encoding and is rejected.
        BigInteger y = new(copy, true, false); if (y >= P) throw new InvalidDataException();
        BigInteger y2 = M(y * y), dividend = y2 - 1, divisor = M(D * y2 + 1); if (divisor == 0) throw new InvalidDataException();
        // x² = (y²−1)/(d·y²+1), with division done as a multiplication by the inverse through
        // Fermat's exponent P−2; raising to (P+3)/8 gives a candidate square root.
        BigInteger x2 = M(dividend * BigInteger.ModPow(divisor, P - 2, P)), x = BigInteger.ModPow(x2, (P + 3) / 8, P);
        if (M(x * x) != x2) x = M(x * Root);
        // If neither candidate squares to x², the point is not on the curve; a zero x with the
        // sign bit set is also rejected.
        if (M(x * x) != x2 || (x == 0 && sign == 1)) throw new InvalidDataException();
        // The root whose parity matches the sign bit is kept.
        if (!x.IsEven != (sign == 1)) x = P - x;
        return new Point(x, y, 1, M(x * y));
    }
    static Point Add(Point p, Point q)
    {
        BigInteger a = M((p.Y - p.X) * (q.Y - q.X)), b = M((p.Y + p.X) * (q.Y + q.X)), c = M(p.T * 2 * D * q.T);
        BigInteger h = M(p.Z * 2 * q.Z), d = M(b - a), e = M(h - c), f = M(h + c), g = M(b + a);
        return new(M(d * e), M(f * g), M(e * f), M(d * g));
    }
    static Point Twice(Point p)
    {
        BigInteger a = M(p.X * p.X), b = M(p.Y * p.Y), c = M(2 * p.Z * p.Z), h = M(-a);
        BigInteger j = p.X + p.Y, d = M(j * j - a - b), e = M(h + b), f = M(e - c), g = M(h - b);
        return new(M(d * f), M(e * g), M(f * e), M(d * g));
    }
    static Point VerificationPoint(BigInteger s, Point a, BigInteger h)
    {
        // Straus–Shamir ladder: on each bit it adds B, −A or their precomputed sum B−A, so [s]B +
        // [h](−A) costs one shared doubling chain.
        Point na = new(M(-a.X), a.Y, a.Z, M(-a.T)), sum = Add(Base, na), res = Identity;
        int high = (int)BigInteger.Max(s, h).GetBitLength();
        for (int i = high - 1; i >= 0; i--)
        {
            res = Twice(res); int n = ((s >> i) & 1) != 0 ? 1 : 0; n |= ((h >> i) & 1) != 0 ? 2 : 0;
            if (n != 0) res = Add(res, n == 3 ? sum : n == 2 ? na : Base);
        }
        return res;
    }
    static Point Multiply(Point p, BigInteger n)
    {
        Point r = Identity;
        for (; n > 0; n >>= 1) { if (!n.IsEven) r = Add(r, p); p = Twice(p); }
        return r;
    }
    /// <summary>
    /// Projective equality by cross-multiplying with Z, so points with different Z scalings still
    /// compare equal.
    /// </summary>
    static bool Equal(Point a, Point b) => M(a.X * b.Z) == M(b.X * a.Z) && M(a.Y * b.Z) == M(b.Y * a.Z);
    public static bool Verify(byte[] key, byte[] message, byte[] signature)
    {
        if (key.Length != 32 || signature.Length != 64 || message.Length > 65536) return false;
        // When the native attempt returns a value it is final; null means it could not run and the
        // managed path is used.
        var native = NativeEd25519.TryVerify(key, message, signature); if (native != null) return native.Value;
        try
        {
            Point left = Decode(key), right = Decode(signature[..32]);
            BigInteger s = new BigInteger(signature.AsSpan(32), true, false);
            // Rejecting s ≥ L blocks malleable signatures, and multiplying by L must give the
            // identity, which excludes small-order components.
            if (s >= L || Equal(left, Identity) || Equal(right, Identity) || !Equal(Multiply(left, L), Identity) || !Equal(Multiply(right, L), Identity)) return false;
            // h is SHA-512 of R, then the key, then the message, read little-endian and reduced
            // mod L.
            BigInteger h = new BigInteger(SHA512.HashData([.. signature[..32], .. key, .. message]), true, false) % L;
            return Equal(VerificationPoint(s, left, h), right);
        }
        catch (InvalidDataException) { return false; }
    }
}
