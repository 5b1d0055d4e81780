/*
 * Checks how DonationOffer.TitleFor picks a title by language, and how OfferContacts.Render fills
 * a template from a value map.
 */
using Xunit;

namespace SYSALIX.Commercial.Core.Tests;

public class OfferTextTests
{
    private static DonationOffer Offer(Dictionary<string, string> title) =>
        new("pro-1", 1, title, 500, "EUR", null, new DurationSpec(30), 1, null);

    [Fact]
    public void TitleFallsBackToEnglishThenFirstThenId()
    {
        // Missing ro: English beats another entry; without English the only entry is used; an
        // empty map gives the offer id.
        Assert.Equal("Pro", Offer(new() { ["ro"] = "Pro", ["en"] = "Pro EN" }).TitleFor("ro"));
        Assert.Equal("Pro EN", Offer(new() { ["es"] = "Pro ES", ["en"] = "Pro EN" }).TitleFor("ro"));
        Assert.Equal("Pro ES", Offer(new() { ["es"] = "Pro ES" }).TitleFor("ro"));
        Assert.Equal("pro-1", Offer(new()).TitleFor("ro"));
    }

    [Fact]
    public void RenderFillsAllowedVariablesOnly()
    {
        // An allowed name missing from the map renders empty, while price, outside the allowed
        // set, or an unclosed brace makes the whole result null.
        var values = new Dictionary<string, string> { ["product"] = "CursorPro", ["request_id"] = "r1" };
        Assert.Equal("CursorPro: r1 ()", OfferContacts.Render("{product}: {request_id} ({offer})", values));
        Assert.Null(OfferContacts.Render("{product} {price}", values));
        Assert.Null(OfferContacts.Render("{product", values));
    }
}
