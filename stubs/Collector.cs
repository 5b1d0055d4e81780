// Stand-in for the collector server, which can't be had here: an in-process handler that fits
// OfferRequestClient.Transport. It verifies each request's Ed25519 signature and keeps requests in
// memory; only the caller's own Decide changes a request's state or gives it a licence text.
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace SYSALIX.Commercial.Core;

public sealed class Collector
{
    private readonly Dictionary<string, (string State, string? License)> _requests = new();

    /// <summary>Sets the state of a kept request, and its licence text when one is given.</summary>
    public void Decide(string requestId, string state, string? license = null) =>
        _requests[requestId] = (state, license);

    public Task<(int Status, string Body)> Handle(string body)
    {
        var envelope = JsonDocument.Parse(body).RootElement;
        var payload = envelope.GetProperty("payload").GetString()!;
        var bytes = Encoding.UTF8.GetBytes(payload);
        var verifier = new Ed25519Signer();
        verifier.Init(false, new Ed25519PublicKeyParameters(
            Convert.FromBase64String(envelope.GetProperty("device_key").GetString()!), 0));
        verifier.BlockUpdate(bytes, 0, bytes.Length);
        if (!verifier.VerifySignature(Convert.FromBase64String(envelope.GetProperty("signature").GetString()!)))
            return Reply(401, new { code = "bad_signature" });

        var request = JsonDocument.Parse(payload).RootElement;
        var id = request.GetProperty("request_id").GetString()!;
        switch (request.GetProperty("action").GetString())
        {
            case "request.submit":
                // A request sent again under the same id keeps what it had.
                _requests.TryAdd(id, ("nouă", null));
                return Reply(200, new { request = new { request_id = id, state = _requests[id].State } });
            case "request.poll":
                if (!_requests.TryGetValue(id, out var kept)) return Reply(404, new { code = "unknown_request" });
                return Reply(200, new { request = new { request_id = id, state = kept.State, license = kept.License } });
            default:
                return Reply(400, new { code = "unknown_action" });
        }
    }

    private static Task<(int Status, string Body)> Reply(int status, object body) =>
        Task.FromResult((status, JsonSerializer.Serialize(body, Options)));

    // A licence is left out of a reply while none is set.
    private static readonly JsonSerializerOptions Options =
        new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
}
