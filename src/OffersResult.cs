/*
 * Reads a donor list's contact channels from a JSON object and fills message templates for them.
 * Parse keeps only WhatsApp numbers and email addresses that match their patterns, plus string
 * messages of at most 2000 characters. Render replaces brace-enclosed names taken from the fixed
 * allow-list. OffersResult carries the outcome of an offer query, with the visible offers and the
 * optional contacts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SYSALIX.Commercial.Core;

/// <summary>Kontaktdaten einer Spenderliste, je nach Kanal.</summary>
public sealed record OfferContacts(
    IReadOnlyList<string> WhatsApp,
    IReadOnlyList<string> Email,
    IReadOnlyDictionary<string, string> Message)
{
    /// <summary>Nur die genannten Klammer-Variablen sind erlaubt (ARCHITECTURE 21).</summary>
    public static readonly HashSet<string> AllowedVariables = new()
    {
        "product", "offer", "duration", "request_id", "platform", "machine_id"
    };

    internal static OfferContacts? Parse(JsonElement d)
    {
        if (!d.TryGetProperty("contacts", out var c) || c.ValueKind != JsonValueKind.Object)
            return null;
        // Non-string array items are dropped, and a missing or non-array key gives an empty list.
        List<string> Arr(string k) => c.TryGetProperty(k, out var a)
            && a.ValueKind == JsonValueKind.Array
            ? a.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String)
              .Select(x => x.GetString()!).ToList()
            : new List<string>();
        // Allows an optional leading plus followed by 6 to 20 digits, so "+12345678" passes but
        // "123 456" fails on the space.
        var wa = Arr("whatsapp")
            .Where(x => Regex.IsMatch(x, @"^\+?[0-9]{6,20}$")).ToList();
        var em = Arr("email")
            .Where(x => x.Length <= 254
                        && Regex.IsMatch(x, @"^[^@\s]+@[^@\s]+\.[^@\s]+$")).ToList();
        var msg = c.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.Object
            ? m.EnumerateObject().Where(p => p.Value.ValueKind == JsonValueKind.String
                                          && p.Value.GetString()!.Length <= 2000)
              .ToDictionary(p => p.Name, p => p.Value.GetString()!)
            : new Dictionary<string, string>();
        // Messages alone are not enough: with no valid number and no valid address, the contacts
        // count as absent.
        return wa.Count == 0 && em.Count == 0 ? null : new OfferContacts(wa, em, msg);
    }

    /// <summary>Nachricht rendern; eine NICHT erlaubte Variable lehnt die Vorlage ab.</summary>
    public static string? Render(string template, IReadOnlyDictionary<string, string> values)
    {
        var sb = new StringBuilder();
        var i = 0;
        while (i < template.Length)
        {
            var open = template.IndexOf('{', i);
            if (open < 0) { sb.Append(template, i, template.Length - i); break; }
            sb.Append(template, i, open - i);
            var close = template.IndexOf('}', open);
            // An opening brace with no later closing brace rejects the whole template.
            if (close < 0) return null;
            var name = template[(open + 1)..close];
            // Names are matched exactly, so "{ product }" or "{}" rejects the template; a "}" with
            // no "{" before it is copied as plain text.
            if (!AllowedVariables.Contains(name)) return null;
            // An allowed name that is missing from values renders as empty text, so "Hi
            // {platform}" gives "Hi ".
            sb.Append(values.TryGetValue(name, out var v) ? v : "");
            i = close + 1;
        }
        return sb.ToString();
    }
}

/// <summary>Ergebnis der Angebotsabfrage.</summary>
public readonly record struct OffersResult(
    bool Ok,
    string Code,
    long Sequence,
    DateTimeOffset? ExpiresAt,
    IReadOnlyList<DonationOffer> Visible,
    OfferContacts? Contacts = null);
