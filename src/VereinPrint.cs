/*
 * Turns the site's print settings into a shared letterhead and renders club documents from it as
 * PDF bytes. Declare registers four settings. LetterheadAsync reads them once, caps the number of
 * lines, fills gaps from the club name and site host, and loads the first logo that works. Each
 * document method creates a PrintLayout with that letterhead, calls its blocks in reading order
 * and ends with ToBytes. Result then wraps the bytes in an inline file response named by FileName.
 */
using System.Text;

namespace NorreRo.Plugin.Verein;

public static class VereinPrint
{
    /// <summary>
    /// These keys are used both to declare the settings and to read them back in LetterheadAsync,
    /// so the two places must stay in step.
    /// </summary>
    public const string Logo = "printLogo";
    public const string Head = "printHead";
    public const string Foot = "printFoot";
    public const string Color = "printColor";

    public static void Declare(ISettingsBuilder s)
    {
        // The colour default matches the fallback in LetterheadAsync, so an unset colour and an
        // invalid colour print the same.
        s.Add(new SettingSpec(Logo, "verein.print.set.logo", SettingKind.Image)
            { Group = "verein.print.set.group", Help = "verein.print.set.logoHelp" })
         .Add(new SettingSpec(Head, "verein.print.set.head", SettingKind.Lines)
            { AddLabel = "verein.print.set.line", Help = "verein.print.set.headHelp" })
         .Add(new SettingSpec(Foot, "verein.print.set.foot", SettingKind.Lines)
            { AddLabel = "verein.print.set.line", Help = "verein.print.set.footHelp" })
         .Add(new SettingSpec(Color, "verein.print.set.color", SettingKind.Color)
            { Default = "#334155", Help = "verein.print.set.colorHelp" });
    }

    // ── Letterhead from the site's own settings ──────────────────────────────

    internal sealed record Letterhead(string Club, IReadOnlyList<string> Head, IReadOnlyList<string> Foot,
        (double R, double G, double B) Accent, PluginImage Logo, IPluginContext Ctx)
    {
        /// <summary>
        /// Forwards to the context's translation, so document methods need only the letterhead and
        /// not a separate context.
        /// </summary>
        public string T(string key, params object[] args) => Ctx.T(key, args);
    }

    /// <summary>
    /// Head is capped at 7 lines and foot at 3. An empty head becomes the club name and the host
    /// with empty entries dropped. An empty foot becomes one line, "club · host", or just the club
    /// when there is no host.
    /// </summary>
    internal static async Task<Letterhead> LetterheadAsync(IPluginContext ctx, CancellationToken ct)
    {
        var club = VereinSettings.Club(ctx);
        var host = HostOf(ctx.Site.Origin);
        var head = Lines(ctx.Settings.Get(Head), 7);
        if (head.Count == 0) head = new[] { club, host }.Where(x => x.Length > 0).ToList();
        var foot = Lines(ctx.Settings.Get(Foot), 3);
        if (foot.Count == 0) foot = new List<string> { club + (host.Length > 0 ? " · " + host : "") };
        var hex = ctx.Settings.Get(Color);
        // Accepts only '#' followed by exactly six hex digits; "#abc" or "334155" fall back to the
        // default, so Rgb never sees malformed input.
        var color = hex is { Length: 7 } h && h[0] == '#' && h[1..].All(Uri.IsHexDigit) ? h : "#334155";
        // Logo: the cms's own setting first, then a plugin field of its own, then the site logo
        PluginImage? logo = null;
        // Candidates are tried in order and blank ids are skipped; the first image that loads
        // wins, and if none loads the letterhead carries a null logo.
        foreach (var id in new[] { ctx.Settings.Get(Logo), ctx.Settings.Get("instaLogo"), SiteLogo(ctx.Site) })
        {
            if (string.IsNullOrWhiteSpace(id)) continue;
            // A load that throws is treated like a missing image, so the loop moves on to the next
            // candidate instead of failing the document.
            try { logo = await ctx.Site.LoadImageAsync(id.Trim(), 600, ct); } catch { logo = null; }
            if (logo is not null) break;
        }
        return new Letterhead(club, head, foot, Rgb(color), logo, ctx);
    }

