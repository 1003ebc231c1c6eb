/*
 * Operations through POST /api/ops/{name}: role.list and the groups member.*, meeting.*, doc.*,
 * template.*, upload.* and event.* — list, read, create, update, and the undo each create and
 * update hands back, run as given (remove or restore); a repeated create is skipped, a create
 * without a title or name fails. Then the rules the operations check before they write.
 */
using System.Text.Json.Nodes;
using NorreRo.Plugin;

namespace Verein.Tests;

/// <summary>
/// The tests check the operation API end to end through a TestSite, whose Op helper sends an
/// operation name with JSON arguments and returns an answer holding status, data, message and undo.
/// The CRUD tests follow one order: create, repeat the create with other letter case, try a create
/// without a title or name, list, update, run the update's undo and read again, then run the
/// create's undo twice. The later tests each trip a single rule and read back what was stored. Each
/// test builds its own TestSite in a using declaration, so the site is disposed when the test ends.
/// Upload is shared by two tests and posts the member form that stores a file.
/// </summary>
public class OperationsTests
{
    /// <summary>Runs the undo record {"name":…,"args":…} of an answer as the host would.</summary>
    static Task<JsonObject> Undo(TestSite site, JsonObject answer) =>
        site.Op((string)answer["undo"]!["name"]!, answer["undo"]!["args"]!.ToJsonString());

    /// <summary>
    /// The status values these tests expect are applied, skipped, skipped-exists and failed.
    /// </summary>
    static string Status(JsonObject answer) => (string)answer["status"]!;

    /// <summary>
    /// Used only on answers that are expected to carry a numeric data.id, such as an applied
    /// create.
    /// </summary>
    static long Id(JsonObject answer) => (long)answer["data"]!["id"]!;

    [Fact]
    public async Task RoleList_GivesRolesWithBoardFlag_AndTheVocabularies()
    {
        using var site = new TestSite();
        // Entries are split by newline, and a trailing "|1" sets the flag: "Vorsitz|1" gives board
        // true and plain "Trainer" gives false. In fields, "Hexe-Nr.|1" gives for_all true.
        await site.Set(("roles", "Vorsitz|1\nTrainer\nMitglied"), ("fields", "Hexe-Nr.|1"));

        var data = (await site.Op("role.list"))["data"]!;

        Assert.Equal("""[{"name":"Vorsitz","board":true},{"name":"Trainer","board":false},{"name":"Mitglied","board":false}]""",
            data["roles"]!.ToJsonString());
        Assert.Equal("""[{"label":"Hexe-Nr.","for_all":true}]""", data["fields"]!.ToJsonString());
        // Only membership is checked, so the audiences array may hold more entries than the
        // role:<name> ones.
        Assert.Contains("role:Trainer", data["audiences"]!.AsArray().Select(a => (string)a!));
        Assert.Equal("""["confirm","sign","read"]""", data["doc_kinds"]!.ToJsonString());
    }

    [Fact]
    public async Task Member_ListReadCreateUpdate_AndTheirUndo()
    {
        using var site = new TestSite();
        // The answer's undo record is kept and run at the end of the test to remove this member.
        var created = await site.Op("member.create", """{"first":"Anna","last":"Muster","phone":"0171 1234","born":"1990-05-17","city":"Musterstadt"}""");
        var id = Id(created);

        Assert.Equal("applied", Status(created));
        // Lower-case "anna muster" still counts as the same member, so the name match ignores
        // letter case.
        Assert.Equal("skipped-exists", Status(await site.Op("member.create", """{"first":"anna","last":"muster"}""")));
        // Without first and last name there is nothing to identify the member, so the create
        // fails.
        Assert.Equal("failed", Status(await site.Op("member.create", """{"phone":"0171 9999"}""")));
        // The lower-case search term finds the member through the city field, which was stored as
        // "Musterstadt".
        var list = (await site.Op("member.list", """{"search":"musterstadt"}"""))["data"]!.AsArray();
        Assert.Equal("Anna Muster", (string)list.Single()!["name"]!);
        // No roles were given at create, yet the member lists "Mitglied" as its first role.
        Assert.Equal("Mitglied", (string)list.Single()!["roles"]![0]!);

        // With $$ raw strings, {{id}} interpolates while single braces stay literal JSON.
        var updated = await site.Op("member.update", $$"""{"id":{{id}},"phone":"0171 5678"}""");
        Assert.Equal("0171 5678", (string)(await site.Op("member.read", $$"""{"id":{{id}}}"""))["data"]!["phone"]!);
        Assert.Equal("applied", Status(await Undo(site, updated)));
        var read = (await site.Op("member.read", $$"""{"id":{{id}}}"""))["data"]!;
        Assert.Equal("0171 1234", (string)read["phone"]!);
        // The birth date was untouched by the update and must survive its undo, so undo restores
        // only the changed fields.
        Assert.Equal("1990-05-17", (string)read["born"]!);

        Assert.Equal("member.remove", (string)created["undo"]!["name"]!);
        Assert.Equal("applied", Status(await Undo(site, created)));
        Assert.Equal("failed", Status(await site.Op("member.read", $$"""{"id":{{id}}}""")));
        // The member is already gone, so running the same undo record a second time reports
        // skipped instead of failed.
        Assert.Equal("skipped", Status(await Undo(site, created)));
    }

