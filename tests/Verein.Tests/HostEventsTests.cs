/*
 * Host events through POST /api/events/{name}: host.member.erase, host.member.export, member.roles
 * and member.roles.list; the start-up hook as the host runs it on each start (templates seeded
 * once, the passive note in a member's own field taken over once); the six mail templates and a
 * mail in the outbox with its placeholders filled.
 */
using NorreRo.Plugin;

namespace Verein.Tests;

public class HostEventsTests
{
    /// <summary>The host's account id of a member (the id the host events carry).</summary>
    static async Task<long> AccountOf(TestSite site, string email) => (await site.Host.Accounts.FindByEmailAsync(email))!.Id;

    /// <summary>
    /// Anna signs a document, uploads a file, says yes to a meeting and to an event (for herself and,
    /// when given, no for a child); answers the document id.
    /// </summary>
    static async Task<long> Activity(TestSite site, long anna, string session, long child = 0)
    {
        // A sign-kind document; its id comes from the data.id field of the operation's reply.
        var doc = (long)(await site.Op("doc.create", """{"title":"Datenschutz-Einwilligung","body":"Ich stimme zu.","kind":"sign"}"""))["data"]!["id"]!;
        // The signature is the member's full name, and the 302 shows the answer was taken.
        Assert.Equal(302, (await site.Post("/mitglied/dokumente/" + doc, new() { ["agree"] = "1", ["signature"] = "Anna Muster" }, session)).Status);
        // One upload by the member, which the export test expects under uploads and the erase test
        // expects to be gone.
        await OperationsTests.Upload(site, session, 0);
        var meeting = (long)(await site.Op("meeting.create", """{"title":"Vorstandssitzung Mai","starts":"2099-05-14T19:30"}"""))["data"]!["id"]!;
        Assert.Equal(302, (await site.Post("/mitglied/sitzungen/" + meeting, new() { ["action"] = "yes" }, session)).Status);
        // ask=true makes the event take replies.
        var fest = await site.NewEvent("""{"title":"Sommerfest","starts":"2099-06-12","ask":true}""");
        // Reply fields are keyed "a." plus the person's member id; the member answers yes for
        // herself.
        var reply = new Dictionary<string, string> { ["action"] = "reply", ["a." + anna] = "yes" };
        // The default child id 0 means no child answer is sent at all.
        if (child > 0) reply["a." + child] = "no";
        Assert.Equal(302, (await site.Post("/mitglied/termine/" + fest, reply, session)).Status);
        // The document id is returned so the erase test can check that the answer count survives.
        return doc;
    }

    [Fact]
    public async Task Erase_RemovesRowsAndFiles_KeepsTheAnswerWithoutSignature()
    {
        using var site = new TestSite();
        // Member answers the new member's id and a signed-in session; the third argument is the
        // role.
        var (anna, session) = await site.Member("Anna", "Muster", "Kasse");
        var doc = await Activity(site, anna, session);
        // Host events carry the host account id, which differs from the member id used by the
        // plugin's own operations.
        var account = await AccountOf(site, "anna.muster@example.org");

        // The $$ raw string keeps single braces as JSON and fills in only the double-brace value.
        await site.Event("host.member.erase", $$"""{"id":{{account}}}""");

        // Status "alle" lists members of every status, so the empty list means the person row
        // itself is gone.
        Assert.Empty((await site.Op("member.list", """{"status":"alle"}"""))["data"]!.AsArray());
        Assert.Empty((await site.Op("upload.list"))["data"]!.AsArray());
        // The whole files folder is searched, subfolders included, so any file left after erasing
        // fails the test.
        Assert.Empty(Directory.GetFiles(Path.Combine(site.Folder, "files"), "*", SearchOption.AllDirectories));
        // The document still counts one answer after the person is erased.
        Assert.Equal(1, (int)(await site.Op("doc.read", $$"""{"id":{{doc}}}"""))["data"]!["answers_total"]!);
        // An export after erasing shows what is still linked to the account.
        var left = (await site.Event("host.member.export", $$"""{"id":{{account}}}"""))!["data"]!;
        Assert.Null(left["person"]);
        Assert.Equal("accepted", (string)left["answers"]![0]!["answer"]!);
        // The kept answer loses its signature and address, which both become empty strings.
        Assert.Equal("", (string)left["answers"]![0]!["signature"]!);
        Assert.Equal("", (string)left["answers"]![0]!["address"]!);
        Assert.Empty(left["meetingReplies"]!.AsArray());
        Assert.Empty(left["eventReplies"]!.AsArray());
        Assert.Empty(left["uploads"]!.AsArray());
    }

