using RDPConnManager.Security;

namespace RDPConnManager.Tests;

public class CrowdSecTests
{
    /// <summary>
    /// Input is trimmed, a range's host bits are cleared, and an IPv4-mapped address becomes plain
    /// IPv4. A /8 range, loopback, short forms, prefixes over 32 and zone-scoped addresses are
    /// refused with a message key.
    /// </summary>
    [Theory]
    [InlineData(" 203.0.113.77 ", "203.0.113.77", false, null)]
    [InlineData("203.0.113.77/24", "203.0.113.0/24", true, null)]
    [InlineData("2001:db8::1/64", "2001:db8::/64", true, null)]
    [InlineData("::ffff:198.51.100.7", "198.51.100.7", false, null)]
    [InlineData("10.0.0.0/8", "", false, "core.crowdSec.rangeTooWide")]
    [InlineData("127.0.0.1", "", false, "core.crowdSec.localAddress")]
    [InlineData("10.1", "", false, "core.crowdSec.invalidAddress")]
    [InlineData("203.0.113.7/33", "", false, "core.crowdSec.invalidAddress")]
    [InlineData("fe80::1%3", "", false, "core.crowdSec.invalidAddress")]
    public void BanTargetsAreValidatedAndCanonical(string input, string value, bool isRange, string? error)
    {
        Assert.Equal(error is null, CrowdSecTargets.TryParse(input, out var parsed, out var range, out var errorKey));
        Assert.Equal((value, isRange, error), (parsed, range, errorKey));
    }
}