    [Fact]
    public async Task Meeting_ListReadCreateUpdate_AndTheirUndo()
    {
        using var site = new TestSite();
        var created = await site.Op("meeting.create", """{"title":"Vorstandssitzung März","starts":"2099-03-14T19:30","place":"Vereinsheim","agenda":"1. Begrüßung"}""");
        var id = Id(created);

        Assert.Equal("applied", Status(created));
        // The duplicate is detected by title, ignoring letter case, together with the same start.
        Assert.Equal("skipped-exists", Status(await site.Op("meeting.create", """{"title":"vorstandssitzung märz","starts":"2099-03-14T19:30"}""")));
        Assert.Equal("failed", Status(await site.Op("meeting.create", """{"starts":"2099-03-15T19:30"}""")));
        var list = (await site.Op("meeting.list", """{"upcoming":true}"""))["data"]!.AsArray();
        // No audience was given, so the meeting defaults to board; a new meeting starts as
        // planned.
        Assert.Equal("board", (string)list.Single()!["audience"]!);
        Assert.Equal("planned", (string)list.Single()!["status"]!);

        // Setting minutes_status to final moves the meeting's status to held, as the next read
        // shows.
        var updated = await site.Op("meeting.update", $$"""{"id":{{id}},"minutes":"Alles beschlossen.","minutes_status":"final"}""");
        Assert.Equal("held", (string)(await site.Op("meeting.read", $$"""{"id":{{id}}}"""))["data"]!["status"]!);
        Assert.Equal("applied", Status(await Undo(site, updated)));
        var read = (await site.Op("meeting.read", $$"""{"id":{{id}}}"""))["data"]!;
        Assert.Equal("planned", (string)read["status"]!);
        // Undo puts the minutes back to the empty string they had before the update, and the
        // agenda from the create is left as it was.
        Assert.Equal("", (string)read["minutes"]!);
        Assert.Equal("1. Begrüßung", (string)read["agenda"]!);

        Assert.Equal("applied", Status(await Undo(site, created)));
        // With the meeting removed, an unfiltered list is empty, which also shows the earlier
        // failed and skipped creates stored nothing.
        Assert.Empty((await site.Op("meeting.list"))["data"]!.AsArray());
        Assert.Equal("skipped", Status(await Undo(site, created)));
    }

    [Fact]
    public async Task Doc_ListReadCreateUpdate_AndTheirUndo()
    {
        using var site = new TestSite();
        var created = await site.Op("doc.create", """{"title":"Datenschutz-Einwilligung 2099","body":"Text …","kind":"sign","due":"2099-02-01"}""");
        var id = Id(created);

        Assert.Equal("applied", Status(created));
        // Only the title is given here, and case-insensitive title alone is enough to count as a
        // duplicate document.
        Assert.Equal("skipped-exists", Status(await site.Op("doc.create", """{"title":"datenschutz-einwilligung 2099"}""")));
        Assert.Equal("failed", Status(await site.Op("doc.create", """{"body":"Ohne Titel"}""")));
        var list = (await site.Op("doc.list"))["data"]!.AsArray();
        Assert.Equal("sign", (string)list.Single()!["kind"]!);
        // No audience was given, so the document goes to all.
        Assert.Equal("all", (string)list.Single()!["audience"]!);

        var updated = await site.Op("doc.update", $$"""{"id":{{id}},"archived":true}""");
        // The default list hides archived documents; the archived filter on the next line shows
        // the one document again.
        Assert.Empty((await site.Op("doc.list"))["data"]!.AsArray());
        Assert.Single((await site.Op("doc.list", """{"archived":true}"""))["data"]!.AsArray());
        Assert.Equal("applied", Status(await Undo(site, updated)));
        var read = (await site.Op("doc.read", $$"""{"id":{{id}}}"""))["data"]!;
        Assert.False((bool)read["archived"]!);
        // The due date from the create survives the update and its undo.
        Assert.Equal("2099-02-01", (string)read["due"]!);

        Assert.Equal("applied", Status(await Undo(site, created)));
        Assert.Equal("failed", Status(await site.Op("doc.read", $$"""{"id":{{id}}}""")));
        Assert.Equal("skipped", Status(await Undo(site, created)));
    }

