/*
 * Admin members: the member list with its tabs, role and field filters and the CSV export;
 * the member page: create and edit with roles and own fields, access with welcome mail and
 * initial password, inviting again, two-factor reset, setting a password, the photo, removing a
 * member and the account, the name check; the child page with two guardians who then see
 * the child in their profile; the settings page. Then the rules and error paths of
 * these pages: guardians by name, child and adult pages kept apart, access and invite refusals,
 * one address never linked twice, the account's address kept on edit, leaving the club, keeping
 * the account on removal, the photo type, the CSV cell guard, a too short initial password and the
 * new invite link, the child's age, the guardian preset and removing a child, the two-factor duty
 * of the board, and the order of the role chips.
 */
using System.Text.RegularExpressions;
using NorreRo.Plugin;

namespace Verein.Tests;

public class AdminMembersTests
{
    /// <summary>
    /// Base path of the adult member pages. The tests build every member URL on it: "/new" to
    /// create, "/{id}" for a page, "/{id}/photo", "/csv" and "?tab=…" for the list tabs.
    /// </summary>
    private const string M = "/admin/p/verein/members";
    /// <summary>
    /// Base path of the child pages. A saved child redirects to C + "/" + id, and the tests read
    /// the child's id from the last segment of that Location.
    /// </summary>
    private const string C = "/admin/p/verein/children";

    /// <summary>A 1×1 PNG.</summary>
    private static readonly byte[] Png = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==");

