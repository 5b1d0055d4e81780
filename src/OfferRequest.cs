using System.Security.Cryptography;
using System.Text.Json;

namespace SYSALIX.Commercial.Core;

/// <summary>
/// Sends a seller offer request to the collector and tracks its state.
/// - Exact contract: docs/offer-request-protocol.md
/// - same request_id means same content (requests are immutable once sent)
/// - Client errors are mapped to codes without returning opaque PHP/Cloudflare text.
/// </summary>
public sealed class OfferRequestSession
{
    private readonly OfferRequestClient _client;
    private readonly OfferRequestStore _store;
    private readonly string _platform;
    private readonly string _appVersion;
    private readonly string _machineId;

    public PendingOfferRequest Pending { get; private set; }

    public OfferRequestSession(OfferRequestClient client, OfferRequestStore store, string platform, string appVersion, string machineId)
    {
        _client = client;
        _store = store;
        _platform = platform;
        _appVersion = appVersion;
        _machineId = machineId;
        Pending = store.Load();
    }

    /// <summary>Creates a request once (or returns the existing pending one). Data survives a closed window.</summary>
    public PendingOfferRequest Prepare(
        string productId,
        string offerId,
        int offerVersion,
        long? offersSequence,
        string offerTitle,
        string name,
        string email,
        string computerLabel,
        string language)
    {
        var existing = Pending;
        // Once sent, the arguments are ignored and the stored request is returned unchanged.
        if (existing != null && existing.Sent) return existing; // same request_id; do not overwrite data

        // An unsent request keeps its RequestId and CreatedAt but takes all the new field values,
        // so editing before sending never creates a second id.
        var created = new PendingOfferRequest
        {
            RequestId = Pending?.RequestId ?? Guid.NewGuid().ToString(),
            ProductId = productId,
            OfferId = offerId,
            OfferVersion = offerVersion,
            OffersSequence = offersSequence,
            OfferTitle = offerTitle,
            Name = name,
            Email = email,
            ComputerLabel = computerLabel,
            Language = language,
            // Prepared time stays stable across windows and never mixes create/update times.
            CreatedAt = Pending?.CreatedAt ?? SysalixTime.Format(DateTimeOffset.UtcNow),
            Sent = false,
        };

        Pending = created;
        _store.Save(created);
        return created;
    }

    /// <summary>The exact seller request envelope to send; null when there is none.</summary>
    public OfferRequestDraft Draft
    {
        get
        {
            var p = Pending;
            return p == null ? null : p.Draft(_platform, _appVersion, _machineId);
        }
    }

    public async Task<OfferRequestOutcome> Send()
    {
        var p = Pending;
        var draft = p == null ? null : Draft;
        if (p == null || draft == null)
        {
            return new OfferRequestOutcome(OfferRequestOutcomeKind.NotSent, null, "no_request");
        }

        try
        {
            await _client.Submit(p.RequestId, draft);
            // Sent is set and saved only after Submit returns; if it throws, the request stays
            // editable and a retry reuses the same request_id.
            p.Sent = true;
            // This initial state is stored before any poll, so the UI has a state to show right
            // after sending.
            p.LastState = "nouă";
            p.LastCheckedAt = SysalixTime.Format(DateTimeOffset.UtcNow);
            _store.Save(p);
            return new OfferRequestOutcome(OfferRequestOutcomeKind.Sent, "nouă");
        }
        catch (OfferRequestException e)
        {
            // Transport failures are flagged retryable and carry no server code.
            if (e.Kind == OfferRequestFailure.Transport)
            {
                // No detail; the user retries later.
                return new OfferRequestOutcome(OfferRequestOutcomeKind.NotSent, null, "offline", true);
            }

            // `invalid:` + code for field validation; otherwise the failure code.
            return new OfferRequestOutcome(
                OfferRequestOutcomeKind.NotSent,
                null,
                e.Kind == OfferRequestFailure.Invalid ? "invalid:" + e.Code : e.Code);
        }
    }

    public async Task<OfferRequestOutcome> Check()
    {
        var p = Pending;
        // Polling is refused until a send has succeeded.
        if (p == null || !p.Sent)
        {
            return new OfferRequestOutcome(OfferRequestOutcomeKind.Failed, null, "not_sent");
        }

        try
        {
            var status = await _client.Poll(p.RequestId);
            p.LastState = status.State;
            p.LastCheckedAt = SysalixTime.Format(DateTimeOffset.UtcNow);
            // The polled state is saved before it is classified, so it is kept even for rejected
            // or licence results.
            _store.Save(p);

            // A licence takes precedence when a status reports both a licence and a rejection.
            if (status.HasLicense)
            {
                return new OfferRequestOutcome(OfferRequestOutcomeKind.License, status.State, null, false, status.LicenseText);
            }
            if (status.IsRejected)
            {
                return new OfferRequestOutcome(OfferRequestOutcomeKind.Rejected, status.State);
            }
            return new OfferRequestOutcome(OfferRequestOutcomeKind.Waiting, status.State);
        }
        catch (OfferRequestException e)
        {
            return new OfferRequestOutcome(
                OfferRequestOutcomeKind.Failed,
                null,
                e.Kind == OfferRequestFailure.Transport ? "offline" : e.Code,
                e.Kind == OfferRequestFailure.Transport);
        }
    }

    /// <summary>Copyable block for support/manual contact.</summary>
    public string ContactBlock(string devicePublicKeyBase64)
    {
        var p = Pending;
        var draft = p == null ? null : Draft;
        if (p == null || draft == null) return null;
        return OfferRequestClient.ContactBlock(
            p.RequestId,
            draft,
            devicePublicKeyBase64,
            Convert.ToBase64String(RandomNumberGenerator.GetBytes(16)),
            DateTimeOffset.UtcNow);
    }

    /// <summary>Clears the pending record after a license is applied.</summary>
    public void Finish()
    {
        // After this, the next Prepare creates a new RequestId and CreatedAt.
        Pending = null;
        _store.Clear();
    }
}

public enum OfferRequestFailure
{
    NotConfigured,
    Invalid,
    Server,
    Malformed,
    Transport,
}
