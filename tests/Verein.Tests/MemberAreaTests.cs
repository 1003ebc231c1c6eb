/*
 * Member area (/mitglied), signed in through the stand-in's POST /anmelden as members an admin
 * gave an account: the sign-in page and signing out, the overview, documents (answer, sign, file,
 * PDF), events and replies for oneself and a child, the calendar with birthdays, a meeting with
 * RSVP and its PDFs, files (upload, approval, delete, serve, the upload page, the EXIF time), the
 * directory and member photos, the profile, the board page, the header menu, the page roles and
 * the no-access page; then the access rules and refusals that guard them.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using NorreRo.Plugin;

using static Verein.Tests.TestSite;

namespace Verein.Tests;

public class MemberAreaTests
{
    // ── helpers ──────────────────────────────────────────────────────────────

    private static async Task<long> NewDoc(TestSite site, string title, string kind = "confirm", string audience = "all") =>
        (long)(await site.Op("doc.create", new JsonObject { ["title"] = title, ["body"] = "Text von " + title, ["kind"] = kind, ["audience"] = audience }.ToJsonString()))["data"]!["id"]!;

    /// <summary>
    /// Every meeting gets the same place and the agenda "1. Begrüßung", which the meeting page and
    /// its PDF are checked for.
    /// </summary>
    private static async Task<long> NewMeeting(TestSite site, string title, string starts, string audience = "all") =>
        (long)(await site.Op("meeting.create", new JsonObject { ["title"] = title, ["starts"] = starts, ["audience"] = audience, ["place"] = "Vereinsheim", ["agenda"] = "1. Begrüßung" }.ToJsonString()))["data"]!["id"]!;


    /// <summary>
    /// The expected text is compared without its spaces, so it only matches if PdfText returns the
    /// PDF text in that form.
    /// </summary>
    private static void PdfHas(byte[] pdf, string text) => Assert.Contains(text.Replace(" ", ""), PdfText(pdf));

    /// <summary>
    /// Fixed bytes used as the content of every image upload and profile photo in these tests.
    /// </summary>
    private static readonly byte[] Png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R'];

    /// <summary>A tiny JPEG: SOI, an APP1 Exif segment whose Exif IFD holds DateTimeOriginal, EOI.</summary>
    private static byte[] JpegTaken(string exifTime)
    {
        // IFD offsets written below count from the start of this list, that is from the TIFF
        // header and not from the start of the file.
        var tiff = new List<byte> { (byte)'I', (byte)'I', 0x2A, 0, 8, 0, 0, 0 };   // little endian, IFD0 at 8
        // Writes two bytes, low byte first.
        void U16(int v) { tiff.Add((byte)v); tiff.Add((byte)(v >> 8)); }
        // Writes the low 16 bits, then the high 16 bits.
        void U32(int v) { U16(v & 0xFFFF); U16(v >> 16); }
        // One entry of type 4 (LONG) with count 1; its value 26 is where the Exif IFD starts: 8
        // (header) + 2 (entry count) + 12 (entry) + 4 (next-IFD offset 0) = 26.
        U16(1); U16(0x8769); U16(4); U32(1); U32(26); U32(0);                      // IFD0: pointer to the Exif IFD
        // Type 2 (ASCII) with count 20, which is the 19 characters "YYYY:MM:DD HH:MM:SS" plus the
        // NUL; the offset 44 = 26 + 2 + 12 + 4 points just past this IFD, where the string is
        // appended next.
        U16(1); U16(0x9003); U16(2); U32(20); U32(44); U32(0);                     // Exif IFD: DateTimeOriginal
        // The string has to be 19 characters long for the count 20 above to be right.
        tiff.AddRange(Encoding.ASCII.GetBytes(exifTime + "\0"));
        // The "Exif" identifier and two zero bytes come before the TIFF block inside the APP1
        // segment.
        var app1 = Encoding.ASCII.GetBytes("Exif\0\0").Concat(tiff).ToArray();
        // The segment length counts its own two bytes and the payload, but not the marker.
        var len = app1.Length + 2;
        // The length is written high byte first.
        return [0xFF, 0xD8, 0xFF, 0xE1, (byte)(len >> 8), (byte)len, .. app1, 0xFF, 0xD9];
    }

    /// <summary>
    /// The admin operation lists all uploads, whoever made them and whatever their approval.
    /// </summary>
    private static async Task<JsonArray> Uploads(TestSite site) => (JsonArray)(await site.Op("upload.list"))["data"]!;

    /// <summary>
    /// Posts the upload form; event "0" ties the file to no event, and the EXIF test passes "auto"
    /// instead.
    /// </summary>
    private static Task<HostResponse> Upload(TestSite site, string session, string kind, HostFile file, string eventId = "0") =>
        site.Post("/mitglied/dateien", Form(("action", "upload"), ("kind", kind), ("event", eventId)), session, file);

    // ── sign-in, sign out ────────────────────────────────────────────────────

    [Fact]
    public async Task SignIn_PageForVisitor_WrongPasswordShowsError_SignOutEndsSession()
    {
        using var site = new TestSite();
        // A new session that has never signed in.
        var visitor = site.Host.NewSession();
        // A visitor gets the sign-in form at /mitglied itself instead of a redirect.
        var page = await site.Html("/mitglied", visitor);
        Assert.Contains("action=\"/anmelden\"", page);
        Assert.Contains("name=\"username\"", page);

        // A wrong password sends the visitor back to the returnUrl with fehler=1 added.
        var wrong = await site.Post("/anmelden", Form(("username", "x@example.org"), ("password", "falsch"), ("returnUrl", "/mitglied")), visitor);
        Assert.Equal("/mitglied?fehler=1", wrong.Header("Location"));
        Assert.Contains("Anmeldung fehlgeschlagen.", await site.Html("/mitglied?fehler=1", visitor));

        var (_, anna) = await site.Member("Anna", "Berg");
        Assert.Contains("Hallo Anna!", await site.Html("/mitglied", anna));
        // Signing out by link redirects to the site root.
        var byLink = await site.Get("/mitglied/abmelden", anna);
        Assert.Equal("/", byLink.Header("Location"));
        // The same session shows the sign-in form again, which proves the session ended.
        Assert.Contains("action=\"/anmelden\"", await site.Html("/mitglied", anna));

        // Signs in again with the address and password that Member set up.
        var again = await site.SignIn("anna.berg@example.org", "geheim123");
        // The logout handler of the sign-in page ends this second session.
        await site.Post("/anmelden?handler=Logout", Form(("returnUrl", "/mitglied")), again);
        // A signed-out request to a member page redirects to /mitglied.
        Assert.Equal("/mitglied", (await site.Get("/mitglied/profil", again)).Header("Location"));
    }

    // ── overview ─────────────────────────────────────────────────────────────

    [Fact]
    public async Task Overview_ShowsTiles_OpenDocs_NextMeetingWithMyAnswer_NextEvents_RecentPhotos()
    {
        using var site = new TestSite();
        var (_, anna) = await site.Member("Anna", "Berg");
        var (_, bert) = await site.Member("Bert", "Kahn");
        // One open confirm document makes the documents tile hot and shows "1 offen".
        await NewDoc(site, "Datenschutz 2099");
        var meeting = await NewMeeting(site, "Mitgliederversammlung", "2099-03-14T19:30");
        // ask_required makes the overview show that a reply is needed.
        await site.NewEvent("""{"title":"Sommerfest","starts":"2099-06-12T15:00","ask":true,"ask_required":true}""");
        // Another member's photo feeds the recent-uploads block; its alt text is the file name
        // without the extension.
        await Upload(site, bert, "photo", new HostFile("file", "fest.png", Png, "image/png"));
        // The member's yes to the meeting shows up as "du kommst" next to the next meeting.
        await site.Post($"/mitglied/sitzungen/{meeting}", Form(("action", "yes")), anna);

        var home = await site.Html("/mitglied", anna);

        Assert.Contains("class=\"vm-tile hot\" href=\"/mitglied/dokumente\"", home);
        Assert.Contains("1 offen", home);
        Assert.Contains("href=\"/mitglied/profil\"", home);
        Assert.Contains("Datenschutz 2099", home);
        Assert.Contains("Mitgliederversammlung", home);
        Assert.Contains("du kommst", home);
        Assert.Contains("Sommerfest", home);
        Assert.Contains("Rückmeldung erforderlich", home);
        Assert.Contains("class=\"vm-quick\"", home);
        Assert.Contains("Neu hochgeladen", home);
        Assert.Contains("alt=\"fest\"", home);
    }

    // ── documents ────────────────────────────────────────────────────────────

    [Fact]
    public async Task Documents_ListReadAcceptDeclineSign_WrongNameRefused()
    {
        using var site = new TestSite();
        var (_, anna) = await site.Member("Anna", "Berg");
        // Four documents, one per answer path: read, confirm, confirm that is then declined, and
        // sign.
        var read = await NewDoc(site, "Hausordnung", "read");
        var confirm = await NewDoc(site, "Einwilligung Fotos");
        var decline = await NewDoc(site, "Beitragserhöhung");
        var sign = await NewDoc(site, "Satzung 2099", "sign");

        Assert.Contains("Text von Hausordnung", await site.Html($"/mitglied/dokumente/{read}", anna));
        // A read document is answered with the same accept form and is listed as read.
        await site.Post($"/mitglied/dokumente/{read}", Form(("action", "accept"), ("agree", "1")), anna);
        await site.Post($"/mitglied/dokumente/{confirm}", Form(("action", "accept"), ("agree", "1")), anna);
        // Declining needs no tick, and it redirects to the list with ok=antwort.
        var declined = await site.Post($"/mitglied/dokumente/{decline}", Form(("action", "decline")), anna);
        Assert.Equal("/mitglied/dokumente?ok=antwort", declined.Header("Location"));

        // A signature that is not the member's name re-renders the form with 200 and states the
        // exact name to type.
        var wrongName = await site.Post($"/mitglied/dokumente/{sign}", Form(("action", "accept"), ("agree", "1"), ("signature", "Anna Bergmann")), anna);
        Assert.Equal(200, wrongName.Status);
        Assert.Contains("genau so ein: Anna Berg", WebUtility.HtmlDecode(wrongName.Text));
        // Extra spaces and different case still match the name.
        var signed = await site.Post($"/mitglied/dokumente/{sign}", Form(("action", "accept"), ("agree", "1"), ("signature", "  anna   BERG ")), anna);
        Assert.Equal("/mitglied/dokumente?ok=antwort", signed.Header("Location"));

        var list = await site.Html("/mitglied/dokumente", anna);
        Assert.Contains("gelesen am", list);
        Assert.Contains("bestätigt am", list);
        Assert.Contains("abgelehnt am", list);
        Assert.Contains("unterschrieben am", list);
        // No warning badge is left once every document has an answer.
        Assert.DoesNotContain("vm-badge warn", list);
        // The signature is stored as typed, with its outer spaces gone and its inner spaces and
        // case kept.
        Assert.Contains("Unterschrieben als „anna   BERG“", await site.Html($"/mitglied/dokumente/{sign}", anna));
    }

    [Fact]
    public async Task Documents_AttachmentIsServed_AndPdfCarriesTextAndMyAnswer()
    {
        using var site = new TestSite();
        var (_, anna) = await site.Member("Anna", "Berg");
        var attachment = Encoding.ASCII.GetBytes("%PDF-1.4\n% Satzung\n");
        // The admin form takes the document and its attachment in one multipart post, without a
        // member session.
        var created = await site.Post("/admin/p/verein/docs/new",
            Form(("title", "Satzung mit Anhang"), ("body", "Bitte die Satzung lesen."), ("kind", "confirm"), ("audience", "all")),
            null, new HostFile("file", "satzung.pdf", attachment, "application/pdf"));
        // The new id is the last path segment of the redirect, cut before any query string.
        var id = long.Parse(created.Header("Location")!.Split('/').Last().Split('?')[0]);
        await site.Post($"/mitglied/dokumente/{id}", Form(("action", "accept"), ("agree", "1")), anna);

        var file = await site.Get($"/mitglied/dokumente/{id}/datei", anna);
        Assert.Equal(200, file.Status);
        Assert.Equal("application/pdf", file.ContentType);
        // The attachment comes back byte for byte.
        Assert.Equal(attachment, file.Body);

        // The document PDF holds title, body and the member's answer line.
        var pdf = await site.Get($"/mitglied/dokumente/{id}/pdf", anna);
        Assert.Equal(200, pdf.Status);
        PdfHas(pdf.Body, "Satzung mit Anhang");
        PdfHas(pdf.Body, "Bitte die Satzung lesen.");
        PdfHas(pdf.Body, "Bestätigt am");
    }

    // ── events and replies ───────────────────────────────────────────────────

    [Fact]
    public async Task Events_ListAndPage_ReplyForMeAndMyChildWithNote_RefusedAfterLastDay()
    {
        using var site = new TestSite();
        var (annaId, anna) = await site.Member("Anna", "Berg");
        // The child has the member as guardian, which is why the child appears on the member's
        // event page.
        var kid = (long)(await site.Op("member.create", $$"""{"first":"Max","last":"Berg","child":true,"guardians":[{{annaId}}]}"""))["data"]!["id"]!;
        var fest = await site.NewEvent("""{"title":"Sommerfest","starts":"2099-06-12T15:00","place":"Festplatz","ask":true}""");
        // A past event that still asks for replies, for the refusal at the end.
        var old = await site.NewEvent("""{"title":"Altes Fest","starts":"2001-01-01","ask":true}""");

        var list = await site.Html("/mitglied/termine", anna);
        Assert.Contains("Sommerfest", list);
        // The counter of answered replies is gone after the replies below.
        Assert.Contains("0 von 2 beantwortet", list);
        var page = await site.Html($"/mitglied/termine/{fest}", anna);
        Assert.Contains("Festplatz", page);
        Assert.Contains("Max Berg", page);

        // Each person has an answer field a.<id> and a note field n.<id>; an empty note is
        // allowed.
        var r = await site.Post($"/mitglied/termine/{fest}",
            Form(("action", "reply"), ($"a.{annaId}", "yes"), ($"n.{annaId}", ""), ($"a.{kid}", "no"), ($"n.{kid}", "krank")), anna);
        // A stored reply redirects back to the event with ok=zusage.
        Assert.Equal($"/mitglied/termine/{fest}?ok=zusage", r.Header("Location"));
        var after = (await site.Get($"/mitglied/termine/{fest}", anna)).Text;
        Assert.Contains($"name=\"a.{annaId}\" value=\"yes\" checked", after);
        Assert.Contains($"name=\"a.{kid}\" value=\"no\" checked", after);
        Assert.Contains("value=\"krank\"", after);
        Assert.DoesNotContain("0 von 2", await site.Html("/mitglied/termine", anna));

        // After the event's last day the reply redirects without ok and nothing is stored, so the
        // page still says no reply.
        var late = await site.Post($"/mitglied/termine/{old}", Form(("action", "reply"), ($"a.{annaId}", "yes")), anna);
        Assert.Equal($"/mitglied/termine/{old}", late.Header("Location"));
        Assert.Contains("Anna Berg: <strong>keine Rückmeldung</strong>", await site.Html($"/mitglied/termine/{old}", anna));
    }

    // ── calendar ─────────────────────────────────────────────────────────────

    [Fact]
    public async Task Calendar_MonthGridAndList_WithBirthdaysTheViewerMaySee()
    {
        using var site = new TestSite();
        var (annaId, anna) = await site.Member("Anna", "Berg");
        var (vorsitzId, _) = await site.Member("Vera", "Vogt", "Vorsitz");
        var (carlId, _) = await site.Member("Carl", "Roth");
        // All three birthdays fall in the month shown below.
        await site.Op("member.update", $$"""{"id":{{annaId}},"born":"1990-06-15"}""");
        await site.Op("member.update", $$"""{"id":{{vorsitzId}},"born":"1970-06-20"}""");
        await site.Op("member.update", $$"""{"id":{{carlId}},"born":"1985-06-10"}""");
        await site.NewEvent("""{"title":"Sommerfest","starts":"2099-06-12T15:00"}""");

        // With the setting off, even the viewer's own birthday stays hidden.
        var hidden = await site.Html("/mitglied/kalender?monat=2099-06", anna);
        Assert.Contains("class=\"vm-cal-grid\"", hidden);
        Assert.Contains("Sommerfest", hidden);
        Assert.DoesNotContain("wird 109", hidden);

        await site.Set(("birthdayForAll", "1"));
        var grid = await site.Html("/mitglied/kalender?monat=2099-06", anna);
        // The shown age is the grid's year minus the birth year, here 109 and 129.
        Assert.Contains("Anna Berg wird 109", grid);
        Assert.Contains("Vera Vogt wird 129", grid);
        // The viewer's own and the board member's birthdays show, but another plain member's does
        // not.
        Assert.DoesNotContain("Carl Roth wird", grid);

        // ansicht=liste switches the month from grid to list and keeps the birthdays.
        var list = await site.Html("/mitglied/kalender?monat=2099-06&ansicht=liste", anna);
        Assert.Contains("vm-cal-list is-list", list);
        Assert.DoesNotContain("class=\"vm-cal-grid\"", list);
        Assert.Contains("Anna Berg wird 109", list);
    }

    // ── meeting ──────────────────────────────────────────────────────────────

    [Fact]
    public async Task Meeting_PageRsvp_InvitationAndMinutesPdf()
    {
        using var site = new TestSite();
        var (_, anna) = await site.Member("Anna", "Berg");
        var id = await NewMeeting(site, "Jahreshauptversammlung", "2099-03-14T19:30");

        var page = await site.Html($"/mitglied/sitzungen/{id}", anna);
        Assert.Contains("1. Begrüßung", page);
        Assert.Contains("Kommst du?", page);
        // maybe is a valid answer next to yes, and it redirects with ok=zusage.
        var rsvp = await site.Post($"/mitglied/sitzungen/{id}", Form(("action", "maybe")), anna);
        Assert.Equal($"/mitglied/sitzungen/{id}?ok=zusage", rsvp.Header("Location"));
        // The chosen answer's button carries the "on" class.
        Assert.Contains("class=\"vm-pick on\" type=\"submit\" name=\"action\" value=\"maybe\"", await site.Html($"/mitglied/sitzungen/{id}", anna));

        // The PDF without a teil parameter is the invitation with title and agenda.
        var invitation = await site.Get($"/mitglied/sitzungen/{id}/pdf", anna);
        Assert.Equal(200, invitation.Status);
        PdfHas(invitation.Body, "Jahreshauptversammlung");
        PdfHas(invitation.Body, "Begrüßung");

        // Final minutes make the minutes link appear and let teil=protokoll print them.
        await site.Op("meeting.update", $$"""{"id":{{id}},"minutes":"Beschluss: Sommerfest findet statt.","minutes_status":"final"}""");
        Assert.Contains("Protokoll als PDF", await site.Html($"/mitglied/sitzungen/{id}", anna));
        var minutes = await site.Get($"/mitglied/sitzungen/{id}/pdf?teil=protokoll", anna);
        Assert.Equal(200, minutes.Status);
        PdfHas(minutes.Body, "Beschluss: Sommerfest findet statt.");
    }

    // ── files ────────────────────────────────────────────────────────────────

    [Fact]
    public async Task Files_UploadWithApproval_BoardApproves_OthersThenSee_OwnerDeletes()
    {
        using var site = new TestSite();
        var (_, anna) = await site.Member("Anna", "Berg");
        var (_, vera) = await site.Member("Vera", "Vogt", "Vorsitz");
        var (_, carl) = await site.Member("Carl", "Roth");
        // Approval is on, so a plain member's photo waits for the board.
        await site.Set(("uploadApproval", "1"));

        // The upload redirects with ok=upload-pruefung instead of ok=upload.
        var up = await Upload(site, anna, "photo", new HostFile("file", "fest.png", Png, "image/png"));
        Assert.Equal("/mitglied/dateien?ok=upload-pruefung", up.Header("Location"));
        var id = (long)(await Uploads(site))[0]!["id"]!;
        // Another plain member gets 404 for the waiting file.
        Assert.Equal(404, (await site.Get($"/mitglied/dateien/{id}", carl)).Status);
        // The board member sees the waiting count.
        Assert.Contains("Warten auf Freigabe (1)", await site.Html("/mitglied/dateien", vera));

        // The board approves through the same form with action approve and the upload id.
        var approve = await site.Post("/mitglied/dateien", Form(("action", "approve"), ("id", id.ToString())), vera);
        Assert.Equal("/mitglied/dateien?ok=freigegeben", approve.Header("Location"));
        var served = await site.Get($"/mitglied/dateien/{id}", carl);
        Assert.Equal(200, served.Status);
        Assert.Equal("image/png", served.ContentType);
        // After approval the file is served with its stored type and its exact bytes.
        Assert.Equal(Png, served.Body);

        var material = await Upload(site, vera, "material", new HostFile("file", "protokoll.pdf", Encoding.ASCII.GetBytes("%PDF-1.4\n"), "application/pdf"));
        // The board member's material upload redirects with plain ok=upload, not with the review
        // message.
        Assert.Equal("/mitglied/dateien?ok=upload", material.Header("Location"));
        Assert.Contains("protokoll", await site.Html("/mitglied/dateien?art=material", carl));

        // The owner deletes the file, and after that even the owner gets 404.
        var delete = await site.Post("/mitglied/dateien", Form(("action", "delete"), ("id", id.ToString())), anna);
        Assert.Equal("/mitglied/dateien?ok=geloescht", delete.Header("Location"));
        Assert.Equal(404, (await site.Get($"/mitglied/dateien/{id}", anna)).Status);
    }

    [Fact]
    public async Task UploadPage_ForAnEvent_ShowsItAndItsPhotos()
    {
        using var site = new TestSite();
        var (_, anna) = await site.Member("Anna", "Berg");
        // The event lies two days back from today, so the test keeps working whatever day it runs.
        var ev = await site.NewEvent($"{{\"title\":\"Maibaumfest\",\"starts\":\"{DateTime.Today.AddDays(-2):yyyy-MM-dd}\"}}");
        await Upload(site, anna, "photo", new HostFile("file", "baum.png", Png, "image/png"), ev.ToString());

        // termin= selects the event whose upload page is shown.
        var page = await site.Html($"/mitglied/hochladen?termin={ev}", anna);

        Assert.Contains("Maibaumfest", page);
        // The event id is preset in a hidden field of the form.
        Assert.Contains($"name=\"event\" value=\"{ev}\"", page);
        Assert.Contains("alt=\"baum\"", page);
        Assert.Contains("action=\"/mitglied/dateien\"", page);
    }

    [Fact]
    public async Task Upload_JpegWithExif_TakesItsTimeFromTheFile_AndFindsTheEventOfThatDay()
    {
        using var site = new TestSite();
        var (_, anna) = await site.Member("Anna", "Berg");
        var ev = await site.NewEvent("""{"title":"Sommerfest 2023","starts":"2023-07-14T15:00"}""");

        // event "auto" lets the upload look up the event by the time in the file.
        var r = await Upload(site, anna, "photo", new HostFile("file", "bild.jpg", JpegTaken("2023:07:14 18:30:00"), "image/jpeg"), "auto");

        Assert.Equal("/mitglied/dateien?ok=upload", r.Header("Location"));
        var u = (await Uploads(site))[0]!;
        // The EXIF time is stored in ISO form to the minute.
        Assert.Equal("2023-07-14T18:30", (string)u["taken"]!);
        // The event on the same day as the photo is attached.
        Assert.Equal(ev, (long)u["event_id"]!);
    }

    // ── directory and photos ─────────────────────────────────────────────────

    [Fact]
    public async Task Directory_BoardFirstInConfiguredOrder_BoardOnlyFieldsHiddenFromOthers()
    {
        using var site = new TestSite();
        // In roles, "|1" marks the board roles and the order of the lines is the rank; in fields,
        // the line with "|1" is shown to all members, the line without it only to the board.
        await site.Set(("roles", "Kasse|1\nVorsitz|1\nSchrift|1\nMitglied"), ("fields", "Ausweis\nSpitzname|1"));
        await site.Member("Sara", "Sand", "Schrift");
        var (_, vera) = await site.Member("Vera", "Vogt", "Schrift, Vorsitz");
        // The role is typed in lower case and still ranks as Kasse.
        var (kasseId, _) = await site.Member("Karl", "Kern", "kasse");
        var (miaId, mia) = await site.Member("Mia", "Moll");
        await site.Op("member.create", $$"""{"first":"Tom","last":"Moll","child":true,"guardians":[{{miaId}}]}""");
        await site.Op("member.update", new JsonObject { ["id"] = kasseId, ["fields"] = new JsonObject { ["Ausweis"] = "A-77", ["Spitzname"] = "Kalle" } }.ToJsonString());

        var forMember = await site.Html("/mitglied/mitglieder", mia);
        // Position of a name rendered as a bold entry, or -1 when it is not listed.
        int At(string name) => forMember.IndexOf(name + "</strong>", StringComparison.Ordinal);
        // Kasse ranks first, the member with Schrift and Vorsitz ranks by Vorsitz second, and
        // Schrift comes third.
        Assert.True(At("Karl Kern") >= 0 && At("Karl Kern") < At("Vera Vogt") && At("Vera Vogt") < At("Sara Sand"), "order Karl, Vera, Sara");
        Assert.Contains("Spitzname Kalle", forMember);
        Assert.DoesNotContain("A-77", forMember);
        // A plain member's directory leaves out plain members, the viewer included.
        Assert.Equal(-1, At("Mia Moll"));

        var forBoard = await site.Html("/mitglied/mitglieder", vera);
        Assert.Contains("Ausweis A-77", forBoard);
        Assert.Contains("Mia Moll</strong>", forBoard);
        // The board sees plain members and children marked with their guardian.
        Assert.Contains("gehört zu Mia Moll", forBoard);
        // The child is not in the plain member's view.
        Assert.DoesNotContain("Tom Moll", forMember);
    }

    [Fact]
    public async Task MemberPhoto_ServedToBoardAndForBoardHolders_HiddenOtherwise()
    {
        using var site = new TestSite();
        var (veraId, vera) = await site.Member("Vera", "Vogt", "Vorsitz");
        var (miaId, mia) = await site.Member("Mia", "Moll");
        var (_, carl) = await site.Member("Carl", "Roth");
        await site.Post("/mitglied/profil", Form(("action", "photo")), vera, new HostFile("photo", "ich.png", Png, "image/png"));
        await site.Post("/mitglied/profil", Form(("action", "photo")), mia, new HostFile("photo", "ich.png", Png, "image/png"));

        // A plain member may see a board member's photo.
        var boardPhoto = await site.Get($"/mitglied/foto/{veraId}", carl);
        Assert.Equal(200, boardPhoto.Status);
        Assert.Equal("image/png", boardPhoto.ContentType);
        // Another plain member's photo is 404 while the directory is closed.
        Assert.Equal(404, (await site.Get($"/mitglied/foto/{miaId}", carl)).Status);
        Assert.Equal(200, (await site.Get($"/mitglied/foto/{miaId}", vera)).Status);
        // The board and the owner see the plain member's photo.
        Assert.Equal(200, (await site.Get($"/mitglied/foto/{miaId}", mia)).Status);

        // Opening the directory for all members also opens the photos.
        await site.Set(("directoryForAll", "1"));
        Assert.Equal(200, (await site.Get($"/mitglied/foto/{miaId}", carl)).Status);
    }

    // ── profile ──────────────────────────────────────────────────────────────

    [Fact]
    public async Task Profile_DetailsPhotoCalendarTokenAndPassword()
    {
        using var site = new TestSite();
        var (annaId, anna) = await site.Member("Anna", "Berg");
        // A non-public event, so finding it in the feed shows that the personal feed carries
        // member-only events.
        await site.NewEvent("""{"title":"Sommerfest","starts":"2099-06-12T15:00","public":false}""");

        var details = await site.Post("/mitglied/profil", Form(("action", "profile"), ("phone", "0171 2345"), ("street", "Hauptstr. 1"), ("zip", "12345"), ("city", "Musterstadt")), anna);
        Assert.Equal("/mitglied/profil?ok=profil", details.Header("Location"));
        Assert.Contains("value=\"Musterstadt\"", await site.Html("/mitglied/profil", anna));

        var photo = await site.Post("/mitglied/profil", Form(("action", "photo")), anna, new HostFile("photo", "ich.png", Png, "image/png"));
        Assert.Equal("/mitglied/profil?ok=foto", photo.Header("Location"));
        // The photo src carries a v query value after the member id.
        Assert.Contains($"src=\"/mitglied/foto/{annaId}?v=", await site.Html("/mitglied/profil", anna));
        await site.Post("/mitglied/profil", Form(("action", "nophoto")), anna);
        Assert.DoesNotContain("vm-avatar has-photo", await site.Html("/mitglied/profil", anna));
        // After removing the photo the address answers 404 even for the owner.
        Assert.Equal(404, (await site.Get($"/mitglied/foto/{annaId}", anna)).Status);

        // action=calendar creates the personal feed address shown in the profile.
        Assert.Equal("/mitglied/profil?ok=kalender", (await site.Post("/mitglied/profil", Form(("action", "calendar")), anna)).Header("Location"));
        var profile = await site.Html("/mitglied/profil", anna);
        var start = profile.IndexOf("/verein/kalender/", StringComparison.Ordinal);
        // The slice runs from the feed path to the end of ".ics"; +4 is the length of ".ics".
        var feed = profile[start..(profile.IndexOf(".ics", start, StringComparison.Ordinal) + 4)];
        // A fresh session that has not signed in gets the feed, so the address alone grants
        // access.
        var ics = await site.Get(feed, site.Host.NewSession());
        Assert.Equal(200, ics.Status);
        Assert.Contains("Sommerfest", ics.Text);

        // A wrong current password re-renders the profile with the error.
        var wrong = await site.Post("/mitglied/profil", Form(("action", "password"), ("current", "falsch123"), ("new", "neuesPasswort"), ("repeat", "neuesPasswort")), anna);
        Assert.Contains("Das bisherige Passwort stimmt nicht.", WebUtility.HtmlDecode(wrong.Text));
        var changed = await site.Post("/mitglied/profil", Form(("action", "password"), ("current", "geheim123"), ("new", "neuesPasswort"), ("repeat", "neuesPasswort")), anna);
        Assert.Equal("/mitglied/profil?ok=passwort", changed.Header("Location"));
        // Signing in with the new password is the last step.
        await site.SignIn("anna.berg@example.org", "neuesPasswort");
    }

    // ── board page ───────────────────────────────────────────────────────────

    [Fact]
    public async Task BoardPage_ShowsWhoAnswered_NotFoundForOthers()
    {
        using var site = new TestSite();
        var (_, vera) = await site.Member("Vera", "Vogt", "Vorsitz");
        var (_, mia) = await site.Member("Mia", "Moll");
        var doc = await NewDoc(site, "Einwilligung Fotos");
        await site.Post($"/mitglied/dokumente/{doc}", Form(("action", "accept"), ("agree", "1")), mia);

        var page = await site.Html("/mitglied/vorstand", vera);

        Assert.Contains("Einwilligung Fotos", page);
        // Of the two members in the audience, one has answered.
        Assert.Contains("1 von 2", page);
        // A plain member gets 404, not a redirect.
        Assert.Equal(404, (await site.Get("/mitglied/vorstand", mia)).Status);
    }

    // ── header menu ──────────────────────────────────────────────────────────

    [Fact]
    public async Task HeaderMenu_MembersBranchWithOpenDocumentsBadge_NothingForVisitors()
    {
        using var site = new TestSite();
        var (_, mia) = await site.Member("Mia", "Moll");
        await NewDoc(site, "Einwilligung Fotos");
        await NewDoc(site, "Hausordnung", "read");
        // A board-only document does not count for a plain member.
        await NewDoc(site, "Nur Vorstand", audience: "board");

        var menu = JsonNode.Parse((await site.Get("/api/menu/header", mia)).Text)!.AsArray();

        var branch = Assert.Single(menu)!;
        Assert.Equal("/mitglied", (string)branch["url"]!);
        // Badge 2 is the confirm and read documents; the board document is left out.
        Assert.Equal("2", (string)branch["badge"]!);
        var docs = branch["children"]!.AsArray().Single(c => (string)c!["url"]! == "/mitglied/dokumente")!;
        Assert.Equal("2", (string)docs["badge"]!);
        // No board link in a plain member's menu.
        Assert.DoesNotContain(branch["children"]!.AsArray(), c => (string)c!["url"]! == "/mitglied/vorstand");
        // A visitor gets an empty menu.
        Assert.Empty(JsonNode.Parse((await site.Get("/api/menu/header", site.Host.NewSession())).Text)!.AsArray());
    }

    // ── page roles, slot block, no access ────────────────────────────────────

    [Fact]
    public async Task PageRoles_AreaAndSignIn_RenderThroughSlotBlocks()
    {
        using var site = new TestSite();

        // Both role pages render without a session.
        var area = await site.Html("/pages/area");
        var signin = await site.Html("/pages/signin");

        Assert.Contains("class=\"vm-head\"", area);
        Assert.Contains("Kommende Termine", area);
        Assert.Contains("action=\"/anmelden\"", signin);
        Assert.Contains("Mitgliederbereich", signin);
        // The sign-in page has no member header.
        Assert.DoesNotContain("class=\"vm-head\"", signin);
    }

    [Fact]
    public async Task NoActivePersonRecord_GetsNoAccessPage()
    {
        using var site = new TestSite();
        var (id, anna) = await site.Member("Anna", "Berg");
        // The account still exists, but its member record is made inactive.
        await site.Op("member.update", $$"""{"id":{{id}},"active":false}""");

        var home = await site.Html("/mitglied", anna);
        var docs = await site.Html("/mitglied/dokumente", anna);

        // Every member page shows the no-access page instead of its content.
        Assert.Contains("Kein Zugang", home);
        Assert.Contains("Kein Zugang", docs);
        // The no-access page offers the logout handler.
        Assert.Contains("handler=Logout", home);
        Assert.Empty(JsonNode.Parse((await site.Get("/api/menu/header", anna)).Text)!.AsArray());
    }

    // ── rules and refusals ───────────────────────────────────────────────────

    [Fact]
    public async Task Documents_OutsideAudienceOrArchived_AreNotFound_ButBoardMayPrintThem()
    {
        using var site = new TestSite();
        var (_, mia) = await site.Member("Mia", "Moll");
        var (_, vera) = await site.Member("Vera", "Vogt", "Vorsitz");
        var boardOnly = await NewDoc(site, "Kassenprüfung", audience: "board");
        var archived = await NewDoc(site, "Alte Regeln");
        // The archive flag is set by update after the document is created.
        await site.Op("doc.update", $$"""{"id":{{archived}},"archived":true}""");

        Assert.Equal(404, (await site.Get($"/mitglied/dokumente/{boardOnly}", mia)).Status);
        Assert.Equal(404, (await site.Get($"/mitglied/dokumente/{boardOnly}/pdf", mia)).Status);
        // For a plain member the page, the PDF and an answer post all answer 404.
        Assert.Equal(404, (await site.Post($"/mitglied/dokumente/{boardOnly}", Form(("action", "accept"), ("agree", "1")), mia)).Status);
        Assert.Equal(404, (await site.Get($"/mitglied/dokumente/{archived}", mia)).Status);
        Assert.DoesNotContain("Kassenprüfung", await site.Html("/mitglied/dokumente", mia));
        // The board may still print the archived document.
        Assert.Equal(200, (await site.Get($"/mitglied/dokumente/{archived}/pdf", vera)).Status);
    }

    [Fact]
    public async Task Documents_AcceptWithoutTick_IsRefused_AndAnAnswerCannotBeChanged()
    {
        using var site = new TestSite();
        var (_, mia) = await site.Member("Mia", "Moll");
        var doc = await NewDoc(site, "Einwilligung Fotos");

        // Accepting without the agree tick re-renders with 200 and asks for the tick.
        var noTick = await site.Post($"/mitglied/dokumente/{doc}", Form(("action", "accept")), mia);
        Assert.Equal(200, noTick.Status);
        Assert.Contains("Bitte setze den Haken", WebUtility.HtmlDecode(noTick.Text));

        await site.Post($"/mitglied/dokumente/{doc}", Form(("action", "decline")), mia);
        // After a decline, a new accept is refused and the page shows the stored decline.
        var again = await site.Post($"/mitglied/dokumente/{doc}", Form(("action", "accept"), ("agree", "1")), mia);
        Assert.Equal(200, again.Status);
        Assert.Contains("Abgelehnt am", WebUtility.HtmlDecode(again.Text));
    }

    [Fact]
    public async Task Upload_ForbiddenExtension_FakeContent_OrNonImageAsPhoto_IsRefusedAndNothingStored()
    {
        using var site = new TestSite();
        var (_, anna) = await site.Member("Anna", "Berg");

        // The file is refused by its extension.
        var exe = await Upload(site, anna, "material", new HostFile("file", "tool.exe", [0x4D, 0x5A, 0x90, 0]));
        // A .jpg whose content is not an image is refused as broken.
        var fake = await Upload(site, anna, "photo", new HostFile("file", "bild.jpg", Encoding.ASCII.GetBytes("kein Bild"), "image/jpeg"));
        // A PDF is refused for the photo kind.
        var pdfAsPhoto = await Upload(site, anna, "photo", new HostFile("file", "plan.pdf", Encoding.ASCII.GetBytes("%PDF-1.4\n")));

        Assert.Contains("Diese Art von Datei geht leider nicht", WebUtility.HtmlDecode(exe.Text));
        Assert.Contains("ist beschädigt oder keine echte .jpg-Datei", WebUtility.HtmlDecode(fake.Text));
        Assert.Contains("ist kein Bild", WebUtility.HtmlDecode(pdfAsPhoto.Text));
        // None of the three refused uploads is stored.
        Assert.Empty(await Uploads(site));
    }

    [Fact]
    public async Task Files_OthersCannotDeleteOrApprove_APrivateUploadStaysWithItsOwner()
    {
        using var site = new TestSite();
        var (_, anna) = await site.Member("Anna", "Berg");
        var (_, carl) = await site.Member("Carl", "Roth");
        // The private upload is made before approval is switched on, so only the second upload
        // waits; titles come from the file names.
        await site.Post("/mitglied/dateien", Form(("action", "upload"), ("kind", "photo"), ("event", "0"), ("private", "1")), anna,
            new HostFile("file", "privat.png", Png, "image/png"));
        await site.Set(("uploadApproval", "1"));
        await Upload(site, anna, "photo", new HostFile("file", "offen.png", Png, "image/png"));
        var list = await Uploads(site);
        var priv = (long)list.Single(u => (string)u!["title"]! == "privat")!["id"]!;
        var pending = (long)list.Single(u => (string)u!["title"]! == "offen")!["id"]!;

        Assert.Equal(404, (await site.Get($"/mitglied/dateien/{priv}", carl)).Status);
        Assert.Equal(200, (await site.Get($"/mitglied/dateien/{priv}", anna)).Status);
        // A delete by a non-owner answers 200 with the page and not the success redirect.
        Assert.Equal(200, (await site.Post("/mitglied/dateien", Form(("action", "delete"), ("id", priv.ToString())), carl)).Status);
        // An approve by a non-board member is refused the same way.
        Assert.Equal(200, (await site.Post("/mitglied/dateien", Form(("action", "approve"), ("id", pending.ToString())), carl)).Status);
        Assert.Equal(2, (await Uploads(site)).Count);
        // Both uploads are still there, and the waiting one is still not approved.
        Assert.False((bool)(await Uploads(site)).Single(u => (long)u!["id"]! == pending)!["approved"]!);
    }

    [Fact]
    public async Task Meeting_OutsideAudience_IsNotFound_DraftMinutesAreNotPrinted()
    {
        using var site = new TestSite();
        var (_, mia) = await site.Member("Mia", "Moll");
        var (_, vera) = await site.Member("Vera", "Vogt", "Vorsitz");
        var boardMeeting = await NewMeeting(site, "Vorstandssitzung", "2099-02-01T19:00", "board");
        // The minutes stay in draft status.
        await site.Op("meeting.update", $$"""{"id":{{boardMeeting}},"minutes":"Entwurf","minutes_status":"draft"}""");

        Assert.Equal(404, (await site.Get($"/mitglied/sitzungen/{boardMeeting}", mia)).Status);
        Assert.Equal(404, (await site.Get($"/mitglied/sitzungen/{boardMeeting}/pdf", mia)).Status);
        Assert.Equal(200, (await site.Get($"/mitglied/sitzungen/{boardMeeting}", vera)).Status);
        // Even the board gets 404 for the PDF of draft minutes.
        Assert.Equal(404, (await site.Get($"/mitglied/sitzungen/{boardMeeting}/pdf?teil=protokoll", vera)).Status);
        // A board meeting does not show in a plain member's dates list.
        Assert.DoesNotContain("Vorstandssitzung", await site.Html("/mitglied/termine", mia));
    }

    [Fact]
    public async Task EventReply_ForSomeoneNotMine_IsIgnored()
    {
        using var site = new TestSite();
        var (annaId, anna) = await site.Member("Anna", "Berg");
        var (carlId, carl) = await site.Member("Carl", "Roth");
        var ev = await site.NewEvent("""{"title":"Sommerfest","starts":"2099-06-12T15:00","ask":true}""");

        // One post holds a reply for another member and one for the member herself.
        await site.Post($"/mitglied/termine/{ev}", Form(("action", "reply"), ($"a.{carlId}", "no"), ($"a.{annaId}", "yes")), anna);

        // The other member's answer was not stored.
        Assert.DoesNotContain("value=\"no\" checked", (await site.Get($"/mitglied/termine/{ev}", carl)).Text);
        // The member's own answer from the same post was stored.
        Assert.Contains($"name=\"a.{annaId}\" value=\"yes\" checked", (await site.Get($"/mitglied/termine/{ev}", anna)).Text);
    }

    [Fact]
    public async Task Gate_NotSignedIn_RedirectsToTheSignInPage()
    {
        using var site = new TestSite();
        var visitor = site.Host.NewSession();

        // Every one of these member pages redirects a visitor to /mitglied.
        foreach (var path in new[] { "/mitglied/dokumente", "/mitglied/kalender", "/mitglied/dateien", "/mitglied/mitglieder", "/mitglied/vorstand" })
            Assert.Equal("/mitglied", (await site.Get(path, visitor)).Header("Location"));
    }

    [Fact]
    public async Task ProfilePhoto_WrongTypeOrFakeContent_IsRefused()
    {
        using var site = new TestSite();
        var (id, anna) = await site.Member("Anna", "Berg");

        // A GIF is not an accepted photo type, so the form is shown again with 200.
        var gif = await site.Post("/mitglied/profil", Form(("action", "photo")), anna, new HostFile("photo", "ich.gif", Encoding.ASCII.GetBytes("GIF89a")));
        // A .png name with non-image content is refused with an error.
        var fake = await site.Post("/mitglied/profil", Form(("action", "photo")), anna, new HostFile("photo", "ich.png", Encoding.ASCII.GetBytes("kein Bild")));

        Assert.Equal(200, gif.Status);
        Assert.Equal(200, fake.Status);
        Assert.Contains("vm-err", fake.Text);
        // Neither refused post stored a photo.
        Assert.Equal(404, (await site.Get($"/mitglied/foto/{id}", anna)).Status);
    }

    [Fact]
    public async Task DatesList_MeetingWithOnlyADateOrAtMidnight_AndAPastMeeting_ShowTheirRows()
    {
        using var site = new TestSite();
        var (_, mia) = await site.Member("Mia", "Moll");
        // Meetings with a date only, at midnight, in the morning, and one in the past.
        await NewMeeting(site, "Mitgliederversammlung", "2099-03-14");
        await NewMeeting(site, "Silvestersitzung", "2099-12-31T00:00");
        await NewMeeting(site, "Frühsitzung", "2099-04-01T09:30");
        await NewMeeting(site, "Alte Versammlung", "2001-03-14T19:30");

        var page = await site.Html("/mitglied/termine", mia);

        Assert.Contains("Mitgliederversammlung", page);
        // The start hour is shown without a leading zero.
        Assert.Contains("<strong>9:30</strong>", page);
        // Date-only and midnight meetings do not render an empty hour like ":00".
        Assert.DoesNotContain("<strong>:00</strong>", page);
        // A meeting without an answer says so.
        Assert.Contains("noch keine Rückmeldung", page);
        // Past meetings are listed in their own section.
        Assert.Contains("Vergangene Sitzungen", page);
        Assert.Contains("Alte Versammlung", page);
        // No text starting with "verein." reaches the page.
        Assert.DoesNotContain("verein.", page);
    }

    [Fact]
    public async Task QuickReply_WithoutNoteFields_ChangesTheAnswer_KeepsTheNote()
    {
        using var site = new TestSite();
        var (annaId, anna) = await site.Member("Anna", "Berg");
        var ev = await site.NewEvent("""{"title":"Sommerfest","starts":"2099-06-12T15:00","ask":true}""");
        // The first reply stores a note.
        await site.Post($"/mitglied/termine/{ev}", Form(("action", "reply"), ($"a.{annaId}", "yes"), ($"n.{annaId}", "komme später")), anna);

        // The quick reply sends no note field; ajax=1 answers with JSON instead of a redirect.
        var quick = await site.Post($"/mitglied/termine/{ev}", Form(("action", "reply"), ("back", "home"), ($"a.{annaId}", "no"), ("ajax", "1")), anna);

        Assert.Equal("{\"ok\":true}", quick.Text);
        var page = (await site.Get($"/mitglied/termine/{ev}", anna)).Text;
        // The answer changes to no, while the note from the first reply stays.
        Assert.Contains($"name=\"a.{annaId}\" value=\"no\" checked", page);
        Assert.Contains("komme später", WebUtility.HtmlDecode(page));
    }

    [Fact]
    public async Task UploadHint_AsksForPhotosOfAJustPastEvent_ThanksAfterAnUpload_GoneWhenDeclined()
    {
        using var site = new TestSite();
        var (_, anna) = await site.Member("Anna", "Berg");
        var (bertId, bert) = await site.Member("Bert", "Kahn");
        // The event runs from three days ago to tomorrow, so it has started and has not yet ended.
        var from = DateTime.Today.AddDays(-3).ToString("yyyy-MM-dd");
        var to = DateTime.Today.AddDays(1).ToString("yyyy-MM-dd");
        var ev = await site.NewEvent($$"""{"title":"Zeltlager","starts":"{{from}}","ends":"{{to}}","ask":true}""");

        var home = await site.Html("/mitglied", anna);
        // The overview asks for photos of the event and links to its upload page.
        Assert.Contains("Hast du Bilder von „Zeltlager“ gemacht?", home);
        Assert.Contains($"/mitglied/hochladen?termin={ev}", home);

        await Upload(site, anna, "photo", new HostFile("file", "zelt.png", Png, "image/png"), ev.ToString());
        // After the upload the hint turns into a thanks.
        Assert.Contains("Danke für deine Datei von „Zeltlager“", await site.Html("/mitglied", anna));

        // Another member sees how many pictures are already there.
        Assert.Contains("1 Bild ist schon da.", await site.Html("/mitglied", bert));
        // Declining the event removes the hint for that member.
        await site.Post($"/mitglied/termine/{ev}", Form(("action", "reply"), ($"a.{bertId}", "no")), bert);
        Assert.DoesNotContain("Zeltlager“ gemacht?", await site.Html("/mitglied", bert));
    }

    [Fact]
    public async Task DraftEvent_IsNotFound_AndNotListedForMembers()
    {
        using var site = new TestSite();
        var (_, mia) = await site.Member("Mia", "Moll");
        var draft = await site.NewEvent("""{"title":"Geheimer Entwurf","starts":"2099-06-12","draft":true,"ask":true}""");

        // A draft event is 404 for members.
        Assert.Equal(404, (await site.Get($"/mitglied/termine/{draft}", mia)).Status);
        Assert.DoesNotContain("Geheimer Entwurf", await site.Html("/mitglied/termine", mia));
        // It is also left out of the dates list and the calendar.
        Assert.DoesNotContain("Geheimer Entwurf", await site.Html("/mitglied/kalender?monat=2099-06", mia));
    }

    [Fact]
    public async Task Calendar_JoiningDates_OnlyForTheBoard()
    {
        using var site = new TestSite();
        var (miaId, mia) = await site.Member("Mia", "Moll");
        var (_, vera) = await site.Member("Vera", "Vogt", "Vorsitz");
        // The member joined ten years before the month viewed below.
        await site.Op("member.update", $$"""{"id":{{miaId}},"joined":"2089-06-01"}""");

        // typ=eintritte shows joining anniversaries, here 10 years, to the board.
        Assert.Contains("Mia Moll: 10 Jahre im Verein", await site.Html("/mitglied/kalender?monat=2099-06&typ=eintritte", vera));
        // A plain member sees no anniversaries.
        Assert.DoesNotContain("Jahre im Verein", await site.Html("/mitglied/kalender?monat=2099-06&typ=eintritte", mia));
    }

    [Fact]
    public async Task TwoFactorRequiredForTheBoard_SendsOnlyTheBoardToTheSetup_UntilItIsOn()
    {
        using var site = new TestSite();
        var (_, mia) = await site.Member("Mia", "Moll");
        var (_, vera) = await site.Member("Vera", "Vogt", "Vorsitz");
        // Two-factor sign-in becomes required for board members.
        await site.Set(("twoFactor", "board"));

        // A board member is sent to the setup with pflicht=1 and the encoded returnUrl.
        Assert.Equal("/anmelden/sicherheit?pflicht=1&returnUrl=%2Fmitglied", (await site.Get("/mitglied/dokumente", vera)).Header("Location"));
        // A plain member still gets the page.
        Assert.Equal(200, (await site.Get("/mitglied/dokumente", mia)).Status);

        var on = await site.Post("/anmelden/sicherheit", new() { ["on"] = "1", ["returnUrl"] = "/mitglied" }, vera);
        // Switching two-factor on returns to the returnUrl.
        Assert.Equal("/mitglied", on.Header("Location"));
        Assert.Contains(">eingeschaltet</span>", await site.Html("/mitglied/profil", vera));
    }
}
