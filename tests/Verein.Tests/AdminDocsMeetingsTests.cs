/*
 * Admin documents, meetings and templates (/admin/p/verein/docs, meetings, templates), driven
 * through the host as an admin uses them: the document list (current and archive), composing a
 * document from a template with an attachment and its mail to the audience, the detail with the
 * answers members gave in the member area, remind (only those still open), archive, delete
 * (refused once answered), the file, CSV and PDF; the meeting list, creating a meeting from an
 * agenda template and editing it, the invitation mail, the minutes as draft and published (planned
 * becomes held, the mail goes once), the replies table with a member's RSVP, delete, the invitation
 * and minutes PDF; the template list, create, edit, delete. The mails are read from the outbox with
 * their placeholders filled. Then the refusals: a forbidden attachment, a short title, a meeting
 * without a date, a template name of one letter.
 */
using System.Text;
using System.Text.RegularExpressions;
using NorreRo.Plugin;

using static Verein.Tests.TestSite;

namespace Verein.Tests;

/// <summary>
/// Each test creates and disposes its own TestSite. Pages are read as HTML strings and checked with
/// plain substring and regex matches against the rendered markup, so a change in attribute order,
/// spacing or encoding can break these assertions even when the page still looks the same.
/// </summary>
public class AdminDocsMeetingsTests
{
    // ── helpers ──────────────────────────────────────────────────────────────

    private const string A = "/admin/p/verein/";


    /// <summary>The id at the end of a redirect to ".../{id}".</summary>
    private static long IdOf(HostResponse r)
    {
        // A missing Location header becomes an empty string. The assertion below then fails with
        // the status and target in its message instead of a null error.
        var location = r.Header("Location") ?? "";
        // Only a 302 whose target ends in a slash and digits passes. A redirect to docs/42 gives
        // 42, while a redirect back to docs/new, as a refused form gives, fails here.
        Assert.True(r.Status == 302 && Regex.IsMatch(location, @"/\d+$"), r.Status + " → " + location);
        // The last path segment is parsed. The assertion above ensures it is digits only, so a
        // non-number cannot reach long.Parse.
        return long.Parse(location.Split('/').Last());
    }

    /// <summary>The table row (tr) of a page that holds the text.</summary>
    private static string Row(string html, string text)
    {
        // The tempered token (?!</tr>). lets the match begin at a tr but never run past that row's
        // closing tag before the text is found. The lazy .*? then stops at that same closing tag,
        // so the result is the first row whose content after its opening tag holds the text.
        // Singleline lets the dot cross line breaks.
        var m = Regex.Match(html, @"<tr[^>]*>(?:(?!</tr>).)*" + Regex.Escape(text) + @".*?</tr>", RegexOptions.Singleline);
        Assert.True(m.Success, "no row with " + text);
        return m.Value;
    }

    /// <summary>The mails of one template in the outbox.</summary>
    private static string[] Mails(TestSite site, string template) =>
        site.Outbox().Where(m => m.Contains("X-Template: " + template + "\n")).ToArray();

    /// <summary>One mail to that address, with no placeholder left.</summary>
    private static string MailTo(string[] mails, string address)
    {
        // Assert.Single with a predicate fails when no mail matches and when two or more do, so
        // the address must get exactly one mail. The trailing newline keeps one address from
        // matching a longer one that starts with it.
        var mail = Assert.Single(mails, m => m.StartsWith("To: " + address + "\n"));
        // A leftover double brace means a template placeholder was not filled in.
        Assert.DoesNotContain("{{", mail);
        return mail;
    }

    /// <summary>
    /// Spaces are removed only from the expected texts, not from the extracted PDF text. Each text
    /// must therefore appear in PdfText's output without spaces, for example 2. Wahlen is searched
    /// as 2.Wahlen.
    /// </summary>
    private static void PdfHas(HostResponse r, params string[] texts)
    {
        Assert.Equal(200, r.Status);
        Assert.Equal("application/pdf", r.ContentType);
        var text = PdfText(r.Body);
        foreach (var t in texts) Assert.Contains(t.Replace(" ", ""), text);
    }