    /// <summary>
    /// Builds five people in different states: Anna with an account, roles and field values; Bernd
    /// with a role and no access; Clara passive without access; Dora former; Max, Anna's child. The
    /// test then checks which rows each tab shows, the filter keys and the CSV export.
    /// </summary>
    [Fact]
    public async Task MemberList_TabsPickTheRows_FiltersMatchTheirOptions_CsvHasEveryone()
    {
        using var site = new TestSite();
        // Each line of the "fields" setting declares one own field. The fields map to the form
        // names x_0, x_1, … in line order, so Instrument is x_0 and Spielklasse is x_1, as the
        // labels checked further down show.
        await site.Set(("fields", "Instrument|1\nSpielklasse"));
        // Member answers the person id and a session. Only the id is needed here.
        var (anna, _) = await site.Member("Anna", "Muster", "Kasse, Mitglied");
        // First name, last name and roles are sent again because a save replaces the whole form: a
        // field left out comes back empty, as the edit test shows with x_0.
        await Edit(site, anna, new() { ["first"] = "Anna", ["last"] = "Muster", ["roles"] = "Kasse, Mitglied", ["x_0"] = "Geige", ["x_1"] = "A" });
        await Create(site, new() { ["first"] = "Bernd", ["last"] = "Kassner", ["roles"] = "Mitglied", ["x_0"] = "Bratsche" });
        await Create(site, new() { ["first"] = "Clara", ["last"] = "Still", ["membership"] = "passive" });
        // Dora is created first and only then marked former through an edit with former=1.
        var dora = await Create(site, new() { ["first"] = "Dora", ["last"] = "Alt" });
        await Edit(site, dora, new() { ["first"] = "Dora", ["last"] = "Alt", ["former"] = "1" });
        // The child is created through the child page. The guardian is named by full name, and
        // Follow asserts the 302.
        await Follow(site, await site.Post(C + "/new", new() { ["first"] = "Max", ["last"] = "Muster", ["guardians"] = "Anna Muster" }));

        // With no tab, the list shows the four current people, including the child but not former
        // Dora. Names sorts ordinally, so expected lists are written in that order.
        Assert.Equal(["Anna Muster", "Bernd Kassner", "Clara Still", "Max Muster"], Names(await site.Html(M)));
        Assert.Equal(["Anna Muster", "Bernd Kassner", "Clara Still"], Names(await site.Html(M + "?tab=erwachsene")));
        // An unknown tab value gives the same rows as the default list.
        Assert.Equal(Names(await site.Html(M)), Names(await site.Html(M + "?tab=unbekannt")));
        Assert.Equal(["Max Muster"], Names(await site.Html(M + "?tab=kinder")));
        Assert.Equal(["Clara Still"], Names(await site.Html(M + "?tab=passiv")));
        // Bernd and Clara were created without access. Anna has an account and Max is a child, so
        // neither is listed here.
        Assert.Equal(["Bernd Kassner", "Clara Still"], Names(await site.Html(M + "?tab=ohne-zugang")));
        Assert.Equal(["Dora Alt"], Names(await site.Html(M + "?tab=inaktiv")));
        // Only "alle" also includes former Dora, which makes five rows.
        Assert.Equal(5, Names(await site.Html(M + "?tab=alle")).Count);

        var html = await site.Html(M + "?tab=alle");
        // The lead counts the four current people, of whom Max is the one child and Clara the one
        // passive member. Dora, the former member, is counted separately after the dot.
        Assert.Contains("<p class=\"ui-lead\">4 Mitglieder, davon 1 Kind, 1 passiv · 1 ehemalige</p>", html);
        // Maps every option value on the page, that is each filter key, to its visible label.
        var options = Regex.Matches(html, "<option value=\"([^\"]+)\">([^<]*)</option>").ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
        // Turns a row's data-filter keys into option labels. A key with no option becomes "no
        // option k", so a failing assertion shows the stray key. Rows are keyed by the lower-case
        // name taken from data-search.
        string[] Labels(string name) => [.. Rows(html)[name].Select(k => options.TryGetValue(k, out var l) ? l : "no option " + k)];
        // Role keys come before field keys, and field values are labelled as "Field: value".
        Assert.Equal(["Kasse", "Mitglied", "Instrument: Geige", "Spielklasse: A"], Labels("anna muster"));
        Assert.Equal(["Mitglied", "Instrument: Bratsche"], Labels("bernd kassner"));
        // A person without roles or field values carries no filter keys.
        Assert.Empty(Labels("dora alt"));

        var csv = await site.Get(M + "/csv");
        // TrimStart drops a leading byte-order mark if there is one. RemoveEmptyEntries keeps a
        // trailing CRLF from adding an empty line.
        var lines = csv.Text.TrimStart('\uFEFF').Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
        Assert.StartsWith("text/csv", csv.ContentType);
        // The header ends with the own fields as quoted, semicolon-separated columns, in their
        // configured order.
        Assert.EndsWith(";\"Instrument\";\"Spielklasse\"", lines[0]);
        // One header line plus five people: the export includes both former Dora and child Max.
        Assert.Equal(6, lines.Length);
        // Rows start with last name, then first name. An empty own field is still written as an
        // empty quoted cell ("").
        Assert.Contains(lines, l => l.StartsWith("\"Kassner\";\"Bernd\";") && l.EndsWith(";\"Bratsche\";\"\""));
        // A child's row carries "Kind" in the third cell and names its guardian in a cell of its
        // own.
        Assert.Contains(lines, l => l.StartsWith("\"Muster\";\"Max\";\"Kind\";") && l.Contains("\"Anna Muster\""));
        Assert.Contains(lines, l => l.StartsWith("\"Still\";\"Clara\";") && l.Contains(";\"passiv\";\"Mitglied\";"));
        Assert.Contains(lines, l => l.StartsWith("\"Alt\";\"Dora\";") && l.Contains(";\"ehemalig\";"));
    }

    [Fact]
    public async Task MemberPage_CreateAndEdit_RolesAndOwnFields()
    {
        using var site = new TestSite();
        await site.Set(("fields", "Instrument|1\nSpielklasse"));

        // Create asserts that the save succeeded and answers the new id parsed from the redirect.
        var id = await Create(site, new()
        {
            ["first"] = "Bernd", ["last"] = "Kassner", ["email"] = "bernd@example.org", ["roles"] = "Kasse, Mitglied",
            ["x_0"] = "Geige", ["x_1"] = "A", ["born"] = "1980-05-17", ["city"] = "Musterstadt",
        });
        var page = await site.Html(M + "/" + id);
        Assert.Contains("<h1>Bernd Kassner</h1>", page);
        Assert.Contains("<p class=\"ui-lead\">Kasse, Mitglied</p>", page);
        Assert.Contains("name=\"x_0\" value=\"Geige\"", page);
        Assert.Contains("name=\"x_1\" value=\"A\"", page);
        Assert.Contains("name=\"born\" value=\"1980-05-17\"", page);
        Assert.Contains("name=\"city\" value=\"Musterstadt\"", page);

        // x_0, email, born and city are left out on purpose. The checks below show that roles are
        // replaced wholesale and that the omitted own field x_0 comes back empty.
        var saved = await Edit(site, id, new() { ["first"] = "Bernd", ["last"] = "Kassner-Neu", ["roles"] = "Vorsitz", ["x_1"] = "B", ["phone"] = "0301234" });
        Assert.Contains("Gespeichert.", saved);
        Assert.Contains("<h1>Bernd Kassner-Neu</h1>", saved);
        Assert.Contains("<p class=\"ui-lead\">Vorsitz</p>", saved);
        Assert.Contains("name=\"x_0\" value=\"\"", saved);
        Assert.Contains("name=\"x_1\" value=\"B\"", saved);
        Assert.Contains("name=\"phone\" value=\"0301234\"", saved);
    }