    // IPluginSite.LogoUrl only exists in newer hosts; on an older one the call fails with
    // MissingMethodException, so it is kept in a separate, non-inlined method.
    private static string SiteLogo(IPluginSite site)
    {
        // Only MissingMethodException is caught; any other failure from LogoOf still propagates to
        // LetterheadAsync.
        try { return LogoOf(site); } catch (MissingMethodException) { return ""; }
    }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static string LogoOf(IPluginSite site) => site.LogoUrl ?? "";

    /// <summary>
    /// A relative or malformed origin yields an empty host, which the head and foot fallbacks then
    /// leave out.
    /// </summary>
    private static string HostOf(string origin) =>
        Uri.TryCreate(origin, UriKind.Absolute, out var u) ? u.Host : "";

    /// <summary>
    /// Removing '\r' lets CRLF text split cleanly; trimmed blank lines are dropped before the cap,
    /// and null gives an empty list.
    /// </summary>
    private static List<string> Lines(string? s, int max) =>
        (s ?? "").Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Take(max).ToList();

    /// <summary>
    /// Each hex pair is scaled to 0..1; for "#334155", 0x33=51 gives 0.2, 0x41=65 gives about 0.255
    /// and 0x55=85 gives about 0.333.
    /// </summary>
    private static (double R, double G, double B) Rgb(string hex) =>
        (Convert.ToInt32(hex.Substring(1, 2), 16) / 255d,
         Convert.ToInt32(hex.Substring(3, 2), 16) / 255d,
         Convert.ToInt32(hex.Substring(5, 2), 16) / 255d);

    /// <summary>
    /// no-store tells caches not to keep the file, and nosniff stops the browser from guessing
    /// another content type than PDF.
    /// </summary>
    internal static PluginResult Result(byte[] pdf, string name) =>
        PluginResult.File(pdf, "application/pdf")
            // inline + a safe name — the browser opens it
            .WithHeader("Content-Disposition", $"inline; filename=\"{FileName(name)}.pdf\"")
            .WithHeader("X-Content-Type-Options", "nosniff")
            .WithHeader("Cache-Control", "private, no-store");

    // Filename without quotes or path tricks, umlauts folded
    internal static string FileName(string title)
    {
        // Each umlaut or ß becomes two ASCII letters, and any other non-ASCII letter is treated
        // like punctuation.
        var fold = new Dictionary<char, string>
        {
            ['ä'] = "ae", ['ö'] = "oe", ['ü'] = "ue", ['Ä'] = "Ae", ['Ö'] = "Oe", ['Ü'] = "Ue", ['ß'] = "ss"
        };
        var sb = new StringBuilder();
        // Runs of other characters collapse to one hyphen, and none is added at the start; "Übung
        // & Spiel" gives "Uebung-Spiel".
        foreach (var c in title.Trim())
        {
            if (fold.TryGetValue(c, out var f)) sb.Append(f);
            else if (char.IsAsciiLetterOrDigit(c)) sb.Append(c);
            else if (sb.Length > 0 && sb[^1] != '-') sb.Append('-');
        }
        var s = sb.ToString().Trim('-');
        // An all-symbol title falls back to "dokument"; longer names are cut to 80 characters
        // after trimming.
        return s.Length == 0 ? "dokument" : s[..Math.Min(s.Length, 80)];
    }

    /// <summary>
    /// Any kind other than "sign" or "read", including an empty one, is labelled as a confirmation.
    /// </summary>
    private static string DocKind(Letterhead lh, string k) => lh.T(k switch
    {
        "sign" => "verein.print.kind.sign",
        "read" => "verein.print.kind.read",
        _ => "verein.print.kind.confirm"
    });

    /// <summary>
    /// Any answer other than "yes" or "no" is labelled as maybe.
    /// </summary>
    private static string Reply(Letterhead lh, string a) => lh.T(a switch
    {
        "yes" => "verein.print.reply.yes",
        "no" => "verein.print.reply.no",
        _ => "verein.print.reply.maybe"
    });

    // ── Documents ─────────────────────────────────────────────────────────────