    [Fact]
    public async Task Template_ListReadCreateUpdate_AndTheirUndo()
    {
        using var site = new TestSite();
        var created = await site.Op("template.create", """{"name":"Tagesordnung JHV","kind":"agenda","title":"Jahreshauptversammlung {{jahr}}","body":"1. Begrüßung"}""");
        var id = Id(created);

        Assert.Equal("applied", Status(created));
        // Name compared without case, together with the same kind, marks the duplicate.
        Assert.Equal("skipped-exists", Status(await site.Op("template.create", """{"name":"tagesordnung jhv","kind":"agenda"}""")));
        Assert.Equal("failed", Status(await site.Op("template.create", """{"kind":"agenda","body":"Ohne Namen"}""")));
        // The list may hold other agenda templates, so the test checks only that this one is among
        // them and that every entry has the requested kind.
        var agendas = (await site.Op("template.list", """{"kind":"agenda"}"""))["data"]!.AsArray();
        Assert.Contains(agendas, t => (string)t!["name"]! == "Tagesordnung JHV");
        Assert.All(agendas, t => Assert.Equal("agenda", (string)t!["kind"]!));

        var updated = await site.Op("template.update", $$"""{"id":{{id}},"body":"1. Begrüßung\n2. Wahlen"}""");
        Assert.Equal("applied", Status(await Undo(site, updated)));
        var read = (await site.Op("template.read", $$"""{"id":{{id}}}"""))["data"]!;
        Assert.Equal("1. Begrüßung", (string)read["body"]!);
        // This is an ordinary string, so {{jahr}} is a literal placeholder; undo of the body
        // change leaves the title text as created.
        Assert.Equal("Jahreshauptversammlung {{jahr}}", (string)read["title"]!);

        Assert.Equal("applied", Status(await Undo(site, created)));
        Assert.Equal("failed", Status(await site.Op("template.read", $$"""{"id":{{id}}}""")));
        Assert.Equal("skipped", Status(await Undo(site, created)));
    }

    [Fact]
    public async Task TemplateDelete_ItsUndoRecreatesTheTemplate()
    {
        using var site = new TestSite();
        var id = Id(await site.Op("template.create", """{"name":"Protokoll kurz","kind":"minutes","body":"TOP 1:"}"""));

        // Undo of a delete is a create that rebuilds the template from its stored name, kind and
        // body.
        var deleted = await site.Op("template.delete", $$"""{"id":{{id}}}""");
        var again = await Undo(site, deleted);

        Assert.Equal("applied", Status(again));
        // The restored template is read by the id in the undo's answer, not by the old id.
        var read = (await site.Op("template.read", $$"""{"id":{{Id(again)}}}"""))["data"]!;
        Assert.Equal("Protokoll kurz", (string)read["name"]!);
        Assert.Equal("minutes", (string)read["kind"]!);
        Assert.Equal("TOP 1:", (string)read["body"]!);
    }