    [Fact]
    public async Task MemberPage_Access_WelcomeMailAndInitialPassword_ThenInviteAgain()
    {
        using var site = new TestSite();
        // Giving an email alone sets up no access and sends no mail.
        var id = await Create(site, new() { ["first"] = "Bernd", ["last"] = "Kassner", ["email"] = "bernd@example.org" });
        Assert.Empty(site.Outbox());

        // The access action with initpw and sendInvite=1 creates the account with that initial
        // password and sends a welcome mail.
        var done = await Follow(site, await site.Post(M + "/" + id, new() { ["action"] = "access", ["initpw"] = "geheim123", ["sendInvite"] = "1" }));

        Assert.Contains("Zugang eingerichtet.", done);
        // Outbox answers the sent mails as text including headers. Single also proves that exactly
        // one mail was sent.
        var mail = Assert.Single(site.Outbox());
        Assert.Contains("To: bernd@example.org", mail);
        Assert.Contains("X-Template: verein.welcome", mail);
        // The initial password from the access form signs in. The member area then links to the
        // profile.
        var session = await site.SignIn("bernd@example.org", "geheim123");
        Assert.Contains("href=\"/mitglied/profil\"", await site.Html("/mitglied", session));
        // Once Bernd has an account, he leaves the "ohne-zugang" tab.
        Assert.DoesNotContain(Names(await site.Html(M + "?tab=ohne-zugang")), n => n == "Bernd Kassner");

        // The outbox accumulates, so a second invite brings the count to two.
        var again = await Follow(site, await site.Post(M + "/" + id, new() { ["action"] = "invite" }));
        Assert.Contains("Erinnerung verschickt", again);
        Assert.Equal(2, site.Outbox().Length);
    }

    [Fact]
    public async Task MemberPage_ResetTwoFactor_SwitchesItOff()
    {
        using var site = new TestSite();
        var (id, anna) = await site.Member("Anna", "Muster");
        // Anna switches two-factor on herself, in her own session. The admin page afterwards
        // reports it as on.
        await TwoFactorOn(site, anna);
        Assert.Contains(">eingeschaltet</span>", await site.Html(M + "/" + id));

        var html = await Follow(site, await site.Post(M + "/" + id, new() { ["action"] = "reset2fa" }));

        Assert.Contains("Die Zwei-Faktor-Anmeldung von Anna Muster ist ausgeschaltet", html);
        Assert.Contains(">aus</span>", html);
        Assert.DoesNotContain(">eingeschaltet</span>", html);
    }

    [Fact]
    public async Task MemberPage_SetPassword_UnderEightRefused_TheNewOneSignsIn()
    {
        using var site = new TestSite();
        var (id, _) = await site.Member("Anna", "Muster");

        // "kurz123" has seven characters, one below the minimum of eight, so it is refused.
        // "neues-Passwort" is accepted.
        var refused = await Follow(site, await site.Post(M + "/" + id, new() { ["action"] = "setpw", ["newpw"] = "kurz123" }));
        var set = await Follow(site, await site.Post(M + "/" + id, new() { ["action"] = "setpw", ["newpw"] = "neues-Passwort" }));

        Assert.Contains("<p class=\"flash error\">Das Passwort muss mindestens 8 Zeichen haben.</p>", refused);
        Assert.Contains("Passwort gesetzt", set);
        // Member gave Anna the password geheim123. After setpw only the new password works.
        await site.SignIn("anna.muster@example.org", "neues-Passwort");
        Assert.False(await SignsIn(site, "anna.muster@example.org", "geheim123"));
    }