    internal static byte[] Document(Letterhead lh, Doc d, Answer? mine = null,
        IReadOnlyList<(string Name, Answer? A)>? proof = null)
    {
        // mine prints the reader's own answer. With neither mine nor proof, a "sign" notice gets
        // blank signature lines. proof adds the answer table, and mine and proof may both appear.
        var ctx = lh.Ctx;
        var pr = new PrintLayout(lh, d.Title);
        // The due date is appended only when Due is non-empty.
        pr.Kicker(DocKind(lh, d.Kind) + (d.Due.Length > 0 ? lh.T("verein.print.dueBy", V.Date(ctx, d.Due)) : ""));
        pr.Title(d.Title);
        pr.Facts(
            (lh.T("verein.print.date"), V.Day(ctx, d.Created)),
            (lh.T("verein.print.attachment"), d.FileName.Length > 0 ? lh.T("verein.print.inMemberArea", d.FileName) : ""));
        pr.Body(d.Body);
        // Only status "accepted" counts as agreement; every other status prints as declined with
        // its timestamp.
        if (mine is not null)
            pr.Box(mine.Status == "accepted"
                ? lh.T(d.Kind == "sign" ? "verein.print.mine.signed" : d.Kind == "read" ? "verein.print.mine.read" : "verein.print.mine.confirmed", V.Stamp(ctx, mine.At), mine.Signature)
                : lh.T("verein.print.mine.declined", V.Stamp(ctx, mine.At)));
        else if (proof is null && d.Kind == "sign")
            // No answer: a blank signature block to sign on paper
            pr.Signatures(lh.T("verein.print.placeDate"), lh.T("verein.print.signature"));
        if (proof is not null)
        {
            // Who gave which answer, and where there was a signature, the signature
            var answered = proof.Count(x => x.A is not null);
            // Rows with a null answer still count in the total, e.g. 12 answered of 20 listed.
            pr.Heading(lh.T("verein.print.proof", answered, proof.Count));
            // Column widths are fractions that add up to 1.00, as in the other tables.
            pr.Table(new[] { lh.T("verein.print.col.name"), lh.T("verein.print.col.answer"), lh.T("verein.print.signature"), lh.T("verein.print.col.when") }, new[] { .32, .18, .28, .22 },
                proof.Select(x => new[]
                {
                    x.Name,
                    lh.T(x.A is null ? "verein.print.open"
                         : x.A.Status == "accepted" ? (d.Kind == "read" ? "verein.print.ans.read" : d.Kind == "sign" ? "verein.print.ans.signed" : "verein.print.ans.confirmed")
                         : "verein.print.ans.declined"),
                    x.A?.Signature ?? "", V.Stamp(ctx, x.A?.At)
                }).ToList());
        }
        return pr.ToBytes();
    }

    internal static byte[] Participants(Letterhead lh, Event e,
        IReadOnlyList<(Person Person, EventReply? Reply)> list)
    {
        // Cnt and row are local functions declared after the return; they capture lh and list.
        var pr = new PrintLayout(lh, lh.T("verein.print.participantsTitle", e.Title));
        pr.Kicker(lh.T("verein.print.participants") + (e.Kind.Length > 0 ? " · " + e.Kind : ""));
        pr.Title(e.Title);
        pr.Facts(
            (lh.T("verein.print.col.when"), V.When(lh.Ctx, e.Starts)),
            (lh.T("verein.print.where"), e.Place), (lh.T("verein.print.meetingPoint"), e.Meeting),
            (lh.T("verein.print.state"), lh.T("verein.print.counts", Cnt("yes"), Cnt("maybe"), Cnt("no"), list.Count(x => x.Reply is null))));
        // The last column prints an empty box to tick attendance on paper.
        pr.Table(new[] { lh.T("verein.print.col.name"), lh.T("verein.print.col.answer"), lh.T("verein.print.col.note"), lh.T("verein.print.col.there") }, new[] { .36, .2, .36, .08 }, list.Select(row).ToList());
        return pr.ToBytes();
        int Cnt(string a) => list.Count(x => x.Reply?.Answer == a);
        string[] row((Person Person, EventReply? Reply) x) => new[]
        {
            x.Person.Name + (x.Person.Child ? lh.T("verein.print.child") : ""),
            x.Reply is null ? lh.T("verein.print.open") : Reply(lh, x.Reply.Answer),
            x.Reply is null ? "" : VereinStore.NoteOf(x.Reply), "[   ]"
        };
    }

