/*
 * Builds the club admin's meeting, event and upload pages from VereinStore data, and handles the
 * posted actions those pages send back. The meeting and event lists join every reply to its
 * meeting or event and show counts, status badges and filters. The event detail card, the
 * invitation mail, the PDF and the CSV all start from VereinStore.Asked. ReplyListAsync gives the
 * PDF and CSV one shared order. The uploads page acts on the posted action before it renders, so
 * each change ends in a redirect back to the list.
 */
using System.Globalization;
using System.Text;

namespace NorreRo.Plugin.Verein;

/// <summary>
/// The three admin pages — meetings, events, uploads. Kept together
/// because they share the list/detail/toolbar shapes and the same
/// RSVP-edit code.
/// </summary>
public static partial class VereinAdmin
{
  /// <summary>
  /// Lists every meeting with its reply counts, status and minutes state. All RSVPs are loaded once
  /// and grouped by meeting id, so each row is a lookup and there is no query per meeting.
  /// </summary>
  static async Task<PluginResult> MeetingsAsync(IPluginContext ctx, CancellationToken ct)
  {
    var store = new VereinStore(ctx.Data);
    var all = await store.MeetingsAsync(ct);

    var rsvps = (await store.AllRsvpsAsync(ct)).ToLookup(x => x.MeetingId);
    var rows = new List<UiTableRow>();
    foreach (var m in all)
    {
      // A meeting with no RSVPs gets an empty group from the lookup, not null, so Count is 0 and
      // the row shows a dash.
      var meetingRsvps = rsvps[m.Id].ToList();
      // The first argument joins the title, the raw kind and its label, so a search matches either
      // the stored kind or its translated name.
      rows.Add(Ui.RowFor(
        m.Title + " " + m.Kind + " " + MeetingKindLabel(ctx, m.Kind),
        Ui.Link(m.Title, "/admin/p/verein/meetings/" + m.Id),
        V.When(ctx, m.Starts),
        MeetingKindLabel(ctx, m.Kind),
        AudienceLabel(ctx, m.Audience),
        meetingRsvps.Count == 0
          ? Ui.Muted("–")
          : Ui.Badge(ctx.T("verein.admin.rsvp.counts", meetingRsvps.Count(x => x.Answer == "yes"), meetingRsvps.Count(x => x.Answer == "no")), UiTone.Success),
        m.Status switch
        {
          "held" => Ui.Badge(ctx.T("verein.admin.mstatus.held"), UiTone.Info),
          "cancelled" => Ui.Badge(ctx.T("verein.admin.mstatus.cancelled"), UiTone.Danger),
          _ => Ui.Badge(ctx.T("verein.admin.mstatus.planned"), UiTone.Success),
        },
        m.MinutesStatus == "final"
          ? Ui.Badge(ctx.T("verein.admin.minutes.published"), UiTone.Success)
          : m.Minutes.Length > 0
            ? Ui.Badge(ctx.T("verein.admin.minutes.draft"), UiTone.Warning)
            : Ui.Text("–")));
    }

    return Page(Ui.Stack(
      Ui.Table([Ui.Column(ctx.T("verein.admin.col.meeting")), Ui.Column(ctx.T("verein.admin.col.when")), NotOnPhone(Ui.Column(ctx.T("verein.admin.col.kind"))), NotOnPhone(Ui.Column(ctx.T("verein.admin.col.for"))), Ui.Column(ctx.T("verein.admin.col.replies")), Ui.Column(ctx.T("verein.admin.col.status")), Ui.Column(ctx.T("verein.admin.col.minutes"))],
        rows, ctx.T("verein.admin.meetings.search"), 0, ctx.T("verein.admin.meetings.none")) with
      {
        Below = [Ui.Button(ctx.T("verein.admin.meetings.new"), "/admin/p/verein/meetings/new", icon: "ti-calendar-plus")]
      }),
      ctx.T("verein.admin.nav.meetings"));
  }

