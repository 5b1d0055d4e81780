using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SYSALIX.Commercial.Core;

/// <summary>
/// Quota persistente per la demo: un budget di tempo d'uso per
/// sessione, con raffreddamento tra l'esaurimento e il rinnovo.
///
/// Lo stato e' sigillato da un HMAC; uno stato non valido o con
/// timestamp nel futuro rispetto al clock fidato viene trattato come
/// manomesso e porta alla lockout piena.
/// </summary>
public sealed class DemoSessionLedger
{
    private sealed class State
    {
        [JsonPropertyName("consumed_ms")] public long ConsumedMs { get; set; }
        [JsonPropertyName("exhausted_at_ms")] public long? ExhaustedAtMs { get; set; }
        [JsonPropertyName("last_active_ms")] public long? LastActiveMs { get; set; }
        [JsonPropertyName("sessions_used")] public int SessionsUsed { get; set; }
        [JsonPropertyName("mac")] public string Mac { get; set; } = "";
    }

    private readonly IDemoStateStore _store;
    private readonly byte[] _key;
    private readonly TrustedClock _clock;
    private State? _cache;
    private long _lastPersistMs;
    private string? _lastPersistedFingerprint;

    public DemoSessionPolicy Policy { get; }
    public string ProductId { get; }

    /// <summary>
    /// Periodo minimo tra due scritture fisiche non forzate. Se lo stato
    /// non e' cambiato rispetto all'ultima scrittura, il blob non viene
    /// riscritto.
    /// </summary>
    public long PersistEveryMs { get; }

    /// <summary>Alzata quando lo stato risulta manomesso o l'orologio di sistema e' retrocesso.</summary>
    public bool TamperDetected { get; private set; }

    public DemoSessionLedger(
        string productId,
        DemoSessionPolicy policy,
        IDemoStateStore store,
        byte[] key,
        TrustedClock clock,
        long persistEveryMs = 2_000)
    {
        ProductId = productId;
        Policy = policy;
        _store = store;
        _key = key;
        _clock = clock;
        PersistEveryMs = persistEveryMs;
    }

    public DemoStatus Status()
    {
        var now = Ms(_clock.Now());
        var state = LoadVerified(now);
        // Only a rollover is written at once; otherwise the state is just cached.
        if (RollOver(state, now)) Persist(state, now, force: true); else _cache = state;
        return Describe(state);
    }

    /// <summary>Chiamalo ai tick di rendering: conta il tempo d'uso attivo.</summary>
    public DemoStatus Tick(bool active)
    {
        var now = Ms(_clock.Now());
        var state = LoadVerified(now);
        var changed = RollOver(state, now);

        if (state.ExhaustedAtMs is not null)
        {
            // No active interval may span a lockout.
            if (state.LastActiveMs is not null) { state.LastActiveMs = null; changed = true; }
            Persist(state, now, changed);
            return Describe(state);
        }

        if (!active)
        {
            if (state.LastActiveMs is not null) { state.LastActiveMs = null; changed = true; }
            Persist(state, now, changed);
            return Describe(state);
        }

        if (state.LastActiveMs is long last)
            state.ConsumedMs += Math.Min(Math.Max(now - last, 0), Policy.MaxTick * 1000L);
        state.LastActiveMs = now;

        var budget = Policy.Session * 1000L;
        if (state.ConsumedMs >= budget)
        {
            // Clamping to the budget matters because LoadVerified treats ConsumedMs above the
            // budget as tampering.
            state.ConsumedMs = budget;
            state.ExhaustedAtMs = now;
            state.LastActiveMs = null;
            state.SessionsUsed += 1;
            Persist(state, now, force: true);
        }
        else
        {
            Persist(state, now, changed);
        }
        return Describe(state);
    }

    /// <summary>
    /// Chiamalo su focus-out/minimize per forzare la scrittura dello
    /// stato in memoria.
    /// </summary>
    public void Flush()
    {
        var s = _cache;
        if (s is not null) Persist(s, Ms(_clock.Now()), force: true);
    }