    [Fact]
    public async Task MemberPage_Photo_ServedUntilRemoved()
    {
        using var site = new TestSite();
        var (id, _) = await site.Member("Anna", "Muster");

        // The third argument, a session in other calls, is null here. The fourth is the upload
        // under the form name "photo".
        var saved = await Follow(site, await site.Post(M + "/" + id, new() { ["action"] = "photo" }, null, new HostFile("photo", "anna.png", Png, "image/png")));
        var photo = await site.Get(M + "/" + id + "/photo");

        Assert.Contains("Profilbild gespeichert.", saved);
        // The image URL carries a v query of eight lower-case hex digits.
        Assert.Matches("<img class=\"ui-img\" src=\"/admin/p/verein/members/" + id + "/photo\\?v=[0-9a-f]{8}\"", saved);
        Assert.Equal(200, photo.Status);
        Assert.Equal("image/png", photo.ContentType);
        // The photo URL serves the uploaded bytes unchanged, with their content type.
        Assert.Equal(Png, photo.Body);

        Assert.Contains("Profilbild entfernt.", await Follow(site, await site.Post(M + "/" + id, new() { ["action"] = "nophoto" })));
        // After "nophoto", the photo URL answers 404.
        Assert.Equal(404, (await site.Get(M + "/" + id + "/photo")).Status);
    }

    [Fact]
    public async Task MemberPage_RemoveWithAccount_PersonGoneAndSignInFails()
    {
        using var site = new TestSite();
        var (id, _) = await site.Member("Anna", "Muster");

        // With deleteAccount=1, both the person and the sign-in account are removed.
        var list = await Follow(site, await site.Post(M + "/" + id, new() { ["action"] = "remove", ["deleteAccount"] = "1" }));

        Assert.Contains("Anna Muster ist entfernt.", list);
        Assert.Empty(Names(await site.Html(M + "?tab=alle")));
        Assert.Equal(404, (await site.Get(M + "/" + id)).Status);
        Assert.False(await SignsIn(site, "anna.muster@example.org", "geheim123"));
    }

    [Fact]
    public async Task MemberPage_EmptyFirstAndLastName_RefusedWithItsMessage()
    {
        using var site = new TestSite();

        // A first name of only a space counts as empty. The save is refused even though access is
        // requested.
        var r = await site.Post(M + "/new", new() { ["first"] = " ", ["last"] = "", ["email"] = "x@example.org", ["access"] = "1" });

        // A refusal redirects back to the form, and the form shows the flash message.
        Assert.Equal(M + "/new", r.Header("Location"));
        Assert.Contains("<p class=\"flash error\">Bitte einen Namen eingeben.</p>", await site.Html(M + "/new"));
        Assert.Empty(Names(await site.Html(M + "?tab=alle")));
    }

    [Fact]
    public async Task ChildPage_CreateAndEdit_WithTwoGuardians_WhoSeeTheChildInTheirProfile()
    {
        using var site = new TestSite();
        var (_, anna) = await site.Member("Anna", "Muster");
        var (_, bernd) = await site.Member("Bernd", "Kassner");

        // Guardians are given as comma-separated full names, matched regardless of case ("bernd
        // kassner").
        var r = await site.Post(C + "/new", new() { ["first"] = "Max", ["last"] = "Muster", ["born"] = "2015-04-01", ["guardians"] = "Anna Muster, bernd kassner" });
        var id = long.Parse(r.Header("Location")!.Split('/').Last());
        Assert.Contains("Max ist eingetragen.", await site.Html(r.Header("Location")!));
        // The guardian field shows the people's stored spelling, in the order they were given.
        Assert.Contains("name=\"guardians\" value=\"Anna Muster, Bernd Kassner\"", await site.Html(C + "/" + id));
        Assert.Contains("Max Muster", await site.Html("/mitglied/profil", anna));
        Assert.Contains("Max Muster", await site.Html("/mitglied/profil", bernd));

        // Saving with Anna alone removes Bernd as guardian, so the child drops out of his profile.
        var saved = await Follow(site, await site.Post(C + "/" + id, new() { ["first"] = "Maximilian", ["last"] = "Muster", ["guardians"] = "Anna Muster" }));

        Assert.Contains("Gespeichert.", saved);
        Assert.Contains("<h1>Maximilian Muster</h1>", saved);
        Assert.Contains("Maximilian Muster", await site.Html("/mitglied/profil", anna));
        Assert.DoesNotContain("Maximilian", await site.Html("/mitglied/profil", bernd));
    }