    [Fact]
    public async Task Upload_ListUpdate_AndTheUndo()
    {
        using var site = new TestSite();
        // NewEvent and Member return the new event id and the member's (id, session) pair.
        var fest = await site.NewEvent("""{"title":"Sommerfest","starts":"2099-06-12"}""");
        var (_, session) = await site.Member("Anna", "Muster");
        await Upload(site, session, fest);

        var list = (await site.Op("upload.list", $$"""{"event_id":{{fest}}}"""))["data"]!.AsArray();
        var up = list.Single()!;
        Assert.Equal("Notenblatt", (string)up["title"]!);
        Assert.Equal("material", (string)up["kind"]!);
        Assert.Equal("Anna Muster", (string)up["from"]!);
        // A file uploaded by a member on that form is listed as both approved and shared.
        Assert.True((bool)up["approved"]! && (bool)up["shared"]!);

        // up["id"] prints as a bare number inside the JSON; event_id 0 detaches the upload from
        // any event.
        var updated = await site.Op("upload.update", $$"""{"id":{{up["id"]}},"approved":false,"shared":false,"event_id":0}""");
        Assert.Equal("applied", Status(updated));
        // The pending filter lists unapproved uploads; since this one was also detached, it would
        // not show under the event's list.
        var pending = (await site.Op("upload.list", """{"pending":true}"""))["data"]!.AsArray().Single()!;
        Assert.False((bool)pending["shared"]!);
        Assert.Equal(0, (long)pending["event_id"]!);

        // The undo restores all three changed fields at once: approved, shared and the link to the
        // event.
        Assert.Equal("applied", Status(await Undo(site, updated)));
        var back = (await site.Op("upload.list", $$"""{"event_id":{{fest}}}"""))["data"]!.AsArray().Single()!;
        Assert.True((bool)back["approved"]! && (bool)back["shared"]!);
    }

    /// <summary>A member uploads a PDF as material on /mitglied/dateien.</summary>
    internal static async Task Upload(TestSite site, string session, long eventId)
    {
        // The u8 literal yields the UTF-8 bytes of a minimal text that begins with the PDF header.
        var pdf = "%PDF-1.4\n% Notenblatt\n"u8.ToArray();
        // Form values are strings, so the event id is sent as text; an id of 0 posts the upload
        // without an event.
        var r = await site.Post("/mitglied/dateien",
            new() { ["action"] = "upload", ["kind"] = "material", ["title"] = "Notenblatt", ["event"] = eventId.ToString() },
            session, new HostFile("file", "notenblatt.pdf", pdf, "application/pdf"));
        // A successful form post answers with a 302 redirect; on failure the assertion message
        // shows status and body.
        Assert.True(r.Status == 302, r.Status + ": " + r.Text);
    }

    [Fact]
    public async Task Event_ListReadCreateUpdate_AndTheirUndo()
    {
        using var site = new TestSite();
        var created = await site.Op("event.create", """{"title":"Fasnetsumzug in Musterstadt","kind":"Umzug","starts":"2099-01-09T14:30","ends":"2099-01-09T18:00","place":"Musterstadt","meeting":"Rathaus"}""");
        var id = Id(created);

        Assert.Equal("applied", Status(created));
        // The create answer also carries the public address of the event, built from its id.
        Assert.Equal("/verein/termine/" + id, (string)created["data"]!["url"]!);
        Assert.Equal("skipped-exists", Status(await site.Op("event.create", """{"title":"fasnetsumzug in musterstadt","starts":"2099-01-09T14:30"}""")));
        Assert.Equal("failed", Status(await site.Op("event.create", """{"starts":"2099-01-10"}""")));
        // The lower-case search term finds the event; "umzug" occurs in both the title and the
        // kind.
        var list = (await site.Op("event.list", """{"search":"umzug"}"""))["data"]!.AsArray();
        Assert.Equal(id, (long)list.Single()!["id"]!);

        // Two fields change in one update, and its single undo must restore both.
        var updated = await site.Op("event.update", $$"""{"id":{{id}},"cancelled":true,"place":"Nachbarort"}""");
        Assert.True((bool)(await site.Op("event.read", $$"""{"id":{{id}}}"""))["data"]!["cancelled"]!);
        Assert.Equal("applied", Status(await Undo(site, updated)));
        var read = (await site.Op("event.read", $$"""{"id":{{id}}}"""))["data"]!;
        Assert.False((bool)read["cancelled"]!);
        Assert.Equal("Musterstadt", (string)read["place"]!);
        // Fields the update never touched, meeting point and end, are still intact after the undo.
        Assert.Equal("Rathaus", (string)read["meeting"]!);
        Assert.Equal("2099-01-09T18:00", (string)read["ends"]!);

        Assert.Equal("applied", Status(await Undo(site, created)));
        Assert.Equal("failed", Status(await site.Op("event.read", $$"""{"id":{{id}}}""")));
        Assert.Equal("skipped", Status(await Undo(site, created)));
    }