    private bool RollOver(State s, long nowMs)
    {
        // With Cooldown 600, a session exhausted at t unlocks from t + 600000 ms.
        if (s.ExhaustedAtMs is long at && nowMs >= at + Policy.Cooldown * 1000L)
        {
            s.ConsumedMs = 0; s.ExhaustedAtMs = null; s.LastActiveMs = null;
            return true;
        }
        return false;
    }

    private DemoStatus Describe(State s)
    {
        if (s.ExhaustedAtMs is long at)
            return new DemoStatus.Locked(DateTimeOffset.FromUnixTimeMilliseconds(at + Policy.Cooldown * 1000L));
        var left = Math.Max(0L, Policy.Session * 1000L - s.ConsumedMs);
        // Seconds round up, so 1 ms left shows 1 and 1001 ms shows 2.
        return new DemoStatus.Available((int)((left + 999) / 1000), s.ConsumedMs > 0);
    }

    private State LoadVerified(long nowMs)
    {
        // The store is read and verified only on the first load; later calls use the state in
        // memory.
        if (_cache is { } cached) return cached;
        var data = _store.Load();
        if (data is null) return new State();

        State? s = null;
        try { s = JsonSerializer.Deserialize<State>(data); } catch { /* corrotto */ }
        if (s is null || !CryptographicOperations.FixedTimeEquals(
                Encoding.UTF8.GetBytes(s.Mac), Encoding.UTF8.GetBytes(MacOf(s))))
            return Tampered(nowMs);

        // Rollback osservabile: timestamp salvati nel futuro oltre la
        // tolleranza del clock fidato, o consumo fuori dai limiti.
        var skewMs = (long)_clock.Skew.TotalMilliseconds;
        // Timestamps may be ahead of now only by the clock's skew tolerance.
        if ((s.LastActiveMs is long la && la > nowMs + skewMs)
            || (s.ExhaustedAtMs is long ea && ea > nowMs + skewMs)
            || s.ConsumedMs < 0 || s.ConsumedMs > Policy.Session * 1000L)
            return Tampered(nowMs);

        // Clearing this after load means time while the app was closed is never counted; the first
        // active tick only starts a new interval.
        s.LastActiveMs = null;
        return s;
    }

    // Manomissione o clock retrocesso: si presume la lockout piena,
    // con cooldown ricominciato da adesso.
    private State Tampered(long nowMs)
    {
        TamperDetected = true;
        // The lockout is dated from now, so the full cooldown starts again.
        var s = new State { ConsumedMs = Policy.Session * 1000L, ExhaustedAtMs = nowMs };
        Persist(s, nowMs, force: true);
        return s;
    }

    private void Persist(State s, long nowMs, bool force)
    {
        _cache = s;
        // Writes that aren't forced happen at most once per PersistEveryMs; the state in memory
        // stays current anyway.
        if (!force && nowMs - _lastPersistMs < PersistEveryMs) return;
        var fingerprint = $"{s.ConsumedMs}|{s.ExhaustedAtMs?.ToString() ?? "-"}|{s.LastActiveMs?.ToString() ?? "-"}|{s.SessionsUsed}";
        // If the state is unchanged, only the throttle timer moves on and nothing is rewritten.
        if (!force && fingerprint == _lastPersistedFingerprint) { _lastPersistMs = nowMs; return; }
        _lastPersistedFingerprint = fingerprint;
        s.Mac = MacOf(s);
        _store.Save(JsonSerializer.SerializeToUtf8Bytes(s));
        _lastPersistMs = nowMs;
    }

    private string MacOf(State s)
    {
        // The MAC covers ProductId, so a blob saved for another product fails verification. "-"
        // keeps null distinct from 0.
        var canonical = $"sysalix.demo-state/1\n{ProductId}\n{s.ConsumedMs}\n{s.ExhaustedAtMs?.ToString() ?? "-"}\n{s.LastActiveMs?.ToString() ?? "-"}\n{s.SessionsUsed}";
        return Convert.ToBase64String(HMACSHA256.HashData(_key, Encoding.UTF8.GetBytes(canonical)));
    }

    private static long Ms(DateTimeOffset d) => d.ToUnixTimeMilliseconds();
}
