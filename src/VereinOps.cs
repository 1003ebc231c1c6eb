/*
 * Declares the operations a caller may run on the club's member list, meetings, confirmation
 * documents, text templates and member uploads, and routes each one to a private handler. Every
 * handler reads its JSON arguments through the tolerant readers Str, Long, Bool and the list
 * parsers, loads current records from a fresh VereinStore, validates into a Draft or a key-value
 * dictionary, and writes only after all checks pass. Each answer is built by Answer with the
 * status applied, failed, skipped or skipped-exists. A reversible write attaches an undo record
 * naming a Remove, Restore or Recreate operation, whose arguments are the state before the change;
 * those operations feed the record back through the same validation.
 */
using System.Data;
using System.Globalization;
using System.Text.Json.Nodes;
using NorreRo.Plugin;

namespace NorreRo.Plugin.Verein;

/// <summary>
/// Operationen des Vereins: die Mitglieder, die Sitzungen, die Dokumente, die Vorlagen und
/// die Uploads der Mitglieder. Mitglieder und Uploads sind <b>personenbezogene</b> Daten. Eine
/// Person wird nie über eine Operation gelöscht – zum Beenden der Mitgliedschaft gibt es active.
/// </summary>
public static partial class VereinOps
{
    /// <summary>
    /// Every admin_url in the answers is this prefix plus a section (members/, children/,
    /// meetings/, docs/ or uploads/) and the record id, so a child with id 12 gets AdminRoot +
    /// "children/12".
    /// </summary>
    private const string AdminRoot = "/admin/p/verein/";
    /// <summary>
    /// Each spec pairs the operation name with the text and example arguments shown to the caller
    /// and with three flags; Undoable is true only for the Remove, Restore and Recreate specs,
    /// which are exactly the names that undo records built by Undo point to.
    /// </summary>
    public static readonly PluginOperationSpec RoleList = new("role.list",
        "Rollen des Vereins (mit Vorstand ja/nein), eigene Felder (Hexe-Nr. …), erlaubte Zielgruppen " +
        "(audience) und Arten von Sitzungen, Dokumenten und Vorlagen – zum Ausfüllen der anderen Aktionen.",
        "{}", Write: false, Personal: false, Undoable: false);

    // ---- Mitglieder (personenbezogen: Kontaktdaten, Adresse, Geburtsdatum, Eltern/Kinder) -----

    public static readonly PluginOperationSpec MemberList = new("member.list",
        "Mitglieder auflisten (personenbezogen): id, Name, Rollen, E-Mail, Telefon, Mitglied seit, Kind, passiv, ehemalig, Zugang. " +
        "status: \"aktiv\" (Standard: alle, die noch im Verein sind), \"erwachsene\", \"kinder\", \"passiv\", " +
        "\"ohne-zugang\", \"ehemalige\", \"alle\". role: nur diese Rolle. search: Name, Ort, Telefon, eigene Felder.",
        "{\"status\"?: \"aktiv\", \"role\"?: \"Kassierer/in\", \"search\"?: \"text\", \"limit\"?: 100}",
        Write: false, Personal: true, Undoable: false);

    public static readonly PluginOperationSpec MemberRead = new("member.read",
        "Ein Mitglied vollständig lesen (personenbezogen): Kontakt, Adresse, Geburtsdatum, Rollen, eigene Felder, " +
        "Eltern bzw. Kinder, Zugang ja/nein. Passwort und geheimer Kalender-Link stehen nie darin.",
        "{\"id\": 7}", Write: false, Personal: true, Undoable: false);

    /// <summary>
    /// Undoable stays false for member.create itself; its way back is the member.remove record that
    /// its answer carries, holding only the new id.
    /// </summary>
    public static readonly PluginOperationSpec MemberCreate = new("member.create",
        "Person in die Mitgliederliste eintragen (personenbezogen) – immer OHNE Zugang zur Website: " +
        "kein Konto, keine Einladung, keine E-Mail. Den Zugang richtet der Vorstand im Admin ein " +
        "(Mitglied → „Zugang einrichten“). " +
        "roles: Liste oder \"A, B\" (ohne Angabe die letzte Rolle der Einstellung, meist „Mitglied“). fields: eigene Felder " +
        "nach Namen (siehe role.list). child: true = Kind ohne eigene Adresse/E-Mail, guardians = ids der Eltern (Pflicht). " +
        "Datum als 2027-01-09.",
        "{\"first\": \"Anna\", \"last\": \"Muster\", \"email\"?: \"anna@example.org\", \"phone\"?: \"0171 …\", \"roles\"?: [\"Mitglied\"], \"joined\"?: \"2020-03-01\", \"born\"?: \"1990-05-17\", \"street\"?: \"…\", \"zip\"?: \"74321\", \"city\"?: \"…\", \"note\"?: \"…\", \"passive\"?: false, \"fields\"?: {\"Hexe-Nr.\": \"12\"}, \"child\"?: false, \"guardians\"?: [3]}",
        Write: true, Personal: true, Undoable: false);

    public static readonly PluginOperationSpec MemberUpdate = new("member.update",
        "Ein Mitglied ändern (personenbezogen); nicht genannte Felder bleiben. active: false = ausgetreten/ehemalig (bleibt in der Liste, bekommt nichts mehr; Grund in die erste Zeile von note), true = wieder Mitglied. passive: Fördermitglied. " +
        "Die E-Mail eines Mitglieds MIT Zugang ist die Adresse seines Kontos und bleibt hier unverändert. Es geht keine E-Mail raus.",
        "{\"id\": 7, \"first\"?, \"last\"?, \"email\"?, \"phone\"?, \"roles\"?, \"joined\"?, \"born\"?, \"street\"?, \"zip\"?, \"city\"?, \"note\"?, \"active\"?: true, \"passive\"?: false, \"fields\"?: {}, \"guardians\"?: []}",
        Write: true, Personal: true, Undoable: false);

    public static readonly PluginOperationSpec MemberRemove = new("member.remove",
        "Entfernt eine eben eingetragene Person (Rückgängig).",
        "{}", Write: true, Personal: true, Undoable: true);

    /// <summary>
    /// Its arguments are a Snapshot of the person, which uses the same keys as member.update, so
    /// the handler can reuse the Overlay validation.
    /// </summary>
    public static readonly PluginOperationSpec MemberRestore = new("member.restore",
        "Stellt eine Person aus einer Rückgängig-Aufzeichnung wieder her.",
        "{}", Write: true, Personal: true, Undoable: true);

    // ---- Sitzungen ------------------------------------------------------------------------------

    public static readonly PluginOperationSpec MeetingList = new("meeting.list",
        "Sitzungen auflisten (Vorstandssitzung, Mitgliederversammlung …): id, Titel, Art, Termin, Ort, Eingeladene " +
        "(audience), Status (planned/held/cancelled), Protokoll (draft/final), Zu-/Absagen als Zahl. upcoming: nur kommende.",
        "{\"upcoming\"?: false, \"search\"?: \"text\", \"limit\"?: 50}",
        Write: false, Personal: false, Undoable: false);

    public static readonly PluginOperationSpec MeetingRead = new("meeting.read",
        "Eine Sitzung vollständig lesen: Tagesordnung, Protokoll, wie viele eingeladen sind und zu-/abgesagt haben.",
        "{\"id\": 3}", Write: false, Personal: false, Undoable: false);

    public static readonly PluginOperationSpec MeetingCreate = new("meeting.create",
        "Neue Sitzung anlegen. starts: \"2027-03-14T19:30\". kind: eine der Arten aus role.list (Standard Vorstandssitzung). " +
        "audience: wer eingeladen ist (Standard board = Vorstand; all, active, role:Name). agenda: Tagesordnung als Text. " +
        "Es geht keine Einladung raus – die verschickt der Vorstand im Admin.",
        "{\"title\": \"Vorstandssitzung März\", \"starts\": \"2027-03-14T19:30\", \"kind\"?: \"Vorstandssitzung\", \"place\"?: \"Vereinsheim\", \"audience\"?: \"board\", \"agenda\"?: \"1. Begrüßung\\n2. …\"}",
        Write: true, Personal: false, Undoable: false);

    public static readonly PluginOperationSpec MeetingUpdate = new("meeting.update",
        "Eine Sitzung ändern; nicht genannte Felder bleiben. status: planned, held (stattgefunden) oder cancelled (abgesagt). " +
        "minutes: Protokoll als Text, minutes_status: draft (nur im Admin) oder final (für die Eingeladenen sichtbar; " +
        "eine geplante Sitzung gilt dann als stattgefunden). Es geht keine E-Mail raus.",
        "{\"id\": 3, \"title\"?, \"kind\"?, \"starts\"?, \"place\"?, \"audience\"?, \"agenda\"?, \"status\"?: \"held\", \"minutes\"?: \"…\", \"minutes_status\"?: \"draft\"}",
        Write: true, Personal: false, Undoable: false);

    public static readonly PluginOperationSpec MeetingRemove = new("meeting.remove",
        "Entfernt eine eben angelegte Sitzung (Rückgängig).",
        "{}", Write: true, Personal: false, Undoable: true);

    public static readonly PluginOperationSpec MeetingRestore = new("meeting.restore",
        "Stellt eine Sitzung aus einer Rückgängig-Aufzeichnung wieder her.",
        "{}", Write: true, Personal: false, Undoable: true);

    // ---- Dokumente (zum Bestätigen, Unterschreiben, Lesen) -------------------------------------

    public static readonly PluginOperationSpec DocList = new("doc.list",
        "Dokumente zum Bestätigen, Unterschreiben oder Lesen auflisten: id, Titel, Art (confirm/sign/read), Zielgruppe, Frist, " +
        "wie viele geantwortet haben. archived: true = das Archiv.",
        "{\"archived\"?: false}", Write: false, Personal: false, Undoable: false);

    public static readonly PluginOperationSpec DocRead = new("doc.read",
        "Ein Dokument lesen: Text, Art, Zielgruppe, Frist, Anhang, Zahl der Antworten (ohne Namen).",
        "{\"id\": 4}", Write: false, Personal: false, Undoable: false);

    public static readonly PluginOperationSpec DocCreate = new("doc.create",
        "Neues Dokument für die Mitglieder veröffentlichen (steht sofort im Mitgliederbereich). " +
        "kind: confirm (Haken), sign (Name eintippen) oder read (nur lesen). audience: all, active, board oder role:Name. " +
        "due: Frist 2027-02-01. Es geht KEINE E-Mail raus – benachrichtigen per „Offene erinnern“ im Admin.",
        "{\"title\": \"Datenschutz-Einwilligung 2027\", \"body\": \"Text …\", \"kind\"?: \"confirm\", \"audience\"?: \"all\", \"due\"?: \"2027-02-01\"}",
        Write: true, Personal: false, Undoable: false);

