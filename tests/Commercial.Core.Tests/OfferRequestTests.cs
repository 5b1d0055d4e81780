using Xunit;

namespace SYSALIX.Commercial.Core.Tests;

public sealed class OfferRequestTests
{
    [Fact]
    public void DraftProblemsNameEveryFailingField()
    {
        var draft = new OfferRequestDraft("other", "-x", 0, -1, "", "no-mail", new string('c', 81), new string('n', 501),
            "de", "linux", "1.2", "abc");
        Assert.Equal(["product", "offer", "name", "email", "computerLabel", "note", "language", "platform",
            "appVersion", "machineID"], draft.Problems());
        Assert.Empty((draft with { ProductId = "sysalix-cursorpro", OfferId = "pro-1", OfferVersion = 3, OffersSequence = null,
            Name = "Ana", Email = "ana@example.com", ComputerLabel = "", Note = "", Language = "ro", Platform = "macos",
            AppVersion = "1.2.3", MachineId = "ABCDEFGH23" }).Problems());
    }
}
