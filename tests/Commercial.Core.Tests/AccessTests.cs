/*
 * Checks the order in which AccessResolverG3.Resolve picks a decision from a demo cap, a lease
 * result and a licence result, and how the decision then caps new jobs.
 */
using Xunit;

namespace SYSALIX.Commercial.Core.Tests;

public class AccessTests
{
    private static readonly DateTimeOffset LeaseEnd = new(2027, 1, 1, 0, 0, 0, TimeSpan.Zero);
    private static readonly DateTimeOffset LicenseEnd = new(2027, 6, 1, 0, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// An ok lease whose 500 and end date should come back unchanged in the full decision.
    /// </summary>
    private static readonly LeaseResult Lease = new(true, 500, LeaseEnd);
    private static readonly LicenseG3Result OfflineLicense = new(true, true, new LicenseG3(LicenseEnd));

    [Fact]
    public void LeaseWinsThenOfflineLicenceElseDemo()
    {
        // The lease's 500 replaces the demo cap of 100; a failed lease falls back to the
        // offline-valid licence with no cap; with neither, the demo keeps the cap of 100.
        Assert.Equal(new AccessDecisionG3("full", "lease", 500, LeaseEnd),
            AccessResolverG3.Resolve(100, Lease, OfflineLicense, refused: false));
        Assert.Equal(new AccessDecisionG3("full", "license-unconfirmed", null, LicenseEnd),
            AccessResolverG3.Resolve(100, Lease with { Ok = false }, OfflineLicense, refused: false));
        Assert.Equal(new AccessDecisionG3("demo", "unlicensed", 100, null),
            AccessResolverG3.Resolve(100, null, OfflineLicense with { OfflineOk = false }, refused: false));
    }

    /// <summary>
    /// A refusal yields the demo even when both lease and licence are valid.
    /// </summary>
    [Fact]
    public void RefusedDropsLeaseAndLicence() =>
        Assert.Equal(new AccessDecisionG3("demo", "unlicensed", 100, null),
            AccessResolverG3.Resolve(100, Lease, OfflineLicense, refused: true));

    [Fact]
    public void NewJobFitsUpToTheCap()
    {
        // The cap is inclusive (100 fits, 101 does not), and a null cap lets any size through.
        var demo = AccessResolverG3.Resolve(100, null, null, refused: false);
        Assert.True(demo.AllowsNewJob(100));
        Assert.False(demo.AllowsNewJob(101));
        Assert.True(AccessResolverG3.Resolve(null, null, null, refused: false).AllowsNewJob(long.MaxValue));
    }
}