  /// <summary>
  /// Placeholder values for meeting mail templates; an empty place or agenda becomes a dash, so the
  /// template never shows a blank gap.
  /// </summary>
  static Dictionary<string, string> MeetingValues(IPluginContext ctx, Meeting m) => new()
  {
    ["titel"] = m.Title,
    ["termin"] = V.When(m.Starts),
    ["ort"] = m.Place.Length > 0 ? m.Place : "–",
    ["tagesordnung"] = m.Agenda.Length > 0 ? m.Agenda : "–",
    ["meeting_url"] = VereinMail.Origin(ctx) + "/mitglied/sitzungen/" + m.Id,
  };

  /// <summary>
  /// Lists events split by the "vergangen" query flag into upcoming and past tabs, with per-event
  /// reply counts and an optional kind filter.
  /// </summary>
  static async Task<PluginResult> EventsAsync(IPluginContext ctx, CancellationToken ct)
  {
    var store = new VereinStore(ctx.Data);
    var past = ctx.Request.Q("vergangen") == "1";
    var all = await store.EventsAsync(ct);
    // LastDay and V.Today are compared as strings, ordinally. The split is only chronological
    // while both share one fixed-width sortable format. An event whose last day is today still
    // counts as upcoming. The past list reverses the store's order.
    var list = past
      ? all.Where(e => string.CompareOrdinal(e.LastDay, V.Today) < 0).Reverse().ToList()
      : all.Where(e => string.CompareOrdinal(e.LastDay, V.Today) >= 0).ToList();

    var replies = await store.AllRepliesAsync(ct);
    var people = await store.PeopleAsync(ct);
    var board = VereinSettings.BoardList(ctx);
    // The kind filter offers the kinds the board actually uses: the
    // list is short enough that seven meetings a year do not get a
    // taxonomy of their own.
    var kinds = all.Select(e => e.Kind).Where(k => k.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(k => k).ToList();

    var rows = new List<UiTableRow>();
    foreach (var e in list)
      rows.Add(EventRow(ctx, replies, people, board, kinds, e));

    return Page(Ui.Stack(
      Ui.Tabs(Ui.Tab(ctx.T("verein.admin.ev.upcoming"), "/admin/p/verein/events", !past),
              Ui.Tab(ctx.T("verein.admin.ev.past"), "/admin/p/verein/events?vergangen=1", past)),
      Ui.Table([Ui.Column(ctx.T("verein.admin.col.event")), Ui.Column(ctx.T("verein.admin.col.when")), NotOnPhone(Ui.Column(ctx.T("verein.admin.col.kind"))), Ui.Column(ctx.T("verein.admin.f.place")), Ui.Column(ctx.T("verein.admin.col.participation")), NotOnPhone(Ui.Column(ctx.T("verein.admin.col.visible")))],
        rows,
        ctx.T("verein.admin.ev.search"),
        0,
        past ? ctx.T("verein.admin.ev.nonePast") : ctx.T("verein.admin.ev.noneUpcoming")) with
      {
        Filter = kinds.Count > 1
          ? Ui.ListFilter(ctx.T("verein.admin.col.kind"), new[] { ("", ctx.T("verein.admin.ev.allKinds")) }.Concat(kinds.Select((k, i) => ("k" + i, k))).ToArray())
          : null,
        Below = [Ui.Button(ctx.T("verein.admin.ev.new"), "/admin/p/verein/events/new", icon: "ti-calendar-plus"), Ui.Button(ctx.T("verein.admin.ev.export"), VereinExport.Url("instagram"), UiButtonKind.Secondary, icon: "ti-file-export")],
      }),
      ctx.T("verein.admin.nav.events"));
  }

  /// <summary>The reply board of an event: the counts, the ask button,
  /// the downloads and one row per person asked.</summary>
  static async Task<UiNode> RepliesCardAsync(IPluginContext ctx, VereinStore store, Event e, CancellationToken ct)
  {
    var people = await store.PeopleAsync(ct);
    var byId = people.ToDictionary(p => p.MemberId);
    var asked = VereinStore.Asked(people, e, VereinSettings.BoardList(ctx)).ToList();
    // ToDictionary throws if the store returns two replies with the same member id.
    var replies = (await store.RepliesAsync(e.Id, ct)).ToDictionary(r => r.MemberId);
    var open = asked.Count(p => !replies.ContainsKey(p.MemberId));
    int CountOf(string answer) => CountAnswer(asked, replies, answer);

    var choices = new[] { Ui.Option("", ctx.T("verein.admin.rep.openOpt")), Ui.Option("yes", ctx.T("verein.admin.rep.yes")), Ui.Option("maybe", ctx.T("verein.admin.rep.maybe")), Ui.Option("no", ctx.T("verein.admin.rep.no")) };
    var table = Ui.Table(
      [Ui.Column(ctx.T("verein.admin.col.name")), Ui.Column(ctx.T("verein.admin.col.answer")), Ui.Column(ctx.T("verein.admin.col.remark")), NotOnPhone(Ui.Column(ctx.T("verein.admin.col.when"))), Ui.Column(ctx.T("verein.admin.col.enter"), false, true)],
      asked.OrderBy(p => p.Child).ThenBy(p => p.Last).ThenBy(p => p.First).Select(p => ReplyRow(ctx, replies, byId, choices, p)),
      ctx.T("verein.admin.searchNames"), 0, ctx.T("verein.admin.rep.nobodyAsked"));
    // The ask button only shows while e.ReplyOpen(V.Today) holds. It reads "send" until AskedAt is
    // set and "remind" after that, matching SendAskAsync, which only mails people who have not yet
    // replied.
    return Ui.Card(
      ctx.T("verein.admin.rep.title", CountOf("yes"), CountOf("maybe"), CountOf("no"), open),
      Ui.Inline(
        e.ReplyOpen(V.Today) ? Act(e.AskedAt is null ? ctx.T("verein.admin.rep.sendAsk") : ctx.T("verein.admin.rep.remindOpen"), "ask", null, UiButtonKind.Primary, ctx.T("verein.admin.rep.askConfirm"), "ti-mail") : null,
        Ui.Button(ctx.T("verein.admin.rep.listPdf"), "/admin/p/verein/events/" + e.Id + "/pdf", UiButtonKind.Secondary, "ti-printer", true),
        Ui.Button(ctx.T("verein.admin.asCsv"), "/admin/p/verein/events/" + e.Id + "/csv", UiButtonKind.Secondary, "ti-file-spreadsheet", true)),
      e.AskedAt is null ? null : Ui.Muted(ctx.T("verein.admin.rep.lastAsked", V.Stamp(ctx, e.AskedAt))),
      e.Draft ? Ui.Muted(ctx.T("verein.admin.rep.draftNote")) : null,
      table);
  }

  /// <summary>
  /// Mails the invitation to everyone asked who has no reply yet and returns VereinMail.SendAsync's
  /// sent and skipped counts.
  /// </summary>
  static async Task<(int Sent, int Skipped)> SendAskAsync(IPluginContext ctx, VereinStore store, Event e, CancellationToken ct)
  {
    var people = await store.PeopleAsync(ct);
    // This lookup is keyed by person Id, not MemberId, because Guardians holds person ids.
    var byId = people.ToDictionary(p => p.Id);
    var replied = (await store.RepliesAsync(e.Id, ct)).Select(r => r.MemberId).ToHashSet();
    // Any recorded reply, whatever its answer, removes the person from this mailing.
    var asked = VereinStore.Asked(people, e, VereinSettings.BoardList(ctx)).Where(p => !replied.Contains(p.MemberId)).ToList();

    var kidsFor = new Dictionary<long, List<string>>();
    var recipients = new Dictionary<long, Person>();
    foreach (var p in asked)
    {
      // Adults are mailed directly, and only if Sendable. Children are never mailed themselves;
      // their active, sendable guardians get the mail instead. A child with no such guardian gets
      // no mail at all.
      if (!p.Child)
      {
        if (VereinMail.Sendable(p)) recipients[p.Id] = p;
        continue;
      }
      foreach (var gid in p.Guardians)
        if (byId.TryGetValue(gid, out var g) && g.Active && VereinMail.Sendable(g))
        {
          // Keying recipients by id makes a guardian of two asked children, or one who is also
          // asked, get a single mail.
          recipients[g.Id] = g;
          (kidsFor.TryGetValue(g.Id, out var kids) ? kids : kidsFor[g.Id] = []).Add(p.First.Length > 0 ? p.First : p.Name);
        }
    }

    // The optional fragments carry their own leading punctuation or spaces, so an empty place,
    // deadline or child list leaves no stray separators in the template.
    return await VereinMail.SendAsync(ctx, "verein.event", recipients.Values, p => new Dictionary<string, string>
    {
      ["titel"] = e.Title,
      ["termin"] = V.When(e.Starts),
      ["ort"] = e.Place.Length > 0 ? ", " + e.Place : "",
      ["frist"] = e.AskDue.Length > 0 ? " bis zum " + V.Date(e.AskDue) : "",
      ["fuer"] = kidsFor.TryGetValue(p.Id, out var kids) ? " (auch für " + string.Join(", ", kids) + ")" : "",
      ["pflicht"] = e.AskRequired ? " Die Rückmeldung ist verpflichtend." : "",
      ["event_url"] = VereinMail.Origin(ctx) + "/mitglied/termine/" + e.Id,
    }, ct);
  }

  /// <summary>The participation list — replies joined with the names of
  /// whoever was asked. Sorted by answer, because the list is read that
  /// way: the yeses first, then the maybes, then who has still not said.</summary>
  static async Task<List<(Person Person, EventReply? Reply)>> ReplyListAsync(IPluginContext ctx, VereinStore store, Event e, CancellationToken ct)
  {
    var replies = (await store.RepliesAsync(e.Id, ct)).ToDictionary(r => r.MemberId);
    // Order key: yes 0, maybe 1, no reply 2, any other answer 3. So with answers yes, none and no,
    // the order is yes, the open person, then no. Ties sort by last name and then first name.
    return [.. VereinStore.Asked(await store.PeopleAsync(ct), e, VereinSettings.BoardList(ctx))
      .OrderBy(p => replies.TryGetValue(p.MemberId, out var r) ? r.Answer switch { "yes" => 0, "maybe" => 1, _ => 3 } : 2)
      .ThenBy(p => p.Last).ThenBy(p => p.First)
      .Select(p => (p, replies.TryGetValue(p.MemberId, out var r) ? r : null))];
  }

  /// <summary>
  /// Returns 404 for an unknown event id. Otherwise it prints the participant list in
  /// ReplyListAsync's order under the letterhead.
  /// </summary>
  static async Task<PluginResult> EventPdfAsync(IPluginContext ctx, CancellationToken ct)
  {
    var store = new VereinStore(ctx.Data);
    if (await store.EventAsync(Id(ctx), ct) is not { } ev)
      return PluginResult.NotFound();
    return VereinPrint.Result(VereinPrint.Participants(await VereinPrint.LetterheadAsync(ctx, ct), ev, await ReplyListAsync(ctx, store, ev, ct)), ctx.T("verein.admin.file.participants") + " " + ev.Title);
  }

  /// <summary>
  /// Writes the same rows as the PDF as a semicolon-separated CSV with CRLF line ends, with every
  /// cell passed through CsvCell.
  /// </summary>
  static async Task<PluginResult> EventCsvAsync(IPluginContext ctx, CancellationToken ct)
  {
    var store = new VereinStore(ctx.Data);
    if (await store.EventAsync(Id(ctx), ct) is not { } e)
      return PluginResult.NotFound();
    // Encoding.UTF8.GetBytes writes no byte order mark of its own, so the BOM is put at the start
    // of the string to mark the file as UTF-8.
    const string bom = "\uFEFF", sep = ";";
    var sb = new StringBuilder(bom + string.Join(sep, new[] { ctx.T("verein.admin.f.last"), ctx.T("verein.admin.f.first"), ctx.T("verein.admin.badge.child"), ctx.T("verein.admin.col.answer"), ctx.T("verein.admin.col.remark"), ctx.T("verein.admin.col.when") }.Select(CsvCell)) + "\r\n");
    foreach (var (p, r) in await ReplyListAsync(ctx, store, e, ct))
      sb.Append(string.Join(sep, new[] { p.Last, p.First, p.Child ? ctx.T("verein.admin.yes") : "", r is null ? ctx.T("verein.admin.ans.open") : VereinPublic.ReplyLabel(ctx, r.Answer), r is null ? "" : VereinStore.NoteOf(r), V.Stamp(ctx, r?.At) }.Select(CsvCell))).Append("\r\n");
    return PluginResult.File(Encoding.UTF8.GetBytes(sb.ToString()), "text/csv; charset=utf-8", ctx.T("verein.admin.file.participationCsv") + "-" + VereinPrint.FileName(e.Title) + ".csv");
  }

  /// <summary>Reads the schedule rows (a count, then one time/what pair
  /// per row) into "time|what" lines, at most 40.</summary>
  static string ReadPlan(IPluginContext ctx)
  {
    // A missing or non-numeric count gives an empty plan. A zero or negative count also gives one,
    // since the loop then never runs.
    if (!int.TryParse(ctx.Request.F("plan.count"), out var n)) return "";
    var lines = new List<string>();
    for (var i = 0; i < Math.Min(n, 40); i++)
    {
      // '|' and newline separate fields and rows in the stored plan, so they are turned into
      // spaces inside each value after clipping.
      var time = V.Clip(ctx.Request.F($"plan.{i}.time"), 20).Replace('|', ' ').Replace('\n', ' ');
      var what = V.Clip(ctx.Request.F($"plan.{i}.what"), 200).Replace('|', ' ').Replace('\n', ' ');
      // Rows where both fields are empty are dropped. For example, a count of 3 with an empty
      // middle row stores two lines.
      if (time.Length + what.Length > 0) lines.Add(time + "|" + what);
    }
    return string.Join("\n", lines);
  }

  /// <summary>
  /// Handles posted moderation actions first, each ending in a redirect. Then it renders the upload
  /// list, optionally narrowed to pending items.
  /// </summary>
  static async Task<PluginResult> UploadsAsync(IPluginContext ctx, CancellationToken ct)
  {
    var store = new VereinStore(ctx.Data);

    // Everything currently waiting, in one save.
    if (ctx.Request.IsPost && ctx.Request.Action == "approveall")
    {
      // The update approves every pending upload at once. The returned row count goes into the
      // confirmation message.
      var n = await store.Uploads.UpdateWhereAsync(DataQuery.Everything.Eq("approved", false), new Dictionary<string, object?> { ["approved"] = true }, ct);
      return PluginResult.Redirect("/admin/p/verein/uploads", ctx.T("verein.admin.up.nApproved", n), false);
    }

    // Per-row actions need a POST with a known upload id. An unknown or unparsable id falls
    // through, and the list is simply shown again.
    var upload =
      ctx.Request.IsPost && long.TryParse(ctx.Request.F("id"), out var id) ? await store.UploadAsync(id, ct) : null;
    if (upload is not null)
    {
      if (ctx.Request.Action == "delete")
      {
        // The stored file is deleted before the record.
        await ctx.Files.DeleteAsync(upload.File, ct);
        await store.Uploads.DeleteAsync(upload.Id, ct);
        return PluginResult.Redirect("/admin/p/verein/uploads", ctx.T("verein.admin.deleted"), false);
      }
      if (ctx.Request.Action == "share")
      {
        // Sharing is a toggle: the stored flag is flipped relative to what was just read.
        await store.Uploads.UpdateAsync(upload.Id, new Dictionary<string, object?> { ["shared"] = !upload.Shared }, ct);
        return PluginResult.Redirect("/admin/p/verein/uploads");
      }
      if (ctx.Request.Action == "approve")
      {
        await store.Uploads.UpdateAsync(upload.Id, new Dictionary<string, object?> { ["approved"] = true }, ct);
        return PluginResult.Redirect("/admin/p/verein/uploads", ctx.T("verein.admin.up.approved"), false);
      }
      // An event to hang the pictures into; 0 takes them out again.
      if (ctx.Request.Action == "event")
      {
        // NumberStyles.None rejects signs and whitespace. A failed parse leaves ev at 0, which
        // unlinks the upload rather than raising an error.
        long.TryParse(ctx.Request.F("event"), NumberStyles.None, CultureInfo.InvariantCulture, out var ev);
        // A nonzero id must name an existing event; otherwise nothing changes and an error message
        // is shown.
        if (ev != 0 && await store.EventAsync(ev, ct) is null)
          return PluginResult.Redirect("/admin/p/verein/uploads", ctx.T("verein.admin.up.noSuchEvent"), true);
        await store.Uploads.UpdateAsync(upload.Id, new Dictionary<string, object?> { ["event_id"] = ev }, ct);
        return PluginResult.Redirect("/admin/p/verein/uploads" + (PendingView(ctx) ? "?status=offen" : ""), ev == 0 ? ctx.T("verein.admin.up.unlinked") : ctx.T("verein.admin.up.linked"), false);
      }
    }

    // "offen" narrows the list to what still waits — the same view the
    // dashboard counts, so a pending photo is one click away from its
    // approve button.
    var pendingOnly = ctx.Request.Q("status") == "offen";
    var all = await store.UploadsAsync(null, ct);
    // The pending count is taken from all uploads, not the filtered list, so the tab and the
    // approve-all button show the same number in both views.
    var list = all.Where(x => !pendingOnly || !x.Approved).ToList();
    var pendingCount = all.Count(x => !x.Approved);
    // This maps member id to name for the "from" column.
    var people = (await store.PeopleAsync(ct)).ToDictionary(p => p.MemberId, p => p.Name);
    var events = (await store.EventsAsync(ct)).ToDictionary(e => e.Id);
    var rows = list.Select(u => UploadRow(ctx, events, people, pendingOnly, u));
    return Page(Ui.Stack(
      Ui.PageHead(null, ctx.T("verein.admin.nav.uploads"), pendingCount > 0 ? Act(ctx.T("verein.admin.up.approveAll", pendingCount), new Dictionary<string, string> { ["action"] = "approveall" }, UiButtonKind.Primary, ctx.T("verein.admin.up.approveAllConfirm"), "ti-check") : null),
      Ui.Tabs(Ui.Tab(ctx.T("verein.admin.tab.all"), "/admin/p/verein/uploads", !pendingOnly), Ui.Tab(ctx.T("verein.admin.up.pendingTab", pendingCount), "/admin/p/verein/uploads?status=offen", pendingOnly)),
      Ui.Table([Ui.Column(ctx.T("verein.admin.col.title")), Ui.Column(ctx.T("verein.admin.col.from")), NotOnPhone(Ui.Column(ctx.T("verein.admin.col.taken"))), Ui.Column(ctx.T("verein.admin.col.event")), Ui.Column(ctx.T("verein.admin.col.status")), Ui.Column("", false, true)],
        rows, ctx.T("verein.admin.up.search"), 50,
        pendingOnly ? ctx.T("verein.admin.up.nonePending") : ctx.T("verein.admin.up.none"))), ctx.T("verein.admin.nav.uploads"));
  }
}
