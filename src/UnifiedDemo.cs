namespace SYSALIX.Commercial.Core;

// Outcomes of processing collector states (docs/offer-request-protocol.md).
public enum OfferRequestOutcomeKind { Sent, NotSent, Waiting, Rejected, License, Failed }

/// <summary>
/// Demo local state storage behind a platform stream: Desktop may use atomic local files;
/// mobile may store bytes in private app storage until an authorized remote enforcement store exists.
/// </summary>
public interface IDemoStateStore
{
    /// <summary>Saved local state bytes; null when there is none or the state cannot be read.</summary>
    byte[]? Load();

    /// <summary>Atomically saves the current state bytes (CRLF JSON).</summary>
    void Save(byte[] data);
}