    [Fact]
    public async Task Export_GivesTheMembersDataWithAnswersRepliesAndUploads()
    {
        using var site = new TestSite();
        var (anna, session) = await site.Member("Anna", "Muster", "Kasse");
        // Phone and city are set so that they can be read back in the export.
        await site.Op("member.update", $$"""{"id":{{anna}},"phone":"0171 1234","city":"Musterstadt"}""");
        // A child member with the member as guardian, so the export can list a reply given for the
        // child.
        var tim = (long)(await site.Op("member.create", $$"""{"first":"Tim","last":"Muster","child":true,"guardians":[{{anna}}]}"""))["data"]!["id"]!;
        await Activity(site, anna, session, tim);

        var export = (await site.Event("host.member.export", $$"""{"id":{{await AccountOf(site, "anna.muster@example.org")}}}"""))!;

        // The export is wrapped with the plugin name; the member's data sits under data.
        Assert.Equal("verein", (string)export["plugin"]!);
        var data = export["data"]!;
        Assert.Equal("Anna", (string)data["person"]!["first"]!);
        Assert.Equal("0171 1234", (string)data["person"]!["phone"]!);
        Assert.Equal("Kasse", (string)data["person"]!["roles"]!);
        Assert.Equal("active", (string)data["person"]!["membership"]!);
        Assert.Equal("Datenschutz-Einwilligung", (string)data["answers"]![0]!["document"]!);
        Assert.Equal("Anna Muster", (string)data["answers"]![0]!["signature"]!);
        Assert.Equal("Notenblatt", (string)data["uploads"]![0]!["title"]!);
        Assert.Equal("Vorstandssitzung Mai", (string)data["meetingReplies"]![0]!["meeting"]!);
        Assert.Equal("yes", (string)data["meetingReplies"]![0]!["answer"]!);
        var replies = data["eventReplies"]!.AsArray();
        Assert.Equal(2, replies.Count);
        // The member's own reply has no "for" field; the reply given for the child names the
        // child.
        Assert.Contains(replies, r => r!["for"] is null && (string)r!["answer"]! == "yes" && (string)r!["event"]! == "Sommerfest");
        Assert.Contains(replies, r => (string?)r!["for"] == "Tim Muster" && (string)r!["answer"]! == "no");
        Assert.Equal("Tim Muster", (string)data["person"]!["children"]![0]!["name"]!);
        // An account id without a member gives a null result rather than an empty export.
        Assert.Null(await site.Event("host.member.export", """{"id":0}"""));
    }

    [Fact]
    public async Task MemberRoles_OwnRolesMitgliedAndVorstand_AndTheList()
    {
        using var site = new TestSite();
        var (anna, _) = await site.Member("Anna", "Muster", "Kasse");
        await site.Member("Bernd", "Beispiel", "Mitglied");
        var annaAccount = await AccountOf(site, "anna.muster@example.org");

        // Roles are looked up by host account id, not by member id.
        var board = await site.Event("member.roles", $$"""{"member_id":{{annaAccount}}}""");
        var member = await site.Event("member.roles", $$"""{"member_id":{{await AccountOf(site, "bernd.beispiel@example.org")}}}""");
        var list = (await site.Event("member.roles.list"))!["roles"]!.AsArray().Select(r => (string)r!).ToList();

        // A member with the board role Kasse gets her own role plus the lower-case mitglied and
        // vorstand; a member with only Mitglied gets that role alone.
        Assert.Equal("""["Kasse","mitglied","vorstand"]""", board!["roles"]!.ToJsonString());
        Assert.Equal("""["Mitglied"]""", member!["roles"]!.ToJsonString());
        // The list starts with the four configured roles in their set order; the lower-case group
        // roles are in it as well.
        Assert.Equal(["Vorsitz", "Kasse", "Schriftführung", "Mitglied"], list.Take(4));
        Assert.Contains("mitglied", list);
        Assert.Contains("vorstand", list);

        // After the member is made inactive, the roles lookup gives null instead of an empty list.
        await site.Op("member.update", $$"""{"id":{{anna}},"active":false}""");
        Assert.Null(await site.Event("member.roles", $$"""{"member_id":{{annaAccount}}}"""));
    }

