/*
 * Serves the members' area under Base. Configure binds each path to a handler, and handlers such
 * as CalendarAsync first call GateAsync, which turns the signed-in account into a Who or into an
 * early result: a redirect or the no-access page. The calendar then reads events, meetings and
 * people from VereinStore, narrows them by board status and settings, and renders them inside the
 * shared shell. Two script constants hold client code for confirmation dialogs and background form
 * posts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NorreRo.Plugin.Abstractions;

namespace NorreRo.Plugin.Verein;

/// <summary>Der Mitgliederbereich /mitglied: Anmeldung kommt vom Kern, der Verein prüft nur das Zugriffsrecht.</summary>
public static partial class VereinPublic
{
    public const string Base = "/mitglied";

    /// <summary>
    /// Runs once per page because of the window.__vmAsk guard. It catches submits inside .vm-main
    /// whose pressed button or form carries data-confirm and shows a modal dialog, with button
    /// labels taken from data-vm-no and data-vm-yes on .vm-main. Confirming sets data-vm-asked so
    /// the repeated submit passes straight through. requestSubmit(b) keeps the pressed button.
    /// Otherwise its name and value go into a hidden input, because plain submit() drops them.
    /// Browsers without HTMLDialogElement submit without asking.
    /// </summary>
    private const string AskScript =
        "<script>(function(){if(window.__vmAsk)return;window.__vmAsk=1;\r\n" +
        "document.addEventListener('submit',function(e){var f=e.target,b=e.submitter;if(!f.closest||!f.closest('.vm-main')||f.dataset.vmAsked)return;\r\n" +
        "var q=(b&&b.getAttribute('data-confirm'))||f.getAttribute('data-confirm');if(!q||typeof HTMLDialogElement!=='function')return;e.preventDefault();\r\n" +
        "var m=f.closest('.vm-main'),d=document.createElement('dialog');d.className='vm-dialog';\r\n" +
        "d.innerHTML='<p></p><div class=\"vm-actions\"><button type=\"button\" class=\"vm-btn ghost\"></button><button type=\"button\" class=\"vm-btn\"></button></div>';\r\n" +
        "d.querySelector('p').textContent=q;var k=d.querySelectorAll('button');k[0].textContent=m.getAttribute('data-vm-no')||'Abbrechen';k[1].textContent=m.getAttribute('data-vm-yes')||'Ja';\r\n" +
        "k[0].onclick=function(){d.close();};d.addEventListener('close',function(){d.remove();});\r\n" +
        "k[1].onclick=function(){d.close();f.dataset.vmAsked='1';if(b&&f.requestSubmit)f.requestSubmit(b);else{if(b&&b.name){var h=document.createElement('input');h.type='hidden';h.name=b.name;h.value=b.value;f.appendChild(h);}f.submit();}};\r\n" +
        "m.appendChild(d);d.showModal();k[1].focus();});})();</script>";

    /// <summary>
    /// Posts .vm-quick forms with fetch, adding ajax=1 and the pressed button's value. On a JSON
    /// reply with ok, the pressed .vm-pick becomes the only one marked on, and warning badges
    /// beside the form are removed. Any failure sets data-plain and falls back to a normal submit,
    /// which this handler then ignores.
    /// </summary>
    private const string QuickScript =
        "<script>(function(){if(window.__vmQuick)return;window.__vmQuick=1;\r\n" +
        "document.addEventListener('submit',function(e){var f=e.target;if(!f.classList||!f.classList.contains('vm-quick')||!window.fetch||!window.FormData||f.dataset.plain)return;\r\n" +
        "e.preventDefault();var b=e.submitter;var d=new FormData(f);if(b&&b.name)d.append(b.name,b.value);d.append('ajax','1');f.classList.add('is-busy');\r\n" +
        "fetch(f.getAttribute('action'),{method:'POST',body:d,credentials:'same-origin',headers:{Accept:'application/json'}}).then(function(r){if(!r.ok)throw 0;return r.json();}).then(function(j){if(!j||!j.ok)throw 0;\r\n" +
        "f.querySelectorAll('.vm-pick').forEach(function(x){var on=x===b;x.classList.toggle('on',on);x.setAttribute('aria-pressed',on?'true':'false');});\r\n" +
        "var side=f.parentNode;side.querySelectorAll('.vm-badge.warn').forEach(function(x){x.remove();});f.classList.remove('is-busy');})\r\n" +
        ".catch(function(){f.classList.remove('is-busy');f.dataset.plain='1';if(b&&b.name){var h=document.createElement('input');h.type='hidden';h.name=b.name;h.value=b.value;f.appendChild(h);}f.submit();});});})();</script>";

    /// <summary>Alle Veranstaltungen aus Termine, Sitzungen und die berechneten Geburtstage in einem Kalender.</summary>
    private static async Task<PluginResult> CalendarAsync(IPluginContext ctx, CancellationToken ct)
    {
        var (who, gate) = await GateAsync(ctx, ct);
        if (gate != null) return gate;
        var store = new VereinStore(ctx.Data);
        var boardRoles = VereinSettings.BoardList(ctx);
        var people = (await store.PeopleAsync(ct)).Where(x => x.Active).ToList();
        // Board members always see everyone. Others depend on the directoryForAll setting, and
        // that choice is passed on to ShowsBirthday.
        var seeAll = who.Board || ctx.Settings.GetBool("directoryForAll");
        var showBirthdays = who.Board || ctx.Settings.GetBool("birthdayForAll");
        var birthdays = showBirthdays
            ? people.Where(x => ShowsBirthday(x, who, boardRoles, seeAll)).ToList()
            : new List<Person>();
        // Joining dates are for the board only and never include people marked Child.
        var entries = who.Board ? people.Where(x => !x.Child).ToList() : new List<Person>();
        // This list both limits the type filters offered and validates the requested one below.
        var types = new List<string> { "termine", "sitzungen" };
        if (showBirthdays)
        {
            types.Add("geburtstage");
        }

        // Eintritte sieht nur der Vorstand.
        if (who.Board)
        {
            types.Add("eintritte");
        }

        var type = VereinCalendar.TypeOf(ctx);
        // Eine nicht erlaubte Ansicht fällt auf alle Arten zurück.
        if (type.Length > 0 && !types.Contains(type))
        {
            type = "";
        }

        var month = VereinCalendar.MonthOf(ctx);
        // If month is the first of a month, the range ends on its last day, for example the 1st of
        // April to the 30th. Draft events are dropped here, and meetings come already filtered for
        // this member.
        var items = VereinCalendar.Items(
            ctx,
            type,
            month,
            month.AddMonths(1).AddDays(-1),
            (await store.EventsAsync(ct)).Where(e => !e.Draft),
            await MeetingsForAsync(ctx, store, who, ct),
            birthdays,
            entries,
            e => $"{Base}/termine/{e.Id}",
            m => $"{Base}/sitzungen/{m.Id}",
            _ => $"{Base}/mitglieder");
        var feed = new System.Text.StringBuilder(
            "<p class=\"vm-muted vm-cal-feed\"><i class=\"ti ti-calendar-plus\" aria-hidden=\"true\"></i> ");
        // Only a token of exactly 40 characters produces the personal feed link. Any other length,
        // including empty, links to the profile page instead.
        feed.Append(who.Person.CalToken.Length == 40
            ? $"<a href=\"{V.H(VereinIcal.PersonalFeed(who.Person.CalToken))}\">{V.H(ctx.T("verein.cal.myFeed"))}</a>"
            : $"<a href=\"{Base}/profil\">{V.H(ctx.T("verein.cal.makeFeed"))}</a>");
        feed.Append(" · ").Append(V.H(ctx.T("verein.cal.feedNote"))).Append("</p>");
        var body = Notice(ctx) + VereinCalendar.MemberHtml(
            ctx,
            $"{Base}/kalender",
            types,
            type,
            month,
            ctx.Request.Q("ansicht") == "liste",
            items,
            feed.ToString());
        return await ShellAsync(ctx, who, "calendar", ctx.T("verein.cal.title"), body, ct);
    }

    public static void Configure(IPluginBuilder b)
    {
        // Routes that accept posts require an antiforgery token and allow 60 posts per minute.
        // Read-only routes accept GET only.
        var write = new PublicRouteOptions { Antiforgery = true, DefaultLanguageOnly = true, PostsPerMinute = 60 };
        var read = new PublicRouteOptions { Methods = PluginMethod.Get, DefaultLanguageOnly = true };
        b.Route(Base, HomeAsync, write);
        b.Route($"{Base}/dokumente", DocsAsync, read);
        b.Route($"{Base}/dokumente/{{id}}", DocAsync, write);
        b.Route($"{Base}/dokumente/{{id}}/datei", DocFileAsync, read);
        b.Route($"{Base}/dokumente/{{id}}/pdf", DocPdfAsync, read);
        b.Route($"{Base}/termine", DatesAsync, write);
        b.Route($"{Base}/termine/{{id}}", EventAsync, write);
        // The calendar is read-only, so it shares the GET-only options.
        b.Route($"{Base}/kalender", CalendarAsync, read);
        b.Route($"{Base}/sitzungen/{{id}}", MeetingAsync, write);
        b.Route($"{Base}/sitzungen/{{id}}/pdf", MeetingPdfAsync, read);
        b.Route($"{Base}/dateien", FilesAsync, write);
        b.Route($"{Base}/dateien/{{id}}", FileAsync, read);
        b.Route($"{Base}/hochladen", UploadPageAsync, write);
        b.Route($"{Base}/abmelden", SignOutAsync, read);
        b.Route($"{Base}/mitglieder", DirectoryAsync, read);
        b.Route($"{Base}/foto/{{id}}", PhotoAsync, read);
        b.Route($"{Base}/profil", ProfileAsync, write);
        b.Route($"{Base}/vorstand", BoardAsync, read);
    }

    /// <summary>Jeder Login mit aktivem Personendatensatz. Ohne Login: Anmeldung, ohne Datensatz: kein Zugang.</summary>
    private static async Task<(Who Who, PluginResult? Result)> GateAsync(IPluginContext ctx, CancellationToken ct)
    {
        // Exactly one tuple element is non-null. Callers must return the result whenever it is
        // set, before they touch Who.
        if (ctx.Member == null)
        {
            return (null!, PluginResult.Redirect(Base));
        }

        var person = await new VereinStore(ctx.Data).PersonOfMemberAsync(ctx.Member.Id, ct);
        if (person is not { Active: true })
        {
            return (null!, NoAccess(ctx));
        }

        var board = VereinSettings.BoardList(ctx);
        // Roles match the configured board list without regard to case.
        var isBoard = person.Roles.Any(r => board.Contains(r, System.StringComparer.OrdinalIgnoreCase));

        // Wo Zwei-Faktor verlangt ist, geht es ohne ihn erst zur Einrichtung.
        if (VereinSettings.TwoFactorRequired(ctx, isBoard) && !HasTwoFactor(ctx.Member))
        {
            // The escaped Base is passed as returnUrl, so the area opens again once two-factor
            // setup is done.
            return (null!, PluginResult.Redirect(
                "/anmelden/sicherheit?pflicht=1&returnUrl=" + System.Uri.EscapeDataString(Base)));
        }

        return (new Who(person, isBoard), null);
    }

    /// <summary>
    /// Whose birthday this viewer may see: with seeAll everyone, otherwise the viewer, the
    /// viewer's own children and the holders of a board role, as the directory shows them.
    /// </summary>
    private static bool ShowsBirthday(Person x, Who who, IReadOnlyList<string> boardRoles, bool seeAll) =>
        seeAll || x.Id == who.Person.Id || x.Guardians.Contains(who.Person.Id)
        || x.Roles.Any(r => boardRoles.Contains(r, System.StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// Ob die Zweitfaktor-Bestätigung vorliegt. Die Eigenschaft kommt vom Kern; fehlt sie
    /// einem älteren Kern, gilt sie als nicht vorhanden statt abzustürzen.
    /// </summary>
    internal static bool HasTwoFactor(PluginMember m)
    {
        if (m == null)
        {
            return false;
        }

        try
        {
            // TwoFactorOf is kept out of line, so a missing property surfaces as a
            // MissingMethodException when that call is compiled, inside this try, and not while
            // HasTwoFactor itself is compiled.
            return TwoFactorOf(m);
        }
        catch (MissingMethodException)
        {
            return false;
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool TwoFactorOf(PluginMember m)
    {
        return m.TwoFactorEnabled;
    }

    private static PluginResult NoAccess(IPluginContext ctx)
    {
        // The logout form is included so that a signed-in account without an active record can
        // still sign out from this page.
        var body =
            "<div class=\"vm-card vm-login\"><h1>"
            + V.H(ctx.T("verein.pub.noAccess")) + "</h1><p>"
            + V.H(ctx.T("verein.pub.noAccessText", VereinSettings.Club(ctx))) + "</p>"
            + LogoutForm(ctx) + "</div>";
        return Bare(ctx, body, ctx.T("verein.pub.area"));
    }

    /// <summary>
    /// Used where no Who exists, so the page is framed without the member shell that ShellAsync
    /// adds.
    /// </summary>
    private static PluginResult Bare(IPluginContext ctx, string body, string title)
    {
        return PluginResult.Page(Frame(body), title);
    }
}
