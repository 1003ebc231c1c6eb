/*
 * Admin events export (/admin/p/verein/events/export): the four tabs (instagram, pdf, csv,
 * kalender), a list image and a poster image drawn as inline SVG on the instagram tab, the events
 * plan PDF, the CSV of the selection (from the CSV tab's own download link), the old address
 * /admin/p/verein/instagram, and that the CSV defuses formula cells.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Verein.Tests;

public class ExportTests
{
    /// <summary>
    /// Base address of the export page; the tab links, the PDF address and the CSV address are all
    /// built by appending to it.
    /// </summary>
    const string Export = "/admin/p/verein/events/export";
    /// <summary>
    /// Query pair that limits the selection to one month; events created outside it, such as the
    /// later one in each test, must drop out of every output.
    /// </summary>
    const string March = "von=2099-03-01&bis=2099-03-31";

    /// <summary>The SVG images on a page (the social images are 1080 pixels wide).</summary>
    static string[] Svgs(string html) =>
        Regex.Matches(html, "<svg[^>]*viewBox=\"0 0 1080 [\\s\\S]*?</svg>").Select(m => m.Value).ToArray();

    /// <summary>The first link on the page whose address starts with the given path.</summary>
    static string Href(string html, string path)
    {
        // The capture runs to the closing quote, so the query string after the path comes back
        // with it; the path is escaped because it contains regex-special characters such as the
        // '?' in the CSV address.
        var m = Regex.Match(html, "href=\"(" + Regex.Escape(path) + "[^\"]*)\"");
        // A missing link fails here with the path in the message, instead of a later request
        // failing on an empty address.
        Assert.True(m.Success, "no link to " + path);
        return m.Groups[1].Value;
    }

    [Fact]
    public async Task ExportPage_ShowsFourTabs_EachWithItsBody()
    {
        // Each test builds its own site and disposes it when the scope ends.
        using var site = new TestSite();
        // One event inside the window, so the PDF and CSV tabs below both count 1.
        await site.NewEvent("""{"title":"Sommerfest","starts":"2099-03-12T15:00","place":"Festplatz"}""");

        var insta = await site.Html(Export);
        // Without an ansicht parameter the page opens on the Instagram tab, which the aria-current
        // mark on that tab's link shows.
        Assert.Contains("aria-current=\"page\">Instagram-Bild</a>", insta);
        // All four tab links point at the same address and differ only in the ansicht value.
        foreach (var tab in new[] { "instagram", "pdf", "csv", "kalender" })
            Assert.Contains("href=\"" + Export + "?ansicht=" + tab + "\"", insta);

        var pdf = await site.Html(Export + "?ansicht=pdf&" + March);
        Assert.Contains("aria-current=\"page\">PDF</a>", pdf);
        Assert.Contains("Sommerfest", pdf);
        // The count in the button is the number of events in the selection; "1 Termine" is the
        // page's own wording for one.
        Assert.Contains("PDF öffnen (1 Termine)", pdf);
        // The PDF link passes the window on unchanged, so the PDF covers exactly what the tab
        // listed.
        Assert.Contains(Export + "/pdf?" + March, pdf);

        var csv = await site.Html(Export + "?ansicht=csv&" + March);
        Assert.Contains("CSV herunterladen (1 Termine)", csv);
        Assert.Contains(Export + "/csv?" + March, csv);

        // The calendar tab takes no window: it offers the same feed path once with http and once
        // with webcal as the scheme.
        var cal = await site.Html(Export + "?ansicht=kalender");
        Assert.Contains("http://127.0.0.1:5080/verein/termine.ics", cal);
        Assert.Contains("webcal://127.0.0.1:5080/verein/termine.ics", cal);
    }

    [Fact]
    public async Task InstagramTab_ListImage_DrawsTheWindowsEventsAsInlineSvg()
    {
        using var site = new TestSite();
        await site.NewEvent("""{"title":"Sommerfest","starts":"2099-03-12T15:00","place":"Festplatz"}""");
        await site.NewEvent("""{"title":"Maibaumstellen","starts":"2099-03-20"}""");
        await site.NewEvent("""{"title":"Herbstmarkt","starts":"2099-09-01"}""");

        // vorlage=liste picks the list image; the window limits it to two of the three events.
        var svgs = Svgs(await site.Html(Export + "?ansicht=instagram&vorlage=liste&" + March));

        // Single also proves that exactly one 1080-wide image is drawn on the page.
        var image = Assert.Single(svgs);
        Assert.Contains("Sommerfest", image);
        Assert.Contains("Maibaumstellen", image);
        Assert.DoesNotContain("Herbstmarkt", image);

        // Under a German culture the fractional coordinates still take a decimal point.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        // The same page is fetched again after switching the test thread's culture, so the number
        // formatting inside the SVG is checked under a comma-decimal culture.
        var german = Assert.Single(Svgs(await site.Html(Export + "?ansicht=instagram&vorlage=liste&" + March)));
        // A y attribute with digits followed by a comma would be a culture-formatted fraction such
        // as 12,5.
        Assert.DoesNotMatch("y=\"\\d+,", german);
    }

    [Fact]
    public async Task InstagramTab_PosterPostedBackToTheTab_DrawsTheChosenEvent()
    {
        using var site = new TestSite();
        await site.NewEvent("""{"title":"Sommerfest","starts":"2099-03-12T15:00"}""");
        var id = await site.NewEvent("""{"title":"Maibaumstellen","starts":"2099-03-20","place":"Dorfplatz"}""");

        // The poster is requested by posting the form back to the tab itself; the form carries
        // template, story format and the chosen event.
        var r = await site.Post(Export + "?ansicht=instagram",
            new() { ["vorlage"] = "plakat", ["format"] = "story", ["event"] = id.ToString() });

        Assert.Equal(200, r.Status);
        // The text is decoded first so that entity-encoded characters in the page match the plain
        // strings below.
        var image = Assert.Single(Svgs(WebUtility.HtmlDecode(r.Text)));
        // The story format gives the 1080-wide image a height of 1920.
        Assert.Contains("viewBox=\"0 0 1080 1920\"", image);
        Assert.Contains("Maibaumstellen", image);
        Assert.Contains("Dorfplatz", image);
        Assert.DoesNotContain("Sommerfest", image);
    }

    [Fact]
    public async Task PlanPdf_ListsTheWindowsEvents_WithoutDraftsOrCancelled()
    {
        using var site = new TestSite();
        // The five events form a case table: public, non-public, draft, cancelled and outside the
        // window.
        await site.NewEvent("""{"title":"Sommerfest","kind":"Fest","starts":"2099-03-12T15:00","place":"Festplatz"}""");
        await site.NewEvent("""{"title":"Vorstandsgrillen","starts":"2099-03-14","public":false}""");
        await site.NewEvent("""{"title":"Entwurfstreffen","starts":"2099-03-15","draft":true}""");
        await site.NewEvent("""{"title":"Konzertabsage","starts":"2099-03-16","cancelled":true}""");
        await site.NewEvent("""{"title":"Herbstmarkt","starts":"2099-09-01"}""");

        var r = await site.Get(Export + "/pdf?" + March);

        Assert.Equal(200, r.Status);
        Assert.Equal("application/pdf", r.ContentType);
        // PdfPig parses the response bytes, so the check reads real PDF text and not raw stream
        // data.
        using var pdf = UglyToad.PdfPig.PdfDocument.Open(r.Body);
        // The text of all pages is joined, so an event that lands on a later page still counts.
        var text = string.Join("\n", pdf.GetPages().Select(p => p.Text));
        Assert.Contains("Terminplan", text);
        Assert.Contains("Sommerfest", text);
        Assert.Contains("Festplatz", text);
        // Non-public events stay in the plan; only drafts, cancelled events and events outside the
        // window are left out.
        Assert.Contains("Vorstandsgrillen", text);
        Assert.DoesNotContain("Entwurfstreffen", text);
        Assert.DoesNotContain("Konzertabsage", text);
        Assert.DoesNotContain("Herbstmarkt", text);
    }

    [Fact]
    public async Task Csv_FromTheTabsDownloadLink_HasOneRowPerSelectedEvent()
    {
        using var site = new TestSite();
        await site.NewEvent("""{"title":"Fasnetsumzug","kind":"Umzug","starts":"2099-03-02T14:30","ends":"2099-03-02T18:00","place":"Musterstadt"}""");
        await site.NewEvent("""{"title":"Nachtumzug","kind":"umzug","starts":"2099-03-09T19:00"}""");
        await site.NewEvent("""{"title":"Probeumzug","kind":"Umzug","starts":"2099-03-05","public":false}""");
        await site.NewEvent("""{"title":"Sommerfest","kind":"Fest","starts":"2099-03-12"}""");
        await site.NewEvent("""{"title":"Entwurfsumzug","kind":"Umzug","starts":"2099-03-13","draft":true}""");

        // The tab form filters by window, kind Umzug and oeffentlich=1.
        var tab = await site.Post(Export + "?ansicht=csv",
            new() { ["von"] = "2099-03-01", ["bis"] = "2099-03-31", ["art"] = "Umzug", ["oeffentlich"] = "1" });
        // The CSV is fetched through the link the tab rendered, so the filters reaching the CSV
        // are exactly those the tab wrote into that link.
        var r = await site.Get(Href(WebUtility.HtmlDecode(tab.Text), Export + "/csv?"));

        Assert.Equal(200, r.Status);
        Assert.StartsWith("text/csv", r.ContentType);
        // The body begins with the UTF-8 byte order mark.
        Assert.Equal([0xEF, 0xBB, 0xBF], r.Body[..3]);
        // Rows end in CRLF; RemoveEmptyEntries drops the empty piece after the last row break.
        var lines = Encoding.UTF8.GetString(r.Body[3..]).Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
        // Header plus two rows: Fasnetsumzug and Nachtumzug (its lower-case kind still matches
        // Umzug) stay, while Probeumzug (non-public), Sommerfest (other kind) and Entwurfsumzug
        // (draft) drop out.
        Assert.Equal(3, lines.Length);
        // Cells are separated by semicolons and every cell is quoted.
        Assert.StartsWith("\"Datum\";\"Wochentag\";\"Beginn\";\"Ende\";\"Termin\";\"Art\"", lines[0]);
        Assert.Contains("\"14:30\";\"18:00\";\"Fasnetsumzug\";\"Umzug\";\"Musterstadt\"", lines[1]);
        Assert.Contains("\"Nachtumzug\"", lines[2]);
    }

    [Fact]
    public async Task OldInstagramAddress_LandsOnTheTabWithThePosterOfTheEvent()
    {
        using var site = new TestSite();
        await site.NewEvent("""{"title":"Sommerfest","starts":"2099-03-12T15:00"}""");
        var id = await site.NewEvent("""{"title":"Maibaumstellen","starts":"2099-03-20"}""");

        var r = await site.Get("/admin/p/verein/instagram?vorlage=plakat&event=" + id);

        // The old address answers with a redirect instead of a page.
        Assert.Equal(302, r.Status);
        var location = r.Header("Location")!;
        // The target keeps ansicht=instagram first and carries the old parameters after it.
        Assert.StartsWith(Export + "?ansicht=instagram&", location);
        // Following the redirect renders the poster of the event named in the old query.
        var image = Assert.Single(Svgs(await site.Html(location)));
        Assert.Contains("Maibaumstellen", image);
        Assert.DoesNotContain("Sommerfest", image);
    }

    [Fact]
    public async Task Csv_DefusesFormulaCells_AndQuotesSeparators()
    {
        using var site = new TestSite();
        // The title starts with '=' and holds quotes; the place holds the separator and quotes.
        await site.NewEvent("""{"title":"=HYPERLINK(\"http://x\")","starts":"2099-03-12","place":"Halle; Eingang \"Süd\""}""");

        var r = await site.Get(Export + "/csv?" + March);

        // The slice skips the three-byte mark, and index 1 is the first data row after the header.
        var row = Encoding.UTF8.GetString(r.Body[3..]).Split("\r\n")[1];
        // The formula cell gets a leading apostrophe, so a spreadsheet reads it as text, and its
        // inner quotes are doubled.
        Assert.Contains(";\"'=HYPERLINK(\"\"http://x\"\")\";", row);
        // The semicolon stays inside the quoted cell instead of splitting it.
        Assert.Contains(";\"Halle; Eingang \"\"Süd\"\"\";", row);
    }
}