    [Fact]
    public async Task StartUp_SeedsTheFiveTemplatesOnce()
    {
        using var site = new TestSite();
        var seeded = (await site.Op("template.list"))["data"]!.AsArray();
        // A new site starts with five seeded templates.
        Assert.Equal(5, seeded.Count);
        Assert.Contains(seeded, t => (string)t!["name"]! == "Tagesordnung Vorstandssitzung" && (string)t!["kind"]! == "agenda");

        await site.Op("template.delete", $$"""{"id":{{seeded[0]!["id"]}}}""");
        // Restart starts the site again over the same data, which runs the start-up hook a second
        // time.
        var again = site.Restart();

        // Four, not five: the second start does not put the deleted template back, so seeding
        // happens only once.
        Assert.Equal(4, (await again.Op("template.list"))["data"]!.AsArray().Count);
    }

    [Fact]
    public async Task StartUp_TakesOverThePassiveNoteOfAMembersField_Once()
    {
        using var site = new TestSite();
        // Sets up a custom member field named Status, in which the passive note sits.
        await site.Set(("fields", "Status"));
        // The field value carries the passive note after a comma; the second member's value has no
        // note.
        var anna = (long)(await site.Op("member.create", """{"first":"Anna","last":"Muster","fields":{"Status":"Chor, passiv"}}"""))["data"]!["id"]!;
        var bernd = (long)(await site.Op("member.create", """{"first":"Bernd","last":"Beispiel","fields":{"Status":"Chor"}}"""))["data"]!["id"]!;
        // A site from before the takeover: its marker is not there yet.
        await site.Host.Data.Table("meta").DeleteWhereAsync(DataQuery.Everything.Eq("name", "passive-from-fields"));

        // The restart runs the takeover because its marker was removed above.
        var second = site.Restart();
        var annaRead = (await second.Op("member.read", $$"""{"id":{{anna}}}"""))["data"]!;
        Assert.True((bool)annaRead["passive"]!);
        // The note and its comma are cut from the field, which leaves the value "Chor".
        Assert.Equal("""{"Status":"Chor"}""", annaRead["fields"]!.ToJsonString());
        // A field without the note leaves passive false.
        Assert.False((bool)(await second.Op("member.read", $$"""{"id":{{bernd}}}"""))["data"]!["passive"]!);

        // Three dollar signs are needed because the nested object ends in "}}", which under two
        // dollar signs would read as an interpolation close.
        await second.Op("member.update", $$$"""{"id":{{{anna}}},"passive":false,"fields":{"Status":"passiv"}}""");
        var third = site.Restart();
        // On the third start the marker from the second start blocks a second takeover, so the
        // "passiv" now in the field does not set passive again.
        Assert.False((bool)(await third.Op("member.read", $$"""{"id":{{anna}}}"""))["data"]!["passive"]!);
    }

    [Fact]
    public async Task Mails_SixTemplatesRegistered_AndTheWelcomeMailIsFilled()
    {
        using var site = new TestSite();
        await site.Set(("clubName", "TV Musterstadt"));
        string[] keys = ["verein.welcome", "verein.document", "verein.reminder", "verein.meeting", "verein.minutes", "verein.event"];
        foreach (var key in keys)
            Assert.True((await site.Host.Mail.SendAsync(key, ["probe@example.org"], new Dictionary<string, string>())).Ok, key);
        // The outbox is emptied so that the only mail left afterwards is the welcome mail.
        foreach (var f in Directory.GetFiles(Path.Combine(site.Folder, "outbox"))) File.Delete(f);

        // An admin creates a member with access and an invitation, which sends the welcome mail.
        var r = await site.Post("/admin/p/verein/members/new", new()
        {
            ["first"] = "Anna", ["last"] = "Muster", ["email"] = "anna@example.org", ["roles"] = "Mitglied",
            ["access"] = "1", ["sendInvite"] = "1",
        });
        Assert.Equal(302, r.Status);

        var mail = Assert.Single(site.Outbox());
        Assert.Contains("To: anna@example.org", mail);
        // The subject takes the club name from the clubName setting made above.
        Assert.Contains("Subject: Willkommen im Mitgliederbereich – TV Musterstadt", mail);
        Assert.Contains("Hallo Anna,", mail);
        Assert.Contains("Dein Benutzername ist deine E-Mail-Adresse: anna@example.org", mail);
        Assert.Contains("http://127.0.0.1:5080/anmelden/passwort?token=", mail);
        // No unfilled double-brace placeholder is left in the mail.
        Assert.DoesNotContain("{{", mail);
    }
}
