/*
 * Drives DemoSessionLedger with a hand-moved clock and an in-memory store. The tests check how
 * active time drains the budget, how the lock follows and then lifts, and when flushed state is
 * rejected: after an edit, when read under another product id, or when dated ahead of now by more
 * than the clock's 30-second skew. Every ledger shares one store and key, so a new ledger reads
 * what an earlier one flushed.
 */
using System.Text;
using Xunit;

namespace SYSALIX.Commercial.Core.Tests;

public class DemoTests
{
    private static readonly byte[] Key = Encoding.UTF8.GetBytes("test-key");
    /// <summary>
    /// Going by the trace below: 10 seconds of budget, a 60-second lock, and at most 5 seconds
    /// counted from one tick.
    /// </summary>
    private static readonly DemoSessionPolicy Policy = new(10, 60, 5);
    private readonly InMemoryDemoStateStore _store = new();
    private DateTimeOffset _now = new(2026, 12, 1, 12, 0, 0, TimeSpan.Zero);

    private DemoSessionLedger Ledger(string productId = "sysalix-cursorpro") =>
        new(productId, Policy, _store, Key, new TrustedClock(() => _now, TimeSpan.FromSeconds(30)));

    private DemoStatus At(int seconds, Func<DemoStatus> call)
    {
        _now = _now.AddSeconds(seconds);
        return call();
    }

    [Fact]
    public void ActiveTimeUsesTheBudgetThenCoolsDown()
    {
        var ledger = Ledger();
        Assert.Equal(new DemoStatus.Available(10, false), At(0, () => ledger.Tick(true)));
        Assert.Equal(new DemoStatus.Available(7, true), At(3, () => ledger.Tick(true)));
        // Idle time and a gap longer than MaxTick don't count in full.
        At(20, () => ledger.Tick(false));
        // Still 7: the second after the idle tick is not counted.
        Assert.Equal(new DemoStatus.Available(7, true), At(1, () => ledger.Tick(true)));
        // The 100-second gap counts only 5 seconds, leaving 2.
        Assert.Equal(new DemoStatus.Available(2, true), At(100, () => ledger.Tick(true)));
        // Two more active seconds use up the budget, so the lock runs 60 seconds from this tick.
        var locked = At(2, () => ledger.Tick(true));
        Assert.Equal(new DemoStatus.Locked(_now.AddSeconds(60)), locked);
        Assert.False(locked.AllowsFeatures);
        // At 59 seconds the lock still holds; at 60 the budget is back to 10 with the flag false.
        Assert.IsType<DemoStatus.Locked>(At(59, ledger.Status));
        Assert.Equal(new DemoStatus.Available(10, false), At(1, ledger.Status));
    }

    [Fact]
    public void FlushedStateCarriesOverUnlessTampered()
    {
        var ledger = Ledger();
        At(0, () => ledger.Tick(true));
        At(1, () => ledger.Tick(true));
        ledger.Flush();
        var saved = _store.Data!;

        // After one counted second the saved JSON holds consumed_ms 1000; setting it to 0 must be
        // detected.
        _store.Data = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(saved).Replace("\"consumed_ms\":1000", "\"consumed_ms\":0"));
        AssertTampered(Ledger());

        _store.Data = saved;
        // The same unchanged bytes, read under another product id, also count as tampering.
        AssertTampered(Ledger("sysalix-datamover"));

        // A saved timestamp may stand ahead of now by the clock's skew, no further.
        _store.Data = saved;
        _now = _now.AddSeconds(-30);
        // 9 is the 10-second budget less the one flushed second.
        Assert.Equal(new DemoStatus.Available(9, true), Ledger().Status());
        _now = _now.AddSeconds(-1);
        AssertTampered(Ledger());
    }

    private void AssertTampered(DemoSessionLedger ledger)
    {
        // A tampered state locks for a full 60 seconds from the current time.
        Assert.Equal(new DemoStatus.Locked(_now.AddSeconds(60)), ledger.Status());
        Assert.True(ledger.TamperDetected);
    }
}