    public static readonly PluginOperationSpec DocUpdate = new("doc.update",
        "Ein Dokument ändern; nicht genannte Felder bleiben. archived: true = ins Archiv (das „Ausschalten“), " +
        "false = wieder aktiv. due: Frist (\"\" = ohne). Titel, Text, Art und Zielgruppe nur, solange noch niemand " +
        "geantwortet hat – die Antworten sind der Nachweis.",
        "{\"id\": 4, \"archived\"?: true, \"due\"?: \"2027-02-01\", \"title\"?, \"body\"?, \"kind\"?, \"audience\"?}",
        Write: true, Personal: false, Undoable: false);

    public static readonly PluginOperationSpec DocRemove = new("doc.remove",
        "Entfernt ein eben angelegtes Dokument ohne Antworten (Rückgängig).",
        "{}", Write: true, Personal: false, Undoable: true);

    public static readonly PluginOperationSpec DocRestore = new("doc.restore",
        "Stellt ein Dokument aus einer Rückgängig-Aufzeichnung wieder her.",
        "{}", Write: true, Personal: false, Undoable: true);

    // ---- Vorlagen (Startinhalt für Dokumente, Tagesordnungen, Protokolle) -------------------------

    public static readonly PluginOperationSpec TemplateList = new("template.list",
        "Vorlagen auflisten (Startinhalt für Dokumente, Tagesordnungen, Protokolle): id, Name, Art (document/agenda/minutes), Titel. " +
        "kind: nur diese Art.",
        "{\"kind\"?: \"agenda\"}", Write: false, Personal: false, Undoable: false);

    public static readonly PluginOperationSpec TemplateRead = new("template.read",
        "Eine Vorlage mit Text lesen (Platzhalter wie {{verein}}, {{datum}}, {{jahr}}, im Protokoll {{titel}}, {{termin}}, {{ort}}, {{tagesordnung}}).",
        "{\"id\": 2}", Write: false, Personal: false, Undoable: false);

    public static readonly PluginOperationSpec TemplateCreate = new("template.create",
        "Neue Vorlage anlegen. kind: document (Dokument), agenda (Tagesordnung) oder minutes (Protokoll). " +
        "Platzhalter siehe template.read.",
        "{\"name\": \"Tagesordnung JHV\", \"kind\"?: \"agenda\", \"title\"?: \"Jahreshauptversammlung {{jahr}}\", \"body\"?: \"1. Begrüßung …\"}",
        Write: true, Personal: false, Undoable: false);

    public static readonly PluginOperationSpec TemplateUpdate = new("template.update",
        "Eine Vorlage ändern; nicht genannte Felder bleiben.",
        "{\"id\": 2, \"name\"?, \"kind\"?, \"title\"?, \"body\"?}",
        Write: true, Personal: false, Undoable: false);

    /// <summary>
    /// Unlike the other reversible writes, the undo of a delete is template.recreate, which inserts
    /// a new row and therefore yields a new id.
    /// </summary>
    public static readonly PluginOperationSpec TemplateDelete = new("template.delete",
        "Eine Vorlage löschen (bereits erstellte Dokumente und Sitzungen bleiben unberührt).",
        "{\"id\": 2}", Write: true, Personal: false, Undoable: false);

    public static readonly PluginOperationSpec TemplateRemove = new("template.remove",
        "Entfernt eine eben angelegte Vorlage (Rückgängig).",
        "{}", Write: true, Personal: false, Undoable: true);

    public static readonly PluginOperationSpec TemplateRestore = new("template.restore",
        "Stellt eine geänderte Vorlage wieder her (Rückgängig).",
        "{}", Write: true, Personal: false, Undoable: true);

    public static readonly PluginOperationSpec TemplateRecreate = new("template.recreate",
        "Legt eine gelöschte Vorlage wieder an (Rückgängig).",
        "{}", Write: true, Personal: false, Undoable: true);

    public static readonly PluginOperationSpec UploadList = new("upload.list",
        "Bilder und Material, das Mitglieder hochgeladen haben (personenbezogen): id, Titel, Datei, Art (photo/material), " +
        "von wem, Aufnahmedatum, Termin, freigegeben, für alle sichtbar. pending: nur die, die auf Freigabe warten.",
        "{\"pending\"?: false, \"kind\"?: \"photo\", \"event_id\"?: 12, \"limit\"?: 100}",
        Write: false, Personal: true, Undoable: false);

    public static readonly PluginOperationSpec UploadUpdate = new("upload.update",
        "Einen Upload freigeben oder zuordnen (personenbezogen). approved: true = freigeben. shared: false = nur für " +
        "den Uploader und den Vorstand (das „Ausschalten“), true = für alle Mitglieder. event_id: Termin zuordnen (0 = keiner). " +
        "Löschen nur im Admin.",
        "{\"id\": 5, \"approved\"?: true, \"shared\"?: true, \"event_id\"?: 12}",
        Write: true, Personal: true, Undoable: false);

    public static readonly PluginOperationSpec UploadRestore = new("upload.restore",
        "Stellt Freigabe, Sichtbarkeit und Termin eines Uploads wieder her (Rückgängig).",
        "{}", Write: true, Personal: true, Undoable: true);

    /// <summary>
    /// Pairs each spec above with its handler; the Remove, Restore and Recreate handlers are wired
    /// like any other operation, which is how the names stored in undo records reach code.
    /// </summary>
    public static void Configure(IPluginBuilder b)
    {
        // Mitgliederliste
        b.Operation(RoleList, RoleListAsync);
        b.Operation(MemberList, MemberListAsync);
        b.Operation(MemberRead, MemberReadAsync);
        b.Operation(MemberCreate, MemberCreateAsync);
        b.Operation(MemberUpdate, MemberUpdateAsync);
        b.Operation(MemberRemove, MemberRemoveAsync);
        b.Operation(MemberRestore, MemberRestoreAsync);
        // Sitzungen
        b.Operation(MeetingList, MeetingListAsync);
        b.Operation(MeetingRead, MeetingReadAsync);
        b.Operation(MeetingCreate, MeetingCreateAsync);
        b.Operation(MeetingUpdate, MeetingUpdateAsync);
        b.Operation(MeetingRemove, MeetingRemoveAsync);
        b.Operation(MeetingRestore, MeetingRestoreAsync);
        // Dokumente
        b.Operation(DocList, DocListAsync);
        b.Operation(DocRead, DocReadAsync);
        b.Operation(DocCreate, DocCreateAsync);
        b.Operation(DocUpdate, DocUpdateAsync);
        b.Operation(DocRemove, DocRemoveAsync);
        b.Operation(DocRestore, DocRestoreAsync);
        // Vorlagen
        b.Operation(TemplateList, TemplateListAsync);
        b.Operation(TemplateRead, TemplateReadAsync);
        b.Operation(TemplateCreate, TemplateCreateAsync);
        b.Operation(TemplateUpdate, TemplateUpdateAsync);
        b.Operation(TemplateDelete, TemplateDeleteAsync);
        b.Operation(TemplateRemove, TemplateRemoveAsync);
        b.Operation(TemplateRestore, TemplateRestoreAsync);
        b.Operation(TemplateRecreate, TemplateRecreateAsync);
        // Uploads der Mitglieder
        b.Operation(UploadList, UploadListAsync);
        b.Operation(UploadUpdate, UploadUpdateAsync);
        b.Operation(UploadRestore, UploadRestoreAsync);
    }

    /// <summary>Filter für member.list (status).</summary>
    private static readonly (string Key, Func<Person, bool> Match)[] Status =
    [
        ("aktiv",        p => p.Active),
        ("erwachsene",   p => p.Active && !p.Child),
        ("kinder",       p => p.Active && p.Child),
        ("passiv",       p => p.Active && p.Passive),
        ("ohne-zugang",  p => p.Active && !p.Child && !p.HasAccount),
        ("ehemalige",    p => !p.Active),
        ("inaktiv",      p => !p.Active),
        ("alle",         _ => true),
    ];

    /// <summary>
    /// MeetingValues matches these case-sensitively after trimming, so " held " is accepted as
    /// "held" while "Held" is rejected.
    /// </summary>
    private static readonly string[] MeetingStatuses = ["planned", "held", "cancelled"];

    // ===================================================================================== Antworten

    /// <summary>Gemeinsamer Aufbau jeder Antwort (ein Lauf wirft nie).</summary>
    internal static JsonObject Answer(string status, string message, JsonNode? data = null, JsonNode? undo = null)
    {
        // Every handler returns through here; the data and undo keys appear only when given, so a
        // failed or skipped answer carries neither, and a skipped-exists answer carries the
        // existing id but never an undo record.
        var answer = new JsonObject { ["status"] = status, ["message"] = message };
        if (data != null) answer["data"] = data;
        if (undo != null) answer["undo"] = undo;
        return answer;
    }

    /// <summary>Aufzeichnung dieses Laufs – nur erzeugt, wo er auch ausgeführt wurde.</summary>
    private static JsonObject Undo(PluginOperationSpec op, JsonObject args)
        => new() { ["name"] = op.Name, ["args"] = args };

    /// <summary>
    /// Reads an optional text argument in three states: null when the key is absent or holds an
    /// object or array, "" when the key is present with JSON null, and otherwise the text, where a
    /// non-string value such as 42 or true becomes its JSON text. Handlers treat null as leave
    /// unchanged, so an explicit JSON null clears a field.
    /// </summary>
    private static string? Str(JsonObject o, string key)
        => o[key] is JsonValue v ? (v.TryGetValue<string>(out var s) ? s : v.ToString())
            : o.ContainsKey(key) && o[key] == null ? "" : null;

    /// <summary>
    /// Returns 0 for anything it cannot read as a whole number, and callers treat 0 and below as
    /// missing; 7, 7.0 and "7" all give 7, while 7.5, "7a", true and an absent key give 0.
    /// </summary>
    private static long Long(JsonNode? o, string key)
    {
        if (o is not JsonObject obj || obj[key] is not JsonValue v) return 0;
        if (v.TryGetValue<long>(out var l)) return l;
        if (v.TryGetValue<int>(out var i)) return i;
        // Only whole doubles under 1e15 in magnitude are cast, so 3.0 gives 3 while 1e20 falls
        // through and ends as 0.
        if (v.TryGetValue<double>(out var d) && d == Math.Floor(d) && Math.Abs(d) < 1e15) return (long)d;
        // Strings are parsed with the invariant culture and only a leading sign allowed, so "-3"
        // gives -3 while " 7" and "1,000" give 0.
        return v.TryGetValue<string>(out var s) && long.TryParse(s, NumberStyles.AllowLeadingSign,
            CultureInfo.InvariantCulture, out var p) ? p : 0;
    }

