/*
 * Defines the club's mail templates and sends them to members. Specs yields one template spec per
 * key constant, each listing the three common placeholders plus its own. A caller passes a key and
 * a per-person values callback to SendAsync. SendAsync filters out people who cannot be mailed,
 * fills in the common values the callback left out, and mails the rest one at a time. TaskWord maps
 * any kind other than sign or read, including an unknown one, to bestätigen, and Due returns an
 * empty string for an empty date.
 */
namespace NorreRo.Plugin.Verein;

/// <summary>
/// Die E-Mails des Vereins: die Vorlagen mit ihren Platzhaltern und der Versand
/// an die Mitglieder, die sie bekommen sollen.
/// </summary>
public static class VereinMail
{
    /// <summary>
    /// Each key names one template in Specs and is also the template argument to SendAsync, so both
    /// must use the same string.
    /// </summary>
    public const string Invite = "verein.welcome";
    public const string Document = "verein.document";
    public const string Reminder = "verein.reminder";
    public const string Meeting = "verein.meeting";
    public const string Minutes = "verein.minutes";
    public const string EventAsk = "verein.event";

    /// <summary>
    /// Placeholders every template offers; SendAsync fills all three for each recipient unless the
    /// caller's values already contain them.
    /// </summary>
    static readonly MailPlaceholder[] Common =
    [
        Ph("name", "Vorname des Mitglieds"),
        Ph("verein", "Name des Vereins"),
        Ph("login_url", "Adresse des Mitgliederbereichs"),
    ];

    /// <summary>
    /// Short helper so each placeholder entry fits on one line; t is the token written as {{t}} in
    /// the text and d is its description.
    /// </summary>
    static MailPlaceholder Ph(string t, string d) => new(t, d);

