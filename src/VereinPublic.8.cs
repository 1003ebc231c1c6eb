/*
 * Builds the HTML for the public member list. BoardRank gives the position of a person's first
 * matching board office, for ordering. Card renders one collapsible details element per person:
 * the summary holds the avatar, name, roles, passive marker and the call and mail icon buttons,
 * and the expandable body holds the phone links, a mail link and the Details line. Details checks
 * the instance's seeAddress, seeBirthday, fields and who values, so what a card reveals depends on
 * how those were set before Card is called.
 */
using System.Text.Json;

namespace NorreRo.Plugin.Verein;

public static partial class VereinPublic
{
    private sealed partial class jm
    {
        /// <summary>In welchem Vorstands-Gremium eine Person sitzt (Reihenfolge auf der Seite).</summary>
        internal int BoardRank(Person p)
        {
            // FindIndex walks the board list in order and returns the index of the first office
            // the person holds, or -1 if they hold none. For example, board [Vorsitz, Kasse] with
            // roles [kasse] gives 1, because the comparison ignores case.
            return this.board.ToList().FindIndex(new System.Predicate<string>(r =>
            {
                return Enumerable.Contains<string>((System.Collections.Generic.IEnumerable<string>)p.Roles, r, (System.Collections.Generic.IEqualityComparer<string>)System.StringComparer.OrdinalIgnoreCase);
            }));
        }

        /// <summary>Klappbarer Steckbrief mit Schnellaktionen (Anrufen/E-Mail).</summary>
        internal string Card(Person p)
        {
            // Mail buttons and links appear only for a non-empty address for which
            // VereinMail.Parkable returns false.
            bool canMail = p.Email.Length > 0 && !VereinMail.Parkable(p.Email);
            // Phone may hold several numbers separated by " · " or ";". Entries are trimmed and
            // empty ones dropped, only the first feeds the quick call button, and no number at all
            // yields an empty string.
            var firstPhone = p.Phone.Split(new string[2] { " · ", ";" }, System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries)
                .FirstOrDefault() ?? "";
            // The body collects every phone link, a plain mail link and the detail line; if all of
            // them are empty, the div below is left out.
            var more = VereinPublic.PhoneLinks(p.Phone) + (canMail ? "<a href=\"mailto:" + V.H(p.Email) + "\">" + V.Mail(p.Email) + "</a>" : "") + this.Details(p);
            return "<details class=\"vm-person\"><summary>" + VereinPhoto.Avatar(p, "/mitglied/foto/" + p.Id,
                   VereinPublic.Initials(p), 40) + "<span class=\"vm-person-main\"><strong>" + V.H(p.Name) + "</strong><small>"
                   + V.H(string.Join(", ", (System.Collections.Generic.IEnumerable<string>)p.Roles))
                   + (p.Passive ? " · " + V.H(ctx.T("verein.pub.passive")) : "")
                   + "</small></span><span class=\"vm-person-acts\">" + (firstPhone.Length > 0 ? "<a class=\"vm-icon-btn\" href=\"tel:" + V.H(new string(Enumerable.ToArray<char>(Enumerable.Where<char>((System.Collections.Generic.IEnumerable<char>)firstPhone, new System.Func<char, bool>(c =>
            {
                // The tel: href keeps only digits and plus signs, so "+49 (0)30 123" becomes
                // "+49030123", while the title still shows the number as entered.
                if (!char.IsDigit(c))
                    return c == '+';
                return true;
            }))))) + "\" title=\"" + V.H(ctx.T("verein.pub.callTitle", firstPhone)) + "\" aria-label=\"" + V.H(ctx.T("verein.pub.callLabel", p.Name)) + "\">" +
                   "<i class=\"ti ti-phone\" aria-hidden=\"true\"></i></a>" : "") + (canMail ? "<a class=\"vm-icon-btn\" href=\"mailto:" + V.H(p.Email) + "\" title=\"" + V.H(ctx.T("verein.pub.mailTitle", p.Email)) + "\" aria-label=\"" + V.H(ctx.T("verein.pub.mailLabel", p.Name)) + "\"><i class=\"ti ti-mail\" aria-hidden=\"true\"></i></a>" : "") +
                   "</span></summary>" + (more.Length > 0 ? "<div class=\"vm-person-more\">" + more + "</div>" : "") + "</details>";
        }

        /// <summary>Adresse / Geburtstag / freigegebene Zusatzfelder (unter dem Kontaktkopf).</summary>
        internal string Details(Person p)
        {
            System.Collections.Generic.List<string> list = new System.Collections.Generic.List<string>();
            if (seeAddress && p.Address.Length > 0)
                list.Add(V.H(p.Address));
            if (seeBirthday && p.Born.Length > 0)
                list.Add(V.H(ctx.T("verein.pub.bornShort", V.Date(ctx, p.Born))));
            foreach (VereinSettings.Field field in fields)
            {
                // Fields not marked ForAll are shown only when who.Board is set.
                if (who.Board || field.ForAll)
                {
                    string str;
                    // Values are looked up by the field's label, and missing or empty values are
                    // skipped.
                    if (p.Extra.TryGetValue(field.Label, out str) && str.Length > 0)
                        list.Add(V.H(field.Label) + " " + V.H(str));
                }
            }
            // When nothing may be shown, the empty string lets Card drop the body.
            if (list.Count != 0)
                return "<small>" + string.Join(" · ", (IEnumerable<string>)list) + "</small>";
            return "";
        }
    }
}