    // ── Rules and error paths the operations check before they write ─────────

    [Fact]
    public async Task EventCreate_RefusesABadDate_DropsAnEndBeforeTheStart_AndKeepsOnlySafeLinks()
    {
        using var site = new TestSite();

        // A free-text date is not parsed; the create fails and the message names the field starts.
        var bad = await site.Op("event.create", """{"title":"Sommerfest","starts":"nächsten Samstag"}""");
        // This create applies but cleans its input: the end lies before the start and is dropped,
        // the javascript: link is dropped, and draft is kept.
        var id = await site.NewEvent("""{"title":"Sommerfest","starts":"2099-06-12","ends":"2099-06-10","link":"javascript:alert(1)","draft":true}""");
        var read = (await site.Op("event.read", $$"""{"id":{{id}}}"""))["data"]!;

        Assert.Equal("failed", Status(bad));
        Assert.Contains("„starts“ ist kein Datum", (string)bad["message"]!);
        Assert.Equal("", (string)read["ends"]!);
        Assert.Equal("", (string)read["link"]!);
        Assert.True((bool)read["draft"]!);
    }

    [Fact]
    public async Task EventUpdate_NeedsANumericId_CannotClearTheStart_AndMovingTheStartClearsAnEarlierEnd()
    {
        using var site = new TestSite();
        var id = await site.NewEvent("""{"title":"Sommerfest","starts":"2099-06-12","ends":"2099-06-13"}""");

        // The id is sent as a JSON string here, and only a numeric id is accepted.
        Assert.Equal("failed", Status(await site.Op("event.update", $$"""{"id":"{{id}}","place":"Festplatz"}""")));
        // An event must keep a start, so an empty starts is refused rather than cleared.
        Assert.Equal("failed", Status(await site.Op("event.update", $$"""{"id":{{id}},"starts":""}""")));
        // With no field to change, the update does nothing and reports skipped.
        Assert.Equal("skipped", Status(await site.Op("event.update", $$"""{"id":{{id}}}""")));
        // The new start, 2099-06-20, lies after the stored end, 2099-06-13, so the end is cleared
        // as the last read shows.
        await site.Op("event.update", $$"""{"id":{{id}},"starts":"2099-06-20"}""");

        Assert.Equal("", (string)(await site.Op("event.read", $$"""{"id":{{id}}}"""))["data"]!["ends"]!);
    }

    [Fact]
    public async Task MeetingCreate_RefusesAnUnknownAudienceOrKind_AndMapsGermanAudienceWords()
    {
        using var site = new TestSite();

        // The failed answer's message names the allowed audiences, among them role:Mitglied built
        // from the default role.
        var audience = await site.Op("meeting.create", """{"title":"Vorstandssitzung","starts":"2099-03-14T19:30","audience":"Freunde"}""");
        var kind = await site.Op("meeting.create", """{"title":"Vorstandssitzung","starts":"2099-03-14T19:30","kind":"Kaffeeklatsch"}""");
        // The German word "Alle" is stored as the audience all.
        var id = Id(await site.Op("meeting.create", """{"title":"Versammlung","starts":"2099-03-14T19:30","audience":"Alle"}"""));

        Assert.Equal("failed", Status(audience));
        Assert.Contains("role:Mitglied", (string)audience["message"]!);
        Assert.Equal("failed", Status(kind));
        Assert.Equal("all", (string)(await site.Op("meeting.read", $$"""{"id":{{id}}}"""))["data"]!["audience"]!);
    }

