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

public interface IDemoStateStore
{
    byte[]? Load();
    void Save(byte[] data);
}

public sealed class InMemoryDemoStateStore : IDemoStateStore
{
    public byte[]? Data { get; set; }
    public byte[]? Load() => Data;
    public void Save(byte[] data) => Data = data;
}
