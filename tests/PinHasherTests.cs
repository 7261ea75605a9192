/*
 * Checks that PinHasher.Verify accepts only the hashed PIN with its own salt, and returns false
 * rather than throwing when the hash or salt is null or not Base64.
 */
using ScreenLock.Services;

namespace ScreenLock.Tests;

public class PinHasherTests
{
    [Fact]
    public void OnlyTheHashedPinWithItsSaltVerifies()
    {
        var (hash, salt) = PinHasher.Hash("2468");
        // A second Hash draws a fresh random salt, so the first hash fails with it.
        var (_, otherSalt) = PinHasher.Hash("2468");

        Assert.True(PinHasher.Verify("2468", hash, salt));
        Assert.False(PinHasher.Verify("2469", hash, salt));
        Assert.False(PinHasher.Verify("2468", hash, otherSalt));
    }

    [Theory]
    [InlineData(null, "c2FsdA==")]
    [InlineData("aGFzaA==", null)]
    [InlineData("not base64!", "c2FsdA==")]
    public void MissingOrMalformedHashOrSaltFails(string? hash, string? salt)
    {
        Assert.False(PinHasher.Verify("2468", hash, salt));
    }
}