    /// <summary>
    /// Yields null when the argument is absent, null or unreadable, which callers treat as leave
    /// unchanged. A JSON bool is taken as is; the strings true/ja/yes/1 and false/nein/no/0 are
    /// accepted case-insensitively after trimming, but a JSON number such as 1 gives null.
    /// </summary>
    private static bool? Bool(JsonObject o, string key)
    {
        if (o[key] is not JsonValue v) return null;
        if (v.TryGetValue<bool>(out var b)) return b;
        if (v.TryGetValue<string>(out var s)) return s.Trim().ToLowerInvariant() switch
        {
            "true" or "ja" or "yes" or "1" => true,
            "false" or "nein" or "no" or "0" => false,
            _ => null,
        };
        return null;
    }

    private static int Limit(JsonNode? args, int def, int max)
    {
        // A missing, zero or negative limit falls back to def and anything else is clamped into
        // 1..max; with def 100 and max 1000, limit 5000 gives 1000 and limit -1 gives 100.
        var l = Long(args, "limit");
        return (int)Math.Clamp(l <= 0 ? def : l, 1, max);
    }

    /// <summary>Schlüsselliste wörtlich (JSON-Array) oder aus einem Komma-String.</summary>
    private static List<string>? StrList(JsonObject o, string key)
    {
        // An array keeps one entry per element (non-strings as their JSON text, nulls as empty),
        // while a single string is split on commas without trimming, so "A, B" becomes "A" and "
        // B"; trimming and dropping empties is left to CleanRoles. Any other value, a number
        // included, yields null, meaning unchanged.
        return o[key] switch
        {
            JsonArray arr => arr.Select(x => x is JsonValue v && v.TryGetValue<string>(out var s) ? s : x?.ToString() ?? "").ToList(),
            JsonValue val when val.TryGetValue<string>(out var s) => s.Split(',').ToList(),
            _ => null,
        };
    }

    private static List<long>? LongList(JsonObject o, string key)
    {
        // Array elements, comma-separated strings and a single number are all read as ids. An
        // element that cannot be read becomes 0 instead of being dropped, so [3, "x"] yields 3 and
        // 0 and the caller's membership check still sees the 0. An absent key or another type
        // yields null.
        return o[key] switch
        {
            JsonArray arr => arr.Select(x => x is JsonValue v
                ? (v.TryGetValue<long>(out var l) ? l : v.TryGetValue<int>(out var i) ? i
                   : v.TryGetValue<string>(out var s) && long.TryParse(s, out var p) ? p : 0L) : 0L).ToList(),
            JsonValue val when val.TryGetValue<string>(out var s) => s.Split(',').Select(x => long.TryParse(x.Trim(), out var p) ? p : 0L).ToList(),
            JsonValue val when val.TryGetValue<long>(out var l) => [l],
            JsonValue val when val.TryGetValue<int>(out var i) => [i],
            _ => null,
        };
    }

    /// <summary>
    /// Separates three outcomes for a date argument: absent gives true with value null (leave
    /// unchanged), blank gives true with "" (clear the date), and any other text is passed to
    /// V.CleanDate, where an empty result counts as invalid and returns false so the caller can
    /// answer failed.
    /// </summary>
    private static bool Date(JsonObject o, string key, out string? value)
    {
        value = null;
        var raw = Str(o, key);
        if (raw == null) return true;  // nicht genannt
        if (raw.Trim().Length == 0) { value = ""; return true; }  // ausdrücklich ohne
        value = V.CleanDate(raw);
        return value.Length > 0;
    }

    /// <summary>Rollennamen reinigen: | zu /, kürzen, doppelt weg.</summary>
    private static List<string> CleanRoles(IEnumerable<string> raw)
        => raw.Select(r => V.Clip(r.Trim().Replace("|", "/"), 60))
              .Where(r => r.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).Take(20).ToList();

    // ---------------------------------------------------------------- Zielgruppen der Sitzungen

    /// <summary>Erlaubte Zielgruppen: alle, alle aktiven, der Vorstand, jede Rolle.</summary>
    private static IReadOnlyList<string> Audiences(IPluginContext ctx)
        => ["all", "active", "board",
            .. VereinSettings.RoleList(ctx).Select(r => "role:" + r)];

