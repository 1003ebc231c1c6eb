/*
 * Public site: the events list and page, the .ics downloads and feeds, the events block, the
 * sitemap, the link targets and the site search.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Verein.Tests;

/// <summary>
/// Each test starts from its own TestSite inside a using block, seeds events through NewEvent with
/// a JSON body, then reads one public address and checks the returned text, status or headers.
/// </summary>
public class PublicTests
{
    [Fact]
    public async Task EventsList_ShowsPublicUpcomingEvents_NotDraftsOrInternal()
    {
        using var site = new TestSite();
        // Each of the four events shows one case. The first is public and upcoming. The others are
        // a draft, marked not public, and dated in the past. Each DoesNotContain below therefore
        // pins one exclusion rule of the list.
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

    [Fact]
    public async Task EventPage_ShowsThePublicEvent_ADraftIsNotFound()
    {
        using var site = new TestSite();
        var fest = await site.NewEvent("""{"title":"Sommerfest","kind":"Fest","starts":"2099-06-12T15:00","place":"Festplatz","description":"Mit Kuchen."}""");
        var draft = await site.NewEvent("""{"title":"Entwurfstreffen","starts":"2099-06-13","draft":true}""");

        // The event page address is the list path plus the id that NewEvent returned.
        var html = await site.Html("/verein/termine/" + fest);

        Assert.Contains("<h1>Sommerfest</h1>", html);
        Assert.Contains("Festplatz", html);
        Assert.Contains("Mit Kuchen.", html);
        // Without ".ics" in the expected text, this matches the download link of this event
        // whatever suffix the page puts after the id.
        Assert.Contains("/verein/ics/" + fest, html);
        // A draft is answered with 404, so it is neither shown nor revealed to exist.
        Assert.Equal(404, (await site.Get("/verein/termine/" + draft)).Status);
    }

    [Fact]
    public async Task EventIcs_IsOneVeventWithTheTitle()
    {
        using var site = new TestSite();
        var id = await site.NewEvent("""{"title":"Sommerfest","starts":"2099-06-12T15:00","place":"Festplatz"}""");

        // The single-event download takes the id with ".ics" appended, unlike the event page.
        var r = await site.Get("/verein/ics/" + id + ".ics");

        Assert.Equal(200, r.Status);
        Assert.StartsWith("text/calendar", r.ContentType);
        // The download is offered as the file "termin-<id>.ics".
        Assert.Contains("termin-" + id + ".ics", r.Header("Content-Disposition"));
        // Exactly one VEVENT proves that the download holds only the requested event and not the
        // whole feed.
        Assert.Single(Regex.Matches(r.Text, "BEGIN:VEVENT"));
        Assert.Contains("SUMMARY:Sommerfest", r.Text);
        Assert.Contains("LOCATION:Festplatz", r.Text);
    }

    [Fact]
    public async Task PublicFeed_HasThePublicEvents_ArtFiltersByKind()
    {
        using var site = new TestSite();
        await site.NewEvent("""{"title":"Pokalturnier","kind":"Turnier","starts":"2099-05-01"}""");
        await site.NewEvent("""{"title":"Sommerfest","kind":"Fest","starts":"2099-06-12T15:00"}""");
        await site.NewEvent("""{"title":"Vorstandsgrillen","kind":"Fest","starts":"2099-06-14","public":false}""");

        var all = (await site.Get("/verein/termine.ics")).Text;
        // The art value "turnier" is lower case while the stored kind is "Turnier", so the filter
        // has to match regardless of case.
        var turniere = (await site.Get("/verein/termine.ics?art=turnier")).Text;

        Assert.Contains("SUMMARY:Pokalturnier", all);
        Assert.Contains("SUMMARY:Sommerfest", all);
        Assert.DoesNotContain("Vorstandsgrillen", all);
        Assert.Contains("SUMMARY:Pokalturnier", turniere);
        Assert.DoesNotContain("Sommerfest", turniere);
        Assert.Contains("X-WR-CALNAME:", turniere);
        // The calendar name carries the filter value as it was given, after a "· " separator.
        Assert.Contains("· turnier", turniere);
    }

    [Fact]
    public async Task PersonalFeed_FromTheProfileToken_OnlyForActiveMembers()
    {
        using var site = new TestSite();
        await site.NewEvent("""{"title":"Vorstandsgrillen","starts":"2099-06-14","public":false}""");
        // A meeting with audience "all" is created through an operation rather than NewEvent; the
        // personal feed must still list it beside the events.
        await site.Op("meeting.create", """{"title":"Mitgliederversammlung","starts":"2099-03-14T19:30","audience":"all"}""");
        var (anna, session) = await site.Member("Anna", "Muster");

        var feed = await FeedOf(site, session);
        var ics = await site.Get(feed);

        Assert.Equal(200, ics.Status);
        // Unlike the public feed, the personal feed includes an event marked not public.
        Assert.Contains("SUMMARY:Vorstandsgrillen", ics.Text);
        Assert.Contains("SUMMARY:Mitgliederversammlung", ics.Text);
        // Forty 'a' characters match the form of a feed token but were never issued, so an unknown
        // token gives 404.
        Assert.Equal(404, (await site.Get("/verein/kalender/" + new string('a', 40) + ".ics")).Status);

        // The same feed address stops working once the member is made inactive, so membership is
        // checked on each request and not only when the address is made.
        await site.Op("member.update", $$"""{"id":{{anna}},"active":false}""");
        Assert.Equal(404, (await site.Get(feed)).Status);
    }

    /// <summary>The member makes a feed on the profile page and reads its address there.</summary>
    internal static async Task<string> FeedOf(TestSite site, string session)
    {
        // Posting action=calendar must answer with a 302 redirect. Only after that does the
        // profile page show the address, which has 40 lowercase hex characters. The path without
        // host is returned, so site.Get can use it directly.
        Assert.Equal(302, (await site.Post("/mitglied/profil", new() { ["action"] = "calendar" }, session)).Status);
        var m = Regex.Match(await site.Html("/mitglied/profil", session), @"/verein/kalender/[0-9a-f]{40}\.ics");
        Assert.True(m.Success, "no feed address on the profile");
        return m.Value;
    }

    [Fact]
    public async Task EventsBlock_CountKindLayoutAndEmptyText()
    {
        using var site = new TestSite();
        await site.NewEvent("""{"title":"Frühjahrsturnier","kind":"Turnier","starts":"2099-04-01"}""");
        await site.NewEvent("""{"title":"Herbstturnier","kind":"Turnier","starts":"2099-10-01"}""");
        await site.NewEvent("""{"title":"Sommerfest","kind":"Fest","starts":"2099-06-12"}""");
        await site.NewEvent("""{"title":"Internes Turnier","kind":"Turnier","starts":"2099-03-01","public":false}""");

        // With count=1 the earliest public tournament wins: Frühjahrsturnier (April) beats
        // Herbstturnier (October). Internes Turnier is earlier still (March) but not public, so it
        // is left out before the count applies. The "+" in the heading decodes to a space.
        var one = await site.Html("/blocks/verein_events?count=1&kind=turnier&layout=cards&heading=Unsere+Turniere");
        // No event has the kind Wanderung, so the block shows the given empty text in place of a
        // list.
        var none = await site.Html("/blocks/verein_events?kind=Wanderung&empty=Gerade+keine+Wanderung.");

        Assert.Contains("Unsere Turniere", one);
        Assert.Contains("verein-events cards", one);
        Assert.Contains("Frühjahrsturnier", one);
        Assert.DoesNotContain("Herbstturnier", one);
        Assert.DoesNotContain("Sommerfest", one);
        Assert.DoesNotContain("Internes Turnier", one);
        Assert.Contains("Gerade keine Wanderung.", none);
        Assert.DoesNotContain("Frühjahrsturnier", none);
    }

    [Fact]
    public async Task Sitemap_ListsTheListAndEachPublicEvent()
    {
        using var site = new TestSite();
        var fest = await site.NewEvent("""{"title":"Sommerfest","starts":"2099-06-12"}""");
        var old = await site.NewEvent("""{"title":"Altes Fest","starts":"2001-01-01"}""");
        var draft = await site.NewEvent("""{"title":"Entwurfstreffen","starts":"2099-06-13","draft":true}""");

        var xml = (await site.Get("/sitemap.xml")).Text;

        Assert.Contains("/verein/termine</loc>", xml);
        Assert.Contains("/verein/termine/" + fest + "</loc>", xml);
        // Unlike the events list, the sitemap keeps past public events; only the draft is left
        // out.
        Assert.Contains("/verein/termine/" + old + "</loc>", xml);
        Assert.DoesNotContain("/verein/termine/" + draft + "</loc>", xml);
    }

    [Fact]
    public async Task LinkTargets_FixedEntriesAndUpcomingPublicEvents()
    {
        using var site = new TestSite();
        var fest = await site.NewEvent("""{"title":"Sommerfest","starts":"2099-06-12"}""");
        var old = await site.NewEvent("""{"title":"Altes Fest","starts":"2001-01-01"}""");

        var r = await site.Get("/api/links");
        // The answer is a JSON object of groups, each an array of url/label pairs, flattened here
        // into one url-to-label map. ToDictionary throws on a repeated url, so a url listed in two
        // groups would also fail the test.
        var urls = JsonNode.Parse(r.Text)!.AsObject().SelectMany(g => g.Value!.AsArray())
            .ToDictionary(l => (string)l!["url"]!, l => (string)l!["label"]!);

        Assert.Contains("/verein/termine", urls.Keys);
        Assert.Contains("/mitglied", urls.Keys);
        Assert.Contains("/verein/termine.ics", urls.Keys);
        // The label only has to contain the title, so it may carry more text such as a date.
        Assert.Contains("Sommerfest", urls["/verein/termine/" + fest]);
        // Past events are not offered as link targets, though the sitemap lists them.
        Assert.DoesNotContain("/verein/termine/" + old, urls.Keys);
    }

    [Fact]
    public async Task SiteSearch_FindsTheTournament()
    {
        using var site = new TestSite();
        await site.NewEvent("""{"title":"Sommerfest","starts":"2099-06-12"}""");
        var turnier = await site.NewEvent("""{"title":"Pokalturnier der Jugend","starts":"2099-07-04","place":"Sportplatz"}""");

        // A question in plain words must find the event whose title contains "Turnier" inside the
        // compound word Pokalturnier, and rank it first.
        var items = (await site.Event("site.search", """{"q":"Wann ist das Turnier?"}"""))!["items"]!.AsArray();

        Assert.Equal("Pokalturnier der Jugend", (string)items[0]!["title"]!);
        Assert.Equal("/verein/termine/" + turnier, (string)items[0]!["url"]!);
        // The result text includes the place, not only the title.
        Assert.Contains("Sportplatz", (string)items[0]!["text"]!);
        // A search without hits yields null from site.Event rather than an empty items list.
        Assert.Null(await site.Event("site.search", """{"q":"Kegeln"}"""));
    }

    // ── Rules and error paths under the public jobs ──────────────────────────

    [Fact]
    public async Task PersonalFeed_TypFilter_SitzungenOnlyMeetings_TermineOnlyEvents()
    {
        using var site = new TestSite();
        await site.NewEvent("""{"title":"Sommerfest","starts":"2099-06-12"}""");
        await site.Op("meeting.create", """{"title":"Mitgliederversammlung","starts":"2099-03-14T19:30","audience":"all"}""");
        var (_, session) = await site.Member("Anna", "Muster");
        var feed = await FeedOf(site, session);

        // The typ parameter narrows the personal feed: "sitzungen" keeps only meetings and
        // "termine" keeps only events.
        var meetings = (await site.Get(feed + "?typ=sitzungen")).Text;
        var events = (await site.Get(feed + "?typ=termine")).Text;

        Assert.Contains("Mitgliederversammlung", meetings);
        Assert.DoesNotContain("Sommerfest", meetings);
        Assert.Contains("Sommerfest", events);
        Assert.DoesNotContain("Mitgliederversammlung", events);
    }

    [Fact]
    public async Task PersonalFeed_MeetingsOfAnotherAudience_OnlyForTheBoard()
    {
        using var site = new TestSite();
        await site.Op("meeting.create", """{"title":"Vorstandssitzung Mai","starts":"2099-05-14T19:30","audience":"board"}""");
        var (_, member) = await site.Member("Anna", "Muster");
        // The third argument gives Bernd the role Kasse, which the default role list marks as a
        // board role; Anna gets no such role.
        var (_, board) = await site.Member("Bernd", "Kassner", "Kasse");

        Assert.DoesNotContain("Vorstandssitzung Mai", (await site.Get(await FeedOf(site, member))).Text);
        Assert.Contains("Vorstandssitzung Mai", (await site.Get(await FeedOf(site, board))).Text);
    }

    [Fact]
    public async Task SiteSearch_MaxIsClampedTo1Through20_CancelledAndPastEventsNotFound()
    {
        using var site = new TestSite();
        // The $$ raw string interpolates {{i:00}} as a two-digit day. This gives 22 tournaments on
        // 2099-01-01 through 2099-01-22, two more than the upper clamp.
        for (var i = 1; i <= 22; i++) await site.NewEvent($$"""{"title":"Turnier {{i}}","starts":"2099-01-{{i:00}}"}""");
        // The cancelled tournament is dated before all the others. It is still expected nowhere in
        // the results, whatever order they come in.
        await site.NewEvent("""{"title":"Abgesagtes Turnier","starts":"2098-01-01","cancelled":true}""");
        await site.NewEvent("""{"title":"Altes Turnier","starts":"2001-01-01"}""");

        var many = (await site.Event("site.search", """{"q":"Turnier","max":50}"""))!["items"]!.AsArray();
        var one = (await site.Event("site.search", """{"q":"Turnier","max":0}"""))!["items"]!.AsArray();

        // max 50 is cut to 20 results, and max 0 is raised to 1. The first of the 20 is "Turnier
        // 1", the earliest of the 22.
        Assert.Equal(20, many.Count);
        Assert.Equal("Turnier 1", (string)many[0]!["title"]!);
        Assert.DoesNotContain(many, i => ((string)i!["title"]!).Contains("Abgesagt") || ((string)i!["title"]!).Contains("Alt"));
        Assert.Single(one);
    }

    [Fact]
    public async Task Feed_TimesInUtc_AllDayEndExclusive_TextEscapedAndFolded()
    {
        using var site = new TestSite();
        // No end is given. 14:30 in January becomes 13:30Z, one hour ahead of UTC, and the
        // expected DTEND is two hours after the start.
        await site.NewEvent("""{"title":"Winterfeier","starts":"2099-01-09T14:30"}""");
        await site.NewEvent("""{"title":"Sommerfest","starts":"2099-06-12T15:00","ends":"2099-06-12T18:00","place":"Festplatz, Eingang Süd; Tor 2","cancelled":true}""");
        // 60 'ä' characters take 120 bytes in UTF-8, well beyond one 75-byte line, so the
        // description must be folded.
        await site.NewEvent($$"""{"title":"Zeltlager","starts":"2099-07-01","ends":"2099-07-03","description":"{{new string('ä', 60)}}"}""");

        var ics = (await site.Get("/verein/termine.ics")).Text;

        Assert.Contains("DTSTART:20990109T133000Z\r\nDTEND:20990109T153000Z", ics);
        // In June the offset is two hours: 15:00 becomes 13:00Z and the given end of 18:00 becomes
        // 16:00Z.
        Assert.Contains("DTSTART:20990612T130000Z", ics);
        Assert.Contains("DTEND:20990612T160000Z", ics);
        // Commas and semicolons in text values are escaped with a backslash.
        Assert.Contains("LOCATION:Festplatz\\, Eingang Süd\\; Tor 2", ics);
        Assert.Contains("STATUS:CANCELLED", ics);
        // A date-only event from 07-01 to 07-03 gets a DTEND of 07-04, because the all-day end is
        // exclusive and lies one day after the last day.
        Assert.Contains("DTSTART;VALUE=DATE:20990701", ics);
        Assert.Contains("DTEND;VALUE=DATE:20990704", ics);
        // The limit is counted in UTF-8 bytes, not characters, so each two-byte ä counts twice.
        Assert.All(ics.Split("\r\n"), line => Assert.True(System.Text.Encoding.UTF8.GetByteCount(line) <= 75, line));
        // A folded continuation line begins with a single space, here followed directly by an ä.
        Assert.Contains("\r\n ä", ics);
    }
}