    [Fact]
    public async Task SettingsPage_ListsTheDeclaredSettings_ASavedValueTakesEffect()
    {
        using var site = new TestSite();

        var page = await site.Html("/admin/p/verein/_settings");
        Assert.Contains("Name des Vereins", page);
        Assert.Contains("name=\"clubName\"", page);
        // Without a saved value, eventsTitle shows "Kommende Termine".
        Assert.Contains("name=\"eventsTitle\" value=\"Kommende Termine\"", page);
        Assert.Contains("name=\"roles\"", page);
        Assert.Contains("name=\"fields\"", page);
        Assert.Contains("name=\"twoFactor\"", page);

        await site.Set(("clubName", "TSV Musterstadt"), ("eventsTitle", "Unsere Spiele"));

        // A fresh session is used, and the member area shows the saved club name.
        Assert.Contains("<p class=\"vm-kicker\">TSV Musterstadt</p>", await site.Html("/mitglied", site.Host.NewSession()));
        Assert.Contains("Unsere Spiele", await site.Html("/verein/termine"));
        Assert.Contains("value=\"TSV Musterstadt\"", await site.Html("/admin/p/verein/_settings"));
    }

    // ── Rules and error paths of the member pages ─────────────────────────────

    [Fact]
    public async Task ChildSave_EmptyFirstNameOrUnknownGuardian_IsRefused()
    {
        using var site = new TestSite();
        await site.Member("Anna", "Muster");

        // A child without a first name is refused even with a known guardian.
        var noName = await site.Post(C + "/new", new() { ["first"] = "", ["last"] = "Muster", ["guardians"] = "Anna Muster" });
        Assert.Contains("Bitte einen Vornamen eingeben.", await site.Html(noName.Header("Location")!));
        // "Otto Unbekannt" matches no member, so the save is refused for lack of a guardian and
        // goes back to the form.
        var stranger = await site.Post(C + "/new", new() { ["first"] = "Max", ["guardians"] = "Otto Unbekannt" });
        Assert.Equal(C + "/new", stranger.Header("Location"));
        Assert.Contains("Bitte mindestens ein Elternteil", await site.Html(C + "/new"));
        // Neither attempt created a child.
        Assert.Empty(Names(await site.Html(M + "?tab=kinder")));
    }

    [Fact]
    public async Task ChildAndAdultPages_KeptApart_ChildOnMemberPageRedirects_AdultOnChildPageNotFound()
    {
        using var site = new TestSite();
        var (anna, _) = await site.Member("Anna", "Muster");
        // The child's id is the last segment of the redirect after saving.
        var id = (await site.Post(C + "/new", new() { ["first"] = "Max", ["guardians"] = "Anna Muster" })).Header("Location")!.Split('/').Last();

        var r = await site.Get(M + "/" + id);

        // A child's id on the adult member page redirects to the child page.
        Assert.Equal(302, r.Status);
        Assert.Equal(C + "/" + id, r.Header("Location"));
        // An adult's id on the child page answers 404. The adult's own page links to the child.
        Assert.Equal(404, (await site.Get(C + "/" + anna)).Status);
        Assert.Contains("/admin/p/verein/children/" + id, await site.Html(M + "/" + anna));
    }

    [Fact]
    public async Task AccessAndInvite_Refused_WithoutARealAddressOrWithoutAnAccount()
    {
        using var site = new TestSite();
        // An address starting with "xxx_" does not count as a real one, so access is refused and
        // the flash asks for the real address.
        var parked = await Create(site, new() { ["first"] = "Otto", ["last"] = "Ohne", ["email"] = "xxx_otto@example.org" });
        var plain = await Create(site, new() { ["first"] = "Bernd", ["last"] = "Kassner", ["email"] = "bernd@example.org" });

        var access = await Follow(site, await site.Post(M + "/" + parked, new() { ["action"] = "access", ["initpw"] = "geheim123" }));
        // Bernd has an email but no account, so inviting him is refused.
        var invite = await Follow(site, await site.Post(M + "/" + plain, new() { ["action"] = "invite" }));

        Assert.Contains("<p class=\"flash error\">Bitte zuerst die echte E-Mail-Adresse eintragen", access);
        Assert.Contains("<p class=\"flash error\">Dieses Mitglied hat noch keinen Zugang", invite);
        // Neither refusal sends mail, and both people stay without access.
        Assert.Empty(site.Outbox());
        Assert.Equal(2, Names(await site.Html(M + "?tab=ohne-zugang")).Count);
    }

