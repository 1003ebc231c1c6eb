/*
 * Wires a club plugin into the host. Configure declares strings, stored data, settings and mail
 * templates, and hands the builder to the feature modules. It also registers the placeable events
 * block and answers host events for erasing, exporting and looking up roles. Every handler builds
 * a fresh VereinStore over ctx.Data for each call, so this class keeps no state between calls. The
 * block renderer reads upcoming events, filters and trims them by the block's field values, and
 * emits one HTML fragment with its own stylesheet. On each load a startup hook checks marker rows
 * in the store's Meta table, so the passive-member takeover and the template seeding each run only
 * once per site.
 */
using System.Text.Json.Nodes;

namespace NorreRo.Plugin.Verein;

/// <summary>
/// A stateless entry point: its only members are constants and static methods. All per-site data is
/// reached through the context object the host passes to each callback.
/// </summary>
public sealed class VereinPlugin : IPlugin
{
    /// <summary>Block type id of the events block.</summary>
    public const string EventsBlock = "verein_events";

    /// <summary>The fixed role of anyone with an account ⇒ the axis of a "members only" navigation entry.</summary>
    public const string MemberRole = "mitglied";

    /// <summary>The board's role, given to everyone holding one of the board functions.</summary>
    public const string BoardRole = "vorstand";

    /// <summary>
    /// Runs against the host's builder and does no work of its own. It only records declarations
    /// and callbacks, which the host later invokes with a context of its own. Handlers registered
    /// with b.On are keyed by event names such as host.member.erase, and only those names link the
    /// host's requests to the methods below.
    /// </summary>
    public void Configure(IPluginBuilder b)
    {
        // The module declarations each receive the part of the builder they work on: b itself for
        // strings, b.Data for the store's tables, and b.Settings for the three settings groups.
        VereinStrings.Register(b);
        VereinStore.Declare(b.Data);
        VereinSettings.Declare(b.Settings);
        VereinInstagram.Declare(b.Settings);
        VereinPrint.Declare(b.Settings);
        // Each spec in VereinMail.Specs becomes one mail template on the builder. An empty Specs
        // registers none and raises no error.
        foreach (var spec in VereinMail.Specs) b.MailTemplate(spec);

        // Each feature module registers its own routes, handlers or pages on the same builder. The
        // events block and the host handlers further down are the ones this class registers and
        // implements itself, so changing them does not touch these modules.
        VereinPublic.Configure(b);
        VereinAdmin.Configure(b);
        VereinMenu.Configure(b);
        VereinIcal.Configure(b);
        VereinEvents.Configure(b);
        VereinOps.Configure(b);
        VereinPages.Register(b);

        // Single event list ("coming events"), which site editors can place
        // anywhere as a prepared module instead of just linking /verein/termine.
        b.Block(
            new BlockSpec(EventsBlock, "verein.block.name", "verein.block.description")
            {
                Category = "design",
                IconSvg = "<rect x=\"3\" y=\"5\" width=\"18\" height=\"16\" rx=\"2\"/><path d=\"M3 10h18\"/><path d=\"M8 3v4\"/><path d=\"M16 3v4\"/>",
                Fields =
                [
                    new FieldSpec("heading", "verein.block.heading", FieldKind.Text)
                    { Placeholder = "Kommende Termine", Help = "verein.block.headingHelp" },
                    new FieldSpec("intro", "verein.block.intro", FieldKind.TextArea),
                    new FieldSpec("count", "verein.block.count", FieldKind.Select)
                    {
                        Default = "5",
                        Options = [new("3", "3"), new("5", "5"), new("8", "8"), new("12", "12"), new("50", "verein.block.countAll")],
                    },
                    new FieldSpec("kind", "verein.block.kind", FieldKind.Text)
                    { Placeholder = "z. B. Turnier", Help = "verein.block.kindHelp" },
                    new FieldSpec("layout", "verein.block.layout", FieldKind.Select)
                    {
                        Default = "list",
                        Options = [new("list", "verein.block.layoutList"), new("cards", "verein.block.layoutCards")],
                    },
                    new FieldSpec("empty", "verein.block.empty", FieldKind.Text)
                    { Placeholder = "Gerade stehen keine Termine an." },
                ],
            },
            EventsBlockAsync);

        // Erase request from the host: the payload's id is taken as the member id, and the store
        // erases that member's club data. ctx.Files is passed along with the id.
        b.On("host.member.erase", async (ctx, payload) =>
        {
            // IdOf gives 0 for a null payload, a missing id or an id it cannot read as a long.
            var id = IdOf(payload);
            // Any id that is not positive is skipped without an error or a log line, so the
            // handler completes normally either way.
            if (id > 0) await new VereinStore(ctx.Data).EraseMemberAsync(id, ctx.Files);
        });

        // GDPR ⇒ the member's data stored by the plugin.
        b.On("host.member.export", ExportAsync);

        // Portal visitor role – the member is linked via their Person – for
        // which "logged-in members" see membership and board menu entries.
        b.On("member.roles", MemberRolesAsync);

        // Every role the club has — its own, the fixed member role, the board —
        // so the editors pick the audience from these instead of typing it.
        b.On("member.roles.list", (ctx, _, _) => Task.FromResult<JsonNode>(new JsonObject
        {
            ["roles"] = new JsonArray(VereinSettings.RoleList(ctx).Append(MemberRole).Append(BoardRole)
                .Select(r => JsonValue.Create(r)).ToArray()),
        }));

        // Existing sites: members marked passive by a field value are taken
        // over as passive members – once per site.
        b.Lifecycle.OnLoad(async ctx =>
        {
            // Both startup steps share this one store. Each step is guarded by its own Meta row,
            // so on a given site either step may already have run while the other has not.
            var store = new VereinStore(ctx.Data);
            // The takeover runs only while no Meta row named passive-from-fields exists. This
            // check comes before the early return on the seeded marker, so a site seeded on an
            // earlier load still gets the takeover once on its next load.
            if (await store.Meta.FindAsync(DataQuery.Everything.Eq("name", "passive-from-fields")) is null)
            {
                // moved is the number of members taken over as passive members. It feeds both the
                // marker's value and the log line below.
                var moved = await store.TakeOverPassiveFromFieldsAsync();
                // The marker is written even when moved is 0, so a site with no matching field
                // values never repeats the scan. If the takeover throws, this insert is never
                // reached, and the takeover runs again on the next load. The count is formatted
                // with the invariant culture, so the stored value has no locale-specific
                // formatting; for example, 1200 is stored as the plain digits 1200.
                await store.Meta.InsertAsync(new Dictionary<string, object?>
                {
                    ["name"] = "passive-from-fields",
                    ["value"] = moved.ToString(System.Globalization.CultureInfo.InvariantCulture),
                });
                // A line is logged only when at least one member was moved. For example, a count
                // of 3 logs a message that starts with 3.
                if (moved > 0) ctx.Log($"{moved} Mitglied(er) aus dem Feldwert „passiv“ als Passivmitglied übernommen.");
            }

            // Once the seeded marker exists, every later load returns here, before the templates
            // table is even counted.
            if (await store.Meta.FindAsync(DataQuery.Everything.Eq("name", "seeded")) is not null) return;
            // Seed templates are inserted only into an empty table, so a site that already has
            // templates keeps them as they are. The seeded marker below is written either way, so
            // templates deleted later are not recreated on a future load. Each seeded row is
            // stamped with the current UTC time as created.
            if (await store.Templates.CountAsync() == 0)
                foreach (var (name, kind, title, body) in VereinSeed.Templates)
                    await store.Templates.InsertAsync(new Dictionary<string, object?>
                    {
                        ["name"] = name, ["kind"] = kind, ["title"] = title, ["body"] = body,
                        ["created"] = DateTime.UtcNow,
                    });

            // This marker is written after the inserts. If an insert throws, no marker is written
            // and the seeded check repeats on the next load. If some rows were already in by then,
            // the table is no longer empty, so that retry inserts nothing and only sets the
            // marker.
            await store.Meta.InsertAsync(new Dictionary<string, object?> { ["name"] = "seeded", ["value"] = "1" });
        });
    }

