/*
 * Runs OfferRequestSession against an in-process Collector, with a temporary JSON file as the
 * request store. The tests check the flow of prepare, send, poll and finish; how validation and
 * transport failures map to outcome codes; the signed payload's shape; the contact block text; and
 * draft validation. All sessions in a test share one seed and one file. A session built later
 * therefore reopens the pending request an earlier one prepared.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Xunit;

namespace SYSALIX.Commercial.Core.Tests;

public sealed class OfferRequestTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own directory, which
    /// Dispose deletes.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
    private readonly Collector _collector = new();
    private readonly byte[] _seed = RandomNumberGenerator.GetBytes(32);
    private string File => Path.Combine(_dir, "offer-request.json");

    public void Dispose() { if (Directory.Exists(_dir)) Directory.Delete(_dir, true); }

    /// <summary>
    /// Without a transport the shared collector answers, so sessions built one after another see
    /// the same requests.
    /// </summary>
    private OfferRequestSession Session(OfferRequestClient.Transport? transport = null) =>
        new(new OfferRequestClient(_seed, transport ?? _collector.Handle), new OfferRequestStore(File),
            "macos", "1.2.3", "ABCDEFGH23");

    private static PendingOfferRequest Prepare(OfferRequestSession s, string name = "Ana Pop",
        string email = "ana@example.com") =>
        s.Prepare("sysalix-cursorpro", "pro-1", 3, null, "Pro", name, email, "", "ro");

    [Fact]
    public async Task RequestIsSentPolledAndAnswered()
    {
        var session = Session();
        var id = Prepare(session).RequestId;
        // Send reports the collector's initial state; polling before any decision gives Waiting
        // with that same state.
        Assert.Equal(new OfferRequestOutcome(OfferRequestOutcomeKind.Sent, "nouă"), await session.Send());
        Assert.Equal(new OfferRequestOutcome(OfferRequestOutcomeKind.Waiting, "nouă"), await session.Check());

        var reopened = Session();
        Assert.Equal(id, reopened.Pending.RequestId);
        // Decide changes what the next poll returns: a rejection maps to Rejected, and an approval
        // with a licence text maps to License carrying that text.
        _collector.Decide(id, "respinsă");
        Assert.Equal(new OfferRequestOutcome(OfferRequestOutcomeKind.Rejected, "respinsă"), await reopened.Check());
        _collector.Decide(id, "aprobată", "LICENSE-TEXT");
        Assert.Equal(new OfferRequestOutcome(OfferRequestOutcomeKind.License, "aprobată", null, false, "LICENSE-TEXT"),
            await reopened.Check());

        // Finish deletes the stored request file.
        reopened.Finish();
        Assert.False(System.IO.File.Exists(File));
    }

    [Fact]
    public async Task FailuresAreMappedToCodes()
    {
        var session = Session();
        // Validation runs before anything is sent, and the code lists the failing fields in order.
        // Check on the unsent request gives not_sent.
        Prepare(session, name: " ", email: "ana@");
        Assert.Equal(new OfferRequestOutcome(OfferRequestOutcomeKind.NotSent, null, "invalid:name,email"),
            await session.Send());
        Assert.Equal(new OfferRequestOutcome(OfferRequestOutcomeKind.Failed, null, "not_sent"), await session.Check());

        // A transport that throws HttpRequestException becomes NotSent with code offline and the
        // fourth field true; the stored request stays unsent.
        var offline = Session(_ => throw new HttpRequestException());
        var id = Prepare(offline).RequestId;
        Assert.Equal(new OfferRequestOutcome(OfferRequestOutcomeKind.NotSent, null, "offline", true), await offline.Send());
        Assert.False(offline.Pending.Sent);

        // The retry keeps the request id; a collector that never got it answers unknown_request.
        await Session().Send();
        // A fresh Collector starts with an empty map, so its poll answers 404 unknown_request,
        // which the session passes on as that code.
        var elsewhere = Session(new Collector().Handle);
        Assert.Equal(id, elsewhere.Pending.RequestId);
        Assert.Equal(new OfferRequestOutcome(OfferRequestOutcomeKind.Failed, null, "unknown_request"),
            await elsewhere.Check());
    }

    [Fact]
    public async Task PayloadSignsIntegersAndLeavesOutAMissingSequence()
    {
        string? body = null;
        // The wrapper keeps the raw envelope and still forwards it to the collector.
        var session = Session(b => { body = b; return _collector.Handle(b); });
        Prepare(session);
        await session.Send();
        // The payload travels as a JSON string inside the envelope, so it is parsed a second time.
        var payload = JsonDocument.Parse(JsonDocument.Parse(body!).RootElement.GetProperty("payload").GetString()!).RootElement;
        Assert.Equal(JsonValueKind.Number, payload.GetProperty("offer_version").ValueKind);
        // Prepare was given null for the sequence, and the key is absent from the payload rather
        // than written as null.
        Assert.False(payload.TryGetProperty("offers_sequence", out _));
        Assert.Equal("request.submit", payload.GetProperty("action").GetString());
    }

    [Fact]
    public void ContactBlockHasAFixedOrderAndNoNote()
    {
        // The padded name and label test trimming, and the note is set to show it never reaches
        // the block.
        var draft = new OfferRequestDraft("sysalix-cursorpro", "pro-1", 3, 7, " Ana Pop ", "ana@example.com", " Laptop ",
            "a note", "ro", "macos", "1.2.3", "ABCDEFGH23");
        // The +02:00 time appears in the block as 16:35:13Z.
        var time = new DateTimeOffset(2026, 12, 13, 18, 35, 13, TimeSpan.FromHours(2));
        Assert.Equal("request_id: r1\nproduct: sysalix-cursorpro\nplatform: macos\napp: 1.2.3\nmachine_id: ABCDEFGH23\n"
            + "device_key: KEY\nnonce: N\ntime: 2026-12-13T16:35:13Z\noffer: pro-1 v3\nlang: ro\nname: Ana Pop\n"
            + "email: ana@example.com\ncomputer: Laptop", OfferRequestClient.ContactBlock("r1", draft, "KEY", "N", time));
        // A blank label drops the computer line entirely.
        Assert.DoesNotContain("computer:", OfferRequestClient.ContactBlock("r1", draft with { ComputerLabel = " " }, "KEY", "N", time));
    }

    [Fact]
    public void DraftProblemsNameEveryFailingField()
    {
        // Every field is invalid here, including an 81-character label and a 501-character note;
        // Problems names them in a fixed order.
        var draft = new OfferRequestDraft("other", "-x", 0, -1, "", "no-mail", new string('c', 81), new string('n', 501),
            "de", "linux", "1.2", "abc");
        Assert.Equal(["product", "offer", "name", "email", "computerLabel", "note", "language", "platform",
            "appVersion", "machineID"], draft.Problems());
        // An empty label and note pass, so both are optional.
        Assert.Empty(new OfferRequestDraft("sysalix-cursorpro", "pro-1", 3, null, "Ana", "ana@example.com", "", "",
            "ro", "macos", "1.2.3", "ABCDEFGH23").Problems());
    }
}