    [Fact]
    public async Task AnAddressThatAMemberHolds_IsNotLinkedTwice_NeitherOnCreateNorOnAccess()
    {
        using var site = new TestSite();
        var (anna, _) = await site.Member("Anna", "Muster");
        // Without access, a second person may be saved with an address a member already holds.
        var twin = await Create(site, new() { ["first"] = "Anne", ["last"] = "Zwilling", ["email"] = "anna.muster@example.org" });

        // With access requested, the same address in different case is matched to Anna. The create
        // redirects to her page instead of making a new person.
        var r = await site.Post(M + "/new", new() { ["first"] = "Anna", ["last"] = "Zweitens", ["email"] = "Anna.Muster@example.org", ["access"] = "1" });
        Assert.Equal(M + "/" + anna, r.Header("Location"));
        Assert.Contains("Zu dieser E-Mail-Adresse gibt es schon ein Mitglied.", await site.Html(M + "/" + anna));
        // Giving the twin access is refused, and the flash names the member who holds the address.
        var access = await Follow(site, await site.Post(M + "/" + twin, new() { ["action"] = "access" }));

        Assert.Matches("<p class=\"flash error\">[^<]*Anna Muster", access);
        Assert.Equal(["Anne Zwilling"], Names(await site.Html(M + "?tab=ohne-zugang")));
        // Still two people: the refused create added no one.
        Assert.Equal(2, Names(await site.Html(M + "?tab=alle")).Count);
    }

    [Fact]
    public async Task Edit_KeepsTheAccountsAddress_FormerBoxMovesToInactiveWithTheNotesFirstLine()
    {
        using var site = new TestSite();
        var (anna, _) = await site.Member("Anna", "Muster");

        // Anna has an account, so the changed email is not taken over. former=1 moves her out of
        // the current list.
        await Edit(site, anna, new() { ["first"] = "Anna", ["last"] = "Muster", ["email"] = "andere@example.org", ["former"] = "1", ["note"] = "Umzug\nnach Hamburg" });

        var html = await site.Html(M + "?tab=inaktiv");
        Assert.Equal(["Anna Muster"], Names(html));
        // The inactive tab shows the note text, and the test checks its first line "Umzug".
        Assert.Contains("Umzug", html);
        Assert.Empty(Names(await site.Html(M)));
        // The page keeps the account's address, and signing in with it still works.
        Assert.Contains("anna.muster@example.org", await site.Html(M + "/" + anna));
        await site.SignIn("anna.muster@example.org", "geheim123");
    }

    [Fact]
    public async Task Remove_WithoutDeleteAccount_KeepsTheAccount()
    {
        using var site = new TestSite();
        var (anna, _) = await site.Member("Anna", "Muster");

        // Without deleteAccount, only the person is removed.
        await Follow(site, await site.Post(M + "/" + anna, new() { ["action"] = "remove" }));

        Assert.Empty(Names(await site.Html(M + "?tab=alle")));
        // The account outlives the person, so the old password still signs in.
        Assert.True(await SignsIn(site, "anna.muster@example.org", "geheim123"));
    }

    [Fact]
    public async Task Photo_TextNamedPng_RefusedAndNoPhotoStored()
    {
        using var site = new TestSite();
        var (anna, _) = await site.Member("Anna", "Muster");

        // The file is named .png and declared image/png, but its bytes are plain text. Judged by
        // its content, it is refused.
        var html = await Follow(site, await site.Post(M + "/" + anna, new() { ["action"] = "photo" }, null,
            new HostFile("photo", "anna.png", "kein Bild"u8.ToArray(), "image/png")));

        Assert.Contains("<p class=\"flash error\">Bitte ein Foto als JPG, PNG oder WebP hochladen.</p>", html);
        Assert.Equal(404, (await site.Get(M + "/" + anna + "/photo")).Status);
    }

    [Fact]
    public async Task MemberCsv_ACellStartingWithAFormulaSign_IsDefused()
    {
        using var site = new TestSite();
        // A first name starting with "=" would read as a formula in a spreadsheet.
        await Create(site, new() { ["first"] = "=HYPERLINK(\"x\")", ["last"] = "Muster" });

        var csv = (await site.Get(M + "/csv")).Text;

        // The cell gets a leading apostrophe, and its inner quotes are doubled as CSV quoting
        // requires.
        Assert.Contains("\"Muster\";\"'=HYPERLINK(\"\"x\"\")\"", csv);
    }

