/*
 * Admin events, uploads, calendar and dashboard (/admin/p/verein/…): the dashboard with its counts,
 * next events and birthdays; on /admin the dashboard card and the attention note, and the nav badge
 * for pending uploads; the events list (upcoming and past tabs, kind filter tags, reply counts), the
 * event form with schedule lines, meeting point and parking, asking for replies, entering and
 * clearing a reply on the replies card, deleting an event with its replies, the participant PDF and
 * CSV and the event lookup; the admin calendar; the uploads list (all, pending) with approve, approve
 * all, share, assign an event, delete and the served file. Then the rules and refusals under them.
 */
using System.Globalization;
using System.Net;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using NorreRo.Plugin;

using static Verein.Tests.TestSite;

namespace Verein.Tests;

/// <summary>
/// Integration tests for the club admin area, each building its own TestSite in a using block and
/// driving it the way a browser and the club's ops would. Setup mostly goes through site ops
/// (member.create, NewEvent, Set, upload.list), while the behaviour under test is reached through
/// admin form posts and page or file GETs. The Act helper asserts the 302 every admin action
/// answers with and hands back its Location, so a test can check both where an action leads and, on
/// the next page load, which flash message it left. Dates are built from the club's Berlin calendar
/// day, either relative to today or in 2001 and 2099, so that whether an event counts as past or
/// upcoming does not depend on when the suite runs.
/// </summary>
public class AdminEventsUploadsTests
{
    // ── helpers ──────────────────────────────────────────────────────────────

    private const string Admin = "/admin/p/verein/";


