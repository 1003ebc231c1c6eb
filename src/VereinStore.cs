/*
 * Keeps a club's records in tables set up by Declare and turns their rows into records for
 * members, children, documents, votes, uploads, meetings, events, replies and templates. Every
 * read and write goes through data.Table with the same table and column names that Declare uses.
 * Reads map rows through small positional mappers, and writes build name-to-value dictionaries.
 * The one-row-per-pair rules for votes, attendance and event replies rest on unique indexes
 * declared here, plus a find-then-insert step that checks again after a failed insert. Audience
 * rules decide whom a document or an event question reaches, and a child is reached through the
 * guardians field, which holds people row ids. A pass moves trailing "passiv" notes from the extra
 * fields into the passive flag, and erasure removes a member's rows and files but keeps their
 * votes with the signature and ip blanked.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using NorreRo.Plugin.Abstractions;

namespace NorreRo.Plugin.Verein;

/// <summary>Der Vereins‑Schrank: was verwaltet wird – Mitglieder
/// beim Namen, Dokumente und alle Stimmen darauf, was die Mitglieder
/// abgeben. Nur die Stelle, die Tabellen weiß.</summary>
public sealed class VereinStore
{
    /// <summary>
    /// Plugin data access; each table property below asks it for its table, so the store holds no
    /// rows of its own.
    /// </summary>
    private readonly IPluginData data;

    /// <summary>
    /// Table names used both by Declare and by the table properties, so each table is declared and
    /// opened under the same name.
    /// </summary>
    public const string TPeople = "people";
    public const string TDocs = "docs";
    public const string TAnswers = "answers";
    public const string TUploads = "uploads";
    public const string TMeetings = "meetings";
    public const string TRsvps = "rsvps";
    public const string TTemplates = "templates";
    public const string TEvents = "events";
    public const string TMeta = "meta";
    public const string TReplies = "event_replies";

    /// <summary>
    /// Status words for the answers status column; Photo also names the people column that holds
    /// the entry photo's file name.
    /// </summary>
    public const string Confirm = "confirm";
    public const string Sign = "sign";
    public const string Read = "read";
    public const string Accepted = "accepted";
    public const string Declined = "declined";
    public const string Photo = "photo";
    /// <summary>Lesematerial: Texte, Lesungs‑ und Andachtsvorschläge,
    /// Kindergottesdienst‑Hefte – ein Publikum darf zugreifen, eines darf
    /// laden.</summary>
    public const string Material = "material";

    /// <summary>
    /// Meeting states for the meetings status column; Cancelled is also the name of the events
    /// column that marks a called-off event.
    /// </summary>
    public const string Planned = "planned";
    public const string Held = "held";
    public const string Cancelled = "cancelled";

    // Sichtbarkeit: Entwurf oder endgültig.
    public const string Draft = "draft";
    public const string Final = "final";

    // Antworten der Mitglieder: ja / nein / vielleicht.
    public const string Yes = "yes";
    public const string No = "no";
    public const string Maybe = "maybe";

    /// <summary>
    /// Audience words checked in InAudience; any other value reaches nobody there unless it starts
    /// with "role:". AudienceActive is also the people column that holds the active flag, so the
    /// switch case and the column share one string.
    /// </summary>
    public const string AudienceAll = "all";
    public const string AudienceBoard = "board";
    public const string AudienceActive = "active";

    // Arten der Vorlagen: Dokument, Tagesordnung, Protokoll.
    public const string TplDocument = "document";
    /// <summary>
    /// TplAgenda and TplMinutes also serve as the meetings column names for the agenda and minutes
    /// text.
    /// </summary>
    public const string TplAgenda = "agenda";
    public const string TplMinutes = "minutes";

    /// <summary>Übertrag vom alten Büro: was ein Stimmberechtigter ohne eigene
    /// Anmeldung eintrug, steht als diese Antwort dabei. Künftige Einträge sind
    /// förmlich und tragen keine.</summary>
    public const string LegacyBoardNote = "eingetragen vom Vorstand";

    /// <summary>
    /// The store keeps only this handle and adds no state of its own.
    /// </summary>
    public VereinStore(IPluginData data) => this.data = data;

    /// <summary>
    /// member_id is required and uniquely indexed on people, so a child without an account still
    /// needs a member number of its own; SaveChildAsync gives it a generated negative one. The
    /// unique pairs on answers, rsvps and event_replies are what AnswerAsync and UpsertAsync depend
    /// on when an insert fails. ISO dates and comma lists are plain text columns, so ordering on
    /// starts is text ordering.
    /// </summary>
    public static void Declare(IDataBuilder b)
    {
        // roles and guardians are comma-joined text; SplitRoles and ReadPerson parse them back and drop
        // empty and repeated entries.
        b.Table(TPeople, t => t
            .Int("member_id", required: true)
            .Text("first").Text("last").Text("email").Text("phone")
            .Text("roles")        // kommagetrennt: board,cashier,…
            .Text("joined")
            .Bool(AudienceActive, defaultValue: "1")
            .Text("note")
            .Timestamp("created")
            // Erwachsener oder Kind: das Kind hat keinen eigenen
            // Konto- und Verzeichnis-Eintrag, seine Zugänge laufen über
            // `guardians` – reine Zahlen, Komma dazwischen.
            .Bool("child", defaultValue: "0")
            .Text("guardians")
            // Pflichtdaten und mehr: `born` ISO,
            // Adresse einzeln prüfbar; das übrige – Telefon 2, Ansprache … –
            // eine JSON‑Hülle, in der das Büro hinzufügt, was ihm nützt.
            .Text("born").Text("street").Text("zip").Text("city")
            .Json("extra")
            // Geheimnis des Terminverzeichnisses: wer Mitglied ist, trägt seine
            // Ereignisse lesend in den eigenen Kalender.
            .Text("cal_token")
            .Text(Photo)     // freiwilliges Eintrittsfoto
            // Wenig sichtbar.
            .Bool("passive", defaultValue: "0")
            .UniqueIndex("member_id"));

        // Dokumente: Satzung, Protokolle, Ordnungen – und Umfragen, die
        // um Zustimmung/Kenntnisnahme bitten. kind: info/vote, audience:
        // all/board/active, optional mit Dateianhang.
        b.Table(TDocs, t => t
            .Text("title", required: true).Text("body")
            .Text("kind", required: true)
            .Text("audience", required: true)
            .Text("file").Text("file_name").Text("file_type")  // optionaler Dateianhang
            .Text("due")              // Abstimmungsfrist, ISO
            .Bool("archived", defaultValue: "0")
            .Timestamp("created")
            .Text("created_by")
            .Index("archived"));

        // Eine Stimme je Person und Dokument.
        b.Table(TAnswers, t => t
            .Int("doc_id", required: true)
            .Int("member_id", required: true)
            .Text("status", required: true)   // confirm/sign/read/accepted/declined
            .Text("signature")                // getippter Name (Unterschriften)
            .Text("ip").Timestamp("at")
            .UniqueIndex("doc_id", "member_id")
            .Index("member_id"));

        // Uploads der Mitglieder: Fotos, Einwilligungen, Dokumente.
        b.Table(TUploads, t => t
            .Int("member_id", required: true)
            .Text("kind", required: true)     // photo/consent/document
            .Text("title")
            .Text("file", required: true)
            .Text("file_name").Text("file_type")
            .Int("size", defaultValue: "0")   // Speicheranzeige
            .Bool("shared", defaultValue: "1")
            .Timestamp("created")
            // Freigabe durch das Büro: die öffentliche Galerie
            // zeigt nur bestätigte Fotos.
            .Bool("approved", defaultValue: "1")
            .Int("event_id", defaultValue: "0")   // Veranstaltung: Fotos der Mitglieder
            .Text("taken")                        // Aufnahmezeit, ISO
            .Index("member_id").Index("kind").Index("event_id"));

        // Sitzungen/Versammlungen.
        b.Table(TMeetings, t => t
            .Text("title", required: true).Text("kind")
            .Text("starts").Text("place")
            .Text(TplAgenda)
            .Text("audience", required: true)
            .Text("status", required: true)
            .Text(TplMinutes).Text("minutes_status")
            .Timestamp("created").Timestamp("invited_at")
            .Index("starts"));

        // Teilnahme: zusagen / Entschuldigung.
        b.Table(TRsvps, t => t
            .Int("meeting_id", required: true)
            .Int("member_id", required: true)
            .Text("answer", required: true)   // attend/excuse
            .Timestamp("at")
            .UniqueIndex("meeting_id", "member_id"));

        // Veranstaltungen: öffentlicher Termin ‑ eigene Tabelle, damit eine öffentliche Seite sie lesen darf, ohne an die nicht öffentlichen Sitzungen zu geraten.
        b.Table(TEvents, t => t
            .Text("title", required: true).Text("kind")
            .Text("starts", required: true).Text("ends")
            .Text("place").Text("description")
            .Bool("public", defaultValue: "1")
            .Text("link")
            .Bool(Cancelled, defaultValue: "0")
            .Timestamp("created")
            .Bool(Draft, defaultValue: "0")       // Entwurf ist nicht öffentlich
            .Text("meeting")                      // wo die Leute sich treffen
            .Text("parking")                      // Parkplatz + Stellenzahl
            .Text("notes")                        // Hinweise: Kleidung, Wegstrecke …
            .Text("schedule")                     // Ablauf, kommagetrennt
            .Bool("ask", defaultValue: "0")        // nachfragen: wer kommt mit?
            .Text("ask_audience")                  // wen: Wort wie am Dokument (leer = alle)
            .Text("ask_due")                       // Rückmeldung bis, ISO
            .Bool("ask_required", defaultValue: "0") // muss antworten
            .Timestamp("asked_at")
            .Index("starts"));

        // die Rückmeldung einer Person je Veranstaltung: kommt / kommt nicht / vielleicht.
        // `by` trägt die Mitglied‑Nummer des Eintragenden – 0 für eine eigene Anmeldung.
        // `note` ist der Grund, den das Büro eingetragen hat.
        b.Table(TReplies, t => t
            .Int("event_id", required: true)
            .Int("member_id", required: true)
            .Text("answer", required: true)     // yes/no/maybe
            .Text("note")                      // vom Büro eingetragen
            .Int("by", defaultValue: "0")
            .Timestamp("at")
            .UniqueIndex("event_id","member_id")
            .Index("member_id"));

        // Name/Wert‑Paare des Vereins.
        b.Table(TMeta, t => t
            .Text("name", required: true)
            .Text("value")
            .UniqueIndex("name"));

        // Vorlagen für Dokumente und Termine.
        b.Table(TTemplates, t => t
            .Text("name", required: true)
            .Text("kind", required: true)     // document/event
            .Text("title")
            .Text("body")
            .Timestamp("created")
            .Index("kind"));
    }

    /// <summary>
    /// Each property resolves its table from data on every access; nothing is cached.
    /// </summary>
    public IDataTable People => data.Table(TPeople);
    public IDataTable Docs => data.Table(TDocs);
    public IDataTable Answers => data.Table(TAnswers);
    public IDataTable Uploads => data.Table(TUploads);
    public IDataTable Meetings => data.Table(TMeetings);
    public IDataTable Rsvps => data.Table(TRsvps);
    public IDataTable Templates => data.Table(TTemplates);
    public IDataTable Events => data.Table(TEvents);
    public IDataTable Meta => data.Table(TMeta);
    public IDataTable Replies => data.Table(TReplies);

    /// <summary>Rollen einer Datenzelle: doppelte gibt es nur einmal, leere
    /// Einträge fallen weg.</summary>
    public static IReadOnlyList<string> SplitRoles(string csv) =>
        csv.Split(',', System.StringSplitOptions.RemoveEmptyEntries |
            System.StringSplitOptions.TrimEntries).Distinct(System.StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// Builds a Person from a people row; the arguments are positional and must follow the Person
    /// constructor's order. Roles go through SplitRoles. Guardians drop non-numeric entries, zero,
    /// negatives and repeats, so "12,x,12,0" yields only 12. These numbers are people row ids,
    /// because ChildrenOf compares them with Person.Id.
    /// </summary>
    private static Person ReadPerson(DataRow r) => new(r.Id, r.Int("member_id"),
        r.Text("first"), r.Text("last"), r.Text("email"), r.Text("phone"),
        SplitRoles(r.Text("roles")), r.Text("joined"),
        r.Bool(AudienceActive), r.Text("note"), r.Timestamp("created"),
        r.Bool("child"), r.Text("guardians").Split(',',
            System.StringSplitOptions.RemoveEmptyEntries)
            .Select(x => long.TryParse(x, out var v) ? v : 0L)
            .Where(g => g > 0).Distinct().ToList(),
        r.Text("born"), r.Text("street"), r.Text("zip"), r.Text("city"),
        ReadExtra(r), r.Text("cal_token"), r.Text(Photo), r.Bool("passive"));

    /// <summary>Wenig sichtbar: das Häkchen auf‑ und
    /// zuschalten.</summary>
    public Task<int> SetPassiveAsync(long id, bool passive,
        CancellationToken ct = default) =>
        People.UpdateAsync(id, new Dictionary<string, object?>
            { ["passive"] = passive }, ct);

    /// <summary>Übernahme: wer die Passivität noch in einem
    /// Zusatzfeld trug, bekommt das Häkchen „Wenig sichtbar". Wo der Eintrag so
    /// lautet, wird der Vermerk aus dem Feld genommen und das Häkchen gesetzt;
    /// daneben stehender Text bleibt stehen.</summary>
    public async Task<int> TakeOverPassiveFromFieldsAsync(
        CancellationToken ct = default)
    {
        // Counts people whose extra fields held a passive note, whether or not their flag was
        // already set.
        var changed = 0;
        // PeopleAsync returns every person, so each row is visited once.
        foreach (var p in await PeopleAsync(ct))
        {
            // Edits go into a copy, so the loop over p.Extra never changes the map it enumerates.
            var cleaned = new System.Collections.Generic.Dictionary<string, string>(p.Extra);
            var any = false;
            foreach (var (key, value) in p.Extra)
            {
                // Matches a value that ends in "passiv", "passives Mitglied" or "passivmitglied",
                // ignoring case, optionally in parentheses and after spaces, commas, semicolons,
                // slashes or dashes. The lookbehind rejects "passiv" when a letter stands directly
                // before it. Group 1 is the text in front: "Chor, passiv" leaves "Chor", and
                // "(passives Mitglied)" leaves "".
                var m = Regex.Match(value.Trim(),
                    @"^(.*?)[\s,;/-]*\(?\s*(?<!\p{L})passiv(?:es Mitglied|mitglied)?\s*\)?$",
                    RegexOptions.IgnoreCase);
                // A value without the note stays as it is.
                if (!m.Success) continue;
                any = true;
                // An empty remainder is dropped later by SaveDetailsAsync, so a field that held
                // only the note disappears.
                cleaned[key] = m.Groups[1].Value.Trim();
            }
            // People with no matching field are not written and not counted.
            if (!any) continue;
            // Writes the cleaned fields back with the person's own born and address values, which
            // stay unchanged. SaveDetailsAsync replaces the whole extra object, so the copy must
            // hold every field.
            await SaveDetailsAsync(p.Id, p.Born, p.Street, p.Zip, p.City, cleaned, ct);
            // The note leaves the fields before the flag is set, and the flag is written only when
            // it is not already on.
            if (!p.Passive) await SetPassiveAsync(p.Id, true, ct); // Extra vor Flagge
            changed++;
        }
        // The number of people whose extra fields were rewritten.
        return changed;
    }

    /// <summary>Die Zusatzfelder aus der JSON‑Hülle; nur Textwerte werden
    /// übernommen.</summary>
    private static IReadOnlyDictionary<string, string> ReadExtra(DataRow r)
    {
        // Only string values are kept. Numbers, booleans, arrays and nested objects are skipped,
        // and a missing or non-object extra yields an empty map.
        var e = new Dictionary<string, string>();
        if (r.Json("extra") is JsonObject o)
            foreach (var (k, v) in o)
                if (v is JsonValue s && s.TryGetValue(out string? t)) e[k] = t;
        return e;
    }

    public Task<int> SaveDetailsAsync(long id, string born, string street,
        string zip, string city, IReadOnlyDictionary<string, string> extra,
        CancellationToken ct = default)
    {
        // A fresh object is built, so keys absent from extra are removed from the stored JSON, not
        // merged with it.
        var o = new JsonObject();
        // Empty strings are not stored, so passing "" for a key deletes that field.
        foreach (var (k, v) in extra)
            if (v.Length > 0) o[k] = v;
        // Only these five columns change; the passive flag and all other person columns keep their
        // values.
        return People.UpdateAsync(id, new Dictionary<string, object?>
        {
            ["born"] = born, ["street"] = street, ["zip"] = zip,
            ["city"] = city, ["extra"] = o, // „Wenig sichtbar" ist ein eigenes Häkchen.
        }, ct);
    }

    /// <summary>
    /// Positional mapper for docs rows; the order must follow the Doc constructor.
    /// </summary>
    private static Doc ReadDoc(DataRow r) => new(r.Id, r.Text("title"), r.Text("body"),
        r.Text("kind"), r.Text("audience"),
        r.Text("file"), r.Text("file_name"), r.Text("file_type"),
        r.Text("due"), r.Bool("archived"), r.Timestamp("created"),
        r.Text("created_by"));

    /// <summary>
    /// Positional mapper for one vote, including the typed signature and the ip that erasure
    /// blanks.
    /// </summary>
    private static Answer ReadAnswer(DataRow r) => new(r.Id, r.Int("doc_id"),
        r.Int("member_id"), r.Text("status"), r.Text("signature"),
        r.Text("ip"), r.Timestamp("at"));

    /// <summary>
    /// size and event_id are integers that default to 0, so an upload not tied to an event carries
    /// event_id 0.
    /// </summary>
    private static Upload ReadUpload(DataRow r) => new(r.Id, r.Int("member_id"),
        r.Text("kind"), r.Text("title"), r.Text("file"), r.Text("file_name"),
        r.Text("file_type"), r.Int("size"), r.Bool("shared"), r.Timestamp("created"),
        r.Bool("approved"), r.Int("event_id"), r.Text("taken"));

    /// <summary>
    /// The agenda and minutes columns are read through TplAgenda and TplMinutes, which hold those
    /// column names.
    /// </summary>
    private static Meeting ReadMeeting(DataRow r) => new(r.Id, r.Text("title"),
        r.Text("kind"), r.Text("starts"), r.Text("place"),
        r.Text(TplAgenda), r.Text("audience"),
        r.Text("status"), r.Text(TplMinutes), r.Text("minutes_status"),
        r.Timestamp("created"), r.Timestamp("invited_at"));

    /// <summary>
    /// Positional mapper for one attendance answer.
    /// </summary>
    private static Rsvp ReadRsvp(DataRow r) => new(r.Id, r.Int("meeting_id"),
        r.Int("member_id"), r.Text("answer"), r.Timestamp("at"));

    /// <summary>
    /// The public, cancelled, draft, ask and ask_required flags come from bool columns; an empty
    /// ask_audience is read as "all" by Asked.
    /// </summary>
    private static Event ReadEvent(DataRow r) => new(r.Id, r.Text("title"),
        r.Text("kind"), r.Text("starts"), r.Text("ends"), r.Text("place"),
        r.Text("description"), r.Bool("public"), r.Text("link"), r.Bool(Cancelled), r.Timestamp("created"),
        r.Bool(Draft),
        r.Text("meeting"), r.Text("parking"), r.Text("notes"), r.Text("schedule"),
        r.Bool("ask"), r.Text("ask_audience"), r.Text("ask_due"),
        r.Bool("ask_required"), r.Timestamp("asked_at"));

    /// <summary>
    /// by is 0 when the person answered for themself; otherwise it holds the member number of
    /// whoever entered the reply.
    /// </summary>
    private static EventReply ReadReply(DataRow r) => new(r.Id, r.Int("event_id"), r.Int("member_id"), r.Text("answer"), r.Text("note"), r.Int("by"), r.Timestamp("at"));

    /// <summary>
    /// Positional mapper for a template row.
    /// </summary>
    private static Template ReadTemplate(DataRow r) => new(r.Id, r.Text("name"),
        r.Text("kind"), r.Text("title"), r.Text("body"), r.Timestamp("created"));

    // --- Mitglieder ---------------------------------------------------

    public async Task<IReadOnlyList<Person>> PeopleAsync(CancellationToken ct = default) =>
        (await People.QueryAsync(DataQuery.Everything.OrderBy("last").OrderBy("first"),
            ct)).Select(ReadPerson).ToList();

    /// <summary>
    /// Null when no row has this id.
    /// </summary>
    public async Task<Person?> PersonAsync(long id, CancellationToken ct = default) =>
        await People.GetAsync(id, ct) is { } r ? ReadPerson(r) : null;

    /// <summary>
    /// Looks up by member_id, not by row id; the unique index allows at most one match.
    /// </summary>
    public async Task<Person?> PersonOfMemberAsync(long memberId, CancellationToken ct = default) =>
        await People.FindAsync(DataQuery.Everything.Eq("member_id", memberId),
            ct) is { } r ? ReadPerson(r) : null;

    /// <summary>
    /// An id above 0 updates that row and returns it; otherwise a row is inserted and its new id
    /// returned.
    /// </summary>
    public async Task<long> SavePersonAsync(long id, long memberId, string first,
        string last, string email, string phone, IEnumerable<string> roles,
        string joined, bool active, string note, CancellationToken ct = default)
    {
        var v = new Dictionary<string, object?>
        {
            ["first"] = first, ["last"] = last, ["email"] = email,
            ["phone"] = phone, ["roles"] = string.Join(",", roles),
            ["joined"] = joined, [AudienceActive] = active, ["note"] = note,
        };
        // On update memberId is ignored, so this method never changes a person's member_id or
        // created time.
        if (id > 0)
        {
            await People.UpdateAsync(id, v, ct);
            return id;
        }
        // member_id is set only on insert and must be unique across people.
        v["member_id"] = memberId;
        // created is stamped in UTC, only when the row is first inserted.
        v["created"] = System.DateTime.UtcNow;
        return await People.InsertAsync(v, ct);
    }

    /// <summary>Eine vorläufige Mitglied‑Nummer: negativ, damit
    /// sie echten Konto‑Nummern nie gleichkommt.</summary>
    public static long Placeholder() =>
        -(System.DateTime.UtcNow.Ticks / 10L + RandomNumberGenerator.GetInt32(1, 1000));

    /// <summary>Ein Kind ohne Mitglieds‑Nummer: Kinder haben keinen
    /// eigenen Verzeichnis‑Eintrag; hier genügt ihre Zeile.</summary>
    public async Task<long> SaveChildAsync(long id, string first, string last,
        string born, IEnumerable<string> roles, string joined, bool active, string note,
        IEnumerable<long> guardians, CancellationToken ct = default)
    {
        // Every save clears email and phone and removes repeated guardian ids before joining them,
        // so 7,7,9 is stored as "7,9".
        var v = new Dictionary<string, object?>
        {
            ["first"] = first, ["last"] = last, ["born"] = born,
            ["roles"] = string.Join(",", roles), ["joined"] = joined,
            [AudienceActive] = active, ["note"] = note,
            ["guardians"] = string.Join(",", guardians.Distinct()),
            ["child"] = true, ["email"] = "", ["phone"] = "",
        };
        // An update keeps the child's existing member_id. On insert, Placeholder gives minus (the
        // current UTC ticks divided by ten, plus a random 1 to 999), which is always negative; the
        // random part separates two children created in the same microsecond.
        if (id > 0) { await People.UpdateAsync(id, v, ct); return id; }
        // Noch ohne Mitglieds‑Nummer.
        // Eine vorläufige Nummer ist negativ – sie kann nie einer echten
        // Konto‑Nummer gleichkommen.
        v["member_id"] = Placeholder();
        // created is set only on insert, as for adults.
        v["created"] = System.DateTime.UtcNow;
        return await People.InsertAsync(v, ct);
    }

    /// <summary>
    /// Matches guardian ids against Person.Id, the row id. Only rows flagged as child count, so an
    /// adult who lists p as a guardian is not returned.
    /// </summary>
    public static IEnumerable<Person> ChildrenOf(IEnumerable<Person> people, Person p) =>
        people.Where(c => c.Child && c.Guardians.Contains(p.Id));

    /// <summary>Die Leute, die <paramref name="audience"/> erreicht:
    /// ein Wort (all/board/active) oder „role:x" für ein Amt.</summary>
    public static IEnumerable<Person> Audience(IEnumerable<Person> people,
            string audience, IReadOnlyCollection<string> boardRoles) =>
        people.Where(p => p.Active && !p.Child && p.HasAccount
            && InAudience(p, audience, boardRoles));

    /// <summary>
    /// Checks the audience word only. Audience above also requires active, adult and an account,
    /// and Asked applies this only to adults. "active" here means not passive, because the active
    /// flag is checked by the callers. "board" matches any role in boardRoles, ignoring case.
    /// "role:x" passes x to Person.Has. Any other word, including an empty one, reaches no one.
    /// </summary>
    public static bool InAudience(Person p, string audience,
        IReadOnlyCollection<string> boardRoles) => audience switch
    {
        AudienceAll => true,
        AudienceActive => !p.Passive,
        AudienceBoard => p.Roles.Any(r => boardRoles.Contains(r,
            System.StringComparer.OrdinalIgnoreCase)),
        _ when audience.StartsWith("role:", System.StringComparison.Ordinal) =>
            p.Has(audience[5..]),
        _ => false,
    };

    // --- Dokumente und Stimmen ----------------------------------------

    public async Task<IReadOnlyList<Doc>> DocsAsync(bool archived, CancellationToken ct = default) =>
        (await Docs.QueryAsync(DataQuery.Everything.Eq("archived", archived)
            .OrderBy("created", descending: true), ct)).Select(ReadDoc).ToList();

    /// <summary>
    /// Null when no document has this id.
    /// </summary>
    public async Task<Doc?> DocAsync(long id, CancellationToken ct = default) =>
        await Docs.GetAsync(id, ct) is { } r ? ReadDoc(r) : null;

    /// <summary>
    /// The file columns are not set, so a new document starts unarchived and without an attachment;
    /// created_by stores the given string as it is.
    /// </summary>
    public Task<long> InsertDocAsync(string title, string body, string kind,
        string audience, string due, string by, CancellationToken ct = default) =>
        Docs.InsertAsync(new Dictionary<string, object?>
        {
            ["title"] = title, ["body"] = body, ["kind"] = kind,
            ["audience"] = audience, ["due"] = due, ["archived"] = false,
            ["created"] = System.DateTime.UtcNow, ["created_by"] = by,
        }, ct);

    /// <summary>
    /// Every vote on one document.
    /// </summary>
    public async Task<IReadOnlyList<Answer>> AnswersOfDocAsync(long docId,
            CancellationToken ct = default) =>
        (await Answers.QueryAsync(DataQuery.Everything.Eq("doc_id", docId),
            ct)).Select(ReadAnswer).ToList();

    /// <summary>
    /// Every vote a member cast, by member_id.
    /// </summary>
    public async Task<IReadOnlyList<Answer>> AnswersOfMemberAsync(long memberId,
            CancellationToken ct = default) =>
        (await Answers.QueryAsync(DataQuery.Everything.Eq("member_id", memberId),
            ct)).Select(ReadAnswer).ToList();

    /// <summary>
    /// Every vote in the table, unfiltered.
    /// </summary>
    public async Task<IReadOnlyList<Answer>> AllAnswersAsync(CancellationToken ct = default) =>
        (await Answers.QueryAsync(DataQuery.Everything, ct)).Select(ReadAnswer).ToList();

    /// <summary>Eine Stimme abgeben ‑ eine je Person und Dokument; eine zweite ändert die erste nicht und liefert false.</summary>
    public async Task<bool> AnswerAsync(long docId, long memberId, string status,
        string signature, string ip, CancellationToken ct = default)
    {
        // One query serves both the first check and the recheck after a failed insert.
        var same = DataQuery.Everything.Eq("doc_id", docId).Eq("member_id", memberId);
        // An existing vote is kept as it is; a second one is dropped and reported as false, not
        // written over it.
        if (await Answers.FindAsync(same, ct) is not null)
            return false; // stumm
        try
        {
            await Answers.InsertAsync(new Dictionary<string, object?>
            {
                ["doc_id"] = docId, ["member_id"] = memberId, ["status"] = status,
                ["signature"] = signature, ["ip"] = ip,
                ["at"] = System.DateTime.UtcNow,
            }, ct);
        }
        catch (System.Data.Common.DbException)
        {
            // Die gleichzeitige zweite Stimme scheitert an der
            // Eindeutigkeitsregel: dann steht die erste als die gültige da.
            if (await Answers.FindAsync(same, ct) is not null)
                return false;
            // A database error that leaves no matching vote behind is some other failure and is
            // rethrown.
            throw;
        }
        // True only when this call inserted the vote.
        return true;
    }

    /// <summary>Einen Eintrag anlegen oder nachziehen: gibt es ihn schon, wird
    /// er geändert. Scheitert die Anlage an der Eindeutigkeitsregel, weil ein
    /// gleichzeitiger Durchgang schneller war, wird dessen Eintrag geändert.</summary>
    private static async Task UpsertAsync(IDataTable table, DataQuery same,
        Dictionary<string, object?> values, Dictionary<string, object?> keys,
        CancellationToken ct)
    {
        // When a row exists, only values are written, so the key columns never change.
        if (await table.FindAsync(same, ct) is { } hit)
        {
            await table.UpdateAsync(hit.Id, values, ct);
            return;
        }
        try
        {
            // The insert merges values and keys; the two must not share a name, because building a
            // Dictionary from pairs throws on a repeated key.
            await table.InsertAsync(new Dictionary<string, object?>(
                values.Concat(keys)), ct);
        }
        catch (System.Data.Common.DbException)
        {
            // A row found after a failed insert means a concurrent call inserted first, and it
            // receives these values; with no row, the error is rethrown.
            if (await table.FindAsync(same, ct) is not { } concurrent)
                throw;
            await table.UpdateAsync(concurrent.Id, values, ct);
        }
    }

    // --- Uploads ------------------------------------------------------

    public async Task<IReadOnlyList<Upload>> UploadsAsync(string? kind = null,
            CancellationToken ct = default)
    {
        // Newest uploads come first; a null kind returns every kind.
        var q = DataQuery.Everything.OrderBy("created", descending: true);
        if (kind is not null) q = q.Eq("kind", kind);
        return (await Uploads.QueryAsync(q, ct)).Select(ReadUpload).ToList();
    }

    /// <summary>
    /// Null when no upload has this id.
    /// </summary>
    public async Task<Upload?> UploadAsync(long id, CancellationToken ct = default) =>
        await Uploads.GetAsync(id, ct) is { } r ? ReadUpload(r) : null;

    // --- Sitzungen ----------------------------------------------------

    public async Task<IReadOnlyList<Meeting>> MeetingsAsync(CancellationToken ct = default) =>
        (await Meetings.QueryAsync(DataQuery.Everything.OrderBy("starts", descending: true), ct)).Select(ReadMeeting).ToList();

    /// <summary>
    /// Null when no meeting has this id; MeetingsAsync lists the latest start first, by text order
    /// on starts.
    /// </summary>
    public async Task<Meeting?> MeetingAsync(long id, CancellationToken ct = default) =>
        await Meetings.GetAsync(id, ct) is { } r ? ReadMeeting(r) : null;

    /// <summary>
    /// Attendance answers for one meeting.
    /// </summary>
    public async Task<IReadOnlyList<Rsvp>> RsvpsAsync(long meetingId,
            CancellationToken ct = default) =>
        (await Rsvps.QueryAsync(DataQuery.Everything.Eq("meeting_id", meetingId),
            ct)).Select(ReadRsvp).ToList();

    /// <summary>
    /// Attendance answers one member gave, by member_id.
    /// </summary>
    public async Task<IReadOnlyList<Rsvp>> RsvpsOfMemberAsync(long memberId,
            CancellationToken ct = default) =>
        (await Rsvps.QueryAsync(DataQuery.Everything.Eq("member_id", memberId),
            ct)).Select(ReadRsvp).ToList();

    /// <summary>
    /// Every attendance answer, unfiltered.
    /// </summary>
    public async Task<IReadOnlyList<Rsvp>> AllRsvpsAsync(CancellationToken ct = default) =>
        (await Rsvps.QueryAsync(DataQuery.Everything, ct)).Select(ReadRsvp).ToList();

    /// <summary>Zusage oder Entschuldigung eintragen oder ändern – eine je Person und Sitzung.</summary>
    public Task SetRsvpAsync(long meetingId, long memberId, string answer,
        CancellationToken ct = default) =>
        UpsertAsync(Rsvps, DataQuery.Everything.Eq("meeting_id", meetingId)
            .Eq("member_id", memberId),
            new Dictionary<string, object?>
            { ["answer"] = answer, ["at"] = System.DateTime.UtcNow },
            new Dictionary<string, object?>
            { ["meeting_id"] = meetingId, ["member_id"] = memberId }, ct);

    // === Veranstaltungen ================================================
    // Öffentliche Termine: nach Beginn geordnet, mit Absage‑Kennzeichen und Link.

    public async Task<IReadOnlyList<Event>> EventsAsync(CancellationToken ct = default) =>
        (await Events.QueryAsync(DataQuery.Everything.OrderBy("starts", false), ct)).Select(ReadEvent).ToList();

    /// <summary>
    /// Null when no event has this id. EventsAsync sorts by starts, earliest first. UpcomingAsync
    /// keeps that order and drops drafts, drops non-public events when publicOnly is set, and drops
    /// events whose LastDay compares below today. It then takes max entries but at least one, so a
    /// max of 0 still returns one event if any remain.
    /// </summary>
    public async Task<Event?> EventAsync(long id, CancellationToken ct = default) =>
        await Events.GetAsync(id, ct) is { } r ? ReadEvent(r) : null;

    /// <summary>Was noch aussteht – bis zum Ende des letzten Tages, an dem es stattfindet; Entwürfe bleiben draußen.</summary>
    public async Task<IReadOnlyList<Event>> UpcomingAsync(string today, bool publicOnly,
            int max, CancellationToken ct = default) =>
        (await EventsAsync(ct)).Where(e => !e.Draft && (!publicOnly || e.Public) && string.CompareOrdinal(e.LastDay, today) >= 0).Take(System.Math.Max(1, max)).ToList();

    // === Zusage nachfragen ==============================================
    // Eine Veranstaltung darf fragen, wer mitmacht; gefragt sind aktive Personen im Publikum der Frage.

    /// <summary>Die Personen, die diese Veranstaltung fragt.</summary>
    public static IEnumerable<Person> Asked(IEnumerable<Person> people, Event e,
            IReadOnlyCollection<string> boardRoles)
    {
        // An empty question audience means everyone.
        var audience = e.AskAudience.Length > 0 ? e.AskAudience : AudienceAll;
        // Only active people are asked. Adults go through InAudience. Children are matched here:
        // "board" never reaches a child, while "all" does, "active" does for non-passive children,
        // and "role:x" does for children holding that role. && binds tighter than ||, so each word
        // carries its own condition. Unlike Audience, no account is required.
        return people.Where(p => p.Active && (!p.Child
            ? InAudience(p, audience, boardRoles)
            : audience == AudienceAll || audience == AudienceActive && !p.Passive
                || audience.StartsWith("role:", System.StringComparison.Ordinal)
                && p.Has(audience[5..])));
    }

    /// <summary>Für wen man antworten darf: für sich und die eigenen Kinder –
    /// soweit die Frage sie erreicht.</summary>
    public static List<Person> AnswersFor(IReadOnlyList<Person> people, Person me, Event e,
        IReadOnlyCollection<string> boardRoles)
    {
        // Ids of everyone the question reaches, for quick lookup.
        var asked = Asked(people, e, boardRoles).Select(p => p.Id).ToHashSet();
        // The caller comes first, then their children. Anyone the question does not reach is left
        // out, the caller included, so the list can be empty.
        return new[] { me }.Concat(ChildrenOf(people, me))
            .Where(p => asked.Contains(p.Id)).ToList();
    }

    /// <summary>
    /// Every reply to one event.
    /// </summary>
    public async Task<IReadOnlyList<EventReply>> RepliesAsync(long eventId,
            CancellationToken ct = default) =>
        (await Replies.QueryAsync(DataQuery.Everything.Eq("event_id", eventId), ct))
        .Select(ReadReply).ToList();

    /// <summary>
    /// Every reply in the table, unfiltered.
    /// </summary>
    public async Task<IReadOnlyList<EventReply>> AllRepliesAsync(
            CancellationToken ct = default) =>
        (await Replies.QueryAsync(DataQuery.Everything, ct)).Select(ReadReply).ToList();

    /// <summary>
    /// Replies about one member, by member_id; this is not the person who entered them.
    /// </summary>
    public async Task<IReadOnlyList<EventReply>> RepliesOfMemberAsync(long memberId,
            CancellationToken ct = default) =>
        (await Replies.QueryAsync(DataQuery.Everything.Eq("member_id", memberId), ct))
        .Select(ReadReply).ToList();

    /// <summary>Die Rückmeldung eintragen oder ändern – je Person und
    /// Veranstaltung eine, wie <see cref="SetRsvpAsync"/> bei den Sitzungen.</summary>
    public Task SetReplyAsync(long eventId, long memberId, string answer,
        string note, long by, CancellationToken ct = default) =>
        UpsertAsync(Replies, DataQuery.Everything.Eq("event_id", eventId)
            .Eq("member_id", memberId),
            new Dictionary<string, object?>
                { ["answer"] = answer, ["note"] = note, ["by"] = by,
                  ["at"] = System.DateTime.UtcNow },
            new Dictionary<string, object?>
                { ["event_id"] = eventId, ["member_id"] = memberId }, ct);

    /// <summary>Der Grund eines Eintrags, wie ein Mitglied ihn liest: der
    /// übertragene Vermerk <see cref="LegacyBoardNote"/> wird ausgeblendet. Nur
    /// beim Lesen, der gespeicherte Eintrag bleibt unberührt.</summary>
    public static string NoteOf(EventReply r) =>
        r.Note == LegacyBoardNote ? "" : r.Note;

    // === Vorlagen =========================================================
    // Dokumente und Termine einmal anlegen, beliebig wieder erscheinen lassen.

    /// <summary>Alle Vorlagen, nach Namen geordnet; optional nach Art.</summary>
    public async Task<IReadOnlyList<Template>> TemplatesAsync(string? kind = null,
            CancellationToken ct = default)
    {
        // Ordered by name; a null kind returns templates of every kind.
        var q = DataQuery.Everything.OrderBy("name");
        if (kind is not null) q = q.Eq("kind", kind);
        return (await Templates.QueryAsync(q, ct)).Select(ReadTemplate).ToList();
    }

    /// <summary>
    /// Null when no template has this id.
    /// </summary>
    public async Task<Template?> TemplateAsync(long id, CancellationToken ct = default) =>
        await Templates.GetAsync(id, ct) is { } r ? ReadTemplate(r) : null;

    // --- DSGVO Löschung ------------------------------------------------

    /// <summary>Löschung einer Person: alles, was ihr zu eigen ist, wird getilgt, der Verein bleibt.</summary>
    public async Task EraseMemberAsync(long memberId, IPluginFiles files,
        CancellationToken ct = default)
    {
        // The people rows are read first because the photo file names live in them; deleting the
        // rows first would lose those names.
        var peopleRows = await People.QueryAsync(DataQuery.Everything.Eq("member_id",
            memberId), ct);
        foreach (var f in peopleRows)
        {
            var file = f.Text(Photo);
            // A row without a photo touches no file.
            if (file is { Length: > 0 })
                await files.DeleteAsync(file, ct);
        }
        // memberId is the member_id column, not a row id. Every people row with it is deleted,
        // then the member's meeting attendance and their event replies.
        await People.DeleteWhereAsync(DataQuery.Everything.Eq("member_id", memberId), ct);
        await Rsvps.DeleteWhereAsync(DataQuery.Everything.Eq("member_id", memberId), ct);
        await Replies.DeleteWhereAsync(DataQuery.Everything.Eq("member_id", memberId), ct);

        // Each upload's file is deleted before its row, one upload at a time, so if a file
        // deletion throws, that row and the uploads after it stay in place.
        var uploadRows = await Uploads.QueryAsync(DataQuery.Everything.Eq("member_id",
            memberId), ct);
        foreach (var u in uploadRows.Select(ReadUpload))
        {
            await files.DeleteAsync(u.File, ct);
            await Uploads.DeleteAsync(u.Id, ct);
        }

        // Die Unterschrift steht in der Antwort: beides endet mit dem Konto.
        await Answers.UpdateWhereAsync(DataQuery.Everything.Eq("member_id", memberId),
            new Dictionary<string, object?> { ["signature"] = "", ["ip"] = "" }, ct);

        // Die Spur an den Eintragenden geht mit ihm.
        await Replies.UpdateWhereAsync(DataQuery.Everything.Eq("by", memberId),
            new Dictionary<string, object?> { ["by"] = 0 }, ct);
    }
}
