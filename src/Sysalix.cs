/*
 * Validates, signs and sends offer requests to a collector, and keeps one pending request on disk.
 * A draft is checked by Problems and turned into a flat string field set by Fields. Send then adds
 * a nonce and client time, and DeviceRequestSigner.Make wraps a canonical JSON payload with the
 * device's Ed25519 public key and signature before the injected transport delivers it. Replies are
 * parsed into a JsonElement and read with Envelope.Str, and transport, parse, status and
 * reply-shape failures are raised as OfferRequestException. PendingOfferRequest holds the saved
 * state and rebuilds a draft from it, and OfferRequestStore loads, saves and deletes that file.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using System.Globalization;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace SYSALIX.Commercial.Core;

/// <summary>The fixed-field, bounded offer request.</summary>
public sealed record OfferRequestDraft(string ProductId, string OfferId, int OfferVersion,
    long? OffersSequence, string Name, string Email, string ComputerLabel, string Note,
    string Language, string Platform, string AppVersion, string MachineId)
{
    public static readonly IReadOnlySet<string> Products = new HashSet<string> { "sysalix-cursorpro", "sysalix-datamover" };

    /// <summary>
    /// Returns a short code for each failing field, so an empty list means the draft passed. Null
    /// strings are read as empty, so a null field fails its check instead of throwing. Name and
    /// email are checked after trimming, while label and note lengths count surrounding spaces.
    /// </summary>
    public IReadOnlyList<string> Problems()
    {
        var p = new List<string>();
        if (!Products.Contains(ProductId)) p.Add("product");
        // The id must be 2 to 63 characters and start with a letter or digit: "a" fails and "ab"
        // passes. A null sequence counts as 0 and passes.
        if (!Regex.IsMatch(OfferId ?? "", "^[a-z0-9][a-z0-9-]{1,62}$") || OfferVersion < 1
            || (OffersSequence ?? 0) < 0) p.Add("offer");
        var name = (Name ?? "").Trim();
        if (name.Length == 0 || name.Length > 120) p.Add("name");
        var email = (Email ?? "").Trim();
        if (email.Length > 254 || !Regex.IsMatch(email, "^[^@\\s]+@[^@\\s]+\\.[^@\\s]+$")) p.Add("email");
        if ((ComputerLabel ?? "").Length > 80) p.Add("computerLabel");
        if ((Note ?? "").Length > 500) p.Add("note");
        if (Language is not ("ro" or "en" or "es")) p.Add("language");
        if (Platform is not ("macos" or "windows")) p.Add("platform");
        if (!Regex.IsMatch(AppVersion ?? "", "^[0-9]+\\.[0-9]+\\.[0-9]+$")) p.Add("appVersion");
        // Exactly ten characters, each from A–Z or 2–7.
        if (!Regex.IsMatch(MachineId ?? "", "^[A-Z2-7]{10}$")) p.Add("machineID");
        return p;
    }
}

public sealed class OfferRequestException : Exception
{
    public OfferRequestFailure Kind { get; }
    public string Code { get; }

    /// <summary>
    /// The code also becomes the exception message.
    /// </summary>
    public OfferRequestException(OfferRequestFailure kind, string code) : base(code)
    {
        Kind = kind;
        Code = code;
    }
}

/// <summary>Timestamps on the wire: ISO 8601 in UTC to the second.</summary>
public static class SysalixTime
{
    /// <summary>
    /// Fractions of a second are dropped, and a time with an offset of +02:00 is written two hours
    /// earlier with a Z suffix.
    /// </summary>
    public static string Format(DateTimeOffset t) =>
        t.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
}

/// <summary>Reads fields of a collector reply.</summary>
public static class Envelope
{
    /// <summary>True, with the value, only when e is an object whose property is a JSON string.</summary>
    public static bool Str(JsonElement e, string name, out string? value)
    {
        // ValueKind is tested first because TryGetProperty throws on a non-object element. A
        // missing property, or one that is a number or null, yields false.
        value = e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v)
            && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        return value != null;
    }
}

/// <summary>Signs requests with the device's Ed25519 key (a 32-byte seed).</summary>
public static class DeviceRequestSigner
{
    /// <summary>
    /// Reads 32 bytes starting at offset 0 of the seed.
    /// </summary>
    public static byte[] PublicKey(byte[] seed) =>
        new Ed25519PrivateKeyParameters(seed, 0).GeneratePublicKey().GetEncoded();

    /// <summary>Lowercase hex of the first 8 bytes of the public key's SHA-256.</summary>
    public static string DeviceKeyId(byte[] publicKey) =>
        Convert.ToHexStringLower(SHA256.HashData(publicKey), 0, 8);

    /// <summary>The request body: the canonical payload (action and fields, keys in ordinal order,
    /// offer_version and offers_sequence as integers), the device key and the payload's signature.</summary>
    public static string Make(string action, Dictionary<string, string> fields, byte[] seed)
    {
        // Ordinal key sorting makes the serialized payload text the same for the same inputs,
        // which matters because the signature covers that exact text.
        var canonical = new SortedDictionary<string, object>(StringComparer.Ordinal) { ["action"] = action };
        foreach (var (k, v) in fields)
            canonical[k] = k is "offer_version" or "offers_sequence" ? long.Parse(v, CultureInfo.InvariantCulture) : v;
        var payload = JsonSerializer.Serialize(canonical);
        var signer = new Ed25519Signer();
        signer.Init(true, new Ed25519PrivateKeyParameters(seed, 0));
        var bytes = Encoding.UTF8.GetBytes(payload);
        // The signature covers the UTF-8 bytes of the payload string, which is sent unchanged as a
        // string field, so a verifier can check those bytes without re-serializing.
        signer.BlockUpdate(bytes, 0, bytes.Length);
        return JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["payload"] = payload,
            ["device_key"] = Convert.ToBase64String(PublicKey(seed)),
            ["signature"] = Convert.ToBase64String(signer.GenerateSignature())
        });
    }
}

/// <summary>The wire result of a poll or a submit.</summary>
public sealed record OfferRequestStatus(string State, string LicenseText)
{
    /// <summary>
    /// Compared as an exact string, so any other state counts as not rejected.
    /// </summary>
    public bool IsRejected => State == "respinsă";
    public bool HasLicense => !string.IsNullOrEmpty(LicenseText);
}

/// <summary>request.submit / request.poll in the signed envelope.</summary>
public sealed class OfferRequestClient
{
    /// <summary>
    /// Exceptions thrown by the transport are caught in Send and reported as Transport failures.
    /// </summary>
    public delegate Task<(int Status, string Body)> Transport(string body);

    private readonly byte[] _seed;
    private readonly Transport _transport;
    public OfferRequestClient(byte[] deviceSeed, Transport transport)
    {
        _seed = deviceSeed;
        _transport = transport;
    }
    /// <summary>
    /// Derived from the seed again on every read.
    /// </summary>
    public string DeviceKeyId => DeviceRequestSigner.DeviceKeyId(DeviceRequestSigner.PublicKey(_seed));

    /// <summary>The signed offer.request field set.
    /// offers_sequence and offer_version are INTEGERS in the canonical text; a missing sequence
    /// is never sent as "null".</summary>
    public static Dictionary<string, string> Fields(string requestId, OfferRequestDraft d)
    {
        // Name and email are trimmed here, so the draft must have non-null Name and Email, which
        // Submit ensures by running Problems first.
        var f = new Dictionary<string, string>
        {
            ["request_id"] = requestId,
            ["product_id"] = d.ProductId,
            ["offer_id"] = d.OfferId,
            ["offer_version"] = d.OfferVersion.ToString(CultureInfo.InvariantCulture),
            ["name"] = d.Name.Trim(),
            ["email"] = d.Email.Trim(),
            ["language"] = d.Language,
            ["platform"] = d.Platform,
            ["app_version"] = d.AppVersion,
            ["machine_id"] = d.MachineId
        };
        // Left out when null, so the canonical payload has no offers_sequence key at all.
        if (d.OffersSequence != null)
            f["offers_sequence"] = d.OffersSequence.Value.ToString(CultureInfo.InvariantCulture);
        var label = d.ComputerLabel?.Trim();
        if (!string.IsNullOrEmpty(label)) f["computer_label"] = label;
        // A note or label that is only whitespace is omitted entirely.
        var note = d.Note?.Trim();
        if (!string.IsNullOrEmpty(note)) f["note"] = note;
        return f;
    }

    /// <summary>
    /// Returns the request_id from the reply, not the one passed in.
    /// </summary>
    public async Task<string> Submit(string requestId, OfferRequestDraft d)
    {
        var p = d.Problems();
        if (p.Count > 0) throw new OfferRequestException(OfferRequestFailure.Invalid, string.Join(",", p));
        var fields = Fields(requestId, d);
        // Holds a JSON array text, for example offer "pro-1" version 3 gives ["offer:pro-1@3"].
        fields["requested"] = JsonSerializer.Serialize(new[] { $"offer:{d.OfferId}@{d.OfferVersion}" });
        var r = await Send("request.submit", fields);
        if (!r.TryGetProperty("request", out var rq) || !Envelope.Str(rq, "request_id", out var id))
            throw new OfferRequestException(OfferRequestFailure.Malformed, "reply");
        return id!;
    }

    public async Task<OfferRequestStatus> Poll(string requestId)
    {
        var r = await Send("request.poll", new Dictionary<string, string> { ["request_id"] = requestId });
        // A successful Str call proves rq is an object, so the TryGetProperty that follows cannot
        // throw.
        if (!r.TryGetProperty("request", out var rq) || !Envelope.Str(rq, "state", out var state))
            throw new OfferRequestException(OfferRequestFailure.Malformed, "reply");
        // A missing or non-string license gives null, which HasLicense treats as no license.
        string? license = rq.TryGetProperty("license", out var lv) && lv.ValueKind == JsonValueKind.String
            ? lv.GetString() : null;
        return new OfferRequestStatus(state!, license);
    }

    /// <summary>
    /// Adds nonce and client_time to the caller's dictionary before signing, so both are covered by
    /// the signature and each call gets a fresh nonce.
    /// </summary>
    private async Task<JsonElement> Send(string action, Dictionary<string, string> fields)
    {
        if (_transport is null) throw new OfferRequestException(OfferRequestFailure.NotConfigured, "no_endpoint");
        fields["nonce"] = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
        fields["client_time"] = SysalixTime.Format(DateTimeOffset.UtcNow);
        (int Status, string Body) r;
        try { r = await _transport(DeviceRequestSigner.Make(action, fields, _seed)); }
        catch (Exception e) { throw new OfferRequestException(OfferRequestFailure.Transport, e.GetType().Name); }
        JsonElement root;
        // Parsed before the status is checked so an error reply can supply its own code, and a
        // non-JSON body is reported as Malformed whatever the status. Clone gives an element that
        // no longer depends on the parsed document.
        try { root = JsonDocument.Parse(r.Body).RootElement.Clone(); }
        catch { throw new OfferRequestException(OfferRequestFailure.Malformed, "reply"); }
        // For example, 503 with {"code":"busy"} gives Server "busy", and 503 with {} gives
        // "http_503".
        if (r.Status != 200)
            throw new OfferRequestException(OfferRequestFailure.Server,
                root.ValueKind == JsonValueKind.Object && Envelope.Str(root, "code", out var c) ? c! : $"http_{r.Status}");
        return root;
    }

    /// <summary>The optional plain-text mirror of the request, in a fixed order.
    /// The caller decides whether to ask.</summary>
    public static string ContactBlock(string requestId, OfferRequestDraft d, string devicePublicKeyBase64,
        string nonce, DateTimeOffset now)
    {
        // Lines are joined with "\n" in this fixed order. The note is never included, and the
        // computer line is added only when the trimmed label is non-empty.
        var lines = new List<string>
        {
            "request_id: " + requestId,
            "product: " + d.ProductId,
            "platform: " + d.Platform,
            "app: " + d.AppVersion,
            "machine_id: " + d.MachineId,
            "device_key: " + devicePublicKeyBase64,
            "nonce: " + nonce,
            "time: " + SysalixTime.Format(now),
            $"offer: {d.OfferId} v{d.OfferVersion}",
            "lang: " + d.Language,
            "name: " + d.Name.Trim(),
            "email: " + d.Email.Trim()
        };
        var label = d.ComputerLabel?.Trim();
        if (!string.IsNullOrEmpty(label)) lines.Add("computer: " + label);
        return string.Join("\n", lines);
    }
}

/// <summary>The one pending offer request, kept as a local JSON file.</summary>
public sealed class PendingOfferRequest
{
    /// <summary>
    /// On disk the property names are camelCase, unlike the snake_case keys used on the wire.
    /// </summary>
    [JsonPropertyName("requestID")] public string RequestId { get; set; } = "";
    [JsonPropertyName("productID")] public string ProductId { get; set; } = "";
    [JsonPropertyName("offerID")] public string OfferId { get; set; } = "";
    [JsonPropertyName("offerVersion")] public int OfferVersion { get; set; }
    [JsonPropertyName("offersSequence")] public long? OffersSequence { get; set; }
    [JsonPropertyName("offerTitle")] public string OfferTitle { get; set; } = "";
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("email")] public string Email { get; set; } = "";
    [JsonPropertyName("computerLabel")] public string? ComputerLabel { get; set; }
    [JsonPropertyName("language")] public string Language { get; set; } = "ro";
    [JsonPropertyName("sent")] public bool Sent { get; set; }
    [JsonPropertyName("lastState")] public string? LastState { get; set; }
    [JsonPropertyName("lastCheckedAt")] public string? LastCheckedAt { get; set; }
    [JsonPropertyName("createdAt")] public string CreatedAt { get; set; } = "";

    /// <summary>
    /// No note is carried, because the stored record keeps none.
    /// </summary>
    public OfferRequestDraft Draft(string platform, string appVersion, string machineId) =>
        new(ProductId, OfferId, OfferVersion, OffersSequence, Name, Email, ComputerLabel, null,
            Language, platform, appVersion, machineId);
}

public sealed class OfferRequestStore
{
    private string _path;
    public OfferRequestStore(string path) { _path = path; }
    /// <summary>
    /// A missing file, unreadable file or invalid JSON all give null, as does a file holding the
    /// JSON literal null.
    /// </summary>
    public PendingOfferRequest? Load()
    {
        try
        {
            return File.Exists(_path)
                ? JsonSerializer.Deserialize<PendingOfferRequest>(File.ReadAllText(_path))
                : null;
        }
        catch { return null; }
    }
    public void Save(PendingOfferRequest p)
    {
        // Creates the parent folder, writes a .tmp file next to the target and then moves it over
        // the target. A reader therefore finds either the previous file or the complete new one,
        // never a partial write.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        var tmp = _path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(p));
        File.Move(tmp, _path, overwrite: true);
    }
    /// <summary>
    /// Any error while deleting is ignored.
    /// </summary>
    public void Clear() { try { File.Delete(_path); } catch { } }
}

/// <summary>
/// Only Kind is required. State, Code and LicenseText default to null and Offline defaults to
/// false.
/// </summary>
public sealed record OfferRequestOutcome(OfferRequestOutcomeKind Kind, string? State = null,
    string? Code = null, bool Offline = false, string? LicenseText = null);