    /// <summary>
    /// Reads payload["id"] as a long. A null payload, a missing key, or a value that
    /// TryGetValue&lt;long&gt; rejects all give 0, which both callers treat as no member. For
    /// example, {"id": 42} gives 42, and {} gives 0.
    /// </summary>
    private static long IdOf(JsonNode? payload)
        => payload?["id"] is JsonValue v && v.TryGetValue<long>(out var i) ? i : 0;

    /// <summary>Who sees which menu entry ⇒ which roles a visitor has.</summary>
    private static async Task<JsonNode?> MemberRolesAsync(IPluginContext ctx, JsonNode? payload, CancellationToken ct)
    {
        // Reads the id the same way IdOf does, but from the member_id key, which is the key the
        // member.roles event carries.
        var memberId = payload?["member_id"] is JsonValue v && v.TryGetValue<long>(out var i) ? i : 0;
        // Without a positive member id the handler answers null rather than a roles object.
        if (memberId <= 0) return null;
        // The member id is mapped to the linked club person through the store. If no person is
        // linked, person is null, and the check below returns null as well.
        var person = await new VereinStore(ctx.Data).PersonOfMemberAsync(memberId, ct);
        // Only an active person who is not a child gets roles. A former member, a child record or
        // a missing person all return null, so not even the fixed member role is granted to them.
        if (person is not { Active: true, Child: false }) return null;

        // The person's own roles come first and the fixed member role is appended after them. This
        // order matters for the case-insensitive Distinct at the end, which keeps the first
        // spelling it sees.
        var roles = person.Roles.Append(MemberRole).ToList();
        // The board list comes from the site settings each time, so a change to it applies from
        // the next role lookup on.
        var board = VereinSettings.BoardList(ctx);
        // A person belongs to the board when any of their own roles appears in the configured
        // board list, ignoring case. For example, roles [Kassierer] with a board list of
        // [kassierer, vorsitz] adds the vorstand role.
        if (person.Roles.Any(r => board.Contains(r, StringComparer.OrdinalIgnoreCase))) roles.Add(BoardRole);

        // Duplicates are removed ignoring case, and the first spelling wins. For example, own
        // roles [Kassierer, Mitglied] for a board member become Kassierer, Mitglied, mitglied,
        // vorstand before this step and Kassierer, Mitglied, vorstand after it. The person's own
        // spelling survives, and the appended fixed role drops out.
        return new JsonObject { ["roles"] = new JsonArray(roles.Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(r => JsonValue.Create(r)).ToArray()) };
    }

