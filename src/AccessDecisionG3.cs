using System;

namespace SYSALIX.Commercial.Core;

/// <summary>Warum der Zugriff so gewährt wird (ARCHITECTURE.md Abschnitt 21).</summary>
/// <param name="Tier">"full" | "demo".</param>
/// <param name="Reason">"lease" | "license-unconfirmed" | "unlicensed".</param>
/// <param name="BytesPerJob">Obergrenze pro Auftrag; null = unbegrenzt.</param>
public sealed record AccessDecisionG3(
    string Tier, string? Reason, long? BytesPerJob, DateTimeOffset? ValidUntil)
{
    /// <summary>Passt ein neuer Auftrag in den erlaubten Rahmen?</summary>
    public bool AllowsNewJob(long totalBytes) =>
        BytesPerJob is null || totalBytes <= BytesPerJob.Value;

    /// <summary>Brücke zur bestehenden Laufzeit-Aussage.</summary>
    public AccessDecision AsAccessDecision() => new(Tier, Reason, BytesPerJob);
}

/// <summary>The runtime access statement: tier, reason and per-job cap (null = unlimited).</summary>
public sealed record AccessDecision(string Tier, string? Reason, long? BytesPerJob);

/// <summary>A lease check's result, handed in by the app.</summary>
public sealed record LeaseResult(bool Ok, long? BytesPerJob, DateTimeOffset? ValidUntil);

/// <summary>A licence check's result, handed in by the app; OfflineOk when no fulfillment was reachable.</summary>
public sealed record LicenseG3Result(bool Ok, bool OfflineOk, LicenseG3 License);

public sealed record LicenseG3(DateTimeOffset? ValidUntil);

/// <summary>
/// Zugriffsentscheidung nach FEATURE_MATRIX.md: Lease bevorzugt; eine IUV-Lizenz ohne
/// erreichbares Fulfillment (offline-ok) schaltet zeitlich begrenzt frei; sonst Demo.
/// </summary>
public static class AccessResolverG3
{
    /// <summary>
    /// Order is the rule: an OK lease wins, then an OK licence marked offline-ok, else demo. Null
    /// lease or licence simply falls through.
    /// </summary>
    public static AccessDecisionG3 Resolve(
        long? unlicensedBytesPerJob,
        LeaseResult? lease,
        LicenseG3Result? license,
        bool refused)
    {
        // When refused is true, both lease and licence are ignored and the result is always demo.
        if (!refused && lease is { Ok: true } l)
            return new AccessDecisionG3("full", "lease", l.BytesPerJob, l.ValidUntil);
        // Offline-ok licence grants full with no per-job cap (null), bounded only by the licence's
        // own ValidUntil.
        if (!refused && license is { Ok: true, OfflineOk: true } la)
            return new AccessDecisionG3("full", "license-unconfirmed", null, la.License.ValidUntil);
        // Demo carries no expiry; a null unlicensedBytesPerJob makes even demo uncapped.
        return new AccessDecisionG3("demo", "unlicensed", unlicensedBytesPerJob, null);
    }
}