    /// <summary>
    /// A new array is built on every access. Each Placeholders list spreads in the Common entries
    /// first, then adds the template's own tokens. Fragments such as frist, ort or fuer carry their
    /// own leading space or comma, so an empty value leaves the sentence intact: "Bitte
    /// {{aufgabe}}{{frist}}." becomes "Bitte lesen." when there is no due date.
    /// </summary>
    public static IEnumerable<MailTemplateSpec> Specs => new[]
    {
        // Einladung oder erneuter Zugang – ein Klick, Passwort festlegen.
        new MailTemplateSpec(Invite, "Verein: Einladung in den Mitgliederbereich",
            "Geht an ein Mitglied, das im Admin angelegt wurde (oder dem die Einladung erneut geschickt wird). Ein Klick auf den Link, Passwort festlegen – fertig und angemeldet.",
            "Willkommen im Mitgliederbereich – {{verein}}", """
            Hallo {{name}},

            für dich wurde ein Zugang zum Mitgliederbereich von {{verein}} eingerichtet.

            {{schritt}}
            {{link}}

            Dort findest du Termine und Sitzungen, Dokumente zum Bestätigen und kannst Bilder und Material hochladen. Dein Benutzername ist deine E-Mail-Adresse: {{email}}

            Viele Grüße
            {{verein}}

            """) { Placeholders = [.. Common,
            Ph("email", "E-Mail-Adresse = Benutzername"),
            Ph("link", "Der Link: Passwort festlegen (neues Konto) oder Anmeldung (Konto gab es schon)"),
            Ph("schritt", "Der Satz vor dem Link – passend dazu, ob ein Passwort festgelegt oder nur angemeldet wird"),
        ] },

        // Ein neues Dokument liegt bereit; für alle, für die es bestimmt ist.
        new MailTemplateSpec(Document, "Verein: neues Dokument",
            "Geht an alle Mitglieder, für die ein neues Dokument bestimmt ist.",
            "{{verein}}: {{titel}} – bitte {{aufgabe}}", """
            Hallo {{name}},

            im Mitgliederbereich liegt ein neues Dokument für dich: „{{titel}}“.
            Bitte {{aufgabe}}{{frist}}.

            Hier geht es direkt dorthin:
            {{doc_url}}

            Viele Grüße
            {{verein}}

            """) { Placeholders = [.. Common,
            Ph("titel", "Titel des Dokuments"),
            Ph("aufgabe", "„bestätigen“, „unterschreiben“ oder „lesen“"),
            Ph("frist", "„ bis zum …“ oder leer"),
            Ph("doc_url", "Link zum Dokument"),
        ] },

        // Erinnerung an ein noch offenes Dokument – nur auf Knopfdruck im Admin.
        new MailTemplateSpec(Reminder, "Verein: Erinnerung an ein Dokument",
            "Geht an Mitglieder, die ein Dokument noch nicht beantwortet haben, wenn im Admin „Erinnern“ geklickt wird.",
            "Erinnerung: {{titel}} – {{verein}}", """
            Hallo {{name}},

            kurze Erinnerung: „{{titel}}“ wartet noch auf dich. Bitte {{aufgabe}}{{frist}}.

            {{doc_url}}

            Danke und viele Grüße
            {{verein}}

            """) { Placeholders = [.. Common,
            Ph("titel", "Titel des Dokuments"),
            Ph("aufgabe", "„bestätigen“, „unterschreiben“ oder „lesen“"),
            Ph("frist", "„ bis zum …“ oder leer"),
            Ph("doc_url", "Link zum Dokument"),
        ] },

        // Einladung zur Sitzung; nur auf Knopfdruck im Admin.
        new MailTemplateSpec(Meeting, "Verein: Einladung zur Sitzung",
            "Geht an alle, für die eine Sitzung bestimmt ist, wenn im Admin „Einladung senden“ geklickt wird.",
            "Einladung: {{titel}} am {{termin}}", """
            Hallo {{name}},

            hiermit laden wir dich ein zu: {{titel}}
            Wann: {{termin}}
            Wo: {{ort}}

            Tagesordnung:
            {{tagesordnung}}

            Bitte sag uns hier kurz, ob du kommst:
            {{meeting_url}}

            Viele Grüße
            {{verein}}

            """) { Placeholders = [.. Common,
            Ph("titel", "Titel der Sitzung"),
            Ph("termin", "Datum und Uhrzeit"),
            Ph("ort", "Ort"),
            Ph("tagesordnung", "Tagesordnung"),
            Ph("meeting_url", "Link zur Sitzung"),
        ] },

        // Protokoll veröffentlicht; an alle Eingeladenen einer Sitzung.
        new MailTemplateSpec(Minutes, "Verein: Protokoll veröffentlicht",
            "Geht an die Eingeladenen einer Sitzung, wenn ihr Protokoll freigegeben wird.",
            "Protokoll: {{titel}}", """
            Hallo {{name}},

            das Protokoll von „{{titel}}“ ({{termin}}) steht jetzt im Mitgliederbereich:
            {{meeting_url}}

            Viele Grüße
            {{verein}}

            """) { Placeholders = [.. Common,
            Ph("titel", "Titel der Sitzung"),
            Ph("termin", "Datum und Uhrzeit"),
            Ph("meeting_url", "Link zur Sitzung"),
        ] },

        // Eltern entscheiden für ihre Kinder mit; an alle, die noch nicht
        // geantwortet haben – Knopf pro Termin im Admin.
        new MailTemplateSpec(EventAsk, "Verein: Teilnahme an einem Termin erfragen",
            "Geht an alle, die bei einem Termin noch keine Rückmeldung gegeben haben (für Kinder an ihre Eltern), wenn im Admin „Teilnahme abfragen“ geklickt wird.",
            "{{titel}} am {{termin}} – bist du dabei?", """
            Hallo {{name}},

            wir planen {{titel}} ({{termin}}{{ort}}) und brauchen deine Rückmeldung{{fuer}}{{frist}}.{{pflicht}}

            Hier mit einem Klick zu- oder absagen:
            {{event_url}}

            Viele Grüße
            {{verein}}

            """) { Placeholders = [.. Common,
            Ph("titel", "Titel des Termins"),
            Ph("termin", "Datum und Uhrzeit"),
            Ph("ort", "„, Ort“ oder leer"),
            Ph("frist", "„ bis zum …“ oder leer"),
            Ph("fuer", "„ (auch für Anna, Tim)“ – die Kinder, für die mit geantwortet wird – oder leer"),
            Ph("pflicht", "Satz, dass die Rückmeldung verpflichtend ist – oder leer"),
            Ph("event_url", "Link zum Termin"),
        ] },
    };