    /// <summary>The events block: upcoming events, optionally only one kind.</summary>
    private static async Task<PluginResult> EventsBlockAsync(IPluginContext ctx, CancellationToken ct)
    {
        // ctx.Block carries the placed block's stored field values and may be null.
        var block = ctx.Block;
        // Get turns a missing block, a missing field and an unset field alike into an empty
        // string, so every check below only has to test for empty.
        string Get(string k) => block?.Get(k) ?? "";
        // The select offers 3, 5, 8, 12 and 50, with 50 labelled by the countAll text. Any other
        // stored number is clamped to 1 through 50, and text that is not a number falls back to
        // the select's default of 5. For example, 0 becomes 1, 200 becomes 50, and an empty field
        // becomes 5.
        var count = int.TryParse(Get("count"), out var n) ? Math.Clamp(n, 1, 50) : 5;
        // Trimmed, so a kind field containing only spaces means no kind filter at all.
        var kind = Get("kind").Trim();

        // Up to 500 upcoming events from V.Today on are read, cancelled ones included, and only
        // then filtered by kind and cut to count. An event of the chosen kind that lies beyond
        // those first 500 therefore never appears. The kind comparison ignores case, so turnier
        // matches an event of kind Turnier. With an empty kind, the first count events are kept in
        // the order the store returns them.
        var events = (await new VereinStore(ctx.Data).UpcomingAsync(V.Today, publicOnly: true, max: 500, ct))
            .Where(e => kind.Length == 0 || string.Equals(e.Kind, kind, StringComparison.OrdinalIgnoreCase))
            .Take(count)
            .ToList();

        // The heading falls through three sources. First comes the block's own trimmed heading
        // field. Next is the eventsTitle setting as returned by VereinSettings.Shown. Last is
        // ctx.T with verein.block.defaultHeading, used when Shown returns an empty string.
        var heading = Get("heading").Trim() is { Length: > 0 } h ? h
            : VereinSettings.Shown(ctx, "eventsTitle", "Kommende Termine", "verein.block.defaultHeading")
              is { Length: > 0 } fromSetting ? fromSetting : ctx.T("verein.block.defaultHeading");

        // The whole stylesheet is written inline into every rendered block, so the fragment
        // carries its own styles and two blocks on one page repeat it. It also holds the
        // member-area rules under .vm; the block's own markup uses .verein-events, .vm-events,
        // .vm-date, .vm-ev and .vm-badge. Several selectors are defined twice, such as .vm
        // .vm-main (grid, then flex), .vm .vm-reply-row and .vm .vm-choice, and at equal
        // specificity the later definition wins. The cards layout adds the cards class, which
        // turns the centred list into an auto-filling grid of bordered cards.
        var sb = new System.Text.StringBuilder()
            .Append("<style>")
            // The colours come from the host's variables; where a site never set them, the fallbacks keep the previous look.
            .Append(".vm{--vm-accent:var(--verein-accent,var(--accent,#8a1f33));--vm-line:var(--line,rgba(0,0,0,.1));--vm-soft:var(--bg-alt,#f6f3ee);--vm-muted:var(--muted,#6b6b6b);--vm-surface:var(--verein-surface,var(--bg,#fff))}\n")
            .Append(".vm .vm-kicker{font-size:12.5px;font-weight:700;letter-spacing:.14em;text-transform:uppercase;color:var(--vm-accent);margin:0 0 6px}\n")
            .Append(".vm .vm-head{display:flex;justify-content:space-between;align-items:flex-end;gap:16px;flex-wrap:wrap;margin-bottom:22px}\n")
            .Append(".vm .vm-head h1{overflow-wrap:anywhere}\n")
            .Append(".vm .vm-head h1{margin:0;font-size:clamp(1.7rem,3vw,2.3rem)}\n")
            .Append(".vm .vm-me{display:inline-flex;align-items:center;gap:10px;color:inherit;font-size:14px;font-weight:600;text-decoration:none;padding:4px 12px 4px 4px;border:1px solid var(--vm-line);border-radius:999px;background:var(--vm-surface)}\n")
            .Append("@media (max-width:600px){.vm .vm-club{display:none}.vm .vm-head{flex-wrap:nowrap;align-items:center}.vm .vm-me>span:not(.vm-avatar){display:none}.vm .vm-me{padding:3px}.vm .vm-hint{padding:18px}.vm .vm-hint-icon{display:none}}\n")
            .Append(".vm .vm-kicker a{color:inherit;text-decoration:none}.vm .vm-kicker a:hover{text-decoration:underline}\n")
            .Append(".vm .vm-main{display:grid;gap:22px}\n")
            .Append(".vm .vm-hint{display:flex;gap:16px;align-items:flex-start;padding:20px 22px;border-radius:18px;background:linear-gradient(135deg,var(--vm-accent),color-mix(in srgb,var(--vm-accent) 70%,#000));color:#fff;box-shadow:0 12px 30px color-mix(in srgb,var(--vm-accent) 30%,transparent)}\n")
            .Append(".vm .vm-hint-icon{flex:none;width:52px;height:52px;border-radius:50%;background:rgba(255,255,255,.18);display:grid;place-items:center;font-size:26px}\n")
            .Append(".vm .vm-hint strong{font-size:1.2rem;display:block;margin-bottom:4px}.vm .vm-hint p{margin:0 0 12px;opacity:.92}\n")
            .Append(".vm .vm-hint .vm-btn{background:#fff;color:var(--vm-accent);border-color:#fff}.vm .vm-hint .vm-btn.ghost{background:transparent;color:#fff;border-color:rgba(255,255,255,.7)}\n")
            .Append(".vm .vm-up{display:grid;gap:14px}\n")
            .Append(".vm .vm-up-drop{position:relative;display:grid;justify-items:center;gap:6px;padding:30px 16px;border:2px dashed color-mix(in srgb,var(--vm-accent) 45%,transparent);border-radius:18px;background:color-mix(in srgb,var(--vm-accent) 6%,var(--vm-surface));cursor:pointer;text-align:center}\n")
            .Append(".vm .vm-up-drop:hover{background:color-mix(in srgb,var(--vm-accent) 11%,var(--vm-surface))}\n")
            .Append(".vm .vm-up-drop input{position:absolute;inset:0;opacity:0;cursor:pointer;width:100%;height:100%}\n")
            .Append(".vm .vm-up-big{display:inline-flex;align-items:center;gap:10px;padding:14px 26px;border-radius:999px;background:var(--vm-accent);color:#fff;font-weight:700;font-size:1.1rem}\n")
            .Append(".vm .vm-up-big .ti{font-size:24px}.vm .vm-up-drop small{color:var(--vm-muted)}\n")
            .Append(".vm .vm-up-tiles{display:grid;grid-template-columns:repeat(auto-fill,minmax(96px,1fr));gap:8px}.vm .vm-up-tiles:empty{display:none}\n")
            .Append(".vm .vm-up-tile{position:relative;aspect-ratio:1;border-radius:12px;overflow:hidden;background:var(--vm-soft);display:grid;place-items:center}\n")
            .Append(".vm .vm-up-tile img{width:100%;height:100%;object-fit:cover;opacity:.55;transition:opacity .3s}\n")
            .Append(".vm .vm-up-tile.ok img{opacity:1}\n")
            .Append(".vm .vm-up-tile.ok::after{content:\"✓\";position:absolute;right:6px;top:6px;width:24px;height:24px;border-radius:50%;background:#1e8e3e;color:#fff;display:grid;place-items:center;font-weight:700;font-size:14px}\n")
            .Append(".vm .vm-up-tile.bad{outline:3px solid #c62828}\n")
            .Append(".vm .vm-up-name{font-size:12px;padding:6px;word-break:break-all;text-align:center}\n")
            .Append(".vm .vm-up-bar{position:absolute;left:8px;right:8px;bottom:8px;height:6px;border-radius:9px;background:rgba(255,255,255,.75);overflow:hidden}\n")
            .Append(".vm .vm-up-bar b{display:block;height:100%;width:0;background:var(--vm-accent);transition:width .2s}\n")
            .Append(".vm .vm-up-tile.ok .vm-up-bar{display:none}\n")
            .Append(".vm .vm-up-err{position:absolute;inset:auto 0 0 0;background:rgba(198,40,40,.92);color:#fff;font-size:11px;padding:4px 6px;line-height:1.2}\n")
            .Append(".vm .vm-up-status{margin:0;font-weight:600}.vm .vm-up-status:empty{display:none}\n")
            .Append(".vm .vm-up-more summary{cursor:pointer;color:var(--vm-muted);font-size:14px}.vm .vm-up-more[open]{display:grid;gap:10px}\n")
            .Append(".vm .vm-up-event h2{margin:0 0 4px}.vm .vm-up-event p{margin:0}\n")
            .Append(".vm .small{font-size:13px}\n")
            .Append(".vm .vm-count{margin-left:auto;background:#d97706;color:#fff;border-radius:999px;font-size:12px;padding:1px 8px;font-weight:700}\n"
                + ".vm .vm-main{display:flex;flex-direction:column;gap:18px;min-width:0}\n"
                + ".vm .vm-card{background:var(--vm-surface);border:1px solid var(--vm-line);border-radius:16px;padding:22px 24px;box-shadow:0 8px 24px rgba(0,0,0,.04)}\n"
                + ".vm .vm-card h2{display:flex;align-items:center;gap:8px;font-size:1.25rem;margin:0 0 14px}\n"
                + ".vm .vm-card h2 .ti{color:var(--vm-accent)}\n"
                + ".vm .vm-grid2{display:grid;grid-template-columns:1fr 1fr;gap:18px}\n"
                + ".vm .vm-back{margin:0 0 14px}.vm .vm-back a{text-decoration:none}\n"
                + ".vm .vm-event-page{display:grid;gap:14px;max-width:760px}.vm .vm-event-page.is-cancelled h1{text-decoration:line-through;opacity:.7}\n"
                + ".vm .vm-event-head{display:flex;gap:18px;align-items:center}.vm .vm-event-head h1{margin:0;font-size:clamp(1.6rem,3vw,2.2rem)}\n"
                + ".vm .vm-date.big{width:84px;padding:12px 0}.vm .vm-date.big b{font-size:2rem}\n"
                + ".vm .vm-tiles{display:grid;grid-template-columns:repeat(auto-fill,minmax(150px,1fr));gap:12px}\n"
                + ".vm .vm-tile{display:grid;gap:4px;padding:16px;border-radius:16px;background:var(--vm-surface);border:1px solid var(--vm-line);color:inherit;text-decoration:none;box-shadow:0 6px 18px rgba(0,0,0,.04);transition:transform .15s,box-shadow .15s}\n"
                + ".vm .vm-tile:hover{transform:translateY(-2px);box-shadow:0 10px 24px rgba(0,0,0,.08)}\n"
                + ".vm .vm-tile .ti{font-size:26px;color:var(--vm-accent)}\n"
                + ".vm .vm-tile strong{font-size:1rem}.vm .vm-tile small{color:var(--vm-muted);font-size:13px}\n"
                + ".vm .vm-tile.hot{border-color:var(--vm-accent);background:color-mix(in srgb,var(--vm-accent) 7%,var(--vm-surface))}.vm .vm-tile.hot small{color:var(--vm-accent);font-weight:600}\n"
                + ".vm .vm-search{display:flex;align-items:center;gap:10px;padding:10px 14px;border:1px solid var(--vm-line);border-radius:12px;background:var(--vm-surface)}\n"
                + ".vm .vm-search input{border:0;outline:0;font:inherit;color:inherit;flex:1;background:transparent}\n"
                + ".vm .vm-person[hidden]{display:none}\n"
                + "@media (max-width:600px){.vm .vm-tiles{grid-template-columns:1fr 1fr}.vm .vm-grid2{grid-template-columns:1fr}}\n"
                + ".vm .vm-lead{margin:0;color:var(--vm-muted)}\n"
                + ".vm .vm-muted{color:var(--vm-muted);font-size:14.5px}\n"
                + ".vm .vm-empty{padding:28px;text-align:center;color:var(--vm-muted);background:var(--vm-soft);border-radius:14px}\n"
                + ".vm .vm-ok,.vm .vm-err{padding:12px 16px;border-radius:12px;font-weight:500}\n"
                + ".vm .vm-ok{background:#e9f6ec;color:#1e6b34}\n"
                + ".vm .vm-err{background:#fdecec;color:#9b1c1c}\n"
                + ".vm .vm-list{list-style:none;margin:0;padding:0;display:flex;flex-direction:column;gap:8px}\n"
                + ".vm .vm-list a{display:flex;flex-direction:column;padding:10px 12px;border-radius:10px;background:var(--vm-soft);text-decoration:none;color:inherit}\n"
                + ".vm .vm-list a span{font-size:14px;color:var(--vm-muted)}\n"
                + ".vm .vm-rows{display:flex;flex-direction:column;gap:8px}\n"
                + ".vm .vm-row{display:flex;align-items:center;justify-content:space-between;gap:12px;padding:12px 14px;border:1px solid var(--vm-line);border-radius:12px;text-decoration:none;color:inherit;background:var(--vm-surface)}\n"
                + ".vm .vm-row:hover{border-color:var(--vm-accent)}\n"
                + ".vm .vm-row-main{display:flex;flex-direction:column;min-width:0}\n"
                + ".vm .vm-row-main small{color:var(--vm-muted)}\n"
                + ".vm .vm-badge{display:inline-block;padding:3px 10px;border-radius:999px;font-size:12.5px;font-weight:600;background:var(--vm-soft);color:var(--vm-muted);white-space:nowrap}\n"
                + ".vm .vm-badge.ok{background:#e9f6ec;color:#1e6b34}.vm .vm-badge.warn{background:#fff4e0;color:#8a5300}.vm .vm-badge.err{background:#fdecec;color:#9b1c1c}\n"
                + ".vm .vm-btn{display:inline-flex;align-items:center;gap:8px;padding:11px 18px;border-radius:var(--btn-radius,10px);border:2px solid var(--vm-accent);background:var(--vm-accent);color:#fff;font-weight:600;cursor:pointer;text-decoration:none;font:inherit;font-weight:600}\n"
                + ".vm .vm-btn.ghost{background:transparent;color:var(--vm-accent)}\n"
                + ".vm .vm-btn.small{padding:6px 12px;font-size:14px}\n"
                + ".vm .vm-link-btn{background:none;border:0;color:var(--vm-muted);cursor:pointer;padding:2px 6px;font-size:16px}\n"
                + ".vm .vm-link-btn:hover{color:#9b1c1c}\n"
                + ".vm .vm-inline{display:inline}\n"
                + ".vm .vm-form{display:flex;flex-direction:column;gap:14px}\n"
                + ".vm .vm-field{display:flex;flex-direction:column;gap:6px;font-weight:500}\n"
                + ".vm .vm-field small{font-weight:400;color:var(--vm-muted)}\n"
                + ".vm .vm-field input,.vm .vm-field select,.vm .vm-field textarea{padding:11px 13px;border:1px solid rgba(0,0,0,.18);border-radius:10px;font:inherit;color:inherit;background:var(--vm-surface)}\n"
                + ".vm .vm-check{display:flex;gap:10px;align-items:flex-start}\n"
                + ".vm .vm-check input{width:18px;height:18px;margin-top:3px;accent-color:var(--vm-accent)}\n"
                + ".vm .vm-row2{display:grid;grid-template-columns:1fr 1fr;gap:14px}\n"
                + ".vm .vm-actions{display:flex;gap:10px;flex-wrap:wrap}\n"
                + ".vm .vm-login{max-width:460px;margin:20px auto}\n"
                + ".vm .vm-login h1{margin:0 0 10px}\n"
                + ".vm .vm-text p{margin:0 0 12px;line-height:1.7}\n"
                + ".vm .vm-doc{font-size:16.5px}\n"
                + ".vm .vm-facts{display:grid;grid-template-columns:auto 1fr;gap:6px 18px;margin:0 0 14px}\n"
                + ".vm .vm-plan th{width:110px;font-variant-numeric:tabular-nums;color:var(--vm-accent);font-size:16px}\n"
                + ".vm .vm-facts dt{color:var(--vm-muted)}.vm .vm-facts dd{margin:0;font-weight:500}\n"
                + ".vm .vm-rsvp{display:flex;gap:10px;align-items:center;flex-wrap:wrap;margin-top:12px;padding-top:14px;border-top:1px solid var(--vm-line)}\n"
                + ".vm .vm-rsvp span{font-weight:600;margin-right:6px}\n"
                + ".vm .vm-reply-row{border:1px solid var(--vm-line);border-radius:12px;padding:12px 14px;margin:0 0 12px;display:grid;gap:10px}\n"
                + ".vm .vm-reply-row legend{font-weight:700;padding:0 6px}\n"
                + ".vm .vm-choice{display:flex;flex-wrap:wrap;gap:8px}\n"
                + ".vm .vm-choice label{display:inline-flex;align-items:center;gap:6px;border:1px solid var(--vm-line);border-radius:999px;padding:8px 14px;cursor:pointer}\n"
                + ".vm .vm-choice input{accent-color:var(--vm-accent)}\n"
                + ".vm .vm-choice label:has(input:checked){border-color:var(--vm-accent);background:var(--vm-soft);font-weight:600}\n"
                + ".vm .vm-table{width:100%;border-collapse:collapse;font-size:15px}\n"
                + ".vm .vm-table th,.vm .vm-table td{padding:9px 10px;border-bottom:1px solid var(--vm-line);text-align:left;vertical-align:top}\n"
                + ".vm .vm-table th{font-size:13px;color:var(--vm-muted);font-weight:600}\n"
                + ".vm .vm-tabs{display:flex;gap:6px}\n"
                + ".vm .vm-tabs a{padding:8px 16px;border-radius:999px;text-decoration:none;color:inherit;background:var(--vm-soft);font-weight:600}\n"
                + ".vm .vm-tabs a.on{background:var(--vm-accent);color:#fff}\n"
                + ".vm .vm-thumbs{display:grid;grid-template-columns:repeat(auto-fill,minmax(120px,1fr));gap:10px}\n"
                + ".vm .vm-gallery{display:grid;grid-template-columns:repeat(auto-fill,minmax(200px,1fr));gap:14px}\n"
                + ".vm .vm-gallery figure{margin:0}\n"
                + ".vm .vm-gallery figcaption{font-size:13px;color:var(--vm-muted);margin-top:6px;display:flex;align-items:center;gap:4px;flex-wrap:wrap}\n"
                + ".vm .vm-thumb{display:block;position:relative;border-radius:12px;overflow:hidden;background:var(--vm-soft);aspect-ratio:1;text-decoration:none;color:inherit}\n"
                + ".vm .vm-thumb img{width:100%;height:100%;object-fit:cover;display:block}\n"
                + ".vm .vm-thumb span{position:absolute;left:0;right:0;bottom:0;padding:6px 8px;font-size:12.5px;color:#fff;background:linear-gradient(transparent,rgba(0,0,0,.65));white-space:nowrap;overflow:hidden;text-overflow:ellipsis}\n"
                + ".vm .vm-thumb.file{display:flex;flex-direction:column;align-items:center;justify-content:center;gap:8px}\n"
                + ".vm .vm-thumb.file .ti{font-size:34px;color:var(--vm-accent)}\n"
                + ".vm .vm-thumb.file span{position:static;background:none;color:inherit;text-align:center;white-space:normal}\n"
                + ".vm .vm-people{display:grid;grid-template-columns:repeat(auto-fill,minmax(240px,1fr));gap:12px}\n"
                + ".vm .vm-person{display:flex;gap:12px;align-items:flex-start;padding:12px;border:1px solid var(--vm-line);border-radius:12px}\n"
                + ".vm .vm-person>span:last-child{display:flex;flex-direction:column;min-width:0}\n"
                + ".vm .vm-person small{color:var(--vm-muted)}\n"
                + ".vm .vm-person a{font-size:14px;overflow:hidden;text-overflow:ellipsis}\n"
                + ".vm .vm-avatar{flex:none;width:42px;height:42px;border-radius:50%;display:grid;place-items:center;background:var(--vm-accent);color:#fff;font-weight:700;overflow:hidden}\n"
                + ".vm .vm-avatar img{width:100%;height:100%;object-fit:cover;display:block}\n"
                + ".vm .vm-photo-row{display:flex;gap:18px;align-items:center;flex-wrap:wrap}.vm .vm-photo-row form{flex:1;min-width:220px}\n"
                + ".vm .vm-details summary{display:flex;align-items:center;gap:14px;cursor:pointer;list-style:none}\n"
                + ".vm .vm-details summary::-webkit-details-marker{display:none}\n"
                + ".vm .vm-details summary strong{flex:1}\n"
                + ".vm .vm-progress{width:140px;height:8px;border-radius:99px;background:var(--vm-soft);overflow:hidden}\n"
                + ".vm .vm-progress span{display:block;height:100%;background:var(--vm-accent)}\n"
                + ".vm .vm-details[open] summary{margin-bottom:12px}\n"
                + ".vm .vm-progress.big{width:100%;height:12px;margin:4px 0}\n"
                + ".vm .vm-progress-text{margin:6px 0 0;font-size:14px;color:var(--vm-muted)}\n"
                + ".vm .vm-chips-row{display:flex;flex-wrap:wrap;gap:8px}\n"
                + ".vm .vm-chips-row a{padding:6px 12px;border-radius:999px;background:var(--vm-soft);text-decoration:none;color:inherit;font-size:14px}\n"
                + ".vm .vm-chips-row a.on{background:var(--vm-accent);color:#fff}\n"
                + ".vm-events{list-style:none;margin:0;padding:0;display:flex;flex-direction:column;gap:12px}\n"
                + ".vm-events li{display:flex;gap:16px;align-items:flex-start}\n"
                + ".vm-events li.is-cancelled .vm-ev strong{text-decoration:line-through}\n"
                + ".vm-date{flex:none;width:64px;border-radius:12px;background:var(--verein-accent,var(--accent,#8a1f33));color:#fff;text-align:center;padding:8px 4px;line-height:1.05}\n"
                + ".vm-date b{display:block;font-size:1.6rem;line-height:1;margin-bottom:3px;font-family:var(--font-head,inherit);font-variant-numeric:lining-nums}\n"
                + ".vm-date small{display:block;text-transform:uppercase;font-size:12px;letter-spacing:.08em;font-weight:700}\n"
                + ".vm-date em{display:block;font-style:normal;font-size:11.5px;opacity:.85;margin-top:2px}\n"
                + ".vm-ev{display:flex;flex-direction:column;gap:3px;min-width:0}\n"
                + ".vm-ev strong{font-size:1.1rem}\n"
                + ".vm-ev small{color:var(--muted,#6b6b6b)}\n"
                + ".vm-ev-text{font-size:15px}\n"
                + ".vm-ev>.vm-badge{align-self:flex-start}\n"
                + ".vm-ev a{font-weight:600;color:var(--verein-accent,var(--accent,#8a1f33))}\n"
                + ".vm-badge{display:inline-block;padding:2px 9px;border-radius:999px;font-size:12px;font-weight:600;background:#eee;color:#555}\n"
                + ".vm-badge.err{background:#fdecec;color:#9b1c1c}\n"
                + ".verein-events .vm-events{max-width:820px;margin:0 auto}\n"
                + ".verein-events.cards .vm-events{max-width:none;display:grid;grid-template-columns:repeat(auto-fill,minmax(260px,1fr));gap:16px}\n"
                + ".verein-events.cards .vm-events li{background:var(--verein-surface,var(--bg,#fff));border:1px solid var(--line,rgba(0,0,0,.1));border-radius:16px;padding:16px;box-shadow:0 8px 22px rgba(0,0,0,.05)}\n"
                + ".verein-events .verein-more{text-align:center;margin-top:22px}\n"
                + "@media (max-width:860px){\n"
                + " .vm .vm-grid2,.vm .vm-row2{grid-template-columns:1fr}\n"
                + " .vm .vm-card{padding:18px 16px}\n"
                + " .vm .vm-progress{width:70px}\n"
                + "}\n"
                // The member area's own schedule (VereinPublic.AgendaAsync): one line per date, month by month, the answer at the right.
                + ".vm .vm-agenda{display:flex;flex-direction:column}\n"
                + ".vm .vm-agenda-month{margin:20px 0 4px;font-size:12.5px;font-weight:700;letter-spacing:.08em;text-transform:uppercase;color:var(--vm-muted)}\n"
                + ".vm .vm-agenda-month:first-child{margin-top:2px}\n"
                + ".vm .vm-agenda-row{display:flex;align-items:center;gap:14px;padding:10px 0;border-top:1px solid var(--vm-line)}\n"
                + ".vm .vm-agenda-month+.vm-agenda-row{border-top:0}\n"
                + ".vm .vm-agenda-main{flex:1 1 auto;min-width:0;display:flex;align-items:center;gap:14px;color:inherit;text-decoration:none}\n"
                + ".vm .vm-agenda-main:hover strong{color:var(--vm-accent)}\n"
                + ".vm .vm-date.sm{width:50px;padding:6px 2px;border-radius:10px}\n"
                + ".vm .vm-date.sm b{font-size:1.3rem}\n"
                + ".vm .vm-date.sm em{font-size:11px;margin-top:1px}\n"
                + ".vm .vm-agenda-text{display:flex;flex-direction:column;gap:1px;min-width:0}\n"
                + ".vm .vm-agenda-text strong{font-size:1rem;line-height:1.3}\n"
                + ".vm .vm-agenda-text strong .ti{color:var(--vm-muted);font-size:.95em;vertical-align:-1px}\n"
                + ".vm .vm-agenda-text small{color:var(--vm-muted);font-size:13.5px;line-height:1.4;white-space:nowrap;overflow:hidden;text-overflow:ellipsis}\n"
                + ".vm .vm-agenda-desc{font-size:13px!important;opacity:.85}\n"
                + ".vm .vm-agenda-row.is-cancelled .vm-agenda-text strong{text-decoration:line-through;opacity:.65}\n"
                + ".vm .vm-agenda-row.is-cancelled .vm-date{opacity:.45}\n"
                + ".vm .vm-agenda-side{flex:none;display:flex;align-items:center;gap:8px;flex-wrap:wrap;justify-content:flex-end}\n"
                + ".vm .vm-agenda-side a.vm-badge{text-decoration:none}\n"
                + ".vm .vm-quick{display:inline-flex;border:1px solid var(--vm-line);border-radius:999px;overflow:hidden;background:var(--vm-surface)}\n"
                + ".vm .vm-pick{border:0;background:transparent;padding:7px 13px;font:inherit;font-size:13.5px;font-weight:600;color:var(--vm-muted);cursor:pointer;display:inline-flex;align-items:center;gap:4px;white-space:nowrap}\n"
                + ".vm .vm-pick+.vm-pick{border-left:1px solid var(--vm-line)}\n"
                + ".vm .vm-pick:hover{background:var(--vm-soft);color:inherit}\n"
                + ".vm .vm-pick.yes.on{background:#1e7a3c;color:#fff}\n"
                + ".vm .vm-pick.no.on{background:#6b6b6b;color:#fff}\n"
                + ".vm .vm-quick.is-busy{opacity:.6;pointer-events:none}\n"
                + ".vm .vm-agenda-more{margin:12px 0 0;font-weight:600}\n"
                + ".vm .vm-agenda-more a{color:var(--vm-accent);text-decoration:none}\n"
                + "@media (max-width:640px){\n"
                + " .vm .vm-agenda-row{flex-wrap:wrap;gap:8px 12px}\n"
                + " .vm .vm-agenda-main{gap:12px}\n"
                + " .vm .vm-agenda-side{width:100%;justify-content:flex-start;padding-left:62px}\n"
                + " .vm .vm-agenda-text strong{white-space:normal}\n"
                + " .vm .vm-pick{padding:9px 14px}\n"
                + "}\n"
                // Last, so it beats the rules above: the member picture keeps its size and the hint loses its icon on a phone.
                + ".vm .vm-me{flex:none}.vm .vm-tile{align-content:start}\n"
                + "@media (max-width:600px){.vm .vm-hint .vm-hint-icon{display:none}.vm .vm-head h1{font-size:1.6rem}}\n"
                // ---- Mitgliederbereich auf dem Telefon ----
                // Ein Feld ragt nie über seine Karte: Polsterung und Rahmen gehören zur Breite dazu.
                + ".vm input,.vm select,.vm textarea,.vm button{box-sizing:border-box;max-width:100%}\n"
                + ".vm .vm-head h1{overflow-wrap:break-word;hyphens:auto}\n"
                // Antwort = ein zusammenhängender Block: Dabei | Vielleicht | Nicht dabei
                + ".vm .vm-reply-row{border:1px solid var(--vm-line);border-radius:12px;padding:10px 12px;margin:0 0 10px;display:grid;grid-template-columns:minmax(0,1fr) auto;align-items:center;gap:8px 12px}\n"
                + ".vm .vm-reply-name{font-weight:700}\n"
                + ".vm .vm-choice{display:inline-flex;flex-wrap:nowrap;gap:0;border:1px solid var(--vm-line);border-radius:999px;overflow:hidden;background:var(--vm-surface);max-width:100%}\n"
                + ".vm .vm-choice label{position:relative;flex:1 1 auto;justify-content:center;border:0;border-radius:0;padding:8px 14px;white-space:nowrap;gap:0;font-size:14.5px}\n"
                + ".vm .vm-choice label+label{border-left:1px solid var(--vm-line)}\n"
                + ".vm .vm-choice input{position:absolute;opacity:0;pointer-events:none}\n"
                + ".vm .vm-choice label:has(input:checked){background:var(--vm-accent);color:#fff;font-weight:600}\n"
                + ".vm .vm-choice label:has(input:focus-visible){box-shadow:inset 0 0 0 2px var(--vm-accent)}\n"
                + ".vm .vm-reply-row .vm-note{grid-column:1/-1;padding:7px 11px;font-size:14px;border:1px solid var(--vm-line);border-radius:9px;width:100%}\n"
                // Vorstand-Übersicht: zugeklappte Gruppen, Namen in Spalten
                + ".vm .vm-group{border-top:1px solid var(--vm-line);padding:8px 0}\n"
                + ".vm .vm-group summary{cursor:pointer;font-weight:600;display:flex;align-items:center;gap:8px}\n"
                + ".vm .vm-names{list-style:none;margin:8px 0 4px;padding:0;columns:2 220px;column-gap:24px;font-size:14.5px}\n"
                + ".vm .vm-names li{break-inside:avoid;padding:2px 0}\n"
                + ".vm .vm-names small{color:var(--vm-muted)}\n"
                // Rückmeldung zur Zusammenkunft
                + ".vm .vm-rsvp{display:flex;align-items:center;gap:10px;flex-wrap:wrap}\n"
                + ".vm .vm-seg{display:inline-flex;border:1px solid var(--vm-line);border-radius:999px;overflow:hidden;background:var(--vm-surface)}\n"
                + ".vm .vm-seg .vm-pick+.vm-pick{border-left:1px solid var(--vm-line)}\n"
                + ".vm .vm-seg .vm-pick.on:not(.yes):not(.no){background:var(--vm-accent);color:#fff}\n"
                // Mitgliederliste: zeilenweise, das Übrige erst beim Aufklappen
                + ".vm .vm-people{gap:10px;grid-template-columns:repeat(auto-fill,minmax(300px,1fr))}\n"
                + ".vm details.vm-person{display:block;padding:0;border:1px solid var(--vm-line);border-radius:12px;background:var(--vm-surface)}\n"
                + ".vm details.vm-person summary{display:flex;align-items:center;gap:12px;padding:10px 12px;cursor:pointer;list-style:none}\n"
                + ".vm details.vm-person summary::-webkit-details-marker{display:none}\n"
                + ".vm .vm-person-main{display:flex;flex-direction:column;min-width:0;flex:1 1 auto}\n"
                // Namen dürfen zwischen den Wörtern umbrechen; die Funktionen dürfen zwei Zeilen nehmen statt zu „Mitglied, Kas…“ beschnitten zu werden
                + ".vm .vm-person-main strong{overflow-wrap:break-word;line-height:1.3}\n"
                + ".vm .vm-person-main small{display:-webkit-box;-webkit-line-clamp:2;-webkit-box-orient:vertical;overflow:hidden;line-height:1.35}\n"
                + ".vm .vm-person-acts{display:flex;gap:6px;flex:none}\n"
                + ".vm .vm-icon-btn{display:inline-grid;place-items:center;width:38px;height:38px;border-radius:50%;border:1px solid var(--vm-line);color:var(--vm-accent);background:var(--vm-surface);text-decoration:none;font-size:18px}\n"
                + ".vm .vm-icon-btn:hover{background:var(--vm-soft)}\n"
                + ".vm .vm-person-more{display:flex;flex-direction:column;gap:3px;padding:0 12px 12px 64px;font-size:14px}\n"
                + ".vm .vm-person-more small{color:var(--vm-muted)}\n"
                + "@media (max-width:600px){\n"
                + " .vm .vm-tiles{grid-template-columns:repeat(3,minmax(0,1fr));gap:8px}\n"
                + " .vm .vm-tile{padding:12px 6px;justify-items:center;text-align:center;gap:4px;border-radius:14px}\n"
                + " .vm .vm-tile .ti{font-size:24px}\n"
                + " .vm .vm-tile strong{font-size:12.5px;line-height:1.25}\n"
                + " .vm .vm-tile small{display:none}\n"
                + " .vm .vm-tile.hot small{display:block;font-size:11px}\n"
                + " .vm .vm-todo.is-empty{display:none}\n"
                + " .vm .vm-reply-row{grid-template-columns:1fr}\n"
                + " .vm .vm-choice{display:flex;width:100%}\n"
                + " .vm .vm-choice label{padding:9px 6px}\n"
                + " .vm .vm-rsvp .vm-seg{display:flex;width:100%}\n"
                + " .vm .vm-rsvp .vm-pick{flex:1;justify-content:center}\n"
                + " .vm .vm-people{grid-template-columns:1fr;gap:8px}\n"
                + " .vm .vm-person-more{padding-left:12px}\n"
                + "}\n"
                // Ein langes Wort (eine E-Mail-Adresse, ein Name) darf seine Spalte nicht verbreitern — bisher wurde die Profilkarte breiter als das Telefon
                + ".vm .vm-grid2>*,.vm .vm-row2>*,.vm .vm-people>*,.vm .vm-main>*{min-width:0}\n"
                + ".vm .vm-facts dd,.vm .vm-person-more a{overflow-wrap:break-word;min-width:0}\n"
                + ".vm .vm-reply h3{margin-top:22px}\n"
                // Kalender (/mitglied/kalender): Monat als Raster, auf dem Telefon die Liste.
                // Beide lesen ihre Farben aus den Variablen der Seite.
                + ".vm .vm-cal{display:grid;gap:16px}\n"
                + ".vm .vm-cal-head{display:flex;justify-content:space-between;align-items:center;gap:12px;flex-wrap:wrap}\n"
                + ".vm .vm-cal-nav{display:flex;align-items:center;gap:8px}.vm .vm-cal-nav h2{margin:0 6px;font-size:1.35rem;min-width:9em;text-align:center}\n"
                + ".vm .vm-cal-grid{border:1px solid var(--vm-line);border-radius:14px;overflow:hidden;background:var(--vm-surface)}\n"
                + ".vm .vm-cal-row{display:grid;grid-template-columns:repeat(7,minmax(0,1fr))}\n"
                + ".vm .vm-cal-row+.vm-cal-row{border-top:1px solid var(--vm-line)}\n"
                + ".vm .vm-cal-dow span{padding:8px;font-size:12.5px;font-weight:700;text-transform:uppercase;letter-spacing:.06em;color:var(--vm-muted);text-align:center;background:var(--vm-soft)}\n"
                + ".vm .vm-cal-day{min-height:96px;padding:6px;display:flex;flex-direction:column;gap:3px;min-width:0}\n"
                + ".vm .vm-cal-day+.vm-cal-day{border-left:1px solid var(--vm-line)}\n"
                + ".vm .vm-cal-day.out{background:var(--vm-soft)}.vm .vm-cal-day.out .vm-cal-num{opacity:.5}\n"
                + ".vm .vm-cal-num{font-size:13px;font-weight:700;width:26px;height:26px;display:grid;place-items:center;border-radius:50%}\n"
                + ".vm .vm-cal-day.today .vm-cal-num{background:var(--vm-accent);color:#fff}\n"
                + ".vm .vm-cal-item{display:block;font-size:12.5px;line-height:1.3;padding:3px 6px;border-radius:7px;text-decoration:none;color:inherit;background:color-mix(in srgb,var(--vm-accent) 10%,var(--vm-surface));white-space:nowrap;overflow:hidden;text-overflow:ellipsis}\n"
                + ".vm .vm-cal-item:hover{background:color-mix(in srgb,var(--vm-accent) 18%,var(--vm-surface))}\n"
                + ".vm .vm-cal-item .ti{color:var(--vm-accent)}\n"
                + ".vm .vm-cal-item.t-sitzungen{background:var(--vm-soft)}\n"
                + ".vm .vm-cal-item.t-geburtstage,.vm .vm-cal-item.t-eintritte{background:transparent;border:1px dashed var(--vm-line)}\n"
                + ".vm .vm-cal-item.is-round{border-color:var(--vm-accent);font-weight:600}\n"
                + ".vm .vm-cal-item.is-cancelled{text-decoration:line-through;opacity:.65}\n"
                + ".vm .vm-cal-list:not(.is-list){display:none}\n"
                + ".vm .vm-agenda-text .ti{color:var(--vm-accent)}\n"
                + "@media (max-width:700px){.vm .vm-cal-grid{display:none}.vm .vm-cal-list:not(.is-list){display:block}.vm .vm-cal-nav h2{min-width:0;font-size:1.15rem}}\n"
                // Ein Stück Mitgliederbereich an einer von der Redaktion gelegten Stelle (Block „Verein: Baustein“).
                + ".vm.verein-slot{display:grid;gap:18px}\n"
                // Rückfrage vor einem Schritt, der nicht zurückgenommen wird (AskScript).
                + ".vm .vm-dialog{border:0;border-radius:16px;padding:22px 24px;width:min(420px,calc(100vw - 32px));background:var(--vm-surface);color:inherit;box-shadow:0 20px 60px rgba(0,0,0,.25)}\n"
                + ".vm .vm-dialog::backdrop{background:rgba(0,0,0,.45)}.vm .vm-dialog p{margin:0 0 18px}.vm .vm-dialog .vm-actions{justify-content:flex-end}\n"
                // Am Telefon: der Papierkorb ein Fingerziel, und die Unterlagenliste zweizeilig je Datei statt sechs Spalten.
                + "@media (pointer:coarse),(max-width:600px){.vm .vm-link-btn:has(> .ti){display:inline-flex;align-items:center;justify-content:center;min-width:40px;min-height:40px;padding:0 8px}}\n"
                + "@media (max-width:600px){.vm .vm-files thead{display:none}.vm .vm-files,.vm .vm-files tbody{display:block}.vm .vm-files tr{display:flex;flex-wrap:wrap;align-items:center;padding:10px 0;border-bottom:1px solid var(--vm-line)}\n"
                + ".vm .vm-files td{display:inline;padding:0;border:0;font-size:13.5px;color:var(--vm-muted);min-width:0;overflow-wrap:anywhere}.vm .vm-files td:first-child{flex:1 1 calc(100% - 48px);font-size:15px;color:inherit}\n"
                + ".vm .vm-files td:last-child{order:1;flex:none}.vm .vm-files td:nth-child(n+2):not(:last-child){order:2}.vm .vm-files td:nth-child(n+3):not(:last-child)::before{content:\" · \"}}"
                + "</style>"
                + "<section class=\"section verein-events" + (Get("layout") == "cards" ? " cards" : "") + "\"><div class=\"container\">")
            .Append("<div class=\"section__intro\"><h2>").Append(V.H(heading)).Append("</h2>");
        // The intro paragraph is written only when the trimmed field is not empty. The heading,
        // the intro and the empty text all pass through V.H before they are appended.
        if (Get("intro").Trim() is { Length: > 0 } intro) sb.Append("<p>").Append(V.H(intro)).Append("</p>");
        // When no events are left after filtering, the block shows its own empty text, or ctx.T
        // with verein.block.emptyText when that field is blank. Otherwise VereinPublic.EventList
        // renders the events without the internal badge and without member links. The links to the full list at
        // /verein/termine and to the iCalendar feed at /verein/termine.ics are appended in both
        // cases, so an empty block still offers them.
        sb.Append("</div>")
            .Append(events.Count == 0
                ? "<p class=\"vm-muted\" style=\"text-align:center\">" + V.H(Get("empty").Trim() is { Length: > 0 } e ? e : ctx.T("verein.block.emptyText")) + "</p>"
                : VereinPublic.EventList(ctx, events, internalBadge: false, memberLinks: false))
            .Append("<p class=\"verein-more\"><a href=\"").Append("/verein/termine").Append("\"><i class=\"ti ti-list\" aria-hidden=\"true\"></i> ").Append(V.H(ctx.T("verein.events.all"))).Append("</a> · <a href=\"").Append("/verein/termine.ics").Append("\"><i class=\"ti ti-calendar-plus\" aria-hidden=\"true\"></i> ").Append(V.H(ctx.T("verein.block.subscribe"))).Append("</a></p>")
            .Append("</div></section>");
        // The markup is returned as a fragment and is not wrapped in a full page.
        return PluginResult.Fragment(sb.ToString());
    }