    [Fact]
    public async Task DocAnswered_ContentLocked_RemoveSkipped_ArchiveStillAllowed()
    {
        using var site = new TestSite();
        var id = Id(await site.Op("doc.create", """{"title":"Einwilligung Fotos","body":"Ich bin einverstanden.","kind":"confirm"}"""));
        var (_, session) = await site.Member("Anna", "Muster");
        // Anna accepts the document on the member page with agree set to 1; from then on the
        // document has an answer.
        Assert.Equal(302, (await site.Post("/mitglied/dokumente/" + id, new() { ["action"] = "accept", ["agree"] = "1" }, session)).Status);

        // Once answered, the body is locked: changing it fails and removing is skipped, while
        // archiving still applies.
        var body = await site.Op("doc.update", $$"""{"id":{{id}},"body":"Neuer Text"}""");
        var removed = await site.Op("doc.remove", $$"""{"id":{{id}}}""");
        var archived = await site.Op("doc.update", $$"""{"id":{{id}},"archived":true}""");

        Assert.Equal("failed", Status(body));
        Assert.Equal("skipped", Status(removed));
        Assert.Equal("applied", Status(archived));
        var read = (await site.Op("doc.read", $$"""{"id":{{id}}}"""))["data"]!;
        Assert.Equal("Ich bin einverstanden.", (string)read["body"]!);
        Assert.Equal(1, (int)read["answers_total"]!);
    }

    [Fact]
    public async Task MemberCreate_AChildNeedsAGuardian_AndUnknownFieldsAreOnlyNoted()
    {
        using var site = new TestSite();
        // Without the "|1" suffix this field is configured but not marked for_all.
        await site.Set(("fields", "Hexe-Nr."));
        // The key "hexe-nr." is matched to the configured label without case, while "Schuhgröße"
        // is not configured and is only noted, not stored.
        var mother = Id(await site.Op("member.create", """{"first":"Anna","last":"Muster","fields":{"hexe-nr.":"12","Schuhgröße":"38"}}"""));

        // A child without guardians is refused.
        var orphan = await site.Op("member.create", """{"first":"Tim","last":"Muster","child":true}""");
        var child = await site.Op("member.create", $$"""{"first":"Tim","last":"Muster","child":true,"guardians":[{{mother}}],"email":"tim@example.org"}""");
        var read = (await site.Op("member.read", $$"""{"id":{{mother}}}"""))["data"]!;

        Assert.Equal("failed", Status(orphan));
        Assert.Equal("applied", Status(child));
        // The child is still created, and the message carries a note about its e-mail.
        Assert.Contains("Kind hat keine E-Mail", (string)child["message"]!);
        Assert.Equal("""{"Hexe-Nr.":"12"}""", read["fields"]!.ToJsonString());
        // The mother's record lists the new child by full name, linked through the guardians
        // array.
        Assert.Equal("Tim Muster", (string)read["children"]![0]!["name"]!);
    }

    [Fact]
    public async Task MemberRemove_LeavesAMemberWithAnAccount()
    {
        using var site = new TestSite();
        // Member creates a member who has an account and a session, unlike member.create.
        var (anna, _) = await site.Member("Anna", "Muster");

        var removed = await site.Op("member.remove", $$"""{"id":{{anna}}}""");

        // A member with an account is not removed; the remove reports skipped and the record stays
        // readable.
        Assert.Equal("skipped", Status(removed));
        Assert.Equal("applied", Status(await site.Op("member.read", $$"""{"id":{{anna}}}""")));
    }

    [Fact]
    public async Task UploadUpdate_RefusesAnUnknownEvent_RestoreOfAGoneEventDetaches()
    {
        using var site = new TestSite();
        var fest = await site.NewEvent("""{"title":"Sommerfest","starts":"2099-06-12"}""");
        var (_, session) = await site.Member("Anna", "Muster");
        // Event id 0 uploads the file without any event.
        await Upload(site, session, 0);
        var up = (long)(await site.Op("upload.list"))["data"]![0]!["id"]!;

        // Event 999 was never created, so pointing the upload at it fails.
        var unknown = await site.Op("upload.update", $$"""{"id":{{up}},"event_id":999}""");
        var moved = await site.Op("upload.update", $$"""{"id":{{up}},"event_id":{{fest}}}""");
        // The undo of this update records the current state, approved and attached to the event,
        // for a later restore.
        var moveBack = await site.Op("upload.update", $$"""{"id":{{up}},"approved":false}""");
        await site.Op("event.remove", $$"""{"id":{{fest}}}""");
        // The event is gone by now, so the restore brings approval back but leaves the upload
        // detached with event_id 0.
        var restored = await Undo(site, moveBack);

        Assert.Equal("failed", Status(unknown));
        Assert.Equal("applied", Status(moved));
        Assert.Equal("applied", Status(restored));
        var now = (await site.Op("upload.list"))["data"]![0]!;
        Assert.Equal(0, (long)now["event_id"]!);
        Assert.True((bool)now["approved"]!);
    }
}