    /// <summary>Die Adresse des Mandanten ohne Schrägstrich am Ende; sie steht
    /// in jeder Mail als Grundlage des Links in den Mitgliederbereich.</summary>
    public static string Origin(IPluginContext ctx) => (ctx.Site.Origin ?? "").TrimEnd('/');

    /// <summary>
    /// Versendet eine Vereinsmail an alle übergebenen Personen, an die sie gehen
    /// kann. Wer keinen Zugang hat oder keine taugliche Adresse, wird übersprungen
    /// und als fehlgeschlagen gezählt.
    /// </summary>
    public static async Task<(int Sent, int Failed)> SendAsync(IPluginContext ctx, string template,
        IEnumerable<Person> people, Func<Person, Dictionary<string, string>> values, CancellationToken ct)
    {
        // Read once for the whole batch; a blank setting is passed as null at the send call, so no
        // empty reply address is handed on.
        var replyTo = ctx.Settings.Get("replyTo");
        // Every enumerated person ends up in exactly one of the two counters, so together they
        // equal the number of people.
        int sent = 0, failed = 0;
        foreach (var p in people)
        {
            // Sendable requires an account, no child flag, an address that is neither empty nor
            // starting with xxx, and an @. The parked check comes before Contains, so a null or
            // blank address is rejected without Contains ever running on it.
            if (!Sendable(p))
            {
                // Skipped people count as failed, so the returned Failed mixes unreachable
                // recipients with send errors.
                failed++;
                // Logs the name rather than the address, because the address may be empty here.
                ctx.Log($"Mail {template} an {p.Name} nicht gesendet: kein Zugang oder gesperrte Adresse");
                continue;
            }
            // The callback supplies this person's template-specific values. The TryAdd calls below
            // only fill keys it left out, so a caller can override name, verein or login_url.
            var v = values(p);
            // "name" ist der Vorname; ohne Eintrag halt der volle Name.
            v.TryAdd("name", p.First.Length > 0 ? p.First : p.Name);
            v.TryAdd("verein", VereinSettings.Club(ctx));
            // Origin has its trailing slashes cut, so appending /mitglied yields a single slash;
            // with no site origin set, the link is just the relative path /mitglied.
            v.TryAdd("login_url", Origin(ctx) + "/mitglied");
            // Each person gets a separate send with only their own trimmed address as recipient,
            // so no mail lists other members' addresses.
            var r = await ctx.Mail.SendAsync(template, [p.Email.Trim()], v, replyTo: string.IsNullOrWhiteSpace(replyTo) ? null : replyTo.Trim(), ct: ct);
            // A result that is not Ok is counted and logged with its error, and the loop goes on
            // with the next person.
            if (r.Ok) sent++;
            else { failed++; ctx.Log($"Mail {template} an {p.Email} nicht gesendet: {r.Error}"); }
        }
        return (sent, failed);
    }

    /// <summary>Versendbar an Personen mit Zugang, die keine Kinder sind und deren
    /// Adresse ein @ hat und nicht geparkt ist (xxx davor).</summary>
    public static bool Sendable(Person p) => p.HasAccount && !p.Child && !IsParked(p.Email) && p.Email.Contains('@');

    /// <summary>Geparkt sind leere Adressen und solche, die mit xxx anfangen.</summary>
    public static bool IsParked(string email) =>
        string.IsNullOrWhiteSpace(email) || email.Trim().StartsWith("xxx", StringComparison.OrdinalIgnoreCase);

    /// <summary>„bestätigen“, „unterschreiben“ oder „lesen“ für den Mailtext.</summary>
    public static string TaskWord(string kind) => kind switch { "sign" => "unterschreiben", "read" => "lesen", _ => "bestätigen" };

    /// <summary>„ bis zum 5.6.2026“ oder leer – zum Anhängen an einen Satz.</summary>
    public static string Due(string due) => due.Length > 0 ? " bis zum " + V.Date(due) : "";
}