    /// <summary>What belongs to the member in the club (GDPR export): the person and their answers and replies.</summary>
    private static async Task<JsonNode?> ExportAsync(IPluginContext ctx, JsonNode? payload, CancellationToken ct)
    {
        // The export is built from the same id reading as the erase handler.
        var id = IdOf(payload);
        // Without a positive member id the handler returns null, with no export object at all.
        if (id <= 0) return null;
        var store = new VereinStore(ctx.Data);
        // All people are loaded once and used three ways: to find this member's person, to name
        // other members in replies, and to find the person's children.
        var people = await store.PeopleAsync(ct);
        // The first person with this member id is used. If there is no match, person stays null,
        // and the export then has a null person while still listing answers, replies and uploads.
        var person = people.FirstOrDefault(x => x.MemberId == id);
        // The people are grouped first because several of them can share a MemberId, and a plain
        // ToDictionary on MemberId would throw on the duplicate key. Each id maps to the name of
        // the first person in its group.
        var byMember = people.GroupBy(x => x.MemberId).ToDictionary(g => g.Key, g => g.First().Name);
        // Current and archived documents are both loaded, so answers to documents that have since
        // been archived still get their title.
        var currentDocs = await store.DocsAsync(false, ct);
        var archivedDocs = await store.DocsAsync(true, ct);
        // Current and archived documents are merged into a single lookup from document id to
        // title.
        var docs = currentDocs.Concat(archivedDocs).ToDictionary(d => d.Id, d => d.Title);

        // An answer whose document is in neither list is exported as # plus its id; for example,
        // DocId 17 becomes #17. Times use the round-trip o format, and a missing time stays null.
        var answers = new JsonArray();
        foreach (var a in await store.AnswersOfMemberAsync(id, ct))
            answers.Add(new JsonObject
            {
                ["document"] = docs.TryGetValue(a.DocId, out var t) ? t : "#" + a.DocId,
                ["answer"] = a.Status, ["signature"] = a.Signature,
                ["at"] = a.At?.ToString("o"), ["address"] = a.Ip,
            });

        // Meeting titles are kept by id. A reply to a meeting that no longer exists is exported
        // with an empty title instead of failing.
        var meetings = (await store.MeetingsAsync(ct)).ToDictionary(m => m.Id, m => m.Title);
        var rsvps = new JsonArray();
        foreach (var r in await store.RsvpsOfMemberAsync(id, ct))
            rsvps.Add(new JsonObject { ["meeting"] = meetings.GetValueOrDefault(r.MeetingId, ""), ["answer"] = r.Answer, ["at"] = r.At?.ToString("o") });

        // Event titles are kept by id in the same way, so an unknown event id gives an empty
        // string.
        var events = (await store.EventsAsync(ct)).ToDictionary(e => e.Id, e => e.Title);
        var replies = new JsonArray();
        // Every reply is read, and a reply is kept when this member is either its subject or the
        // one who entered it (By). A reply for someone else gets that person's name in for, or an
        // empty string when their member id has no person; the member's own replies carry null
        // there.
        foreach (var r in (await store.AllRepliesAsync(ct)).Where(r => r.MemberId == id || r.By == id))
            replies.Add(new JsonObject
            {
                ["event"] = events.GetValueOrDefault(r.EventId, ""),
                // The board's booking for someone else ⇒ whose, so the export is complete.
                ["for"] = r.MemberId == id ? null : byMember.GetValueOrDefault(r.MemberId, ""),
                ["answer"] = r.Answer, ["note"] = r.Note, ["at"] = r.At?.ToString("o"),
            });

        // Uploads are fetched with null and then filtered here to those whose MemberId is this
        // member's.
        var uploads = new JsonArray();
        // Only the title, the file name and the creation time are exported, not the file contents.
        foreach (var u in (await store.UploadsAsync(null, ct)).Where(u => u.MemberId == id))
            uploads.Add(new JsonObject { ["title"] = u.Title, ["file"] = u.FileName, ["at"] = u.Created?.ToString("o") });

        // profile stays null when no person was found for the member id.
        JsonObject? profile = null;
        if (person is not null)
        {
            var extra = new JsonObject();
            // The person's extra fields are copied one by one into a JSON object keyed by field
            // name. When there are none, the object stays empty rather than null.
            foreach (var (k, v) in person.Extra) extra[k] = v;
            var children = new JsonArray();
            // Children come from VereinStore.ChildrenOf over the same people list loaded above,
            // and each is exported with only a name and a birth date.
            foreach (var c in VereinStore.ChildrenOf(people, person))
                children.Add(new JsonObject { ["name"] = c.Name, ["born"] = c.Born });
            // Roles are joined into one comma-separated string, for example Kassierer, Trainer.
            // membership is passive or active according to the Passive flag, and former is the
            // inverse of Active. photo only says whether a picture exists, as true for any
            // non-empty Photo, and does not include the picture itself.
            profile = new JsonObject
            {
                ["first"] = person.First, ["last"] = person.Last, ["email"] = person.Email,
                ["phone"] = person.Phone, ["roles"] = string.Join(", ", person.Roles), ["joined"] = person.Joined,
                ["born"] = person.Born, ["street"] = person.Street, ["zip"] = person.Zip, ["city"] = person.City,
                ["fields"] = extra, ["note"] = person.Note,
                // What kind of member and whether a former member.
                ["membership"] = person.Passive ? "passive" : "active",
                ["former"] = !person.Active, ["photo"] = person.Photo.Length > 0,
                ["children"] = children,
            };
        }

        // Every export is tagged with plugin verein and groups its contents under data. person is
        // null there when the member has no person record, and each of the four lists may be
        // empty.
        return new JsonObject
        {
            ["plugin"] = "verein",
            ["data"] = new JsonObject
            {
                ["person"] = profile, ["answers"] = answers, ["meetingReplies"] = rsvps,
                ["eventReplies"] = replies, ["uploads"] = uploads,
            },
        };
    }
}
