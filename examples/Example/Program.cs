// How an app joins the library: access decision, demo time quota, offer request.
// Usage: dotnet run --project examples/Example -- "Ana Pop" ana@example.com
using System.Security.Cryptography;
using SYSALIX.Commercial.Core;

// With no lease and no licence, the app gets the demo.
var access = AccessResolverG3.Resolve(null, null, null, refused: false);
Console.WriteLine($"access: {access}");

var ledger = new DemoSessionLedger("sysalix-cursorpro", DemoSessionPolicy.CursorPro, new InMemoryDemoStateStore(),
    RandomNumberGenerator.GetBytes(32), new TrustedClock(() => DateTimeOffset.UtcNow, TimeSpan.FromMinutes(5)));
ledger.Tick(active: true);
Thread.Sleep(1000);
Console.WriteLine($"demo: {ledger.Tick(active: true)}");

// The collector is the in-process stand-in from stubs/Collector.cs.
var seed = RandomNumberGenerator.GetBytes(32);
var session = new OfferRequestSession(
    new OfferRequestClient(seed, new Collector().Handle),
    new OfferRequestStore(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "offer-request.json")),
    OperatingSystem.IsMacOS() ? "macos" : "windows", "1.0.0", "ABCDEFGH23");
session.Prepare("sysalix-cursorpro", "pro-1", 1, null, "Pro", args.ElementAtOrDefault(0) ?? "",
    args.ElementAtOrDefault(1) ?? "", "", "en");
Console.WriteLine($"send: {await session.Send()}");
Console.WriteLine($"check: {await session.Check()}");
Console.WriteLine(session.ContactBlock(Convert.ToBase64String(DeviceRequestSigner.PublicKey(seed))));
