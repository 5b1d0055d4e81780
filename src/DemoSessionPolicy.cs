namespace SYSALIX.Commercial.Core;

public sealed record DemoSessionPolicy(
    int SessionSeconds,
    int CooldownSeconds,
    int MaxTickSeconds = 5)
{
    /// <summary>
    /// 600 s gives ten-minute sessions; 172,800 s gives a 48-hour cooldown.
    /// </summary>
    public static readonly DemoSessionPolicy CursorPro = new(600, 172_800);
    /// <summary>
    /// Clamps keep session and tick at least 1 s, cooldown never negative.
    /// </summary>
    public int Session => Math.Max(1, SessionSeconds);
    public int Cooldown => Math.Max(0, CooldownSeconds);
    public int MaxTick => Math.Max(1, MaxTickSeconds);
}

/// <summary>The trusted time source of the demo ledger, with how far a saved timestamp may stand ahead of now.</summary>
public sealed class TrustedClock
{
    private readonly Func<DateTimeOffset> _source;

    public TrustedClock(Func<DateTimeOffset> source, TimeSpan skew)
    {
        _source = source;
        Skew = skew;
    }

    public TimeSpan Skew { get; }
    public DateTimeOffset Now() => _source();
}

public sealed class InMemoryDemoStateStore : IDemoStateStore
{
    public byte[]? Data { get; set; }
    public byte[]? Load() => Data;
    public void Save(byte[] data) => Data = data;
}
