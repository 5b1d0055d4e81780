using System;
using System.Collections.Generic;
using System.Linq;

namespace SYSALIX.Commercial.Core;

/// <summary>Spende für ein zeitlich begrenztes TIER-A-Dauerticket.</summary>
public sealed record DonationOffer(
    string Id,
    int Version,
    IReadOnlyDictionary<string, string> Title,
    long? AmountMinor,
    string? Currency,
    DateTimeOffset? AvailableUntil,
    DurationSpec Duration,
    int DeviceLimit,
    int? DonationCompletionHours)
{
    /// <summary>Titel in der gewünschten Sprache, sonst die erste vorhandene.</summary>
    public string TitleFor(string lang) =>
        Title.TryGetValue(lang, out var t) ? t
        : Title.TryGetValue("en", out var en) ? en
        : Title.Values.FirstOrDefault() ?? Id;
}

/// <summary>How long the ticket runs, in days.</summary>
public sealed record DurationSpec(int Days);