    [Fact]
    public async Task CreateWithAccess_TooShortInitialPassword_NotSet_InviteAgainSendsANewLinkThatSetsOne()
    {
        using var site = new TestSite();

        // "kurz" is under eight characters. The person is still created with access, but the
        // password is not set.
        var page = (await site.Post(M + "/new", new()
            { ["first"] = "Bernd", ["last"] = "Kassner", ["email"] = "bernd@example.org", ["access"] = "1", ["initpw"] = "kurz", ["sendInvite"] = "1" })).Header("Location")!;
        var html = await site.Html(page);
        var again = await Follow(site, await site.Post(page, new() { ["action"] = "invite" }));

        Assert.Contains("Das Startpasswort war zu kurz", html);
        // No password was set, so "kurz" does not sign in.
        Assert.False(await SignsIn(site, "bernd@example.org", "kurz"));
        Assert.Contains("Einladung mit neuem Link verschickt.", again);
        var mails = site.Outbox();
        // Two mails in all: one from the create, one from the invite. The second carries a token
        // link.
        Assert.Equal(2, mails.Length);
        var link = Regex.Match(mails[1], @"/anmelden/passwort\?token=([0-9a-f]+)");
        Assert.True(link.Success, "no set-password link in the welcome mail");
        var session = site.Host.NewSession();
        // The token from the second mail sets a self-chosen password in a new session. That
        // session then reaches the member area.
        await site.Post("/anmelden/passwort", new() { ["token"] = link.Groups[1].Value, ["password"] = "selbst-gewaehlt", ["returnUrl"] = "/mitglied" }, session);
        Assert.Contains("href=\"/mitglied/profil\"", await site.Html("/mitglied", session));
    }

    [Fact]
    public async Task ChildAge_FromTheBirthDate_InTheListThePageHeadAndTheGuardiansCard()
    {
        using var site = new TestSite();
        var (anna, _) = await site.Member("Anna", "Muster");
        // Ten years and six more months back gives an age of 10 on any day the test runs; a
        // birthday a day off would not move the result.
        var born = DateTime.Today.AddYears(-10).AddMonths(-6).ToString("yyyy-MM-dd");
        var child = (await site.Post(C + "/new", new() { ["first"] = "Max", ["last"] = "Muster", ["born"] = born, ["guardians"] = "Anna Muster" })).Header("Location")!;

        // The age appears as a badge in the children tab, in the child page's lead and next to the
        // link on the guardian's page.
        Assert.Matches("<span class=\"ui-text[^\"]*\">Max Muster</span><span class=\"ui-badge[^\"]*\">10 Jahre</span>", await site.Html(M + "?tab=kinder"));
        Assert.Contains("<p class=\"ui-lead\">Kind · 10 Jahre</p>", await site.Html(child));
        Assert.Matches("<a href=\"" + child + "\">Max Muster</a><span class=\"ui-badge[^\"]*\">10 Jahre</span>", await site.Html(M + "/" + anna));
    }

    [Fact]
    public async Task ChildPage_ElternPresetsTheGuardian_RemoveTakesTheChildOutOfTheProfile()
    {
        using var site = new TestSite();
        var (anna, session) = await site.Member("Anna", "Muster");

        // eltern=<id> presets the guardian field with that member's name and the last name with
        // theirs.
        var form = await site.Html(C + "/new?eltern=" + anna);
        Assert.Contains("name=\"guardians\" value=\"Anna Muster\"", form);
        Assert.Contains("name=\"last\" value=\"Muster\"", form);
        var child = (await site.Post(C + "/new", new() { ["first"] = "Max", ["last"] = "Muster", ["guardians"] = "Anna Muster" })).Header("Location")!;

        // Removing a child redirects to the member list, so the Location is checked directly, not
        // followed.
        var r = await site.Post(child, new() { ["action"] = "remove" });

        Assert.Equal(M, r.Header("Location"));
        Assert.Equal(404, (await site.Get(child)).Status);
        // The removed child also leaves its guardian's profile.
        Assert.DoesNotContain("Max Muster", await site.Html("/mitglied/profil", session));
    }

