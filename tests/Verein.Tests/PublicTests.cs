/*
 * Public site: the events list and page, the .ics downloads and feeds, the events block, the
 * sitemap, the link targets and the site search.
 */
namespace Verein.Tests;

public class PublicTests
{
    [Fact]
    public async Task EventsList_ShowsPublicUpcomingEvents_NotDraftsOrInternal()
    {
        using var site = new TestSite();
        await site.NewEvent("""{"title":"Sommerfest","starts":"2099-06-12T15:00","place":"Festplatz"}""");
        await site.NewEvent("""{"title":"Entwurfstreffen","starts":"2099-06-13","draft":true}""");
        await site.NewEvent("""{"title":"Vorstandsgrillen","starts":"2099-06-14","public":false}""");
        await site.NewEvent("""{"title":"Altes Fest","starts":"2001-01-01"}""");

        var html = await site.Html("/verein/termine");

        Assert.Contains("Sommerfest", html);
        Assert.Contains("Festplatz", html);
        Assert.DoesNotContain("Entwurfstreffen", html);
        Assert.DoesNotContain("Vorstandsgrillen", html);
        Assert.DoesNotContain("Altes Fest", html);
    }
}