    /// <summary>The club's today (Europe/Berlin); Day moves it by some days, as yyyy-MM-dd.</summary>
    private static DateTime Today => TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, TimeZoneInfo.FindSystemTimeZoneById("Europe/Berlin")).Date;
    /// <summary>
    /// Today is read from UtcNow converted to Europe/Berlin on every call, so a run near UTC
    /// midnight still uses the club's date; Day(5) gives the date five days on, and Day(0) gives
    /// today itself as yyyy-MM-dd.
    /// </summary>
    private static string Day(int offset) => Today.AddDays(offset).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    /// <summary>A birth date whose birthday is in that many days and who then turns age.</summary>
    private static string Born(int inDays, int age) => Today.AddDays(inDays).AddYears(-age).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>A person without an account, made by member.create.</summary>
    private static async Task<long> Person(TestSite site, string json) => (long)(await site.Op("member.create", json))["data"]!["id"]!;

    /// <summary>
    /// Sent as the uploaded photo with an image/png type; the served-file test compares the bytes
    /// the admin route returns against this array.
    /// </summary>
    private static readonly byte[] Png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R'];

    /// <summary>A member uploads a photo in the member area, as its form posts it.</summary>
    private static async Task Upload(TestSite site, string session, string title)
    {
        // Posts the member-area upload form with event "0", so the upload starts with no event;
        // the file part is named "file" and called title + ".png".
        var r = await site.Post("/mitglied/dateien", Form(("action", "upload"), ("kind", "photo"), ("title", title), ("event", "0")),
            session, new HostFile("file", title + ".png", Png, "image/png"));
        // The member form answers a successful upload with a redirect, so any other status fails
        // the test right here instead of later on a missing upload.
        Assert.Equal(302, r.Status);
    }

    /// <summary>
    /// Reads every upload through upload.list and picks the one with that title; Single throws on
    /// no match or on a duplicate, so the titles within a test stay distinct.
    /// </summary>
    private static async Task<JsonObject> UploadOf(TestSite site, string title) =>
        ((JsonArray)(await site.Op("upload.list"))["data"]!).Select(u => u!.AsObject()).Single(u => (string)u["title"]! == title);

    /// <summary>Posts an admin action and answers where it leads.</summary>
    private static async Task<string?> Act(TestSite site, string path, params (string Key, string Value)[] fields)
    {
        // Admin forms are posted with the site's default (admin) session, to a path relative to
        // the plugin root, such as "uploads" or "events/7".
        var r = await site.Post(Admin + path, Form(fields));
        // The failure message carries the path, the status and the response body, so a refusal
        // page shows up in the test output.
        Assert.True(r.Status == 302, path + " → " + r.Status + ": " + r.Text);
        // May be null if no Location header is sent; callers compare it against the expected
        // redirect target.
        return r.Header("Location");
    }

    /// <summary>Creates an event through the admin form; answers its id.</summary>
    private static async Task<long> NewEventByForm(TestSite site, params (string Key, string Value)[] fields)
    {
        // A saved event redirects to its own page; a refused form redirects back to events/new,
        // which the anchored regex below turns into a failure.
        var location = await Act(site, "events/new", fields);
        Assert.Matches(@"^/admin/p/verein/events/\d+$", location);
        // The id is the last path segment, e.g. "/admin/p/verein/events/7" gives 7.
        return long.Parse(location!.Split('/').Last());
    }

    /// <summary>The member id the replies card posts for the one asked person.</summary>
    private static string MemberOnCard(string page) => Regex.Match(page, "name=\"member\" value=\"(-?\\d+)\"").Groups[1].Value;

    /// <summary>
    /// The query is either empty or a full "?…" string; the endpoint answers a JSON object with
    /// items and a more flag.
    /// </summary>
    private static async Task<JsonObject> Lookup(TestSite site, string query)
    {
        var r = await site.Get(Admin + "events/lookup" + query);
        Assert.Equal(200, r.Status);
        return JsonNode.Parse(r.Text)!.AsObject();
    }

    // ── dashboard, card, badge, attention ────────────────────────────────────

    [Fact]
    public async Task Dashboard_CountsNextEventsAndBirthdays()
    {
        using var site = new TestSite();
        var (anna, annaSession) = await site.Member("Anna", "Berg");
        // Birthday in three days with age 40, and a join date on 1 March ten years back, so Bodo
        // shows both under birthdays and as a ten-year jubilee.
        var bodo = await Person(site, $$"""{"first":"Bodo","last":"Kern","born":"{{Born(3, 40)}}","joined":"{{Today.Year - 10}}-03-01"}""");
        // A child with Anna as guardian; it adds to the member count and is the "davon 1 Kind".
        await Person(site, $$"""{"first":"Max","last":"Berg","child":true,"guardians":[{{anna}}]}""");
        var fest = await site.NewEvent($$"""{"title":"Sommerfest","starts":"{{Day(5)}}T15:00","place":"Festplatz","ask":true}""");
        // Lies in 2001, so it must stay out of the next-events list.
        await site.NewEvent("""{"title":"Altes Fest","starts":"2001-01-01"}""");
        // A confirm document for everyone, which nobody has confirmed yet, giving one open
        // confirmation.
        await site.Op("doc.create", """{"title":"Satzung","body":"Text","kind":"confirm","audience":"all"}""");
        // With uploadApproval on, Anna's upload waits and is counted as pending.
        await site.Set(("uploadApproval", "1"));
        await Upload(site, annaSession, "Festbild");

        var html = await site.Html(Admin + "dashboard");

        // Anna, Bodo and Max make three members, one of them a child.
        Assert.Contains("<strong>3</strong> <span>Mitglieder</span> <small>davon 1 Kind</small>", html);
        Assert.Contains("<strong>1</strong> <span>Ohne Zugang</span>", html);
        Assert.Contains("<strong>1</strong> <span>Offene Bestätigungen</span>", html);
        Assert.Contains("<strong>1</strong> <span>Uploads zur Freigabe</span>", html);
        Assert.Contains($"<a href=\"{Admin}events/{fest}\">Sommerfest</a>", html);
        Assert.Contains("Festplatz", html);
        // Nobody has replied to the asked event yet, so all three people count as open.
        Assert.Contains("0 dabei · 3 offen", html);
        Assert.DoesNotContain("Altes Fest", html);
        Assert.Contains($"<a href=\"{Admin}members/{bodo}\">Bodo Kern</a>", html);
        Assert.Contains("<td class=\"ui-num\">40</td>", html);
        Assert.Contains($"<h2>Jubiläen {Today.Year}</h2>", html);
        // The jubilee row shows the years (10) and the join date in German day order.
        Assert.Contains($"<td class=\"ui-num\">10</td><td>01.03.{Today.Year - 10}</td>", html);
    }

    [Fact]
    public async Task AdminHome_CardAttentionNoteAndNavBadge_FollowWhatIsPending()
    {
        using var site = new TestSite();
        var (_, anna) = await site.Member("Anna", "Berg");
        // With only Anna and nothing pending, the home page has no club card, no approval note and
        // no nav badge.
        var quiet = await site.Html("/admin");
        Assert.DoesNotContain("Verein · Termine & Geburtstage", quiet);
        Assert.DoesNotContain("Freigabe", quiet);
        Assert.DoesNotContain("class=\"badge\"", quiet);

        await Person(site, $$"""{"first":"Bodo","last":"Kern","born":"{{Born(2, 40)}}"}""");
        // Not public, so on the card it carries the "intern" badge.
        var grillen = await site.NewEvent($$"""{"title":"Vorstandsgrillen","starts":"{{Day(3)}}","public":false}""");
        await site.Set(("uploadApproval", "1"));
        await Upload(site, anna, "Festbild");

        var home = await site.Html("/admin");
        Assert.Contains("<h2>Verein · Termine & Geburtstage</h2>", home);
        Assert.Contains($"<a href=\"{Admin}events/{grillen}\">Vorstandsgrillen</a>", home);
        Assert.Contains("<span class=\"ui-badge\">intern</span>", home);
        Assert.Contains("Bodo Kern wird 40", home);
        // One pending upload gives the singular wording and a link to the pending tab of the
        // uploads list.
        Assert.Contains($"1 Upload wartet auf Freigabe <a href=\"{Admin}uploads?status=offen\">", home);
        Assert.Contains("Bilder & Material<span class=\"badge\">1</span>", home);

        // A second pending upload switches the note to the plural and raises the badge to 2.
        await Upload(site, anna, "Umzugsbild");
        home = await site.Html("/admin");
        Assert.Contains("2 Uploads warten auf Freigabe", home);
        // The badge is part of the admin nav, so it also appears on a plugin page such as the
        // events list.
        Assert.Contains("Bilder & Material<span class=\"badge\">2</span>", await site.Html(Admin + "events"));
    }

    // ── events ───────────────────────────────────────────────────────────────

    [Fact]
    public async Task EventsList_UpcomingAndPastTabs_KindTags_ReplyCounts()
    {
        using var site = new TestSite();
        var (anna, annaSession) = await site.Member("Anna", "Berg");
        await site.Member("Bernd", "Kern");
        // 2099 keeps these events upcoming and 2001 keeps the other one past, whatever day the
        // test runs.
        var fest = await site.NewEvent("""{"title":"Sommerfest","kind":"Fest","starts":"2099-06-12T15:00","place":"Festplatz","ask":true}""");
        await site.NewEvent("""{"title":"Pokalturnier","kind":"Turnier","starts":"2099-05-01"}""");
        await site.NewEvent("""{"title":"Altes Fest","kind":"Fest","starts":"2001-01-01"}""");
        // Anna answers yes through the member area, whose reply field is named a.{member id}.
        await site.Post($"/mitglied/termine/{fest}", Form(("action", "reply"), ($"a.{anna}", "yes")), annaSession);

        var upcoming = await site.Html(Admin + "events");
        var past = await site.Html(Admin + "events?vergangen=1");

        Assert.Contains("class=\"active\" aria-current=\"page\">Kommende</a>", upcoming);
        Assert.Contains("Sommerfest", upcoming);
        // Anna is "dabei"; Bernd, who has not answered, is the one "offen".
        Assert.Contains("1 dabei · 1 offen", upcoming);
        Assert.DoesNotContain("Altes Fest", upcoming);
        // Each kind gets a filter value k0, k1, … in the order shown in the select, and each row
        // carries the value of its own kind.
        Assert.Contains("<option value=\"k0\">Fest</option><option value=\"k1\">Turnier</option>", upcoming);
        // The search text starts with the lowercased title, and the Turnier row takes k1.
        Assert.Matches("<tr data-search=\"pokalturnier[^\"]*\" data-filter=\"k1\"", upcoming);
        Assert.Matches("<tr data-search=\"sommerfest[^\"]*\" data-filter=\"k0\"", upcoming);
        Assert.Contains("class=\"active\" aria-current=\"page\">Vergangene</a>", past);
        Assert.Contains("Altes Fest", past);
        Assert.DoesNotContain("Sommerfest", past);
    }

    [Fact]
    public async Task EventForm_CreateAndEdit_WithScheduleMeetingPointAndParking()
    {
        using var site = new TestSite();

        // Three schedule rows are posted with the middle one empty; the form keeps only filled
        // rows, so "Umzug" comes back as row 1.
        var id = await NewEventByForm(site, ("title", "Fasnetsumzug"), ("kind", "Umzug"), ("starts", "2099-02-14T14:30"),
            ("place", "Musterstadt"), ("status", "published"), ("public", "1"), ("plan.count", "3"),
            ("plan.0.time", "13:00"), ("plan.0.what", "Treffen"), ("plan.1.time", ""), ("plan.1.what", ""),
            ("plan.2.time", "14:30"), ("plan.2.what", "Umzug"),
            ("meeting", "Bahnhofstraße, Startnummer 34"), ("parking", "Parkplatz am Festplatz"));
        var page = await site.Html(Admin + "events/" + id);

        Assert.Contains("Termin angelegt.", page);
        Assert.Contains("<h1>Fasnetsumzug</h1>", page);
        Assert.Contains("name=\"plan.0.time\" value=\"13:00\"", page);
        Assert.Contains("name=\"plan.1.what\" value=\"Umzug\"", page);
        Assert.Contains("value=\"Bahnhofstraße, Startnummer 34\"", page);
        Assert.Contains(">Parkplatz am Festplatz</textarea>", page);

        // The edit posts one schedule row and no parking field, so the stored parking becomes
        // empty and the schedule shrinks to that row.
        await Act(site, "events/" + id, ("title", "Fasnetsumzug 2099"), ("starts", "2099-02-14T14:00"), ("status", "draft"),
            ("plan.count", "1"), ("plan.0.time", "13:30"), ("plan.0.what", "Aufstellung"), ("meeting", "Schulhof"));
        Assert.Contains("Gespeichert. Noch ein Entwurf", await site.Html(Admin + "events/" + id));
        var saved = (await site.Op("event.read", $$"""{"id":{{id}}}"""))["data"]!;
        Assert.Equal("Fasnetsumzug 2099", (string)saved["title"]!);
        // The stored schedule puts time and text of a row together with "|".
        Assert.Equal("13:30|Aufstellung", (string)saved["schedule"]!);
        Assert.Equal("Schulhof", (string)saved["meeting"]!);
        Assert.Equal("", (string)saved["parking"]!);
        // Status "draft" on the form is stored as draft = true, and the page then says it is still
        // a draft.
        Assert.True((bool)saved["draft"]!);
    }

    [Fact]
    public async Task Ask_MailsTheAskedAudience_AndMarksTheEventAsked_RefusedOnceOver()
    {
        using var site = new TestSite();
        await site.Member("Anna", "Berg");
        // The third argument puts Bernd in the board audience; the single mail to him below shows
        // Anna is outside it.
        await site.Member("Bernd", "Kern", "Kasse");
        var grillen = await NewEventByForm(site, ("title", "Vorstandsgrillen"), ("starts", "2099-06-14T18:00"), ("place", "Vereinsheim"),
            ("status", "published"), ("ask", "1"), ("ask_audience", "board"));
        Assert.Contains("Abfrage per E-Mail senden", await site.Html(Admin + "events/" + grillen));

        // Asking redirects back to the event's own page.
        Assert.Equal(Admin + "events/" + grillen, await Act(site, "events/" + grillen, ("action", "ask")));

        // Only mails with the event template count, so any other mails the site sends are ignored.
        var mails = site.Outbox().Where(m => m.Contains("X-Template: verein.event")).ToArray();
        var mail = Assert.Single(mails);
        Assert.Contains("To: bernd.kern@example.org", mail);
        Assert.Contains("Vorstandsgrillen", mail);
        var page = await site.Html(Admin + "events/" + grillen);
        Assert.Contains("Teilnahme-Abfrage: 1 E-Mail(s) verschickt.", page);
        Assert.Contains("Zuletzt per E-Mail gefragt:", page);
        Assert.Contains("Offene erinnern", page);

        // A past event with replies asked for; asking it must be refused.
        var old = await site.NewEvent("""{"title":"Altes Fest","starts":"2001-01-01","ask":true}""");
        await Act(site, "events/" + old, ("action", "ask"));
        var refused = await site.Html(Admin + "events/" + old);
        // The refusal shows as an error flash, and the event is not marked as asked.
        Assert.Contains("<p class=\"flash error\">Die Abfrage geht nur", refused);
        Assert.DoesNotContain("Zuletzt per E-Mail gefragt", refused);
        // Still the single event mail from before, so the refused ask sent nothing.
        Assert.Single(site.Outbox(), m => m.Contains("X-Template: verein.event"));
    }

    [Fact]
    public async Task RepliesCard_EntersAReplyKeepingTheNote_AndClearsIt()
    {
        using var site = new TestSite();
        var (anna, annaSession) = await site.Member("Anna", "Berg");
        var fest = await site.NewEvent("""{"title":"Sommerfest","starts":"2099-06-12T15:00","ask":true}""");
        // Anna answers maybe and leaves a note, sent in the field n.{member id}.
        await site.Post($"/mitglied/termine/{fest}", Form(("action", "reply"), ($"a.{anna}", "maybe"), ($"n.{anna}", "komme später")), annaSession);
        var page = await site.Html(Admin + "events/" + fest);
        Assert.Contains("Teilnahme: 0 dabei · 1 weiß noch nicht · 0 nicht dabei · 0 offen", page);
        // The replies card posts the member id in a hidden field; it is read from the page rather
        // than assumed.
        var member = MemberOnCard(page);

        // Setting the answer from the admin side replaces the answer but keeps the member's note,
        // as the next checks show.
        await Act(site, "events/" + fest, ("action", "setreply"), ("member", member), ("answer", "yes"));
        page = await site.Html(Admin + "events/" + fest);
        Assert.Contains("Rückmeldung eingetragen.", page);
        Assert.Contains("Teilnahme: 1 dabei · 0 weiß noch nicht · 0 nicht dabei · 0 offen", page);
        Assert.Contains("komme später", page);

        // An empty answer clears the reply as a whole, note included, and the person counts as
        // open again.
        await Act(site, "events/" + fest, ("action", "setreply"), ("member", member), ("answer", ""));
        page = await site.Html(Admin + "events/" + fest);
        Assert.Contains("Teilnahme: 0 dabei · 0 weiß noch nicht · 0 nicht dabei · 1 offen", page);
        Assert.DoesNotContain("komme später", page);
    }

    [Fact]
    public async Task DeleteEvent_TakesItsReplies_ThenItsPagesAreNotFound()
    {
        using var site = new TestSite();
        var (anna, annaSession) = await site.Member("Anna", "Berg");
        var fest = await site.NewEvent("""{"title":"Sommerfest","starts":"2099-06-12T15:00","ask":true}""");
        await site.Post($"/mitglied/termine/{fest}", Form(("action", "reply"), ($"a.{anna}", "yes")), annaSession);
        // The member id as the replies card shows it, which is then used to read the member's
        // export.
        var member = long.Parse(MemberOnCard(await site.Html(Admin + "events/" + fest)));
        // Reads the member's event replies from the host.member.export event, so the test can see
        // whether deleting the event takes them along.
        async Task<JsonArray> Replies() => (await site.Event("host.member.export", $$"""{"id":{{member}}}"""))!["data"]!["eventReplies"]!.AsArray();
        Assert.Single(await Replies());

        // Deleting redirects to the events list, where the flash is shown.
        Assert.Equal(Admin + "events", await Act(site, "events/" + fest, ("action", "delete")));

        Assert.Contains("Termin gelöscht.", await site.Html(Admin + "events"));
        Assert.Empty(await Replies());
        // The event page, the PDF and the CSV all answer 404 once the event is gone.
        Assert.Equal(404, (await site.Get(Admin + "events/" + fest)).Status);
        Assert.Equal(404, (await site.Get(Admin + "events/" + fest + "/pdf")).Status);
        Assert.Equal(404, (await site.Get(Admin + "events/" + fest + "/csv")).Status);
    }

    [Fact]
    public async Task ParticipantPdfAndCsv_ListTheAskedInAnswerOrder()
    {
        using var site = new TestSite();
        var (anna, annaSession) = await site.Member("Anna", "Berg");
        var (bernd, berndSession) = await site.Member("Bernd", "Kern");
        await site.Member("Carla", "Dorn");
        var fest = await site.NewEvent("""{"title":"Sommerfest","kind":"Fest","starts":"2099-06-12T15:00","place":"Festplatz","ask":true}""");
        await site.Post($"/mitglied/termine/{fest}", Form(("action", "reply"), ($"a.{anna}", "yes")), annaSession);
        // Bernd declines with the note "krank", so there is one reply of each kind next to Carla,
        // who has not answered.
        await site.Post($"/mitglied/termine/{fest}", Form(("action", "reply"), ($"a.{bernd}", "no"), ($"n.{bernd}", "krank")), berndSession);

        var pdf = await site.Get(Admin + "events/" + fest + "/pdf");
        var csv = await site.Get(Admin + "events/" + fest + "/csv");

        Assert.Equal("application/pdf", pdf.ContentType);
        var text = PdfText(pdf.Body);
        Assert.Contains("Sommerfest", text);
        // The order is yes, then open, then no, so Anna, then Carla, then Bernd, even though Bernd
        // replied earlier than Carla; the extracted PDF text has no space between first and last
        // name.
        Assert.True(text.IndexOf("AnnaBerg") < text.IndexOf("CarlaDorn") && text.IndexOf("CarlaDorn") < text.IndexOf("BerndKern"), text);
        Assert.StartsWith("text/csv", csv.ContentType);
        Assert.Contains("teilnahme-", csv.Header("Content-Disposition"));
        // Rows end with CRLF; empty entries are dropped, so a trailing line break does not add a
        // row.
        var lines = csv.Text.Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
        // The file starts with a UTF-8 byte order mark and quoted, semicolon-separated headers.
        Assert.StartsWith("\uFEFF\"Nachname\"", lines[0]);
        // One header row plus one row for each of the three asked members.
        Assert.Equal(4, lines.Length);
        Assert.StartsWith("\"Berg\";\"Anna\";\"\";\"dabei\";\"\";", lines[1]);
        Assert.StartsWith("\"Dorn\";\"Carla\";\"\";\"offen\";\"\";\"\"", lines[2]);
        // The fourth column is the answer in words and the fifth is the note.
        Assert.StartsWith("\"Kern\";\"Bernd\";\"\";\"nicht dabei\";\"krank\";", lines[3]);
    }

    [Fact]
    public async Task Lookup_30APage_WithMore_ScopeUpcoming_TodayCountsAsUpcoming()
    {
        using var site = new TestSite();
        // 31 past events on 1–31 January 2001; the {{i:00}} format pads the day to two digits.
        for (var i = 1; i <= 31; i++) await site.NewEvent($$"""{"title":"Probe {{i}}","starts":"2001-01-{{i:00}}"}""");
        var today = await site.NewEvent($$"""{"title":"Heutiges Training","starts":"{{Day(0)}}"}""");
        await site.NewEvent("""{"title":"Sommerfest","starts":"2099-06-12"}""");

        var first = await Lookup(site, "");
        var second = await Lookup(site, "?page=2");
        var upcoming = await Lookup(site, "?scope=upcoming");

        // 33 events in all: the first page holds 30 and says there are more.
        Assert.Equal(30, first["items"]!.AsArray().Count);
        Assert.True((bool)first["more"]!);
        // Past events come first and newest first, so the page starts with Probe 31 under the past
        // group.
        Assert.Equal("Probe 31", (string)first["items"]![0]!["label"]!);
        Assert.Equal("Vergangene Termine", (string)first["items"]![0]!["group"]!);
        // Page 2 has the remaining three: the oldest past event, then the upcoming ones in date
        // order.
        Assert.Equal(["Probe 1", "Heutiges Training", "Sommerfest"], second["items"]!.AsArray().Select(i => (string)i!["label"]!));
        Assert.False((bool)second["more"]!);
        var items = upcoming["items"]!.AsArray();
        // An event dated today counts as upcoming for the upcoming scope.
        Assert.Equal(["Heutiges Training", "Sommerfest"], items.Select(i => (string)i!["label"]!));
        // The item value is the event id as an invariant string.
        Assert.Equal(today.ToString(CultureInfo.InvariantCulture), (string)items[0]!["value"]!);
        Assert.All(items, i => Assert.Equal("Kommende Termine", (string)i!["group"]!));
        // The q filter matches the title, so "Sommer" finds only the one event.
        Assert.Equal(["Sommerfest"], (await Lookup(site, "?q=Sommer"))["items"]!.AsArray().Select(i => (string)i!["label"]!));
    }

    // ── admin calendar ───────────────────────────────────────────────────────

    [Fact]
    public async Task AdminCalendar_HasEventsMeetingsBirthdaysAndAnniversaries()
    {
        using var site = new TestSite();
        var year = Today.Year;
        // Fixed birthday on 17 May, and a join date ten years back for the jubilee item.
        var bodo = await Person(site, $$"""{"first":"Bodo","last":"Kern","born":"1990-05-17","joined":"{{year - 10}}-03-01"}""");
        var fest = await site.NewEvent($$"""{"title":"Sommerfest","starts":"{{Day(10)}}T15:00","place":"Festplatz"}""");
        // A members' meeting made through meeting.create, which the calendar lists next to the
        // events.
        await site.Op("meeting.create", $$"""{"title":"Mitgliederversammlung","starts":"{{Day(20)}}T19:30","audience":"all"}""");

        var all = await Items(site, "");
        var birthdays = await Items(site, "?typ=geburtstage");

        // The event item keeps the date and time as posted, its place as location, and links to
        // the event's admin page.
        var ev = Assert.Single(all, i => (string)i["title"]! == "Sommerfest");
        Assert.Equal($"{Day(10)}T15:00", (string)ev["start"]!);
        Assert.Equal("Festplatz", (string)ev["location"]!);
        Assert.Equal($"{Admin}events/{fest}", (string)ev["url"]!);
        // Meetings are marked with the info tone.
        Assert.Equal("info", (string)Assert.Single(all, i => (string)i["title"]! == "Mitgliederversammlung")["tone"]!);
        // The birthday title uses the age reached this year, e.g. 2025 − 1990 gives "wird 35".
        var birthday = Assert.Single(all, i => (string)i["title"]! == $"Bodo Kern wird {year - 1990}");
        Assert.Equal($"{year}-05-17", (string)birthday["start"]!);
        Assert.Equal($"{Admin}members/{bodo}", (string)birthday["url"]!);
        var jubilee = Assert.Single(all, i => (string)i["title"]! == "Bodo Kern: 10 Jahre im Verein");
        // Jubilees are marked with the accent tone.
        Assert.Equal("accent", (string)jubilee["tone"]!);
        // The geburtstage filter keeps only items whose title has " wird "; this test expects four
        // of them.
        Assert.All(birthdays, i => Assert.Contains(" wird ", (string)i["title"]!));
        Assert.Equal(4, birthdays.Count);
    }

    /// <summary>The schedule items the admin calendar hands to its widget.</summary>
    private static async Task<List<JsonObject>> Items(TestSite site, string query)
    {
        var r = await site.Get(Admin + "calendar" + query);
        Assert.Equal(200, r.Status);
        // The calendar page passes its items as HTML-encoded JSON in a data-events attribute, so
        // they are decoded before parsing.
        var json = WebUtility.HtmlDecode(Regex.Match(r.Text, "data-events=\"([^\"]*)\"").Groups[1].Value);
        return JsonNode.Parse(json)!.AsArray().Select(i => i!.AsObject()).ToList();
    }

    // ── uploads ──────────────────────────────────────────────────────────────

    [Fact]
    public async Task Uploads_AllAndPendingTabs_ApproveOne_ThenAll()
    {
        using var site = new TestSite();
        var (_, anna) = await site.Member("Anna", "Berg");
        await site.Set(("uploadApproval", "1"));
        // With approval on, all three uploads wait.
        foreach (var title in new[] { "Festbild", "Umzugsbild", "Kuchenbild" }) await Upload(site, anna, title);
        var pending = await site.Html(Admin + "uploads?status=offen");
        Assert.Contains("Warten auf Freigabe (3)", pending);
        Assert.Contains("Alle 3 freigeben", pending);
        Assert.Contains("Anna Berg", pending);
        Assert.Contains("Kuchenbild", pending);

        var fest = (long)(await UploadOf(site, "Festbild"))["id"]!;
        // Approving without a posted status redirects to the plain uploads list.
        Assert.Equal(Admin + "uploads", await Act(site, "uploads", ("action", "approve"), ("id", fest.ToString(CultureInfo.InvariantCulture))));
        pending = await site.Html(Admin + "uploads?status=offen");
        Assert.Contains("Freigegeben.", pending);
        // Once approved, Festbild leaves the pending tab but still shows on the all tab.
        Assert.DoesNotContain("Festbild", pending);
        Assert.Contains("Warten auf Freigabe (2)", pending);
        Assert.Contains("Festbild", await site.Html(Admin + "uploads"));

        // Approve all handles only what still waits, so the flash reports 2.
        await Act(site, "uploads", ("action", "approveall"));
        pending = await site.Html(Admin + "uploads?status=offen");
        Assert.Contains("2 freigegeben.", pending);
        Assert.Contains("Nichts wartet auf Freigabe.", pending);
        Assert.All((JsonArray)(await site.Op("upload.list"))["data"]!, u => Assert.True((bool)u!["approved"]!));
    }

    [Fact]
    public async Task Uploads_ShareAssignEventDelete_AndServeTheFile()
    {
        // uploadApproval is not set here, so the upload does not have to be approved before these
        // actions.
        using var site = new TestSite();
        var (_, anna) = await site.Member("Anna", "Berg");
        var fest = await site.NewEvent("""{"title":"Sommerfest","starts":"2099-06-12"}""");
        await Upload(site, anna, "Festbild");
        var id = ((long)(await UploadOf(site, "Festbild"))["id"]!).ToString(CultureInfo.InvariantCulture);

        // The admin route serves the stored file with its type and the same bytes that were
        // uploaded.
        var file = await site.Get(Admin + "uploads/" + id);
        Assert.Equal(200, file.Status);
        Assert.StartsWith("image/png", file.ContentType);
        Assert.Equal(Png, file.Body);

        // Share flips the flag: the upload starts shared, the first post unshares it and the
        // second shares it again.
        await Act(site, "uploads", ("action", "share"), ("id", id));
        Assert.False((bool)(await UploadOf(site, "Festbild"))["shared"]!);
        Assert.Contains("Für alle sichtbar machen", await site.Html(Admin + "uploads"));
        await Act(site, "uploads", ("action", "share"), ("id", id));
        Assert.True((bool)(await UploadOf(site, "Festbild"))["shared"]!);

        // Assigning an event stores its id, and the lookup field shows the title with the German
        // date.
        await Act(site, "uploads", ("action", "event"), ("id", id), ("event", fest.ToString(CultureInfo.InvariantCulture)));
        var page = await site.Html(Admin + "uploads");
        Assert.Contains("Termin zugeordnet.", page);
        Assert.Contains("<span class=\"ui-lookup-text\">Sommerfest · 12.06.2099</span>", page);
        Assert.Equal(fest, (long)(await UploadOf(site, "Festbild"))["event_id"]!);
        // Event "0" detaches the upload, and its event_id goes back to 0.
        await Act(site, "uploads", ("action", "event"), ("id", id), ("event", "0"));
        Assert.Contains("Vom Termin gelöst.", await site.Html(Admin + "uploads"));
        Assert.Equal(0, (long)(await UploadOf(site, "Festbild"))["event_id"]!);

        // After deleting, the list is empty and the file route answers 404.
        await Act(site, "uploads", ("action", "delete"), ("id", id));
        page = await site.Html(Admin + "uploads");
        Assert.Contains("Gelöscht.", page);
        Assert.Contains("Noch nichts hochgeladen.", page);
        Assert.Equal(404, (await site.Get(Admin + "uploads/" + id)).Status);
    }

    // ── Rules and error paths under the admin jobs ───────────────────────────

    [Fact]
    public async Task EventForm_WithoutTitleOrStart_BackToTheFormWithError_AndAnUnsafeLinkIsDropped()
    {
        using var site = new TestSite();

        // An empty start sends the form back to events/new with an error flash and stores nothing,
        // as the empty event.list with all:true shows.
        Assert.Equal(Admin + "events/new", await Act(site, "events/new", ("title", "Sommerfest"), ("starts", "")));
        Assert.Contains("<p class=\"flash error\">Bitte einen Titel", await site.Html(Admin + "events/new"));
        Assert.Empty((JsonArray)(await site.Op("event.list", """{"all":true}"""))["data"]!);

        // A javascript: link is not kept; the event is saved with an empty link.
        var id = await NewEventByForm(site, ("title", "Sommerfest"), ("starts", "2099-06-12"), ("link", "javascript:alert(1)"));
        Assert.Equal("", (string)(await site.Op("event.read", $$"""{"id":{{id}}}"""))["data"]!["link"]!);
    }

    [Fact]
    public async Task Ask_ForAChildMailsTheParentOnce_NotThoseWhoReplied_WithTheDeadline()
    {
        using var site = new TestSite();
        var (anna, _) = await site.Member("Anna", "Berg");
        var (bernd, berndSession) = await site.Member("Bernd", "Kern");
        // Anna is guardian of two children, so one mail to her must cover both.
        await Person(site, $$"""{"first":"Max","last":"Berg","child":true,"guardians":[{{anna}}]}""");
        await Person(site, $$"""{"first":"Mia","last":"Berg","child":true,"guardians":[{{anna}}]}""");
        var fest = await NewEventByForm(site, ("title", "Sommerfest"), ("starts", "2099-06-12T15:00"), ("status", "published"),
            ("ask", "1"), ("ask_audience", "all"), ("ask_due", "2099-06-05"));
        // Bernd has already replied, so asking for replies skips him.
        await site.Post($"/mitglied/termine/{fest}", Form(("action", "reply"), ($"a.{bernd}", "yes")), berndSession);

        await Act(site, "events/" + fest, ("action", "ask"));

        // Exactly one event mail: Anna, once for herself and both children, and none to Bernd.
        var mail = Assert.Single(site.Outbox(), m => m.Contains("X-Template: verein.event"));
        Assert.Contains("To: anna.berg@example.org", mail);
        Assert.Contains("(auch für Max, Mia)", mail);
        // The ask_due date appears in the mail as day.month.year without leading zeros.
        Assert.Contains(" bis zum 5.6.2099", mail);
        Assert.Contains("Teilnahme-Abfrage: 1 E-Mail(s) verschickt.", await site.Html(Admin + "events/" + fest));
    }

    [Fact]
    public async Task UploadEvent_AMissingEventIsRefused_AndThePendingViewIsKept()
    {
        using var site = new TestSite();
        var (_, anna) = await site.Member("Anna", "Berg");
        var fest = await site.NewEvent("""{"title":"Sommerfest","starts":"2099-06-12"}""");
        await site.Set(("uploadApproval", "1"));
        await Upload(site, anna, "Festbild");
        var id = ((long)(await UploadOf(site, "Festbild"))["id"]!).ToString(CultureInfo.InvariantCulture);

        // An event id that does not exist is refused with an error flash, and the upload keeps
        // event_id 0.
        Assert.Equal(Admin + "uploads", await Act(site, "uploads", ("action", "event"), ("id", id), ("event", "999")));
        Assert.Contains("<p class=\"flash error\">Diesen Termin gibt es nicht.", await site.Html(Admin + "uploads"));
        Assert.Equal(0, (long)(await UploadOf(site, "Festbild"))["event_id"]!);

        // Posting status "offen" along with the action sends the admin back to the pending tab,
        // and the valid event id is stored.
        Assert.Equal(Admin + "uploads?status=offen",
            await Act(site, "uploads", ("action", "event"), ("id", id), ("event", fest.ToString(CultureInfo.InvariantCulture)), ("status", "offen")));
        Assert.Equal(fest, (long)(await UploadOf(site, "Festbild"))["event_id"]!);
    }
}
