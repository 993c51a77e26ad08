/*
 * Verifies Ed25519 signatures on update files, using BigInteger arithmetic modulo 2^255−19 on
 * extended (X, Y, Z, T) points. Verify decodes the public key and R, bounds s, and hashes R, the
 * key and the message with SHA-512 into k. It then checks that s·B equals R + k·A. The static
 * fields must stay in this order, because initializers run top to bottom and BasePoint needs D and
 * SqrtMinusOne.
 */
using System;
using System.Numerics;
using System.Security.Cryptography;

namespace Norrevel.Windows.Dev;

/// <summary>Public-key check for update artifacts; private keys never enter an app build.</summary>
internal static class UpdateSignature
{
    private static readonly BigInteger P = BigInteger.Pow(2, 255) - 19;
    /// <summary>
    /// Order of the base point; s is checked against it and k is reduced by it.
    /// </summary>
    private static readonly BigInteger L = BigInteger.Pow(2, 252) + BigInteger.Parse("27742317777372353535851937790883648493");
    private static readonly BigInteger D = Mod(-121665 * Inverse(121666));
    /// <summary>
    /// A square root of −1, used by RecoverX to correct its first candidate.
    /// </summary>
    private static readonly BigInteger SqrtMinusOne = BigInteger.ModPow(2, (P - 1) / 4, P);
    private static readonly (BigInteger X, BigInteger Y, BigInteger Z, BigInteger T) Base = BasePoint();

    internal const string PublicKey = "4Vu4Ud0YNnoNRkV24yvczCOwn6VCO9Bf8lqA8Uph4Lk=";

    internal static bool Verify(byte[] message, byte[] signature, string publicKey = PublicKey)
    {
        try
        {
            var publicBytes = Convert.FromBase64String(publicKey);
            // Keys other than 32 bytes and signatures other than 64 bytes are rejected before
            // decoding.
            if (publicBytes.Length != 32 || signature.Length != 64) return false;
            var A = Decode(publicBytes);
            var R = Decode(signature[..32]);
            if (A is null || R is null) return false;
            var s = Little(signature.AsSpan(32));
            // An s at or above L is refused, so s has only one accepted encoding.
            if (s >= L) return false;

            var preimage = signature[..32].Concat(publicBytes).Concat(message).ToArray();
            var k = Mod(Little(SHA512.HashData(preimage)), L);
            var left = Multiply(Base, s);
            var right = Add(R.Value, Multiply(A.Value, k));
            // Projective comparison: X1/Z1 = X2/Z2 is checked as X1·Z2 − X2·Z1 ≡ 0, and likewise
            // for Y.
            return Mod(left.X * right.Z - right.X * left.Z) == 0 && Mod(left.Y * right.Z - right.Y * left.Z) == 0;
        }
        catch
        {
            // Bad base64 and any other exception become false.
            return false;
        }
    }

    private static BigInteger Mod(BigInteger value) => Mod(value, P);
    private static BigInteger Mod(BigInteger value, BigInteger modulus)
    {
        // Folds negative remainders into range. Example: −3 mod 19 gives (−3 + 19) % 19 = 16.
        return (value % modulus + modulus) % modulus;
    }
    /// <summary>
    /// Fermat inverse through exponent P − 2; zero maps to zero.
    /// </summary>
    private static BigInteger Inverse(BigInteger value) => BigInteger.ModPow(Mod(value), P - 2, P);

    /// <summary>
    /// Read as unsigned little-endian, the byte order of keys and signatures.
    /// </summary>
    private static BigInteger Little(ReadOnlySpan<byte> bytes) => new(bytes, true);

    private static (BigInteger X, BigInteger Y, BigInteger Z, BigInteger T) BasePoint()
    {
        var y = Mod(4 * Inverse(5));
        // The base point uses y = 4/5 with the even x.
        var x = RecoverX(y, false)!.Value;
        return (x, y, 1, Mod(x * y));
    }

    private static BigInteger? RecoverX(BigInteger y, bool odd)
    {
        if (y >= P) return null;
        // Solves the curve equation for x² = (y² − 1)/(d·y² + 1).
        var xsquared = Mod((y * y - 1) * Inverse(D * y * y + 1));
        // x = 0 has no odd counterpart, so a set sign bit makes the point invalid.
        if (xsquared == 0) return odd ? null : BigInteger.Zero;
        // Candidate root from exponent (P + 3)/8. If its square is off, it is multiplied by √−1;
        // if it is still wrong, y is not on the curve.
        var x = BigInteger.ModPow(xsquared, (P + 3) / 8, P);
        if (Mod(x * x - xsquared) != 0) x = Mod(x * SqrtMinusOne);
        if (Mod(x * x - xsquared) != 0) return null;
        // Keeps the root whose parity matches the sign bit.
        if (x.IsEven == odd) x = P - x;
        return x;
    }

    private static (BigInteger X, BigInteger Y, BigInteger Z, BigInteger T)? Decode(byte[] bytes)
    {
        // The top bit of the last byte holds x's parity and is masked off before y is read. The
        // clone leaves the caller's bytes untouched.
        var odd = (bytes[31] & 0x80) != 0;
        var content = (byte[])bytes.Clone();
        content[31] &= 0x7f;
        var y = Little(content);
        var x = RecoverX(y, odd);
        return x == null ? null : (x.Value, y, BigInteger.One, Mod(x.Value * y));
    }

    private static (BigInteger X, BigInteger Y, BigInteger Z, BigInteger T) Add(
        (BigInteger X, BigInteger Y, BigInteger Z, BigInteger T) p,
        (BigInteger X, BigInteger Y, BigInteger Z, BigInteger T) q)
    {
        // Addition on a twisted Edwards curve with a = −1 in extended coordinates; the same
        // formula also doubles a point.
        var a = Mod((p.Y - p.X) * (q.Y - q.X));
        var b = Mod((p.Y + p.X) * (q.Y + q.X));
        var c = Mod(2 * p.T * q.T * D);
        var d = Mod(2 * p.Z * q.Z);
        var e = b - a;
        var f = d - c;
        var g = d + c;
        var h = b + a;
        return (Mod(e * f), Mod(g * h), Mod(f * g), Mod(e * h));
    }

    private static (BigInteger X, BigInteger Y, BigInteger Z, BigInteger T) Multiply((BigInteger X, BigInteger Y, BigInteger Z, BigInteger T) point, BigInteger scalar)
    {
        (BigInteger X, BigInteger Y, BigInteger Z, BigInteger T) result = (0, 1, 1, BigInteger.Zero);
        // Double-and-add from the lowest bit. Example: scalar 5 (binary 101) adds P, skips 2P and
        // adds 4P, giving 5P.
        for (; scalar > 0; scalar >>= 1)
        {
            if (!scalar.IsEven) result = Add(result, point);
            point = Add(point, point);
        }
        return result;
    }
}