    private static string? Audience(IPluginContext ctx, string typed)
    {
        // The German words vorstand, alle and aktive are mapped first, then the text is matched
        // case-insensitively against Audiences and the stored spelling is returned. For example
        // "Vorstand" gives "board", "ROLE:kassierer/in" gives "role:Kassierer/in" when that role
        // is configured, and unknown text gives null.
        var t = typed.Trim();
        if (t.Equals("vorstand", StringComparison.OrdinalIgnoreCase)) t = "board";
        if (t.Equals("alle", StringComparison.OrdinalIgnoreCase)) t = "all";
        if (t.Equals("aktive", StringComparison.OrdinalIgnoreCase)) t = "active";
        return Audiences(ctx).FirstOrDefault(a => string.Equals(a, t, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The list includes one role: entry per configured role, so this message changes along with
    /// the settings.
    /// </summary>
    private static string AudienceError(IPluginContext ctx)
        => "Unbekannte Zielgruppe – erlaubt: " + string.Join(", ", Audiences(ctx)) + ".";

    // ------------------------------------------------------------------------------ role.list

    private static Task<JsonNode?> RoleListAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
    {
        // A role is flagged as board when its name appears in the board list, compared
        // case-insensitively.
        var board = VereinSettings.BoardList(ctx);
        var roles = new JsonArray();
        foreach (var r in VereinSettings.RoleList(ctx))
            roles.Add(new JsonObject { ["name"] = r, ["board"] = board.Contains(r, StringComparer.OrdinalIgnoreCase) });
        var fields = new JsonArray();
        foreach (var f in VereinSettings.Fields(ctx))
            fields.Add(new JsonObject { ["label"] = f.Label, ["for_all"] = f.ForAll });
        // Returns the vocabularies the write operations validate against: the audiences that
        // Audience accepts, the meeting kinds MeetingValues matches, and the fixed doc and
        // template kinds that DocValues and TemplateValues require.
        var data = new JsonObject
        {
            ["roles"] = roles,
            ["fields"] = fields,
            ["audiences"] = new JsonArray(Audiences(ctx).Select(a => (JsonNode)a).ToArray()),
            ["meeting_kinds"] = new JsonArray(VereinAdmin.MeetingKinds.Select(k => (JsonNode)k).ToArray()),
            ["doc_kinds"] = new JsonArray("confirm", "sign", "read"),
            ["template_kinds"] = new JsonArray("document", "agenda", "minutes"),
        };
        return Task.FromResult<JsonNode?>(Answer("applied", roles.Count + " Rolle(n), " + fields.Count + " eigene(s) Feld(er).", data));
    }

    // =============================================================================== Mitglieder

    /// <summary>Lädt die Änderungen eines Mitglied-Aufrufs in einen <see cref="Draft"/> – was im
    /// Aufruf nicht steht, bleibt. Gibt im Fehlerfall die Meldung zurück, sonst null.</summary>
    private static string? Overlay(IPluginContext ctx, Draft d, JsonObject o, bool child, bool hasAccount,
        IReadOnlyList<Person> people, long selfId, List<string> notes)
    {
        // Only keys present in the arguments change the draft, because Str returns null for absent
        // ones; a present JSON null therefore clears the field. Notes collect input that was
        // ignored rather than rejected. The first validation error returns at once and leaves the
        // draft half changed, which is why every caller answers failed without saving.
        if (Str(o, "first") is { } first) d.First = V.Clip(first, 80);
        if (Str(o, "last") is { } last) d.Last = V.Clip(last, 80);
        if (Str(o, "email") is { } email)
        {
            // A child's email is never taken. For a person with an account the stored email is
            // kept, and a note is added only when the given address differs from it ignoring case,
            // so resending the same address adds no note.
            if (child) notes.Add("Ein Kind hat keine E-Mail – ignoriert.");
            else if (hasAccount)
            {
                if (!string.Equals(email.Trim(), d.Email, StringComparison.OrdinalIgnoreCase))
                    notes.Add("Die E-Mail eines Mitglieds mit Zugang ist die seines Kontos – unverändert.");
            }
            else d.Email = V.Clip(email, 200).ToLowerInvariant();
        }
        if (Str(o, "phone") is { } phone)
        {
            if (child) notes.Add("Ein Kind hat kein Telefon – ignoriert.");
            else d.Phone = V.Clip(phone, 40);
        }
        // Address fields are skipped for a child without a note, unlike email and phone; SaveAsync
        // writes them empty for children in any case.
        if (Str(o, "street") is { } street && !child) d.Street = V.Clip(street, 120);
        if (Str(o, "zip") is { } zip && !child) d.Zip = V.Clip(zip, 10);
        if (Str(o, "city") is { } city && !child) d.City = V.Clip(city, 80);
        if (Str(o, "note") is { } note) d.Note = V.Clip(note, 2000);
        if (!Date(o, "joined", out var joined)) return "„joined“ ist kein Datum (2020-03-01).";
        // Only the first ten characters of a cleaned date are kept, so a value that carries a time
        // keeps just its date part; an empty value clears the date.
        if (joined != null) d.Joined = joined.Length >= 10 ? joined[..10] : joined;
        if (!Date(o, "born", out var born)) return "„born“ ist kein Datum (1990-05-17).";
        if (born != null) d.Born = born.Length >= 10 ? born[..10] : born;
        // Roles are replaced as a whole, not merged: ["Kassierer/in"] drops every other role the
        // person had.
        if (StrList(o, "roles") is { } roles) d.Roles = CleanRoles(roles);
        // active and passive are separate flags; active false keeps the person in the list as a
        // former member, and passive can be set on either.
        if (Bool(o, "active") is { } act) d.Active = act;
        if (Bool(o, "passive") is { } pasv) d.Passive = pasv;
        // Custom fields are matched by label case-insensitively after trimming and stored under
        // the configured spelling. An empty value removes the field from Extra, an unknown label
        // only adds a note, and fields not named in the call keep their values.
        if (o["fields"] is JsonObject fields)
        {
            var known = VereinSettings.Fields(ctx);
            foreach (var (k, value) in fields)
            {
                var field = known.FirstOrDefault(x => string.Equals(x.Label, k.Trim(), StringComparison.OrdinalIgnoreCase));
                if (field == null) { notes.Add("Feld „" + k + "“ gibt es nicht – ignoriert."); continue; }
                // A number keeps its JSON text, while an object or array becomes empty and so
                // removes the field.
                var text = value is JsonValue jv ? (jv.TryGetValue<string>(out var s) ? s : jv.ToString()) : "";
                text = V.Clip(text, 200);
                if (text.Length == 0) d.Extra.Remove(field.Label);
                else d.Extra[field.Label] = text;
            }
        }
        // Guardians are replaced as a whole with duplicates removed, and one unknown id fails the
        // whole call. An empty list passes this check but is then rejected by the child rule at
        // the end, so a child can never lose all guardians through a call.
        if (LongList(o, "guardians") is { } guards)
        {
            if (!child) notes.Add("Eltern gibt es nur bei einem Kind – ignoriert.");
            else
            {
                // Eltern müssen erwachsene Personen sein, nicht die Person selbst.
                var adults = people.Where(p => !p.Child && p.Id != selfId).Select(p => p.Id).ToHashSet();
                var unknown = guards.Where(g => !adults.Contains(g)).ToList();
                if (unknown.Count > 0) return "Eltern müssen erwachsene Personen des Vereins sein – unbekannt: " + string.Join(", ", unknown) + ".";
                d.Guardians = [.. guards.Distinct()];
            }
        }
        // The name checks run last, on the merged draft, so an update that names only the phone
        // still passes when a name is stored, while clearing both first and last fails. A child
        // with first "" and last "Muster" passes the first check but fails the second.
        if (d.First.Length == 0 && d.Last.Length == 0) return "Bitte einen Namen angeben (first/last).";
        if (child && d.First.Length == 0) return "Ein Kind braucht einen Vornamen.";
        if (child && d.Guardians.Count == 0) return "Ein Kind braucht mindestens einen Elternteil (guardians = ids aus member.list).";
        return null;
    }

    private sealed class Draft
    {
        /// <summary>
        /// Copies roles, guardians and custom fields into new collections, so Overlay can change
        /// the draft while the loaded Person keeps its values for the undo Snapshot taken after
        /// saving.
        /// </summary>
        public static Draft Of(Person p) => new()
        {
            First = p.First, Last = p.Last, Email = p.Email, Phone = p.Phone,
            Joined = p.Joined, Born = p.Born, Street = p.Street, Zip = p.Zip, City = p.City,
            Note = p.Note, Roles = [.. p.Roles], Active = p.Active, Passive = p.Passive,
            Extra = new(p.Extra, StringComparer.Ordinal), Guardians = [.. p.Guardians],
        };
        public string First = "", Last = "", Email = "", Phone = "", Joined = "", Born = "";
        public string Street = "", Zip = "", City = "", Note = "";
        public List<string> Roles = [];
        /// <summary>
        /// A new draft starts active; member.create also forces active to true after Overlay, so
        /// "active": false is never honoured on create.
        /// </summary>
        public bool Active = true;
        public bool Passive;
        public Dictionary<string, string> Extra = new(StringComparer.Ordinal);
        public List<long> Guardians = [];
        public string Name => (First + " " + Last).Trim();
    }

    /// <summary>Schreibt einen Entwurf als Person (Anlegen/Ändern einheitlich).</summary>
    private static async Task<long> SaveAsync(VereinStore store, long id, long memberId, bool child, Draft d, CancellationToken ct)
    {
        // Children and adults go through different store calls: a child's call carries born and
        // guardians, an adult's carries the member id, email and phone. The id returned by that
        // first call is then used for the details and the passive flag, so a new person created
        // with id 0 gets all three writes under the same id.
        var nid = child
            ? await store.SaveChildAsync(id, d.First, d.Last, d.Born, d.Roles, d.Joined, d.Active, d.Note, d.Guardians, ct)
            : await store.SavePersonAsync(id, memberId, d.First, d.Last, d.Email, d.Phone, d.Roles, d.Joined, d.Active, d.Note, ct);
        // Street, zip and city are written empty for a child, whatever the draft holds.
        await store.SaveDetailsAsync(nid, d.Born, child ? "" : d.Street, child ? "" : d.Zip, child ? "" : d.City, d.Extra, ct);
        await store.SetPassiveAsync(nid, d.Passive, ct);
        return nid;
    }

    /// <summary>Die ganze Person als Aufzeichnung (für member.restore nach einer Änderung).</summary>
    private static JsonObject Snapshot(Person p)
    {
        // Writes the person with the keys member.update accepts, so member.restore can pass it
        // through Overlay unchanged; the id key only selects the person, and Overlay never reads
        // it.
        var fields = new JsonObject();
        foreach (var (k, v) in p.Extra) fields[k] = v;
        return new JsonObject
        {
            ["id"] = p.Id, ["first"] = p.First, ["last"] = p.Last, ["email"] = p.Email, ["phone"] = p.Phone,
            ["roles"] = new JsonArray(p.Roles.Select(r => (JsonNode)r).ToArray()),
            ["joined"] = p.Joined, ["born"] = p.Born, ["street"] = p.Street, ["zip"] = p.Zip, ["city"] = p.City,
            ["note"] = p.Note, ["active"] = p.Active, ["passive"] = p.Passive,
            ["fields"] = fields, ["guardians"] = new JsonArray(p.Guardians.Select(g => (JsonNode)g).ToArray()),
        };
    }

    /// <summary>Die E-Mail nur zeigen, wo sie zum Lesen dieser Person da ist (der Vorstand sieht
    /// sie im Admin).</summary>
    private static string ShownEmail(Person p) => p.Child || VereinMail.IsParked(p.Email) ? "" : p.Email;

    private static async Task<JsonNode?> MemberListAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
    {
        // A missing or non-object argument becomes an empty object, so the list works without
        // arguments and then shows everyone still in the club.
        var o = args as JsonObject ?? [];
        // The status is trimmed and lowercased, then matched exactly against the Status keys;
        // besides the keys named in the error message, "inaktiv" is accepted and selects the same
        // people as "ehemalige".
        var statusKey = (Str(o, "status") ?? "aktiv").Trim().ToLowerInvariant();
        var status = Status.FirstOrDefault(s => s.Key == statusKey);
        // Key is null only when FirstOrDefault found nothing and returned the default tuple.
        if (status.Key == null) return Answer("failed", "Unbekannter status – erlaubt: aktiv, erwachsene, kinder, passiv, ohne-zugang, ehemalige, alle.", null, null);
        var role = (Str(o, "role") ?? "").Trim();
        var search = (Str(o, "search") ?? "").Trim().ToLowerInvariant();
        // Filters apply in the order status, role, search. The search text must occur in the
        // lowercase join of name, email, phone, city, roles and custom field values, so
        // "musterstadt" finds everyone whose city contains it.
        var people = (await new VereinStore(ctx.Data).PeopleAsync(ct)).Where(status.Match)
            .Where(p => role.Length == 0 || p.Has(role))
            .Where(p => search.Length == 0 || (p.Name + " " + p.Email + " " + p.Phone + " " + p.City + " " + string.Join(" ", p.Roles) + " " + string.Join(" ", p.Extra.Values)).ToLowerInvariant().Contains(search))
            .ToList();
        var arr = new JsonArray();
        foreach (var p in people.Take(Limit(args, 100, 1000)))
            arr.Add(new JsonObject
            {
                ["id"] = p.Id, ["name"] = p.Name, ["roles"] = new JsonArray(p.Roles.Select(r => (JsonNode)r).ToArray()),
                ["email"] = ShownEmail(p), ["phone"] = p.Phone, ["joined"] = p.Joined,
                ["child"] = p.Child, ["passive"] = p.Passive, ["active"] = p.Active, ["has_account"] = p.HasAccount,
            });
        // The count covers all matches before the limit; 250 matches with the default limit give
        // "250 Person(en), die ersten 100.".
        return Answer("applied", people.Count + " Person(en)" + (arr.Count < people.Count ? ", die ersten " + arr.Count + "." : "."), arr, null);
    }

    private static async Task<JsonNode?> MemberReadAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
    {
        var store = new VereinStore(ctx.Data);
        var p = await store.PersonAsync(Long(args, "id"), ct);
        if (p == null) return Answer("failed", "Person nicht gefunden.", null, null);
        var people = await store.PeopleAsync(ct);
        // The full list is loaded once to resolve guardian names and children; guardian ids with
        // no matching person are left out of the answer rather than causing a failure.
        var byId = people.ToDictionary(x => x.Id);
        var fields = new JsonObject();
        foreach (var (k, v) in p.Extra) fields[k] = v;
        // The age is derived from born through VereinAdmin.Age, and has_photo reports only whether
        // a photo path is stored; neither the photo nor any account data is returned.
        var data = new JsonObject
        {
            ["id"] = p.Id, ["first"] = p.First, ["last"] = p.Last, ["name"] = p.Name,
            ["email"] = ShownEmail(p), ["phone"] = p.Phone,
            ["roles"] = new JsonArray(p.Roles.Select(r => (JsonNode)r).ToArray()),
            ["joined"] = p.Joined, ["born"] = p.Born, ["age"] = VereinAdmin.Age(p.Born),
            ["street"] = p.Street, ["zip"] = p.Zip, ["city"] = p.City,
            ["note"] = p.Note, ["active"] = p.Active, ["passive"] = p.Passive, ["child"] = p.Child,
            ["has_account"] = p.HasAccount, ["has_photo"] = p.Photo.Length > 0,
            ["fields"] = fields,
            ["guardians"] = new JsonArray(p.Guardians.Where(byId.ContainsKey)
                .Select(g => (JsonNode)new JsonObject { ["id"] = g, ["name"] = byId[g].Name }).ToArray()),
            ["children"] = new JsonArray(VereinStore.ChildrenOf(people, p)
                .Select(c => (JsonNode)new JsonObject { ["id"] = c.Id, ["name"] = c.Name }).ToArray()),
            ["admin_url"] = AdminRoot + (p.Child ? "children/" : "members/") + p.Id,
        };
        return Answer("applied", (p.Child ? "Kind " : "Mitglied ") + "„" + p.Name + "“.", data, null);
    }

    private static async Task<JsonNode?> MemberCreateAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
    {
        if (args is not JsonObject o) return Answer("failed", "Argumente fehlen.", null, null);
        var store = new VereinStore(ctx.Data);
        var people = await store.PeopleAsync(ct);
        // Only an explicit true, or a string such as "ja", creates a child; anything else,
        // including an absent key, creates an adult.
        var child = Bool(o, "child") == true;
        var notes = new List<string>();
        var roles = VereinSettings.RoleList(ctx);
        // The default role is the last entry of the configured role list and is replaced entirely
        // when roles is given; with no roles configured the person starts with none.
        var d = new Draft { Roles = roles.Count > 0 ? [roles[^1]] : [] };
        // A new person is overlaid with hasAccount false and selfId 0, so an adult's email is
        // always accepted and any existing adult may be named as guardian.
        var err = Overlay(ctx, d, o, child, false, people, 0, notes);
        if (err != null) return Answer("failed", err, null, null);
        // Neu eingetragen ist man immer aktiv.
        d.Active = true;
        // A duplicate is an existing person of the same kind with the same full name ignoring
        // case, whose birthdates match or where either one is missing. An existing "Anna Muster"
        // without born blocks a new "anna muster" born 1990-05-17, while two people with different
        // birthdates are both kept.
        var dup = people.FirstOrDefault(p => p.Child == child
            && string.Equals(p.Name, d.Name, StringComparison.OrdinalIgnoreCase)
            && (p.Born.Length == 0 || d.Born.Length == 0 || p.Born == d.Born));
        // Nothing was written, so the answer carries the existing id and no undo record.
        if (dup != null)
            return Answer("skipped-exists", "„" + d.Name + "“ steht schon in der Mitgliederliste.", new JsonObject { ["id"] = dup.Id }, null);
        // Immer ohne Konto – ein Mitglied mit Zugang richtet der Vorstand im Admin ein.
        var id = await SaveAsync(store, 0, VereinStore.Placeholder(), child, d, ct);
        ctx.Log((child ? "Kind" : "Mitglied") + " „" + d.Name + "“ (ohne Zugang) eingetragen über eine Operation");
        // Notes about ignored input are appended to the message; the undo record names
        // member.remove with just the new id.
        return Answer("applied", (child ? "Kind „" : "Mitglied „") + d.Name + "“ eingetragen (ohne Zugang, keine E-Mail)."
            + (notes.Count > 0 ? " " + string.Join(" ", notes) : ""),
            new JsonObject { ["id"] = id, ["admin_url"] = AdminRoot + (child ? "children/" : "members/") + id },
            Undo(MemberRemove, new JsonObject { ["id"] = id }));
    }

    private static async Task<JsonNode?> MemberUpdateAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
    {
        // id is read before checking that args is an object; Long gives 0 for a non-object, so
        // both failures share one message.
        var id = Long(args, "id");
        if (args is not JsonObject o || id <= 0) return Answer("failed", "Bitte die id der Person angeben (member.list).", null, null);
        var store = new VereinStore(ctx.Data);
        var p = await store.PersonAsync(id, ct);
        if (p == null) return Answer("failed", "Person nicht gefunden.", null, null);
        var d = Draft.Of(p);
        var notes = new List<string>();
        // Overlay gets the stored child and account flags, so a call can neither turn an adult
        // into a child nor change an account holder's email, and the person's own id is excluded
        // as guardian.
        var err = Overlay(ctx, d, o, p.Child, p.HasAccount, await store.PeopleAsync(ct), p.Id, notes);
        if (err != null) return Answer("failed", err, null, null);
        await SaveAsync(store, p.Id, p.MemberId, p.Child, d, ct);  // das Konto bleibt
        ctx.Log("Mitglied „" + d.Name + "“ geändert über eine Operation");
        // The undo Snapshot is built from p, the state before the save, which Draft.Of left
        // untouched.
        return Answer("applied", "„" + d.Name + "“ geändert." + (notes.Count > 0 ? " " + string.Join(" ", notes) : ""),
            new JsonObject { ["id"] = p.Id }, Undo(MemberRestore, Snapshot(p)));
    }

    private static async Task<JsonNode?> MemberRemoveAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
    {
        // Nur das Rückgängig von member.create: eine Person mit Zugang bleibt.
        var store = new VereinStore(ctx.Data);
        var p = await store.PersonAsync(Long(args, "id"), ct);
        if (p == null) return Answer("skipped", "Die Person gibt es nicht mehr.", null, null);
        if (p.HasAccount) return Answer("skipped", "„" + p.Name + "“ hat inzwischen einen Zugang – entfernen nur im Admin.", null, null);
        // Missing people and account holders are answered skipped above, and nothing is deleted
        // for them. Otherwise the photo file, then the replies matched by the person's MemberId,
        // then the person row are removed in that order, all using the record loaded before any
        // deletion.
        if (p.Photo.Length > 0) await ctx.Files.DeleteAsync(p.Photo, ct);
        // Die Antworten der Person fallen mit.
        await store.Replies.DeleteWhereAsync(DataQuery.Everything.Eq("member_id", p.MemberId), ct);
        await store.People.DeleteAsync(p.Id, ct);
        return Answer("applied", "„" + p.Name + "“ wieder entfernt.", null, null);
    }

    private static async Task<JsonNode?> MemberRestoreAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
    {
        // Reuses Overlay on the stored person, so the same rules apply as in member.update: an
        // account holder's email stays, address fields are skipped for a child, and guardians must
        // still be adults of the club.
        if (args is not JsonObject o) return Answer("failed", "Argumente fehlen.", null, null);
        var store = new VereinStore(ctx.Data);
        var p = await store.PersonAsync(Long(o, "id"), ct);
        if (p == null) return Answer("skipped", "Die Person gibt es nicht mehr.", null, null);
        var d = Draft.Of(p);
        var notes = new List<string>();
        var err = Overlay(ctx, d, o, p.Child, p.HasAccount, await store.PeopleAsync(ct), p.Id, notes);
        if (err != null) return Answer("failed", err, null, null);
        // After Overlay has merged the recorded fields into the current ones, Extra is replaced by
        // the recorded string values only, so a custom field added after the change disappears
        // again; a record of {"Hexe-Nr.": "12"} leaves exactly that one field.
        if (o["fields"] is JsonObject f)
            d.Extra = f.Where(kv => kv.Value is JsonValue v && v.TryGetValue<string>(out _))
                .ToDictionary(kv => kv.Key, kv => kv.Value!.GetValue<string>(), StringComparer.Ordinal);
        // A restore returns no undo record, and notes collected by Overlay do not appear in its
        // answer.
        await SaveAsync(store, p.Id, p.MemberId, p.Child, d, ct);
        return Answer("applied", "„" + d.Name + "“ wiederhergestellt.", null, null);
    }

    // =============================================================================== Sitzungen

    /// <summary>Lädt die Änderungen eines Sitzungs-Aufrufs in ein Wertepaket (eine eigene Spalte
    /// „id" soll es nicht aus dem Aufruf übernehmen). Gibt die Meldung im Fehlerfall zurück.</summary>
    private static string? MeetingValues(IPluginContext ctx, JsonObject o, Dictionary<string, object?> v)
    {
        // Fills v only with keys given in the call, so an update writes just those columns; the id
        // key is never read, so a recorded id cannot become a column value.
        if (Str(o, "title") is { } title) v["title"] = V.Clip(title, 160);
        if (Str(o, "kind") is { } kind)
        {
            // A blank kind is accepted and stored as an empty string; any other kind must match an
            // entry of VereinAdmin.MeetingKinds ignoring case and is stored in the list's
            // spelling.
            var canonical = kind.Trim().Length == 0 ? "" : VereinAdmin.MeetingKinds.FirstOrDefault(
                x => string.Equals(x, kind.Trim(), StringComparison.OrdinalIgnoreCase));
            if (canonical == null) return "Unbekannte Art – erlaubt: " + string.Join(", ", VereinAdmin.MeetingKinds) + ".";
            v["kind"] = canonical;
        }
        if (!Date(o, "starts", out var starts)) return "„starts“ ist kein Termin (2027-03-14T19:30).";
        // starts keeps the cleaned value in full, without cutting it to ten characters, so the
        // time of day stays; a blank starts yields "", which create and update both reject.
        if (starts != null) v["starts"] = starts;
        if (Str(o, "place") is { } place) v["place"] = V.Clip(place, 200);
        if (Str(o, "agenda") is { } agenda) v["agenda"] = V.Clip(agenda, 20000);
        if (Str(o, "minutes") is { } minutes) v["minutes"] = V.Clip(minutes, 60000);
        if (Str(o, "audience") is { } aud)
        {
            var canonical = Audience(ctx, aud);
            if (canonical == null) return AudienceError(ctx);
            v["audience"] = canonical;
        }
        if (Str(o, "status") is { } status)
        {
            if (!MeetingStatuses.Contains(status.Trim())) return "Unbekannter status – erlaubt: planned, held, cancelled.";
            v["status"] = status.Trim();
        }
        // minutes_status is compared case-sensitively after trimming, like status above.
        if (Str(o, "minutes_status") is { } ms)
        {
            if (ms.Trim() is not ("draft" or "final")) return "minutes_status ist draft oder final.";
            v["minutes_status"] = ms.Trim();
        }
        return null;
    }

    /// <summary>
    /// Serves both meeting.read and the undo record of meeting.update; its keys match what
    /// MeetingValues reads, so meeting.restore can write every column back. An empty stored minutes
    /// status is reported as draft.
    /// </summary>
    private static JsonObject MeetingFull(Meeting m)
        => new()
        {
            ["id"] = m.Id, ["title"] = m.Title, ["kind"] = m.Kind, ["starts"] = m.Starts,
            ["place"] = m.Place, ["agenda"] = m.Agenda, ["audience"] = m.Audience,
            ["status"] = m.Status, ["minutes"] = m.Minutes, ["minutes_status"] = m.MinutesStatus.Length > 0 ? m.MinutesStatus : "draft",
        };

    private static async Task<JsonNode?> MeetingListAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
    {
        var o = args as JsonObject ?? [];
        // A meeting counts as upcoming when the first ten characters of Starts compare ordinally
        // equal to or above V.Today, so a meeting whose date part equals V.Today is still listed.
        var upcoming = Bool(o, "upcoming") == true;
        var search = (Str(o, "search") ?? "").Trim().ToLowerInvariant();
        var store = new VereinStore(ctx.Data);
        // The limit is applied before the loop below, so at most that many RSVP lookups follow,
        // one per listed meeting.
        var meetings = (await store.MeetingsAsync(ct))
            .Where(m => !upcoming || string.CompareOrdinal(m.Starts.Length >= 10 ? m.Starts[..10] : m.Starts, V.Today) >= 0)
            .Where(m => search.Length == 0 || (m.Title + " " + m.Kind + " " + m.Place).ToLowerInvariant().Contains(search))
            .Take(Limit(args, 50, 500)).ToList();
        var arr = new JsonArray();
        foreach (var m in meetings)
        {
            var rsvps = await store.RsvpsAsync(m.Id, ct);
            // minutes_status is blank while no minutes text exists, even if a status is stored;
            // maybe answers are counted only in meeting.read.
            arr.Add(new JsonObject
            {
                ["id"] = m.Id, ["title"] = m.Title, ["kind"] = m.Kind, ["starts"] = m.Starts, ["place"] = m.Place,
                ["audience"] = m.Audience, ["status"] = m.Status,
                ["minutes_status"] = m.Minutes.Length == 0 ? "" : m.MinutesStatus,
                ["yes"] = rsvps.Count(x => x.Answer == "yes"), ["no"] = rsvps.Count(x => x.Answer == "no"),
            });
        }
        return Answer("applied", arr.Count + " Sitzung(en).", arr, null);
    }

    private static async Task<JsonNode?> MeetingReadAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
    {
        var store = new VereinStore(ctx.Data);
        var m = await store.MeetingAsync(Long(args, "id"), ct);
        if (m == null) return Answer("failed", "Sitzung nicht gefunden.", null, null);
        var rsvps = await store.RsvpsAsync(m.Id, ct);
        var data = MeetingFull(m);
        // invited is computed from the current people and board list through VereinStore.Audience,
        // so it follows today's members and roles, not those at any earlier invitation.
        data["invited"] = VereinStore.Audience(await store.PeopleAsync(ct), m.Audience, VereinSettings.BoardList(ctx)).Count();
        // invited_at is an ISO 8601 round-trip string, or JSON null while no invitation time is
        // stored.
        data["invited_at"] = m.InvitedAt?.ToString("o");
        data["yes"] = rsvps.Count(x => x.Answer == "yes");
        data["no"] = rsvps.Count(x => x.Answer == "no");
        data["maybe"] = rsvps.Count(x => x.Answer == "maybe");
        data["admin_url"] = AdminRoot + "meetings/" + m.Id;
        return Answer("applied", "Sitzung „" + m.Title + "“.", data, null);
    }

    private static async Task<JsonNode?> MeetingCreateAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
    {
        if (args is not JsonObject o) return Answer("failed", "Argumente fehlen.", null, null);
        var v = new Dictionary<string, object?>();
        var err = MeetingValues(ctx, o, v);
        if (err != null) return Answer("failed", err, null, null);
        // Title and start are checked after MeetingValues, so both must be present here: a title
        // of at least 3 characters and a start of at least 10 characters, that is at least a full
        // date such as 2027-03-14.
        if (v.GetValueOrDefault("title") is not string title || title.Length < 3)
            return Answer("failed", "Bitte einen Titel angeben (mindestens 3 Zeichen).", null, null);
        if (v.GetValueOrDefault("starts") is not string starts || starts.Length < 10)
            return Answer("failed", "Bitte den Termin angeben (2027-03-14T19:30).", null, null);
        var store = new VereinStore(ctx.Data);
        // A duplicate needs the same title ignoring case and exactly the same starts text; the
        // same title on another date or at another time is a new meeting.
        var existing = (await store.MeetingsAsync(ct)).FirstOrDefault(m => string.Equals(m.Title, title, StringComparison.OrdinalIgnoreCase) && m.Starts == starts);
        if (existing != null) return Answer("skipped-exists", "Die Sitzung „" + title + "“ gibt es schon.", new JsonObject { ["id"] = existing.Id }, null);
        // TryAdd never overwrites a value from the call; kind falls back to the first entry of
        // VereinAdmin.MeetingKinds.
        v.TryAdd("kind", VereinAdmin.MeetingKinds[0]);
        v.TryAdd("place", "");
        v.TryAdd("agenda", "");
        v.TryAdd("audience", "board");   // die meiste Zeit ist es eine Vorstandssitzung
        v.TryAdd("status", "planned");
        v.TryAdd("minutes", "");
        v.TryAdd("minutes_status", "draft");
        // ein final eingestelltes Protokoll heißt: die Sitzung hat stattgefunden
        if (v["minutes_status"] as string == "final" && v["status"] as string == "planned" && !o.ContainsKey("status")) v["status"] = "held";
        v["created"] = DateTime.UtcNow;
        var id = await store.Meetings.InsertAsync(v, ct);
        ctx.Log($"Sitzung #{id} „{title}“ angelegt über eine Operation");
        // No invitation is sent here; the undo record names meeting.remove with just the new id.
        return Answer("applied", "Sitzung „" + title + "“ angelegt (keine Einladung verschickt).",
            new JsonObject { ["id"] = id, ["admin_url"] = AdminRoot + "meetings/" + id },
            Undo(MeetingRemove, new JsonObject { ["id"] = id }));
    }

    private static async Task<JsonNode?> MeetingUpdateAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
    {
        var id = Long(args, "id");
        // Unlike create, update rejects only title and starts values that are given and invalid;
        // keys left out keep their stored values.
        if (args is not JsonObject o || id <= 0) return Answer("failed", "Bitte die id der Sitzung angeben.", null, null);
        var store = new VereinStore(ctx.Data);
        var m = await store.MeetingAsync(id, ct);
        if (m == null) return Answer("failed", "Sitzung nicht gefunden.", null, null);
        var v = new Dictionary<string, object?>();
        var err = MeetingValues(ctx, o, v);
        if (err != null) return Answer("failed", err, null, null);
        if (v.TryGetValue("title", out var t) && t is string s && s.Length < 3) return Answer("failed", "Der Titel braucht mindestens 3 Zeichen.", null, null);
        if (v.TryGetValue("starts", out var st) && st is string starts && starts == "") return Answer("failed", "Eine Sitzung braucht einen Termin.", null, null);
        // Keys that MeetingValues does not know are ignored, so a call naming only such keys
        // answers skipped rather than failed.
        if (v.Count == 0) return Answer("skipped", "Nichts zu ändern.", null, null);
        // ein final eingestelltes Protokoll heißt: die geplante Sitzung hat stattgefunden
        if (v.GetValueOrDefault("minutes_status") as string == "final" && m.Status == "planned" && !v.ContainsKey("status")) v["status"] = "held";
        // A final minutes status has moved a stored planned meeting to held unless the call set
        // status itself. The undo record is MeetingFull of the meeting as loaded, and the message
        // uses the old title even when the title changed.
        await store.Meetings.UpdateAsync(m.Id, v, ct);
        return Answer("applied", "Sitzung „" + m.Title + "“ geändert (keine E-Mail verschickt).",
            new JsonObject { ["id"] = m.Id }, Undo(MeetingRestore, MeetingFull(m)));
    }

    private static async Task<JsonNode?> MeetingRestoreAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
    {
        // Writes all recorded columns back through MeetingValues, so a recorded value that no
        // longer validates, such as a kind no longer in the list or an audience naming a role that
        // was removed, makes the whole restore fail; a meeting that is gone answers skipped.
        if (args is not JsonObject o) return Answer("failed", "Argumente fehlen.", null, null);
        var store = new VereinStore(ctx.Data);
        var m = await store.MeetingAsync(Long(o, "id"), ct);
        if (m == null) return Answer("skipped", "Die Sitzung gibt es nicht mehr.", null, null);
        var v = new Dictionary<string, object?>();
        var err = MeetingValues(ctx, o, v);
        if (err != null) return Answer("failed", err, null, null);
        if (v.Count > 0) await store.Meetings.UpdateAsync(m.Id, v, ct);
        return Answer("applied", "Sitzung wiederhergestellt.", null, null);
    }

    // ================================================================================ Dokumente

    /// <summary>Lädt die Änderungen eines Dokument-Aufrufs in ein Wertepaket.</summary>
    private static string? DocValues(IPluginContext ctx, JsonObject o, Dictionary<string, object?> v)
    {
        // Title and body are taken as given, kind accepts only the three lowercase words after
        // trimming, and audience goes through the same canonical lookup as meetings.
        if (Str(o, "title") is { } title) v["title"] = V.Clip(title, 160);
        if (Str(o, "body") is { } body) v["body"] = V.Clip(body, 30000);
        if (Str(o, "kind") is { } kind)
        {
            if (kind.Trim() is not ("confirm" or "sign" or "read")) return "kind ist confirm, sign oder read.";
            v["kind"] = kind.Trim();
        }
        if (Str(o, "audience") is { } aud)
        {
            var canonical = Audience(ctx, aud);
            if (canonical == null) return AudienceError(ctx);
            v["audience"] = canonical;
        }
        if (!Date(o, "due", out var due)) return "„due“ ist kein Datum (2027-02-01).";
        // due keeps only the date part of the cleaned value, and a blank due stores "" and so
        // removes the deadline.
        if (due != null) v["due"] = due.Length >= 10 ? due[..10] : due;
        // archived enters v only when readable as a bool, so "archived": "maybe" is ignored rather
        // than rejected.
        if (Bool(o, "archived") is { } archived) v["archived"] = archived;
        return null;
    }

    /// <summary>
    /// title, body, kind and audience are always strings here, which DocUpdateAsync relies on when
    /// it reads them back with GetValue&lt;string&gt;.
    /// </summary>
    private static JsonObject DocFull(Doc d)
        => new()
        {
            ["id"] = d.Id, ["title"] = d.Title, ["body"] = d.Body, ["kind"] = d.Kind,
            ["audience"] = d.Audience, ["due"] = d.Due, ["archived"] = d.Archived,
        };

    /// <summary>Wie viele zur Zielgruppe zählen und wie viele davon geantwortet haben (für die Liste und doc.read).</summary>
    private static async Task<(int Answered, int Of)> DocCountsAsync(IPluginContext ctx, VereinStore store, Doc d,
        IReadOnlyList<Person> people, CancellationToken ct)
    {
        // People are reduced to their MemberIds, and only answers from those ids count. An
        // audience of 5 board members with 7 answers in total, 4 of them from the board, gives (4,
        // 5); the other 3 appear only in answers_total of doc.read.
        var target = VereinStore.Audience(people, d.Audience, VereinSettings.BoardList(ctx)).Select(p => p.MemberId).ToHashSet();
        var answers = await store.AnswersOfDocAsync(d.Id, ct);
        return (answers.Count(a => target.Contains(a.MemberId)), target.Count);
    }

    private static async Task<JsonNode?> DocListAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
    {
        // Only an explicit true shows the archive; otherwise only active documents are listed, so
        // one call never mixes the two.
        var archived = args is JsonObject o && Bool(o, "archived") == true;
        var store = new VereinStore(ctx.Data);
        var people = await store.PeopleAsync(ct);
        var arr = new JsonArray();
        // People are loaded once and shared by all documents, while answers are fetched again for
        // each document.
        foreach (var d in await store.DocsAsync(archived, ct))
        {
            var (answered, of) = await DocCountsAsync(ctx, store, d, people, ct);
            arr.Add(new JsonObject
            {
                ["id"] = d.Id, ["title"] = d.Title, ["kind"] = d.Kind, ["audience"] = d.Audience,
                ["due"] = d.Due, ["archived"] = d.Archived, ["created"] = d.Created?.ToString("o"),
                ["answered"] = answered, ["of"] = of,
            });
        }
        return Answer("applied", arr.Count + " Dokument(e)" + (archived ? " im Archiv." : "."), arr, null);
    }

    private static async Task<JsonNode?> DocReadAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
    {
        var store = new VereinStore(ctx.Data);
        var d = await store.DocAsync(Long(args, "id"), ct);
        if (d == null) return Answer("failed", "Dokument nicht gefunden.", null, null);
        var (answered, of) = await DocCountsAsync(ctx, store, d, await store.PeopleAsync(ct), ct);
        var data = DocFull(d);
        data["file_name"] = d.FileName;
        data["answered"] = answered;
        data["of"] = of;
        data["answers_total"] = (await store.AnswersOfDocAsync(d.Id, ct)).Count;  // auch Antworten außerhalb der Zielgruppe
        data["admin_url"] = AdminRoot + "docs/" + d.Id;
        return Answer("applied", "Dokument „" + d.Title + "“.", data, null);
    }

    private static async Task<JsonNode?> DocCreateAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
    {
        if (args is not JsonObject o) return Answer("failed", "Argumente fehlen.", null, null);
        var v = new Dictionary<string, object?>();
        var err = DocValues(ctx, o, v);
        if (err != null) return Answer("failed", err, null, null);
        if (v.GetValueOrDefault("title") is not string title || title.Length < 3)
            return Answer("failed", "Bitte einen Titel angeben (mindestens 3 Zeichen).", null, null);
        var store = new VereinStore(ctx.Data);
        // The title was checked after DocValues, and a document counts as existing only when an
        // active one has the same title ignoring case, so a title that is only in the archive can
        // be published again.
        var existing = (await store.DocsAsync(false, ct)).FirstOrDefault(d => string.Equals(d.Title, title, StringComparison.OrdinalIgnoreCase));
        if (existing != null) return Answer("skipped-exists", "Das Dokument „" + title + "“ gibt es schon.", new JsonObject { ["id"] = existing.Id }, null);
        // Missing values default to an empty body, kind confirm, audience all and no deadline.
        var id = await store.InsertDocAsync(title,
            v.GetValueOrDefault("body") as string ?? "", v.GetValueOrDefault("kind") as string ?? "confirm",
            v.GetValueOrDefault("audience") as string ?? "all", v.GetValueOrDefault("due") as string ?? "", "Operation", ct);
        ctx.Log($"Dokument #{id} „{title}“ angelegt über eine Operation");
        return Answer("applied", "Dokument „" + title + "“ veröffentlicht (keine E-Mail verschickt).",
            new JsonObject { ["id"] = id, ["admin_url"] = AdminRoot + "docs/" + id },
            Undo(DocRemove, new JsonObject { ["id"] = id }));
    }

    private static async Task<JsonNode?> DocUpdateAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
    {
        var id = Long(args, "id");
        if (args is not JsonObject o || id <= 0) return Answer("failed", "Bitte die id des Dokuments angeben.", null, null);
        var store = new VereinStore(ctx.Data);
        if (await store.DocAsync(id, ct) is not { } d) return Answer("failed", "Dokument nicht gefunden.", null, null);
        var v = new Dictionary<string, object?>();
        var err = DocValues(ctx, o, v);
        if (err != null) return Answer("failed", err, null, null);
        if (v.TryGetValue("title", out var t) && t is string s && s.Length < 3) return Answer("failed", "Der Titel braucht mindestens 3 Zeichen.", null, null);
        // Die Antworten sind der Nachweis: was schon geantwortet wurde, bleibt so stehen.
        var answers = (await store.AnswersOfDocAsync(d.Id, ct)).Count;
        // Only content keys whose new value differs from the stored one count. After 3 answers,
        // resending the unchanged title with a new due date passes, while a new body makes the
        // call fail; due and archived stay changeable either way.
        var contentKeys = new[] { "title", "body", "kind", "audience" }.Where(k => v.ContainsKey(k) && !Equals(v[k], DocFull(d)[k].GetValue<string>())).ToList();
        if (answers > 0 && contentKeys.Count > 0)
            return Answer("failed", "Auf „" + d.Title + "“ haben schon " + answers
                + " geantwortet – Titel, Text, Art und Zielgruppe bleiben (Nachweis). Ändern lassen sich Frist und Archiv; für einen neuen Text ein neues Dokument anlegen.", null, null);
        // The empty check comes after the lock, and unchanged content keys stay in v and are
        // simply written again with the same values.
        if (v.Count == 0) return Answer("skipped", "Nichts zu ändern.", null, null);
        await store.Docs.UpdateAsync(d.Id, v, ct);
        // The undo record is DocFull of the document as loaded; doc.restore drops its content keys
        // again if answers exist by then.
        return Answer("applied", "Dokument „" + d.Title + "“ geändert" + (v.GetValueOrDefault("archived") is true ? " (archiviert)." : "."),
            new JsonObject { ["id"] = d.Id }, Undo(DocRestore, DocFull(d)));
    }

    /// <summary>
    /// Any document with answers is kept and answered skipped; otherwise the attached file, when
    /// there is one, is deleted before the row.
    /// </summary>
    private static async Task<JsonNode?> DocRemoveAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
    {
        var store = new VereinStore(ctx.Data);
        var d = await store.DocAsync(Long(args, "id"), ct);
        if (d == null) return Answer("skipped", "Das Dokument gibt es nicht mehr.", null, null);
        if ((await store.AnswersOfDocAsync(d.Id, ct)).Count > 0)
            return Answer("skipped", "Auf „" + d.Title + "“ wurde schon geantwortet – es bleibt (Nachweis); archivieren statt löschen.", null, null);
        if (d.File.Length > 0) await ctx.Files.DeleteAsync(d.File, ct);
        await store.Docs.DeleteAsync(d.Id, ct);  // ohne Antworten fällt hier nichts
        return Answer("applied", "Dokument entfernt.", null, null);
    }

    private static async Task<JsonNode?> DocRestoreAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
    {
        if (args is not JsonObject o) return Answer("failed", "Argumente fehlen.", null, null);
        var store = new VereinStore(ctx.Data);
        if (await store.DocAsync(Long(o, "id"), ct) is not { } d) return Answer("skipped", "Das Dokument gibt es nicht mehr.", null, null);
        var v = new Dictionary<string, object?>();
        var err = DocValues(ctx, o, v);
        if (err != null) return Answer("failed", err, null, null);
        // The answer count is read at restore time, so answers given after the change keep the
        // current content, while due and archived are still restored.
        if ((await store.AnswersOfDocAsync(d.Id, ct)).Count > 0)
            foreach (var k in new[] { "title", "body", "kind", "audience" }) v.Remove(k);  // mit Antworten bleibt der Inhalt
        if (v.Count > 0) await store.Docs.UpdateAsync(d.Id, v, ct);
        return Answer("applied", "Dokument wiederhergestellt.", null, null);
    }

    // ================================================================================= Vorlagen

    /// <summary>Lädt die Änderungen eines Vorlagen-Aufrufs in ein Wertepaket.</summary>
    private static string? TemplateValues(JsonObject o, Dictionary<string, object?> v)
    {
        // Only name has a length rule; kind must be one of the three lowercase words after
        // trimming, and title and body may be blank.
        if (Str(o, "name") is { } name) v["name"] = V.Clip(name, 120);
        if (Str(o, "kind") is { } kind)
        {
            if (kind.Trim() is not ("document" or "agenda" or "minutes")) return "kind ist document, agenda oder minutes.";
            v["kind"] = kind.Trim();
        }
        if (Str(o, "title") is { } title) v["title"] = V.Clip(title, 160);
        if (Str(o, "body") is { } body) v["body"] = V.Clip(body, 30000);
        // The length check runs on the processed name, so a blank or one-character name fails in
        // create, update and restore alike.
        if (v.TryGetValue("name", out var n) && n is string s && s.Length < 2) return "Der Name braucht mindestens 2 Zeichen.";
        return null;
    }

    private static JsonObject TemplateFull(Template t)
        => new() { ["id"] = t.Id, ["name"] = t.Name, ["kind"] = t.Kind, ["title"] = t.Title, ["body"] = t.Body };

    private static async Task<JsonNode?> TemplateListAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
    {
        // A missing or empty kind lists all templates; otherwise the trimmed kind is passed to the
        // store as typed, without checking it against the three allowed kinds.
        var kind = args is JsonObject o && Str(o, "kind") is { Length: > 0 } k ? k.Trim() : null;
        var arr = new JsonArray();
        foreach (var t in await new VereinStore(ctx.Data).TemplatesAsync(kind, ct))
            arr.Add(new JsonObject { ["id"] = t.Id, ["name"] = t.Name, ["kind"] = t.Kind, ["title"] = t.Title });
        return Answer("applied", arr.Count + " Vorlage(n).", arr, null);
    }

    private static async Task<JsonNode?> TemplateReadAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
    {
        var t = await new VereinStore(ctx.Data).TemplateAsync(Long(args, "id"), ct);
        return t == null ? Answer("failed", "Vorlage nicht gefunden.", null, null) : Answer("applied", "Vorlage „" + t.Name + "“.", TemplateFull(t), null);
    }

    private static async Task<JsonNode?> TemplateCreateAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
    {
        if (args is not JsonObject o) return Answer("failed", "Argumente fehlen.", null, null);
        var v = new Dictionary<string, object?>();
        var err = TemplateValues(o, v);
        if (err != null) return Answer("failed", err, null, null);
        // create also requires that a name be given at all, which TemplateValues does not enforce.
        if (v.GetValueOrDefault("name") is not string name || name.Length < 2) return Answer("failed", "Bitte einen Namen angeben.", null, null);
        v.TryAdd("kind", "document");
        v.TryAdd("title", "");
        v.TryAdd("body", "");
        var store = new VereinStore(ctx.Data);
        // Names are unique per kind ignoring case, so "Tagesordnung JHV" may exist once as agenda
        // and once as document.
        var existing = (await store.TemplatesAsync(null, ct)).FirstOrDefault(t => t.Kind == (string)v["kind"] && string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
        if (existing != null) return Answer("skipped-exists", "Die Vorlage „" + name + "“ gibt es schon.", new JsonObject { ["id"] = existing.Id }, null);
        v["created"] = DateTime.UtcNow;
        var id = await store.Templates.InsertAsync(v, ct);
        // The undo record names template.remove with the new id.
        return Answer("applied", "Vorlage „" + name + "“ angelegt.", new JsonObject { ["id"] = id }, Undo(TemplateRemove, new JsonObject { ["id"] = id }));
    }

    private static async Task<JsonNode?> TemplateUpdateAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
    {
        var id = Long(args, "id");
        if (args is not JsonObject o || id <= 0) return Answer("failed", "Bitte die id der Vorlage angeben.", null, null);
        var store = new VereinStore(ctx.Data);
        if (await store.TemplateAsync(id, ct) is not { } t) return Answer("failed", "Vorlage nicht gefunden.", null, null);
        var v = new Dictionary<string, object?>();
        var err = TemplateValues(o, v);
        if (err != null) return Answer("failed", err, null, null);
        if (v.Count == 0) return Answer("skipped", "Nichts zu ändern.", null, null);
        await store.Templates.UpdateAsync(t.Id, v, ct);
        // The undo record is the full template as loaded, and the message keeps the old name even
        // when the name changed.
        return Answer("applied", "Vorlage „" + t.Name + "“ geändert.", new JsonObject { ["id"] = t.Id }, Undo(TemplateRestore, TemplateFull(t)));
    }

    private static async Task<JsonNode?> TemplateDeleteAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
    {
        var store = new VereinStore(ctx.Data);
        if (await store.TemplateAsync(Long(args, "id"), ct) is not { } t) return Answer("failed", "Vorlage nicht gefunden.", null, null);
        // The row is deleted before the record is built, which works because t was loaded above.
        await store.Templates.DeleteAsync(t.Id, ct);
        var full = TemplateFull(t);
        full.Remove("id");  // die Aufzeichnung läuft auf einem Neuanlegen hinaus (template.recreate), nicht auf einem Wiederherstellen
        // The answer carries no data; recreating through the undo record inserts a new row, so the
        // old id does not come back.
        return Answer("applied", "Vorlage „" + t.Name + "“ gelöscht.", null, Undo(TemplateRecreate, full));
    }

    /// <summary>
    /// The undo of meeting.create: removes the meeting with its RSVPs; a meeting that is already
    /// gone answers skipped.
    /// </summary>
    private static async Task<JsonNode?> MeetingRemoveAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
    {
        var store = new VereinStore(ctx.Data);
        if (await store.MeetingAsync(Long(args, "id"), ct) is not { } m) return Answer("skipped", "Die Sitzung gibt es nicht mehr.", null, null);
        await store.Rsvps.DeleteWhereAsync(DataQuery.Everything.Eq("meeting_id", m.Id), ct);
        await store.Meetings.DeleteAsync(m.Id, ct);
        return Answer("applied", "Sitzung entfernt.", null, null);
    }

    private static async Task<JsonNode?> TemplateRemoveAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
    {
        var store = new VereinStore(ctx.Data);
        // Deletes without further checks; a template that is already gone answers skipped.
        if (await store.TemplateAsync(Long(args, "id"), ct) is not { } t) return Answer("skipped", "Die Vorlage gibt es nicht mehr.", null, null);
        await store.Templates.DeleteAsync(t.Id, ct);
        return Answer("applied", "Vorlage entfernt.", null, null);
    }

    private static async Task<JsonNode?> TemplateRestoreAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
    {
        if (args is not JsonObject o) return Answer("failed", "Argumente fehlen.", null, null);
        var store = new VereinStore(ctx.Data);
        if (await store.TemplateAsync(Long(o, "id"), ct) is not { } t) return Answer("skipped", "Die Vorlage gibt es nicht mehr.", null, null);
        var v = new Dictionary<string, object?>();
        var err = TemplateValues(o, v);
        if (err != null) return Answer("failed", err, null, null);
        // Only keys present in the record are written; a record from template.update carries name,
        // kind, title and body, so the whole template returns to its earlier state.
        if (v.Count > 0) await store.Templates.UpdateAsync(t.Id, v, ct);
        return Answer("applied", "Vorlage wiederhergestellt.", null, null);
    }

    private static async Task<JsonNode?> TemplateRecreateAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
    {
        if (args is not JsonObject o) return Answer("failed", "Argumente fehlen.", null, null);
        var v = new Dictionary<string, object?>();
        // Any validation error and a missing name give the same single message.
        if (TemplateValues(o, v) != null || v.GetValueOrDefault("name") is not string { Length: >= 2 })
            return Answer("failed", "Die Vorlage lässt sich so nicht anlegen.", null, null);
        // kind falls back to document, while title and body are written only when the record holds
        // them.
        v.TryAdd("kind", "document");
        v["created"] = DateTime.UtcNow;
        var id = await new VereinStore(ctx.Data).Templates.InsertAsync(v, ct);
        // The new id is returned without an undo record.
        return Answer("applied", "Vorlage wieder angelegt.", new JsonObject { ["id"] = id }, null);
    }

    // ================================================================== Uploads (Mitglieder)

    private static async Task<JsonNode?> UploadListAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
    {
        var o = args as JsonObject ?? [];
        var pending = Bool(o, "pending") == true;
        var kind = Str(o, "kind") is { Length: > 0 } k ? k.Trim() : null;
        var eventId = Long(o, "event_id");
        var store = new VereinStore(ctx.Data);
        // Uploader names come only from people with an account, keyed by MemberId; an upload whose
        // MemberId matches none of them shows an empty from.
        var names = (await store.PeopleAsync(ct)).Where(p => p.HasAccount).ToDictionary(p => p.MemberId, p => p.Name);
        // pending keeps the uploads not yet approved, and event_id filters only when positive, so
        // 0 lists uploads with any event or none.
        var list = (await store.UploadsAsync(kind, ct))
            .Where(u => !pending || !u.Approved)
            .Where(u => eventId <= 0 || u.EventId == eventId).ToList();
        var arr = new JsonArray();
        foreach (var u in list.Take(Limit(args, 100, 1000)))
            arr.Add(new JsonObject
            {
                ["id"] = u.Id, ["title"] = u.Title, ["file_name"] = u.FileName, ["kind"] = u.Kind,
                ["from"] = names.TryGetValue(u.MemberId, out var name) ? name : "", ["taken"] = u.Taken,
                ["created"] = u.Created?.ToString("o"), ["event_id"] = u.EventId,
                ["approved"] = u.Approved, ["shared"] = u.Shared,
                ["admin_url"] = AdminRoot + "uploads/" + u.Id,
            });
        // The count covers all matches before the limit, while data holds at most limit entries.
        return Answer("applied", list.Count + " Upload(s)" + (pending ? ", die auf Freigabe warten." : "."), arr, null);
    }

    /// <summary>Die änderbaren Felder eines Uploads (Freigabe, Sichtbarkeit, Termin) aus dem Aufruf.</summary>
    private static async Task<string?> UploadValuesAsync(VereinStore store, JsonObject o, Dictionary<string, object?> v, CancellationToken ct)
    {
        // approved and shared enter v before the event check, so they survive when that check
        // fails; upload.restore depends on this order.
        if (Bool(o, "approved") is { } appr) v["approved"] = appr;
        if (Bool(o, "shared") is { } shr) v["shared"] = shr;
        // event_id is taken whenever the key is present: 0, or any value Long cannot read,
        // detaches the upload, while a negative id or one EventAsync does not find is an error;
        // event_id 99 with no such event fails with "Termin 99 gibt es nicht".
        if (o.ContainsKey("event_id"))
        {
            var ev = Long(o, "event_id");
            if (ev < 0 || (ev > 0 && await store.EventAsync(ev, ct) == null))
                return "Termin " + ev + " gibt es nicht (event.list; 0 = keiner).";
            v["event_id"] = ev;
        }
        return null;
    }

    private static async Task<JsonNode?> UploadUpdateAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
    {
        var id = Long(args, "id");
        if (args is not JsonObject o || id <= 0) return Answer("failed", "Bitte die id des Uploads angeben.", null, null);
        var store = new VereinStore(ctx.Data);
        if (await store.UploadAsync(id, ct) is not { } u) return Answer("failed", "Upload nicht gefunden.", null, null);
        var v = new Dictionary<string, object?>();
        var err = await UploadValuesAsync(store, o, v, ct);
        if (err != null) return Answer("failed", err, null, null);
        if (v.Count == 0) return Answer("skipped", "Nichts zu ändern.", null, null);
        await store.Uploads.UpdateAsync(u.Id, v, ct);
        // The undo record holds approval, visibility and event as loaded, so upload.restore puts
        // all three back together.
        return Answer("applied", "Upload „" + (u.Title.Length > 0 ? u.Title : u.FileName) + "“ geändert.",
            new JsonObject { ["id"] = u.Id },
            Undo(UploadRestore, new JsonObject { ["id"] = u.Id, ["approved"] = u.Approved, ["shared"] = u.Shared, ["event_id"] = u.EventId }));
    }

    private static async Task<JsonNode?> UploadRestoreAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
    {
        if (args is not JsonObject o) return Answer("failed", "Argumente fehlen.", null, null);
        var store = new VereinStore(ctx.Data);
        if (await store.UploadAsync(Long(o, "id"), ct) is not { } u) return Answer("skipped", "Den Upload gibt es nicht mehr.", null, null);
        var v = new Dictionary<string, object?>();
        // When the recorded event no longer exists, the error is not returned; event_id is set to
        // 0 while the approved and shared values already in v are still restored.
        if (await UploadValuesAsync(store, o, v, ct) != null) v["event_id"] = 0;  // ehemaliger Termin: ohne
        // A restore answers applied even when nothing was written, and gives no undo record.
        if (v.Count > 0) await store.Uploads.UpdateAsync(u.Id, v, ct);
        return Answer("applied", "Upload wiederhergestellt.", null, null);
    }
}
