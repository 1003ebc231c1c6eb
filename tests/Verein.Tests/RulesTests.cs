/*
 * The rules the jobs rest on: the stored date forms and their parsing (CleanDate, TryParse), the
 * display forms in German and English (Date, When with the time as its last ", " part), Clip,
 * the file check by first bytes (LooksLike), Paragraphs and Fill; the club's settings as the
 * pages read them (the events heading through Shown, the role list and the board roles saved on
 * the settings page, as member.roles, role.list and the new-member form offer them); and the text
 * of a printed document as a PDF reader sees it. Where V needs a context, it gets the one the
 * host makes for a request of the site.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using NorreRo.Plugin;
using NorreRo.Plugin.Verein;

namespace Verein.Tests;

public class RulesTests
{
    /// <summary>
    /// The plugin as the host loads it, plus one public route that hands out the context the host
    /// made for that request, so V's display forms run with the real texts and language choice.
    /// </summary>
    private sealed class Probe : IPlugin, IDisposable
    {
        private IPluginContext? last;
        public TestSite Site { get; }

        public Probe() => Site = new TestSite(this);

        public void Configure(IPluginBuilder b)
        {
            new VereinPlugin().Configure(b);
            b.Route("/probe", (ctx, _) =>
            {
                last = ctx;
                return Task.FromResult(PluginResult.Text("ok", "text/plain"));
            });
        }

        /// <summary>The context of a GET /probe; "en" asks for English with ?lang=en.</summary>
        public async Task<IPluginContext> Context(string lang = "de")
        {
            last = null;
            var r = await Site.Get(lang == "en" ? "/probe?lang=en" : "/probe");
            Assert.Equal(200, r.Status);
            return last!;
        }

        public void Dispose() => Site.Dispose();
    }

    // ── Dates: the stored form and parsing ──────────────────────────────────

    [Theory]
    [InlineData("2026-06-05", "2026-06-05")]                 // a date stays a date
    [InlineData(" 2026-06-05T19:30:45 ", "2026-06-05T19:30")] // trimmed, seconds dropped
    [InlineData("2026-06-05 19:30", "2026-06-05T19:30")]     // a space for the T
    [InlineData("05.06.2026", "")]                           // the German typed form is no stored form
    [InlineData("2026-06-05T25:00", "")]                     // no such hour
    [InlineData("   ", "")]                                  // blank
    [InlineData(null, "")]
    public void CleanDate_GivesTheStoredFormOrEmpty(string? posted, string stored)
    {
        Assert.Equal(stored, V.CleanDate(posted));
    }

    [Theory]
    [InlineData("2026-06-05", false, "2026-06-05 00:00")]
    [InlineData("2026-06-05T19:30", true, "2026-06-05 19:30")]
    [InlineData("2026-06-05T00:00", true, "2026-06-05 00:00")] // midnight given on purpose still has a time
    public void TryParse_TellsWhetherATimeWasGiven(string stored, bool hasTime, string value)
    {
        Assert.True(V.TryParse(stored, out var d, out var withTime), stored);
        Assert.Equal(hasTime, withTime);
        Assert.Equal(value, d.ToString("yyyy-MM-dd HH:mm"));
    }

    // ── Dates: the display forms ────────────────────────────────────────────

    [Theory]
    [InlineData("de", "2027-01-09T14:30", "09.01.2027")]
    [InlineData("en", "2027-01-09T14:30", "09/01/2027")]
    [InlineData("fixed", "2027-01-09", "9.1.2027")] // the one-argument form for mails and CSV
    [InlineData("de", "ca. 1980", "ca. 1980")]     // no date: shown as it was typed
    [InlineData("de", "", "")]
    public async Task Date_FollowsTheSiteLanguage_OrIsFixedGerman(string lang, string stored, string shown)
    {
        using var probe = new Probe();
        var text = lang == "fixed" ? V.Date(stored) : V.Date(await probe.Context(lang), stored);
        Assert.Equal(shown, text);
    }

    [Theory]
    [InlineData("de", "2025-04-12T19:00", true, "Samstag, 12.04.2025, 19:00 Uhr")]
    [InlineData("en", "2025-04-12T19:00", true, "Saturday, 12/04/2025, 19:00")]
    [InlineData("de", "2025-04-12", false, "12.04.2025")]
    [InlineData("de", "2025-04-12T00:00", false, "12.04.2025")]
    [InlineData("fixed", "2025-04-12T19:00", true, "Samstag, 12.04.2025, 19:00 Uhr")]
    [InlineData("fixed", "2025-04-12T00:00", true, "Samstag, 12.04.2025")]
    [InlineData("de", "nach Absprache", false, "nach Absprache")]
    public async Task When_PutsTheTimeLast_AndNoneForADateOnly(string lang, string starts, bool weekday, string shown)
    {
        using var probe = new Probe();
        var text = lang == "fixed" ? V.When(starts) : V.When(await probe.Context(lang), starts, weekday);

        Assert.Equal(shown, text);
        // Callers split the time off as the last ", " part; a date without a time must not
        // leave a date part there that would be taken for it (weekday false: one part only).
        var parts = text.Split(", ");
        bool timed = Regex.IsMatch(starts, @"T(?!00:00)\d\d:\d\d");
        if (timed) Assert.Matches(@"^\d\d:\d\d( Uhr)?$", parts[^1]);
        else Assert.DoesNotMatch(@"\d\d:\d\d", text);
        if (!weekday && lang != "fixed") Assert.Equal(timed ? 2 : 1, parts.Length);
    }

    // ── Text ────────────────────────────────────────────────────────────────

    [Theory]
    [InlineData("  Hallo Welt \n", 60, "Hallo Welt")] // trimmed
    [InlineData("Vorsitzender", 7, "Vorsitz")]        // cut
    [InlineData("Kasse und Finanzen", 6, "Kasse")]    // cut, then the end trimmed again
    [InlineData("Ab\U0001F600", 3, "Ab")]             // the emoji's pair is not split
    [InlineData(null, 10, "")]
    public void Clip_TrimsAndCuts_NeverHalfAPair(string? posted, int max, string clipped)
    {
        var text = V.Clip(posted, max);
        Assert.Equal(clipped, text);
        Assert.True(text.Length == 0 || !char.IsHighSurrogate(text[^1]), "ends in half a surrogate pair");
    }

    [Theory]
    [InlineData("Zeile 1\nZeile 2", "<p>Zeile 1<br>Zeile 2</p>")]
    [InlineData("Absatz 1\r\n  \r\nAbsatz 2", "<p>Absatz 1</p><p>Absatz 2</p>")] // a line of blanks parts paragraphs
    [InlineData("A\n\n\n\nB", "<p>A</p><p>B</p>")]                                // no empty paragraph between
    [InlineData("Tom & <Jerry> \"1\"", "<p>Tom &amp; &lt;Jerry&gt; &quot;1&quot;</p>")]
    [InlineData(" \n ", "")]
    public void Paragraphs_BlankLinePartsParagraphs_BreakBecomesBr_TextEncoded(string text, string html)
    {
        Assert.Equal(html, V.Paragraphs(text));
    }

    [Fact]
    public async Task Fill_GivenValuesFirst_ThenClubYearAndDate_UnknownKept()
    {
        using var probe = new Probe();
        var berlin = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow, "Europe/Berlin");
        var year = berlin.Year.ToString();
        const string template = "{{verein}} {{jahr}} {{datum}} – {{name}} {{unbekannt}}";
        var values = new Dictionary<string, string> { ["name"] = "Ana {{jahr}}" };

        // No club name set: the site's host name.
        Assert.Equal($"127.0.0.1 {year} {berlin:dd.MM.yyyy} – Ana {{{{jahr}}}} {{{{unbekannt}}}}",
            V.Fill(template, await probe.Context(), values));

        await probe.Site.Set(("clubName", "  TSV Musterstadt "));
        Assert.Equal($"TSV Musterstadt {year} {berlin:dd'/'MM'/'yyyy} – Ana {{{{jahr}}}} {{{{unbekannt}}}}",
            V.Fill(template, await probe.Context("en"), values));
        Assert.Equal("Anderer Verein", V.Fill("{{verein}}", await probe.Context(), new Dictionary<string, string> { ["verein"] = "Anderer Verein" }));
    }

    // ── Files ───────────────────────────────────────────────────────────────

    [Theory]
    [InlineData(".pdf", "%PDF-1.7\n", true)]
    [InlineData(".jpg", "%PDF-1.7\n", false)] // a PDF renamed .jpg
    [InlineData(".jpeg", "\u00FF\u00D8\u00FF\u00E0", true)]
    [InlineData(".png", "\u0089PNG\r\n\u001A\n", true)]
    [InlineData(".gif", "GIF89a", true)]
    [InlineData(".webp", "RIFF\u0024\0\0\0WEBPVP8 ", true)]
    [InlineData(".webp", "RIFF\u0024\0\0\0WAVEfmt ", false)] // a RIFF that is no picture
    [InlineData(".docx", "PK\u0003\u0004", true)]
    [InlineData(".xls", "\u00D0\u00CF\u0011\u00E0", true)]
    [InlineData(".mp3", "ID3\u0004", true)]
    [InlineData(".mp3", "\u00FF\u00FB\u0090", true)] // a frame without a tag
    [InlineData(".mp4", "\0\0\0\u0018ftypisom", true)]
    [InlineData(".csv", "Name;Ort\nAna;Köln\n", true)]
    [InlineData(".txt", "A\0B", false)]      // binary under a text name
    [InlineData(".exe", "MZ\u0090\0", false)] // not an allowed type
    [InlineData(".pdf", "", false)]
    public void LooksLike_ChecksTheFirstBytesAgainstTheExtension(string ext, string start, bool ok)
    {
        Assert.Equal(ok, V.LooksLike(ext, Encoding.Latin1.GetBytes(start)));
    }

    // ── Settings as the pages read them ─────────────────────────────────────

    [Theory]
    [InlineData(null, "/verein/termine", null, "Kommende Termine")]                    // untouched
    [InlineData(null, "/verein/termine?lang=en", null, "Upcoming events")]             // untouched, translated
    [InlineData(" Kommende Termine ", "/verein/termine", "en-GB,en;q=0.8", "Upcoming events")] // the default saved again
    [InlineData("Unsere Feste", "/verein/termine?lang=en", null, "Unsere Feste")]      // changed: as typed
    [InlineData("", "/verein/termine", null, "Termine")]                               // cleared: the page's fallback
    [InlineData("", "/blocks/verein_events", null, "Kommende Termine")]                // cleared: the block's fallback
    public async Task EventsHeading_UntouchedTranslated_ChangedAsTyped_ClearedFallsBack(string? saved, string url, string? acceptLanguage, string heading)
    {
        using var site = new TestSite();
        if (saved is not null) await site.Set(("eventsTitle", saved));

        var get = HostRequest.Get(url, site.Admin);
        var r = await site.Host.HandleAsync(new HostRequest
        {
            Path = get.Path, Query = get.Query, Cookies = get.Cookies, AcceptLanguage = acceptLanguage,
        });

        Assert.True(r.Status == 200, url + " → " + r.Status + ": " + r.Text);
        var m = Regex.Match(r.Text, url.StartsWith("/blocks/")
            ? "class=\"section__intro\"><h2>(.*?)</h2>"
            : "class=\"vm-head\">.*?<h1>(.*?)</h1>", RegexOptions.Singleline);
        Assert.True(m.Success, "no heading in " + url);
        Assert.Equal(heading, WebUtility.HtmlDecode(m.Groups[1].Value));
    }

    [Theory]
    [InlineData("Vorsitz|1\nKasse|1\nMitglied", "Vorsitz,Kasse,Mitglied", "Vorsitz,Kasse")]
    // order kept; "| 1" with blanks still ticks; "|0" does not; a repeat ignoring case keeps the
    // first line (and its tick); blank lines dropped, names trimmed
    [InlineData("Trainer\nKasse | 1\nkasse\nVorsitz|0\n\n  Jugend  \nVORSITZ|1", "Trainer,Kasse,Vorsitz,Jugend", "Kasse")]
    [InlineData("Jugend, Sport|1", "Jugend/ Sport", "Jugend/ Sport")] // a "," would split a person's stored roles
    [InlineData("", "Vorsitz,Kasse,Schriftführung,Mitglied", "Vorsitz,Kasse,Schriftführung")] // cleared: never without roles
    public async Task RoleSetting_OrderBoardTickAndRepeats_AsRoleListAnswers(string saved, string roles, string board)
    {
        using var site = new TestSite();
        await site.Set(("roles", saved));

        var list = (await site.Op("role.list"))["data"]!["roles"]!.AsArray();

        Assert.Equal(roles, string.Join(",", list.Select(r => (string)r!["name"]!)));
        Assert.Equal(board, string.Join(",", list.Where(r => (bool)r!["board"]!).Select(r => (string)r!["name"]!)));
    }

    [Fact]
    public async Task SavedRoleList_ChangesWhatMemberRolesAndTheNewMemberFormOffer()
    {
        using var site = new TestSite();
        await site.Set(("roles", "Trainer\nKassenwart|1\nMitglied"));
        await site.Member("Bea", "Kasse", "kassenwart");
        await site.Member("Tom", "Trainer", "Trainer");

        async Task<string> RolesOf(string email)
        {
            var account = await site.Host.Accounts.FindByEmailAsync(email);
            var answer = await site.Event("member.roles", $$"""{"member_id":{{account!.Id}}}""");
            return string.Join(",", answer!["roles"]!.AsArray().Select(r => (string)r!));
        }

        // The board tick of the saved list decides, ignoring case; the shipped "Kasse" no longer counts.
        Assert.Equal("kassenwart,mitglied,vorstand", await RolesOf("bea.kasse@example.org"));
        Assert.Equal("Trainer,mitglied", await RolesOf("tom.trainer@example.org"));

        var all = await site.Event("member.roles.list");
        Assert.Equal("Trainer,Kassenwart,Mitglied,mitglied,vorstand",
            string.Join(",", all!["roles"]!.AsArray().Select(r => (string)r!)));

        // The new-member form starts with the last role and offers the others in their order.
        var form = await site.Html("/admin/p/verein/members/new");
        var offered = Regex.Match(form, "value=\"([^\"]*)\" list=\"dl-roles\"><datalist id=\"dl-roles\">(.*?)</datalist>", RegexOptions.Singleline);
        Assert.True(offered.Success, "the new-member form has no roles field");
        Assert.Equal("Mitglied", offered.Groups[1].Value);
        Assert.Equal("Trainer,Kassenwart",
            string.Join(",", Regex.Matches(offered.Groups[2].Value, "<option value=\"(.*?)\">").Select(o => o.Groups[1].Value)));
    }

    // ── Printed documents ───────────────────────────────────────────────────

    [Fact]
    public async Task DocumentPdf_CarriesTheGermanText_AndALongBodyRunsOntoPageTwoOfTwo()
    {
        using var site = new TestSite();
        var paragraph = "Die Übungsleiter bitten um Rückmeldung zur „Straßenreinigung“ am Größten Platz – "
                      + "bitte bis Freitag antworten, damit alle Gruppen eingeteilt werden können.";
        var body = string.Join("\n\n", Enumerable.Range(1, 30).Select(i => $"Absatz {i}: {paragraph}"));
        var created = await site.Op("doc.create", new JsonObject
        {
            ["title"] = "Satzungsänderung für Jugendliche", ["body"] = body, ["kind"] = "read",
        }.ToJsonString());
        Assert.Equal("applied", (string?)created["status"]);
        var id = (long)created["data"]!["id"]!;

        var r = await site.Get($"/admin/p/verein/docs/{id}/pdf");
        Assert.True(r.Status == 200, "PDF → " + r.Status + ": " + r.Text);

        using var pdf = UglyToad.PdfPig.PdfDocument.Open(r.Body);
        var pages = pdf.GetPages().Select(p => p.Text).ToList();
        Assert.Equal(2, pages.Count);
        Assert.Contains("Satzungsänderung für Jugendliche", pages[0]);
        // Page.Text joins the lines without a break, so each check stays within one printed line.
        Assert.Contains("Absatz 1: Die Übungsleiter bitten um Rückmeldung zur „Straßenreinigung“ am Größten Platz – ", pages[0]);
        Assert.DoesNotContain("Absatz 30:", pages[0]);
        Assert.Contains("Absatz 30: Die Übungsleiter", pages[1]);
        Assert.Contains("Seite 1 / 2", pages[0]);
        Assert.Contains("Seite 2 / 2", pages[1]);
    }
}