    [Fact]
    public async Task TwoFactorCard_OffIsMarkedRequired_ForTheBoardWhenTheSettingAsksIt()
    {
        using var site = new TestSite();
        // With twoFactor set to "board", Bernd, who holds the role Kasse, is marked as required to
        // use two-factor while it is off. Anna, who holds no such role, is not.
        await site.Set(("twoFactor", "board"));
        var (board, _) = await site.Member("Bernd", "Kassner", "Kasse");
        var (plain, _) = await site.Member("Anna", "Muster");

        Assert.Contains(">aus · Pflicht</span>", await site.Html(M + "/" + board));
        var member = await site.Html(M + "/" + plain);
        Assert.Contains(">aus</span>", member);
        Assert.DoesNotContain("Pflicht", member);
    }

    [Fact]
    public async Task RoleChips_InTheConfiguredOrder_UnknownRolesLastAndWithoutFilter()
    {
        using var site = new TestSite();
        // The roles are entered as Trainer, Mitglied, Kasse. Trainer is not among the configured
        // roles.
        await Create(site, new() { ["first"] = "Bernd", ["last"] = "Kassner", ["roles"] = "Trainer, Mitglied, Kasse" });

        var html = await site.Html(M);
        // Takes the first cell of role badges in the table.
        var cell = Regex.Match(html, "<td[^>]*><div class=\"ui-inline\">((?:<span class=\"ui-badge[^\"]*\">[^<]*</span>)+)</div></td>").Groups[1].Value;

        // Configured roles come in configured order, and the unknown role Trainer comes last.
        Assert.Equal(["Kasse", "Mitglied", "Trainer"], Regex.Matches(cell, ">([^<]+)<").Select(m => m.Groups[1].Value));
        // Only the two configured roles get filter keys, and no option is offered for Trainer.
        Assert.Equal(["r1", "r3"], Rows(html)["bernd kassner"]);
        Assert.DoesNotContain(">Trainer</option>", html);
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    /// <summary>Creates a member without access on the member page; answers the person id.</summary>
    private static async Task<long> Create(TestSite site, Dictionary<string, string> form)
    {
        var r = await site.Post(M + "/new", form);
        var location = r.Header("Location")!;
        // A refused save redirects back to "/new". The failure message then carries that page,
        // flash included.
        Assert.True(r.Status == 302 && !location.EndsWith("/new"), location + ": " + await site.Html(location));
        // The id is the last path segment of the Location.
        return long.Parse(location.Split('/').Last());
    }

    /// <summary>Saves the member form of a person; answers the page it leads to.</summary>
    private static async Task<string> Edit(TestSite site, long id, Dictionary<string, string> form) =>
        await Follow(site, await site.Post(M + "/" + id, form));

    /// <summary>Follows a redirect in the admin session; the page shows the flash message.</summary>
    private static async Task<string> Follow(TestSite site, HostResponse r)
    {
        // A missing redirect fails with the status and body, which shows the reason for the
        // refusal.
        Assert.True(r.Status == 302, r.Status + ": " + r.Text);
        return await site.Html(r.Header("Location")!);
    }

    /// <summary>The names of the member table's rows, sorted.</summary>
    private static List<string> Names(string html) =>
        [.. Regex.Matches(html, "<tr data-search=\"[^\"]*\"[^>]*><td[^>]*><a href=\"members/\\d+\"><div class=\"ui-inline\"><span class=\"ui-text[^\"]*\">([^<]*)</span>")
            .Select(m => m.Groups[1].Value).Order(StringComparer.Ordinal)];

    /// <summary>The member table's rows: the search text (the lower-case name) → the row's filter keys.</summary>
    private static Dictionary<string, string[]> Rows(string html) =>
        Regex.Matches(html, "<tr data-search=\"([^\"]*)\" data-filter=\"([^\"]*)\"")
            .ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value.Split('|', StringSplitOptions.RemoveEmptyEntries));

    /// <summary>Whether POST /anmelden lets the address in with that password.</summary>
    private static async Task<bool> SignsIn(TestSite site, string email, string password)
    {
        // A new session is used so the admin session is left untouched. The address goes in the
        // username field.
        var r = await site.Post("/anmelden", new() { ["username"] = email, ["password"] = password, ["returnUrl"] = "/mitglied" }, site.Host.NewSession());
        // Sign-in counts as successful only when it redirects to the returnUrl. Any other
        // Location, or none, counts as failed.
        return r.Header("Location") == "/mitglied";
    }

    /// <summary>The member switches two-factor sign-in on, on the stand-in's security page.</summary>
    private static async Task TwoFactorOn(TestSite site, string session) =>
        Assert.Equal(302, (await site.Post("/anmelden/sicherheit", new() { ["on"] = "1" }, session)).Status);
}
