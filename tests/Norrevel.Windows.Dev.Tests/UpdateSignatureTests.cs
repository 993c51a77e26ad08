/*
 * Checks UpdateSignature.Verify against a known Ed25519 vector, then with a changed message, a
 * flipped signature bit, a short signature, a key that is not base64, and an out-of-range s.
 */
using Norrevel.Windows.Dev;
using Xunit;

namespace Norrevel.Windows.Dev.Tests;

public class UpdateSignatureTests
{
    // RFC 8032, section 7.1, test 2 (a one-byte message).
    const string Key = "3d4017c3e843895a92b70aa74d1b7ebc9c982ccf2ec4968cc0cd55f12af4660c";
    const string Signature = "92a009a9f0d4cab8720e820b5f642540a2b27b5416503f8fb3762223ebdb69da085ac1e43e15996e458f3613d0f11d8c387b2eaeb4302aeeb00d291612bb0c00";

    /// <summary>
    /// Verify takes the public key as base64, so the hex key is converted first.
    /// </summary>
    static string KeyBase64 => Convert.ToBase64String(Convert.FromHexString(Key));

    [Fact]
    public void AcceptsTheRfcVectorAndRejectsTamperedOrMalformedInput()
    {
        var signature = Convert.FromHexString(Signature);
        Assert.True(UpdateSignature.Verify([0x72], signature, KeyBase64));
        Assert.False(UpdateSignature.Verify([0x73], signature, KeyBase64));
        var tampered = (byte[])signature.Clone();
        // Byte 40 lies in the second 32 bytes, the s half.
        tampered[40] ^= 1;
        Assert.False(UpdateSignature.Verify([0x72], tampered, KeyBase64));
        // 63 bytes is one short of a full signature.
        Assert.False(UpdateSignature.Verify([0x72], signature[..63], KeyBase64));
        Assert.False(UpdateSignature.Verify([0x72], signature, "not base64"));
        // An s at or above the group order is refused.
        var high = (byte[])signature.Clone();
        for (var i = 32; i < 64; i++) high[i] = 0xFF;
        Assert.False(UpdateSignature.Verify([0x72], high, KeyBase64));
    }
}