    /// <summary>The id of a template by its name, from the template list.</summary>
    private static async Task<long> TemplateId(TestSite site, string name)
    {
        // The name must follow the href's closing quote and bracket directly and end at the next
        // tag. A longer name that merely starts with the given one does not match, and the
        // captured digits are the id.
        var m = Regex.Match(await site.Html(A + "templates"), @"href=""/admin/p/verein/templates/(\d+)"">" + Regex.Escape(name) + "<");
        Assert.True(m.Success, "no template " + name);
        return long.Parse(m.Groups[1].Value);
    }

    /// <summary>
    /// The pattern needs type, name and value in exactly that order, each separated by one space.
    /// An input that has a placeholder between name and value is not found. No match gives an empty
    /// string, not an error. The name is inserted unescaped, so it must contain no regex
    /// characters.
    /// </summary>
    private static string InputValue(string html, string name) =>
        Regex.Match(html, @"<input type=""[^""]+"" name=""" + name + @""" value=""([^""]*)""").Groups[1].Value;

    /// <summary>
    /// The lazy group with Singleline takes everything up to the first closing textarea tag, across
    /// line breaks. The result is still HTML-encoded as rendered, and no match gives an empty
    /// string.
    /// </summary>
    private static string TextArea(string html, string name) =>
        Regex.Match(html, @"<textarea[^>]* name=""" + name + @""">(.*?)</textarea>", RegexOptions.Singleline).Groups[1].Value;

    /// <summary>
    /// Posts a minimal document of kind confirm and returns its id from the redirect. The audience
    /// defaults to all, which is what the answer counts of two in the tests below rely on.
    /// </summary>
    private static async Task<long> NewDoc(TestSite site, string title, string audience = "all") =>
        IdOf(await site.Post(A + "docs/new", Form(("title", title), ("body", "Text von " + title), ("kind", "confirm"), ("audience", audience))));

    /// <summary>
    /// Posts as a member, with the session that site.Member returned. It sends the accept action
    /// with the agree box set to 1, as a checked checkbox posts.
    /// </summary>
    private static Task<HostResponse> Answer(TestSite site, long doc, string session) =>
        site.Post($"/mitglied/dokumente/{doc}", Form(("action", "accept"), ("agree", "1")), session);

    /// <summary>
    /// Every meeting made here has the same kind, start, place and two-line agenda. The mail and
    /// PDF checks further down look for these values, and only the title can vary.
    /// </summary>
    private static async Task<long> NewMeeting(TestSite site, string title = "Jahreshauptversammlung") =>
        IdOf(await site.Post(A + "meetings/new", Form(("title", title), ("kind", "Jahreshauptversammlung"),
            ("starts", "2099-03-14T19:30"), ("place", "Vereinsheim"), ("agenda", "1. Begrüßung\n2. Wahlen"), ("audience", "all"))));

    // ── documents ────────────────────────────────────────────────────────────

    [Fact]
    public async Task DocList_CurrentAndArchive_ArchiveMovesADocument()
    {
        // One document is archived and the other left current, so each list must show exactly one
        // of them.
        using var site = new TestSite();
        var satzung = await NewDoc(site, "Satzung 2099");
        await NewDoc(site, "Hausordnung");

        // Archiving redirects back to the document's own page, not to the list.
        var archived = await site.Post(A + $"docs/{satzung}", Form(("action", "archive")));

        Assert.Equal(A + $"docs/{satzung}", archived.Header("Location"));
        var current = await site.Html(A + "docs");
        // The archive is the same list path with the archiv query flag set.
        var archive = await site.Html(A + "docs?archiv=1");
        Assert.Contains("Hausordnung", current);
        Assert.DoesNotContain("Satzung 2099", current);
        // The archived document must appear as a link to its detail page, not only as text.
        Assert.Contains($"href=\"{A}docs/{satzung}\">Satzung 2099</a>", archive);
        Assert.DoesNotContain("Hausordnung", archive);
    }

    [Fact]
    public async Task ComposeDoc_FromTemplate_WithAttachment_MailsItsAudience()
    {
        using var site = new TestSite();
        // The club name set here is the one the template body and the mail subject are expected to
        // contain.
        await site.Set(("clubName", "TSV Musterhausen"));
        await site.Member("Anna", "Berg");
        // The assertions below expect the board audience to reach only this second member, who is
        // created with a third argument.
        await site.Member("Bernd", "Kassner", "Kasse");
        var tpl = await TemplateId(site, "Einwilligung Fotos und Videos");
        // The blank compose page must offer a link that reopens it with the template id in the
        // vorlage query.
        Assert.Contains($"href=\"{A}docs/new?vorlage={tpl}\"", await site.Html(A + "docs/new"));

        // Title and body are read from the prefilled form and posted back unchanged. The stored
        // document therefore carries the template text with the club name already filled in.
        var form = await site.Html(A + $"docs/new?vorlage={tpl}");
        var title = InputValue(form, "title");
        var body = TextArea(form, "body");
        Assert.Equal("Einwilligung zur Veröffentlichung von Fotos und Videos", title);
        Assert.StartsWith("TSV Musterhausen möchte das Vereinsleben zeigen", body);
        // These bytes begin with the PDF header and are compared byte for byte with the download
        // at the end.
        var attachment = Encoding.ASCII.GetBytes("%PDF-1.4\n% Fotoerlaubnis\n");
        // The post goes as a form plus one file under the field name file. The third argument is
        // null and the fourth carries the upload.
        var id = IdOf(await site.Post(A + "docs/new",
            Form(("title", title), ("body", body), ("kind", "sign"), ("audience", "board"), ("due", "2099-05-31"), ("notify", "1")),
            null, new HostFile("file", "fotos.pdf", attachment, "application/pdf")));

        // MailTo already requires exactly one document mail to this address. The next line also
        // rules out document mails to anyone else.
        var mail = MailTo(Mails(site, "verein.document"), "bernd.kassner@example.org");
        Assert.Single(Mails(site, "verein.document"));
        Assert.Contains("Subject: TSV Musterhausen: " + title + " – bitte unterschreiben", mail);
        Assert.Contains("Hallo Bernd,", mail);
        // The due date, posted in ISO form, must appear in the mail as day.month.year without
        // leading zeros.
        Assert.Contains("Bitte unterschreiben bis zum 31.5.2099.", mail);
        // The mail links to the member-area page of this document, as an absolute address.
        Assert.Contains($"http://127.0.0.1:5080/mitglied/dokumente/{id}", mail);
        Assert.Contains($"href=\"{A}docs/{id}/file\">fotos.pdf</a>", await site.Html(A + $"docs/{id}"));
        var file = await site.Get(A + $"docs/{id}/file");
        Assert.Equal("application/pdf", file.ContentType);
        // Assert.Equal on two byte arrays compares them element by element, so the stored file
        // must come back unchanged.
        Assert.Equal(attachment, file.Body);
    }

    [Fact]
    public async Task DocDetail_ShowsAnswers_RemindMailsOnlyTheOpen_DeleteRefusedOnceAnswered()
    {
        using var site = new TestSite();
        // Only the first member's session is kept, because only that member answers.
        var (_, anna) = await site.Member("Anna", "Berg");
        await site.Member("Bernd", "Kassner", "Kasse");
        var id = await NewDoc(site, "Hausordnung");
        // One answer out of an audience of two gives the counts checked below.
        await Answer(site, id, anna);

        var page = await site.Html(A + $"docs/{id}");
        Assert.Contains("Antworten (1 von 2)", page);
        Assert.Contains("bestätigt", Row(page, "Anna Berg"));
        Assert.Contains("offen", Row(page, "Bernd Kassner"));
        // The document list shows the same figure, as answered over audience.
        Assert.Contains("1 / 2", Row(await site.Html(A + "docs"), "Hausordnung"));

        // Remind must mail only members who have not answered. Exactly one reminder, to the second
        // member, is expected.
        var remind = await site.Post(A + $"docs/{id}", Form(("action", "remind")));
        Assert.Equal(A + $"docs/{id}", remind.Header("Location"));
        var mail = MailTo(Mails(site, "verein.reminder"), "bernd.kassner@example.org");
        Assert.Single(Mails(site, "verein.reminder"));
        Assert.Contains("Subject: Erinnerung: Hausordnung – 127.0.0.1", mail);
        Assert.Contains("„Hausordnung“ wartet noch auf dich. Bitte bestätigen.", mail);
        Assert.Contains($"/mitglied/dokumente/{id}", mail);

        // Deleting an answered document is refused. The flash error then shows on its detail page,
        // which is still reachable.
        await site.Post(A + $"docs/{id}", Form(("action", "delete")));
        Assert.Contains("flash error\">Ein Dokument mit Antworten wird nicht gelöscht", await site.Html(A + $"docs/{id}"));
        // A new document with no answers can be deleted: the redirect goes to the list, and its
        // page then gives 404.
        var unanswered = await NewDoc(site, "Entwurf");
        Assert.Equal(A + "docs", (await site.Post(A + $"docs/{unanswered}", Form(("action", "delete")))).Header("Location"));
        Assert.Equal(404, (await site.Get(A + $"docs/{unanswered}")).Status);
    }

    [Fact]
    public async Task DocCsvAndPdf_CarryTheAudienceAndTheirAnswers()
    {
        using var site = new TestSite();
        var (_, anna) = await site.Member("Anna", "Berg");
        await site.Member("Bernd", "Kassner", "Kasse");
        var id = await NewDoc(site, "Hausordnung");
        await Answer(site, id, anna);

        var csv = await site.Get(A + $"docs/{id}/csv");
        var pdf = await site.Get(A + $"docs/{id}/pdf");
        // The nachweis flag selects the proof PDF with the answer list, which the plain PDF must
        // not contain.
        var proof = await site.Get(A + $"docs/{id}/pdf?nachweis=1");

        Assert.StartsWith("text/csv", csv.ContentType);
        // A leading byte order mark is stripped, then the text is split on CRLF. The header is
        // unquoted, while each data value is quoted and separated by semicolons.
        var lines = csv.Text.TrimStart('\uFEFF').Split("\r\n");
        Assert.Equal("Name;E-Mail;Antwort;Unterschrift;Zeitpunkt;IP-Adresse", lines[0]);
        // The time value varies per run, so only the row's start and its final IP column are
        // fixed.
        Assert.Contains(lines, l => l.StartsWith("\"Anna Berg\";\"anna.berg@example.org\";\"ja\";\"\";\"") && l.EndsWith(";\"127.0.0.1\""));
        // A member who has not answered gets the answer offen with empty signature, time and IP.
        Assert.Contains("\"Bernd Kassner\";\"bernd.kassner@example.org\";\"offen\";\"\";\"\";\"\"", lines);
        PdfHas(pdf, "Hausordnung", "Text von Hausordnung");
        // The plain PDF must lack the proof heading that the nachweis version below carries.
        Assert.DoesNotContain("Nachweis", PdfText(pdf.Body));
        PdfHas(proof, "Nachweis (1 von 2 geantwortet)", "Anna Berg", "Bernd Kassner");
    }

    // ── meetings ─────────────────────────────────────────────────────────────

    [Fact]
    public async Task Meeting_CreateFromAgendaTemplate_Edit_ShowsInList()
    {
        using var site = new TestSite();
        // The template is a built-in one present on a fresh site, found by its name in the list.
        var tpl = await TemplateId(site, "Tagesordnung Mitgliederversammlung");
        Assert.Contains($"href=\"{A}meetings/new?vorlage={tpl}\"", await site.Html(A + "meetings/new"));

        var form = await site.Html(A + $"meetings/new?vorlage={tpl}");
        var title = InputValue(form, "title");
        var agenda = TextArea(form, "agenda");
        // The prefilled title is expected to end with the current year, taken from the local
        // clock.
        Assert.Equal("Mitgliederversammlung " + DateTime.Now.Year, title);
        Assert.StartsWith("1. Begrüßung und Feststellung", agenda);
        var id = IdOf(await site.Post(A + "meetings/new", Form(("title", title), ("kind", "Mitgliederversammlung"),
            ("starts", "2099-03-14T19:30"), ("place", "Vereinsheim"), ("agenda", agenda), ("audience", "all"))));
        // The edit sends the whole form again, plus a status field that the create post leaves
        // out. Only the start and the place change.
        await site.Post(A + $"meetings/{id}", Form(("title", title), ("kind", "Mitgliederversammlung"),
            ("starts", "2099-03-21T19:00"), ("place", "Gasthaus Linde"), ("agenda", agenda), ("audience", "all"), ("status", "planned")));

        var page = await site.Html(A + $"meetings/{id}");
        Assert.Contains("value=\"Gasthaus Linde\"", page);
        Assert.Contains("value=\"2099-03-21T19:00\"", page);
        // The template agenda must survive the round trip through create and edit, down to its
        // last numbered item.
        Assert.Contains("10. Verschiedenes", TextArea(page, "agenda"));
        var row = Row(await site.Html(A + "meetings"), title);
        Assert.Contains($"href=\"{A}meetings/{id}\"", row);
        // The meeting list shows the date with two-digit day and month, unlike the document mail.
        Assert.Contains("21.03.2099", row);
        Assert.Contains("Geplant", row);
    }

    [Fact]
    public async Task Meeting_InvitationMail_RepliesTableShowsTheRsvp_Delete()
    {
        using var site = new TestSite();
        var (_, anna) = await site.Member("Anna", "Berg");
        await site.Member("Bernd", "Kassner", "Kasse");
        var id = await NewMeeting(site);

        // The invitation is sent first. The first member then replies yes in the member area with
        // their session.
        var invite = await site.Post(A + $"meetings/{id}", Form(("action", "invite")));
        await site.Post($"/mitglied/sitzungen/{id}", Form(("action", "yes")), anna);

        Assert.Equal(A + $"meetings/{id}", invite.Header("Location"));
        var mails = Mails(site, "verein.meeting");
        // One invitation mail is expected for each of the two members, since the audience is all.
        Assert.Equal(2, mails.Length);
        var mail = MailTo(mails, "anna.berg@example.org");
        Assert.Contains("Subject: Einladung: Jahreshauptversammlung am ", mail);
        Assert.Contains("Hallo Anna,", mail);
        // Date and time are matched loosely, allowing any text between and around them.
        Assert.Matches(@"Wann: .*14\.03\.2099.*19:30", mail);
        Assert.Contains("Wo: Vereinsheim", mail);
        Assert.Contains("1. Begrüßung\n2. Wahlen", mail);
        Assert.Contains($"http://127.0.0.1:5080/mitglied/sitzungen/{id}", mail);
        var page = await site.Html(A + $"meetings/{id}");
        // Once an invitation has gone out, the page offers to send it again.
        Assert.Contains("Einladung erneut senden", page);
        Assert.Contains("kommt", Row(page, "Anna Berg"));
        // The row of the member who did not reply must carry no badge at all.
        Assert.DoesNotContain("ui-badge", Row(page, "Bernd Kassner"));
        // The list counts yes and no replies: here one yes and no no.
        Assert.Contains("1 zu · 0 ab", Row(await site.Html(A + "meetings"), "Jahreshauptversammlung"));

        // Unlike an answered document, a meeting with a reply is deleted without refusal. It is
        // then gone from its page, which gives 404, and from the list.
        var deleted = await site.Post(A + $"meetings/{id}", Form(("action", "delete")));
        Assert.Equal(A + "meetings", deleted.Header("Location"));
        Assert.Equal(404, (await site.Get(A + $"meetings/{id}")).Status);
        Assert.DoesNotContain("Jahreshauptversammlung", await site.Html(A + "meetings"));
    }

    [Fact]
    public async Task Minutes_DraftThenPublish_MeetingHeld_MailOnce_BothPdfs()
    {
        using var site = new TestSite();
        await site.Member("Anna", "Berg");
        var id = await NewMeeting(site);
        // Builds the same minutes post with only the status varying. Notify is set every time, so
        // whether a mail goes out depends on the status and on whether one went before.
        Dictionary<string, string> Minutes(string status) =>
            Form(("action", "minutes"), ("minutes", "Beschluss: Sommerfest findet statt."), ("minutes_status", status), ("notify", "1"));

        // Before any minutes are saved, the box is prefilled with a heading that names the
        // meeting, using CRLF line endings.
        Assert.StartsWith("Protokoll: Jahreshauptversammlung\r\nDatum und Uhrzeit: ", TextArea(await site.Html(A + $"meetings/{id}"), "minutes"));
        // A draft sends no mail even with notify set.
        await site.Post(A + $"meetings/{id}", Minutes("draft"));
        Assert.Empty(Mails(site, "verein.minutes"));
        // The meeting list marks the minutes as a draft.
        Assert.Contains("Entwurf", Row(await site.Html(A + "meetings"), "Jahreshauptversammlung"));
        // The teil=protokoll query selects the minutes PDF, which marks a draft in its heading.
        PdfHas(await site.Get(A + $"meetings/{id}/pdf?teil=protokoll"), "Protokoll · Entwurf");
        // Final minutes are posted twice with notify both times, yet exactly one minutes mail is
        // checked for below.
        await site.Post(A + $"meetings/{id}", Minutes("final"));
        await site.Post(A + $"meetings/{id}", Minutes("final"));

        var row = Row(await site.Html(A + "meetings"), "Jahreshauptversammlung");
        // Publishing the final minutes moves the meeting from planned to held in the list.
        Assert.Contains("Stattgefunden", row);
        Assert.Contains("veröffentlicht", row);
        var mail = MailTo(Mails(site, "verein.minutes"), "anna.berg@example.org");
        Assert.Single(Mails(site, "verein.minutes"));
        Assert.Contains("Subject: Protokoll: Jahreshauptversammlung", mail);
        Assert.Matches(@"das Protokoll von „Jahreshauptversammlung“ \(.*14\.03\.2099.*\)", mail);
        Assert.Contains($"/mitglied/sitzungen/{id}", mail);
        // Without the teil query the PDF is the invitation, with title, date, place and agenda.
        PdfHas(await site.Get(A + $"meetings/{id}/pdf"), "Einladung", "Jahreshauptversammlung", "14.03.2099", "Vereinsheim", "2. Wahlen");
        var minutes = await site.Get(A + $"meetings/{id}/pdf?teil=protokoll");
        PdfHas(minutes, "Protokoll", "Beschluss: Sommerfest findet statt.");
        // Once the minutes are published, their PDF no longer says Entwurf.
        Assert.DoesNotContain("Entwurf", PdfText(minutes.Body));
    }

    // ── templates ────────────────────────────────────────────────────────────

    [Fact]
    public async Task Templates_ListCreateEditDelete()
    {
        using var site = new TestSite();
        // A fresh site already holds built-in templates, and this one must be listed.
        Assert.Contains("Tagesordnung Vorstandssitzung", await site.Html(A + "templates"));

        // Creating a template redirects to its own page, from which IdOf reads the id.
        var id = IdOf(await site.Post(A + "templates/new", Form(("name", "Hausordnung"), ("kind", "document"), ("title", "Unsere Hausordnung"), ("body", "Bitte sauber halten."))));
        // The edit post to the template's path replaces its name, title and body.
        await site.Post(A + $"templates/{id}", Form(("name", "Hallenordnung"), ("kind", "document"), ("title", "Unsere Hallenordnung"), ("body", "Bitte Hallenschuhe.")));

        var page = await site.Html(A + $"templates/{id}");
        Assert.Contains("value=\"Hallenordnung\"", page);
        Assert.Equal("Bitte Hallenschuhe.", TextArea(page, "body"));
        Assert.Contains($"href=\"{A}templates/{id}\">Hallenordnung</a>", await site.Html(A + "templates"));
        // The edited template is offered when composing a document and fills in its new title.
        Assert.Contains("Unsere Hallenordnung", await site.Html(A + $"docs/new?vorlage={id}"));
        // Delete redirects to the template list. Afterwards the template page gives 404 and the
        // list no longer names it.
        Assert.Equal(A + "templates", (await site.Post(A + $"templates/{id}", Form(("action", "delete")))).Header("Location"));
        Assert.Equal(404, (await site.Get(A + $"templates/{id}")).Status);
        Assert.DoesNotContain("Hallenordnung", await site.Html(A + "templates"));
    }

    // ── Refusals ─────────────────────────────────────────────────────────────

    [Fact]
    public async Task ComposeDoc_ForbiddenAttachmentOrShortTitle_IsRefused_NothingStored()
    {
        using var site = new TestSite();

        // A file named .exe and sent as application/octet-stream must be refused.
        var exe = await site.Post(A + "docs/new", Form(("title", "Programm"), ("body", "x"), ("audience", "all")),
            null, new HostFile("file", "setup.exe", [0x4D, 0x5A, 0x90, 0], "application/octet-stream"));
        // A refused compose redirects back to the form, and the error appears as a flash message
        // on the next GET of it.
        Assert.Equal(A + "docs/new", exe.Header("Location"));
        Assert.Contains("flash error\">Diese Art von Datei geht nicht", await site.Html(A + "docs/new"));
        // A two-letter title is one short of the minimum of three named in the message.
        var shortTitle = await site.Post(A + "docs/new", Form(("title", "ab"), ("body", "x"), ("audience", "all")));
        Assert.Equal(A + "docs/new", shortTitle.Header("Location"));
        Assert.Contains("flash error\">Bitte einen Titel mit mindestens 3 Zeichen", await site.Html(A + "docs/new"));

        // The list's empty text shows that neither refused post stored a document.
        Assert.Contains("Noch keine Dokumente.", await site.Html(A + "docs"));
        // No attachment is left under files/d either. The check passes when that folder is missing
        // or empty.
        Assert.False(Directory.Exists(Path.Combine(site.Folder, "files", "d")) && Directory.EnumerateFiles(Path.Combine(site.Folder, "files", "d")).Any());
    }

    [Fact]
    public async Task Meeting_WithoutDate_AndTemplate_WithOneLetterName_AreRefused()
    {
        using var site = new TestSite();

        // The start is posted empty. The message covers both title and date, but the title here is
        // long enough, so the missing date alone causes the refusal.
        var noDate = await site.Post(A + "meetings/new", Form(("title", "Vorstandssitzung"), ("starts", ""), ("audience", "board")));
        Assert.Equal(A + "meetings/new", noDate.Header("Location"));
        Assert.Contains("flash error\">Bitte einen Titel (mindestens 3 Zeichen) und den Termin angeben.", await site.Html(A + "meetings/new"));
        // A one-letter name is refused with the same message asked for a missing name.
        var oneLetter = await site.Post(A + "templates/new", Form(("name", "X"), ("kind", "document"), ("title", "T"), ("body", "B")));
        Assert.Equal(A + "templates/new", oneLetter.Header("Location"));
        Assert.Contains("flash error\">Bitte einen Namen eingeben.", await site.Html(A + "templates/new"));

        Assert.Contains("Noch keine Sitzungen", await site.Html(A + "meetings"));
        // Exactly five template links, as on a fresh site, must remain, so the refused template
        // was not added.
        Assert.Equal(5, Regex.Matches(await site.Html(A + "templates"), @"href=""/admin/p/verein/templates/\d+""").Count);
    }
}