    // ── Plan / invitation / minutes ───────────────────────────────────────────

    internal static byte[] Plan(Letterhead lh, string heading, string period, IReadOnlyList<Event> list)
    {
        var pr = new PrintLayout(lh, heading);
        var ctx = lh.Ctx;
        pr.Kicker(lh.T("verein.print.events") + " · " + period);
        pr.Title(heading);
        // An empty list prints a single sentence instead of an empty table.
        if (list.Count == 0) pr.Body(lh.T("verein.print.noEvents"));
        else pr.Table(new[] { lh.T("verein.print.date"), lh.T("verein.print.col.time"), lh.T("verein.print.col.event"), lh.T("verein.print.col.place") }, new[] { .18, .10, .41, .31 }, list.Select(row).ToList());
        return pr.ToBytes();
        string[] row(Event e) => new[]
        {
            V.Badge(ctx, e.Starts).Weekday + " " + V.Date(ctx, e.Day) + (e.Ends.Length >= 10 && e.Ends[..10] != e.Day ? " – " + V.Date(ctx, e.Ends[..10]) : ""),
            TimeRange(e), e.Title + (e.Kind.Length > 0 ? " (" + e.Kind + ")" : "") + (e.Public ? "" : lh.T("verein.print.internal")), e.Place
        };
    }

    internal static byte[] Meeting(Letterhead lh, Meeting m, bool minutes)
    {
        // minutes switches between an invitation and minutes for the same meeting.
        var pr = new PrintLayout(lh, lh.T(minutes ? "verein.print.minutesTitle" : "verein.print.invitationTitle", m.Title));
        pr.Kicker(minutes
            ? lh.T("verein.print.minutes") + (m.MinutesStatus == "final" ? "" : lh.T("verein.print.draft"))
            : lh.T("verein.print.invitation") + (m.Kind.Length > 0 ? " · " + VereinAdmin.MeetingKindLabel(lh.Ctx, m.Kind) : ""));
        pr.Title(m.Title);
        pr.Facts(
            (lh.T("verein.print.col.when"), V.When(lh.Ctx, m.Starts)),
            (lh.T("verein.print.where"), m.Place),
            (lh.T("verein.print.kind"), minutes ? VereinAdmin.MeetingKindLabel(lh.Ctx, m.Kind) : ""),
            (lh.T("verein.print.status"), m.Status == "cancelled" ? lh.T("verein.print.cancelled") : ""));
        if (!minutes)
        {
            pr.Heading(lh.T("verein.print.agenda"));
            pr.Body(m.Agenda.Trim().Length > 0 ? m.Agenda : lh.T("verein.print.agendaFollows"));
        }
        else
        {
            // In minutes the agenda appears only when non-blank, while an invitation always shows
            // it with a fallback text.
            if (m.Agenda.Trim().Length > 0) { pr.Heading(lh.T("verein.print.agenda")); pr.Body(m.Agenda); }
            pr.Heading(lh.T("verein.print.minutes"));
            pr.Body(m.Minutes.Trim().Length > 0 ? m.Minutes : lh.T("verein.print.noMinutes"));
            // Chair and recorder signature lines close the minutes only, never the invitation.
            pr.Signatures(lh.T("verein.print.chair"), lh.T("verein.print.recorder"));
        }
        return pr.ToBytes();
    }

    // Start time, plus end time when the event ends on the same day; empty when it starts at midnight
    internal static string TimeRange(Event e)
    {
        // Starts is sliced as a date, a separator and HH:mm; a string shorter than 16 characters
        // or a start at 00:00 counts as all day.
        if (e.Starts.Length < 16 || e.Starts[11..16] == "00:00") return "";
        // The length check on Ends runs before the date slice, so a short Ends gives only the
        // start, for example "19:30" rather than "19:30–21:00".
        return e.Starts[11..16] + (e.Ends.Length >= 16 && e.Ends[..10] == e.Day ? "–" + e.Ends[11..16] : "");
    }
}
