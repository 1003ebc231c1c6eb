/*
 * Publishes the club's events on the public site and lets the board manage them through named
 * operations. Configure wires everything together: three GET routes render the list page, one page
 * per event and a single-event calendar file, while a sitemap provider and a link-target provider
 * expose the same public events. A search handler scores upcoming events against a question, and
 * six operations read and write the store. Every public path goes through PublicAsync or
 * OnePublicAsync, so an event shows only when it is public and not a draft; the operations see all
 * events. Create and update return an undo record naming the remove or restore operation, and Full
 * and Values share one field set so that record can be fed back in.
 */
using System.Data;
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace NorreRo.Plugin.Verein;

/*
 * The club's dates — parades, festivities, excursions and everything else that is
 * not the member schedule.
 *
 *  • A public page per event with a calendar link (.ics), and a list page.
 *  • Search knowledge for the site's assistant ("When is the parade?").
 *  • An operation set to list, read, create, change and restore events.
 */
public static partial class VereinEvents
{
    // ---------------------------------------------------------------- links

    public const string ListPath = "/verein/termine";

    /// <summary>
    /// Builds the event page path from the id in invariant digits, so it matches the
    /// "/verein/termine/{id}" route registered in Configure. For id 12 it gives
    /// "/verein/termine/12". The sitemap, the link targets, the search hits and the create answer
    /// all use it, so changing the shape here means changing the route too.
    /// </summary>
    public static string PagePath(long id) => "/verein/termine/" + id.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Same shape for the calendar download. The path carries no ".ics" suffix, but IdOf strips one
    /// if a visitor's link has it. As a result "/verein/ics/12" and "/verein/ics/12.ics" both reach
    /// event 12.
    /// </summary>
    public static string IcsPath(long id) => "/verein/ics/" + id.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Registers the plug-in's parts with the builder: public routes, the sitemap, link targets,
    /// the search hook and the operations. The handlers are static and load their data from ctx on
    /// every call, so nothing registered here holds state between requests.
    /// </summary>
    public static void Configure(IPluginBuilder b)
    {
        // One option set is shared by the three public routes. They answer only GET and only in
        // the default language, so there are no translated copies of these pages.
        var open = new PublicRouteOptions { Methods = PluginMethod.Get, DefaultLanguageOnly = true };
        b.Route(ListPath, ListAsync, open);
        // The {id} placeholder is what IdOf reads back by the name "id". PagePath and IcsPath must
        // produce paths that fall under these two patterns.
        b.Route("/verein/termine/{id}", PageAsync, open);
        b.Route("/verein/ics/{id}", IcsAsync, open);

        // The sitemap lists the list page first, with no date, then one entry per public,
        // non-draft event, past events included. An event with no Created value gets the current
        // UTC time as its date, so its entry changes on every sitemap request.
        b.Sitemap(new PluginSitemapProvider(async (ctx, ct) =>
            (await PublicAsync(ctx, ct)).Select(e =>
                new SitemapEntry(PagePath(e.Id), e.Created ?? DateTime.UtcNow))
            .Prepend(new SitemapEntry(ListPath, null))));

        // Link targets are offered under the "verein.links.group" key. Three fixed entries come
        // first: the list page, the member area and the list path with ".ics" appended. The events
        // follow them.
        b.LinkTargets("verein.links.group", new LinkTargetProvider(async (ctx, ct) =>
        {
            IEnumerable<LinkTarget> group =
            [
                new(ctx.T("verein.links.events"), ListPath),
                new(ctx.T("verein.links.memberArea"), "/mitglied"),
                new(ctx.T("verein.links.ical"), ListPath + ".ics"),
            ];
            // Events are kept here when their Day is at or after V.Today, where the list page
            // tests LastDay instead. A multi-day event whose first day has passed is therefore
            // still listed on the page but no longer offered here. At most 100 are added, in the
            // order PublicAsync returns them, each labelled with its title and start.
            var list = await PublicAsync(ctx, ct);
            return group.Concat(list
                .Where(e => string.CompareOrdinal(e.Day, V.Today) >= 0)
                .Take(100)
                .Select(e => new LinkTarget(ctx.T("verein.links.event", e.Title, V.Date(ctx, e.Starts)),
                    PagePath(e.Id))));
        }));

        // The "site.search" event is answered by SearchAsync, which receives the question payload
        // and returns scored items or null.
        b.On("site.search", SearchAsync);
        // Each operation spec below is paired with its handler. OpRemove and OpRestore are also
        // named by Name in the undo records that create and update return, so those records and
        // these registrations must agree.
        b.Operation(OpList, ListOpAsync);
        b.Operation(OpRead, ReadOpAsync);
        b.Operation(OpCreate, CreateOpAsync);
        b.Operation(OpUpdate, UpdateOpAsync);
        b.Operation(OpRemove, RemoveOpAsync);
        b.Operation(OpRestore, RestoreOpAsync);
    }

    /// <summary>
    /// The events visible on the site: public (the board may keep one back) and
    /// not a draft. Whether a cancelled one stays in the list is the site's say,
    /// hence the unfiltered query here.
    /// </summary>
    static async Task<List<Event>> PublicAsync(IPluginContext ctx, CancellationToken ct)
    {
        // A fresh store over ctx.Data is built on every call; nothing is cached between requests,
        // so a change made through an operation shows on the next page view.
        var store = new VereinStore(ctx.Data);
        // Public and draft are the only filters, and cancelled events pass. Each caller decides
        // what to do with them: SearchAsync drops them, while the list page and the sitemap keep
        // them.
        return (await store.EventsAsync(ct)).Where(e => e.Public && !e.Draft).ToList();
    }

    // ---------------------------------------------------------- HTML frame

    static PluginResult Frame(IPluginContext ctx, string title, string body) =>
        PluginResult.Page(
            "<style>" + Style + "</style><section class=\"section vm vm-public\"><div class=\"container\">" + body + "</div></section>",
            title, null, null);

    // The club pages' stylesheet.
    const string Style =
        ".vm{--vm-accent:var(--verein-accent,var(--accent,#8a1f33));--vm-line:var(--line,rgba(0,0,0,.1));--vm-soft:var(--bg-alt,#f6f3ee);--vm-muted:var(--muted,#6b6b6b);--vm-surface:var(--verein-surface,var(--bg,#fff))}\r\n" +
        ".vm .vm-kicker{font-size:12.5px;font-weight:700;letter-spacing:.14em;text-transform:uppercase;color:var(--vm-accent);margin:0 0 6px}\r\n" +
        ".vm .vm-head{display:flex;justify-content:space-between;align-items:flex-end;gap:16px;flex-wrap:wrap;margin-bottom:22px}\r\n" +
        ".vm .vm-head h1{overflow-wrap:anywhere}\r\n" +
        ".vm .vm-head h1{margin:0;font-size:clamp(1.7rem,3vw,2.3rem)}\r\n" +
        ".vm .vm-me{display:inline-flex;align-items:center;gap:10px;color:inherit;font-size:14px;font-weight:600;text-decoration:none;padding:4px 12px 4px 4px;border:1px solid var(--vm-line);border-radius:999px;background:var(--vm-surface)}\r\n" +
        "@media (max-width:600px){.vm .vm-club{display:none}.vm .vm-head{flex-wrap:nowrap;align-items:center}.vm .vm-me>span:not(.vm-avatar){display:none}.vm .vm-me{padding:3px}.vm .vm-hint{padding:18px}.vm .vm-hint-icon{display:none}}\r\n" +
        ".vm .vm-kicker a{color:inherit;text-decoration:none}.vm .vm-kicker a:hover{text-decoration:underline}\r\n" +
        ".vm .vm-main{display:grid;gap:22px}\r\n" +
        ".vm .vm-hint{display:flex;gap:16px;align-items:flex-start;padding:20px 22px;border-radius:18px;background:linear-gradient(135deg,var(--vm-accent),color-mix(in srgb,var(--vm-accent) 70%,#000));color:#fff;box-shadow:0 12px 30px color-mix(in srgb,var(--vm-accent) 30%,transparent)}\r\n" +
        ".vm .vm-hint-icon{flex:none;width:52px;height:52px;border-radius:50%;background:rgba(255,255,255,.18);display:grid;place-items:center;font-size:26px}\r\n" +
        ".vm .vm-hint strong{font-size:1.2rem;display:block;margin-bottom:4px}.vm .vm-hint p{margin:0 0 12px;opacity:.92}\r\n" +
        ".vm .vm-hint .vm-btn{background:#fff;color:var(--vm-accent);border-color:#fff}.vm .vm-hint .vm-btn.ghost{background:transparent;color:#fff;border-color:rgba(255,255,255,.7)}\r\n" +
        ".vm .vm-up{display:grid;gap:14px}\r\n" +
        ".vm .vm-up-drop{position:relative;display:grid;justify-items:center;gap:6px;padding:30px 16px;border:2px dashed color-mix(in srgb,var(--vm-accent) 45%,transparent);border-radius:18px;background:color-mix(in srgb,var(--vm-accent) 6%,var(--vm-surface));cursor:pointer;text-align:center}\r\n" +
        ".vm .vm-up-drop:hover{background:color-mix(in srgb,var(--vm-accent) 11%,var(--vm-surface))}\r\n" +
        ".vm .vm-up-drop input{position:absolute;inset:0;opacity:0;cursor:pointer;width:100%;height:100%}\r\n" +
        ".vm .vm-up-big{display:inline-flex;align-items:center;gap:10px;padding:14px 26px;border-radius:999px;background:var(--vm-accent);color:#fff;font-weight:700;font-size:1.1rem}\r\n" +
        ".vm .vm-up-big .ti{font-size:24px}.vm .vm-up-drop small{color:var(--vm-muted)}\r\n" +
        ".vm .vm-up-tiles{display:grid;grid-template-columns:repeat(auto-fill,minmax(96px,1fr));gap:8px}.vm .vm-up-tiles:empty{display:none}\r\n" +
        ".vm .vm-up-tile{position:relative;aspect-ratio:1;border-radius:12px;overflow:hidden;background:var(--vm-soft);display:grid;place-items:center}\r\n" +
        ".vm .vm-up-tile img{width:100%;height:100%;object-fit:cover;opacity:.55;transition:opacity .3s}\r\n" +
        ".vm .vm-up-tile.ok img{opacity:1}\r\n" +
        ".vm .vm-up-tile.ok::after{content:\"✓\";position:absolute;right:6px;top:6px;width:24px;height:24px;border-radius:50%;background:#1e8e3e;color:#fff;display:grid;place-items:center;font-weight:700;font-size:14px}\r\n" +
        ".vm .vm-up-tile.bad{outline:3px solid #c62828}\r\n" +
        ".vm .vm-up-name{font-size:12px;padding:6px;word-break:break-all;text-align:center}\r\n" +
        ".vm .vm-up-bar{position:absolute;left:8px;right:8px;bottom:8px;height:6px;border-radius:9px;background:rgba(255,255,255,.75);overflow:hidden}\r\n" +
        ".vm .vm-up-bar b{display:block;height:100%;width:0;background:var(--vm-accent);transition:width .2s}\r\n" +
        ".vm .vm-up-tile.ok .vm-up-bar{display:none}\r\n" +
        ".vm .vm-up-err{position:absolute;inset:auto 0 0 0;background:rgba(198,40,40,.92);color:#fff;font-size:11px;padding:4px 6px;line-height:1.2}\r\n" +
        ".vm .vm-up-status{margin:0;font-weight:600}.vm .vm-up-status:empty{display:none}\r\n" +
        ".vm .vm-up-more summary{cursor:pointer;color:var(--vm-muted);font-size:14px}.vm .vm-up-more[open]{display:grid;gap:10px}\r\n" +
        ".vm .vm-up-event h2{margin:0 0 4px}.vm .vm-up-event p{margin:0}\r\n" +
        ".vm .small{font-size:13px}\r\n" +
        ".vm .vm-count{margin-left:auto;background:#d97706;color:#fff;border-radius:999px;font-size:12px;padding:1px 8px;font-weight:700}\r\n" +
        ".vm .vm-main{display:flex;flex-direction:column;gap:18px;min-width:0}\r\n" +
        ".vm .vm-card{background:var(--vm-surface);border:1px solid var(--vm-line);border-radius:16px;padding:22px 24px;box-shadow:0 8px 24px rgba(0,0,0,.04)}\r\n" +
        ".vm .vm-card h2{display:flex;align-items:center;gap:8px;font-size:1.25rem;margin:0 0 14px}\r\n" +
        ".vm .vm-card h2 .ti{color:var(--vm-accent)}\r\n" +
        ".vm .vm-grid2{display:grid;grid-template-columns:1fr 1fr;gap:18px}\r\n" +
        ".vm .vm-back{margin:0 0 14px}.vm .vm-back a{text-decoration:none}\r\n" +
        ".vm .vm-event-page{display:grid;gap:14px;max-width:760px}.vm .vm-event-page.is-cancelled h1{text-decoration:line-through;opacity:.7}\r\n" +
        ".vm .vm-event-head{display:flex;gap:18px;align-items:center}.vm .vm-event-head h1{margin:0;font-size:clamp(1.6rem,3vw,2.2rem)}\r\n" +
        ".vm .vm-date.big{width:84px;padding:12px 0}.vm .vm-date.big b{font-size:2rem}\r\n" +
        ".vm .vm-tiles{display:grid;grid-template-columns:repeat(auto-fill,minmax(150px,1fr));gap:12px}\r\n" +
        ".vm .vm-tile{display:grid;gap:4px;padding:16px;border-radius:16px;background:var(--vm-surface);border:1px solid var(--vm-line);color:inherit;text-decoration:none;box-shadow:0 6px 18px rgba(0,0,0,.04);transition:transform .15s,box-shadow .15s}\r\n" +
        ".vm .vm-tile:hover{transform:translateY(-2px);box-shadow:0 10px 24px rgba(0,0,0,.08)}\r\n" +
        ".vm .vm-tile .ti{font-size:26px;color:var(--vm-accent)}\r\n" +
        ".vm .vm-tile strong{font-size:1rem}.vm .vm-tile small{color:var(--vm-muted);font-size:13px}\r\n" +
        ".vm .vm-tile.hot{border-color:var(--vm-accent);background:color-mix(in srgb,var(--vm-accent) 7%,var(--vm-surface))}.vm .vm-tile.hot small{color:var(--vm-accent);font-weight:600}\r\n" +
        ".vm .vm-search{display:flex;align-items:center;gap:10px;padding:10px 14px;border:1px solid var(--vm-line);border-radius:12px;background:var(--vm-surface)}\r\n" +
        ".vm .vm-search input{border:0;outline:0;font:inherit;color:inherit;flex:1;background:transparent}\r\n" +
        ".vm .vm-person[hidden]{display:none}\r\n" +
        "@media (max-width:600px){.vm .vm-tiles{grid-template-columns:1fr 1fr}.vm .vm-grid2{grid-template-columns:1fr}}\r\n" +
        ".vm .vm-lead{margin:0;color:var(--vm-muted)}\r\n" +
        ".vm .vm-muted{color:var(--vm-muted);font-size:14.5px}\r\n" +
        ".vm .vm-empty{padding:28px;text-align:center;color:var(--vm-muted);background:var(--vm-soft);border-radius:14px}\r\n" +
        ".vm .vm-ok,.vm .vm-err{padding:12px 16px;border-radius:12px;font-weight:500}\r\n" +
        ".vm .vm-ok{background:#e9f6ec;color:#1e6b34}\r\n" +
        ".vm .vm-err{background:#fdecec;color:#9b1c1c}\r\n" +
        ".vm .vm-list{list-style:none;margin:0;padding:0;display:flex;flex-direction:column;gap:8px}\r\n" +
        ".vm .vm-list a{display:flex;flex-direction:column;padding:10px 12px;border-radius:10px;background:var(--vm-soft);text-decoration:none;color:inherit}\r\n" +
        ".vm .vm-list a span{font-size:14px;color:var(--vm-muted)}\r\n" +
        ".vm .vm-rows{display:flex;flex-direction:column;gap:8px}\r\n" +
        ".vm .vm-row{display:flex;align-items:center;justify-content:space-between;gap:12px;padding:12px 14px;border:1px solid var(--vm-line);border-radius:12px;text-decoration:none;color:inherit;background:var(--vm-surface)}\r\n" +
        ".vm .vm-row:hover{border-color:var(--vm-accent)}\r\n" +
        ".vm .vm-row-main{display:flex;flex-direction:column;min-width:0}\r\n" +
        ".vm .vm-row-main small{color:var(--vm-muted)}\r\n" +
        ".vm .vm-badge{display:inline-block;padding:3px 10px;border-radius:999px;font-size:12.5px;font-weight:600;background:var(--vm-soft);color:var(--vm-muted);white-space:nowrap}\r\n" +
        ".vm .vm-badge.ok{background:#e9f6ec;color:#1e6b34}.vm .vm-badge.warn{background:#fff4e0;color:#8a5300}.vm .vm-badge.err{background:#fdecec;color:#9b1c1c}\r\n" +
        ".vm .vm-btn{display:inline-flex;align-items:center;gap:8px;padding:11px 18px;border-radius:var(--btn-radius,10px);border:2px solid var(--vm-accent);background:var(--vm-accent);color:#fff;font-weight:600;cursor:pointer;text-decoration:none;font:inherit;font-weight:600}\r\n" +
        ".vm .vm-btn.ghost{background:transparent;color:var(--vm-accent)}\r\n" +
        ".vm .vm-btn.small{padding:6px 12px;font-size:14px}\r\n" +
        ".vm .vm-link-btn{background:none;border:0;color:var(--vm-muted);cursor:pointer;padding:2px 6px;font-size:16px}\r\n" +
        ".vm .vm-link-btn:hover{color:#9b1c1c}\r\n" +
        ".vm .vm-inline{display:inline}\r\n" +
        ".vm .vm-form{display:flex;flex-direction:column;gap:14px}\r\n" +
        ".vm .vm-field{display:flex;flex-direction:column;gap:6px;font-weight:500}\r\n" +
        ".vm .vm-field small{font-weight:400;color:var(--vm-muted)}\r\n" +
        ".vm .vm-field input,.vm .vm-field select,.vm .vm-field textarea{padding:11px 13px;border:1px solid rgba(0,0,0,.18);border-radius:10px;font:inherit;color:inherit;background:var(--vm-surface)}\r\n" +
        ".vm .vm-check{display:flex;gap:10px;align-items:flex-start}\r\n" +
        ".vm .vm-check input{width:18px;height:18px;margin-top:3px;accent-color:var(--vm-accent)}\r\n" +
        ".vm .vm-row2{display:grid;grid-template-columns:1fr 1fr;gap:14px}\r\n" +
        ".vm .vm-actions{display:flex;gap:10px;flex-wrap:wrap}\r\n" +
        ".vm .vm-login{max-width:460px;margin:20px auto}\r\n" +
        ".vm .vm-login h1{margin:0 0 10px}\r\n" +
        ".vm .vm-text p{margin:0 0 12px;line-height:1.7}\r\n" +
        ".vm .vm-doc{font-size:16.5px}\r\n" +
        ".vm .vm-facts{display:grid;grid-template-columns:auto 1fr;gap:6px 18px;margin:0 0 14px}\r\n" +
        ".vm .vm-plan th{width:110px;font-variant-numeric:tabular-nums;color:var(--vm-accent);font-size:16px}\r\n" +
        ".vm .vm-facts dt{color:var(--vm-muted)}.vm .vm-facts dd{margin:0;font-weight:500}\r\n" +
        ".vm .vm-rsvp{display:flex;gap:10px;align-items:center;flex-wrap:wrap;margin-top:12px;padding-top:14px;border-top:1px solid var(--vm-line)}\r\n" +
        ".vm .vm-rsvp span{font-weight:600;margin-right:6px}\r\n" +
        ".vm .vm-reply-row{border:1px solid var(--vm-line);border-radius:12px;padding:12px 14px;margin:0 0 12px;display:grid;gap:10px}\r\n" +
        ".vm .vm-reply-row legend{font-weight:700;padding:0 6px}\r\n" +
        ".vm .vm-choice{display:flex;flex-wrap:wrap;gap:8px}\r\n" +
        ".vm .vm-choice label{display:inline-flex;align-items:center;gap:6px;border:1px solid var(--vm-line);border-radius:999px;padding:8px 14px;cursor:pointer}\r\n" +
        ".vm .vm-choice input{accent-color:var(--vm-accent)}\r\n" +
        ".vm .vm-choice label:has(input:checked){border-color:var(--vm-accent);background:var(--vm-soft);font-weight:600}\r\n" +
        ".vm .vm-table{width:100%;border-collapse:collapse;font-size:15px}\r\n" +
        ".vm .vm-table th,.vm .vm-table td{padding:9px 10px;border-bottom:1px solid var(--vm-line);text-align:left;vertical-align:top}\r\n" +
        ".vm .vm-table th{font-size:13px;color:var(--vm-muted);font-weight:600}\r\n" +
        ".vm .vm-tabs{display:flex;gap:6px}\r\n" +
        ".vm .vm-tabs a{padding:8px 16px;border-radius:999px;text-decoration:none;color:inherit;background:var(--vm-soft);font-weight:600}\r\n" +
        ".vm .vm-tabs a.on{background:var(--vm-accent);color:#fff}\r\n" +
        ".vm .vm-thumbs{display:grid;grid-template-columns:repeat(auto-fill,minmax(120px,1fr));gap:10px}\r\n" +
        ".vm .vm-gallery{display:grid;grid-template-columns:repeat(auto-fill,minmax(200px,1fr));gap:14px}\r\n" +
        ".vm .vm-gallery figure{margin:0}\r\n" +
        ".vm .vm-gallery figcaption{font-size:13px;color:var(--vm-muted);margin-top:6px;display:flex;align-items:center;gap:4px;flex-wrap:wrap}\r\n" +
        ".vm .vm-thumb{display:block;position:relative;border-radius:12px;overflow:hidden;background:var(--vm-soft);aspect-ratio:1;text-decoration:none;color:inherit}\r\n" +
        ".vm .vm-thumb img{width:100%;height:100%;object-fit:cover;display:block}\r\n" +
        ".vm .vm-thumb span{position:absolute;left:0;right:0;bottom:0;padding:6px 8px;font-size:12.5px;color:#fff;background:linear-gradient(transparent,rgba(0,0,0,.65));white-space:nowrap;overflow:hidden;text-overflow:ellipsis}\r\n" +
        ".vm .vm-thumb.file{display:flex;flex-direction:column;align-items:center;justify-content:center;gap:8px}\r\n" +
        ".vm .vm-thumb.file .ti{font-size:34px;color:var(--vm-accent)}\r\n" +
        ".vm .vm-thumb.file span{position:static;background:none;color:inherit;text-align:center;white-space:normal}\r\n" +
        ".vm .vm-people{display:grid;grid-template-columns:repeat(auto-fill,minmax(240px,1fr));gap:12px}\r\n" +
        ".vm .vm-person{display:flex;gap:12px;align-items:flex-start;padding:12px;border:1px solid var(--vm-line);border-radius:12px}\r\n" +
        ".vm .vm-person>span:last-child{display:flex;flex-direction:column;min-width:0}\r\n" +
        ".vm .vm-person small{color:var(--vm-muted)}\r\n" +
        ".vm .vm-person a{font-size:14px;overflow:hidden;text-overflow:ellipsis}\r\n" +
        ".vm .vm-avatar{flex:none;width:42px;height:42px;border-radius:50%;display:grid;place-items:center;background:var(--vm-accent);color:#fff;font-weight:700;overflow:hidden}\r\n" +
        ".vm .vm-avatar img{width:100%;height:100%;object-fit:cover;display:block}\r\n" +
        ".vm .vm-photo-row{display:flex;gap:18px;align-items:center;flex-wrap:wrap}.vm .vm-photo-row form{flex:1;min-width:220px}\r\n" +
        ".vm .vm-details summary{display:flex;align-items:center;gap:14px;cursor:pointer;list-style:none}\r\n" +
        ".vm .vm-details summary::-webkit-details-marker{display:none}\r\n" +
        ".vm .vm-details summary strong{flex:1}\r\n" +
        ".vm .vm-progress{width:140px;height:8px;border-radius:99px;background:var(--vm-soft);overflow:hidden}\r\n" +
        ".vm .vm-progress span{display:block;height:100%;background:var(--vm-accent)}\r\n" +
        ".vm .vm-details[open] summary{margin-bottom:12px}\r\n" +
        ".vm .vm-progress.big{width:100%;height:12px;margin:4px 0}\r\n" +
        ".vm .vm-progress-text{margin:6px 0 0;font-size:14px;color:var(--vm-muted)}\r\n" +
        ".vm .vm-chips-row{display:flex;flex-wrap:wrap;gap:8px}\r\n" +
        ".vm .vm-chips-row a{padding:6px 12px;border-radius:999px;background:var(--vm-soft);text-decoration:none;color:inherit;font-size:14px}\r\n" +
        ".vm .vm-chips-row a.on{background:var(--vm-accent);color:#fff}\r\n" +
        ".vm-events{list-style:none;margin:0;padding:0;display:flex;flex-direction:column;gap:12px}\r\n" +
        ".vm-events li{display:flex;gap:16px;align-items:flex-start}\r\n" +
        ".vm-events li.is-cancelled .vm-ev strong{text-decoration:line-through}\r\n" +
        ".vm-date{flex:none;width:64px;border-radius:12px;background:var(--verein-accent,var(--accent,#8a1f33));color:#fff;text-align:center;padding:8px 4px;line-height:1.05}\r\n" +
        ".vm-date b{display:block;font-size:1.6rem;line-height:1;margin-bottom:3px;font-family:var(--font-head,inherit);font-variant-numeric:lining-nums}\r\n" +
        ".vm-date small{display:block;text-transform:uppercase;font-size:12px;letter-spacing:.08em;font-weight:700}\r\n" +
        ".vm-date em{display:block;font-style:normal;font-size:11.5px;opacity:.85;margin-top:2px}\r\n" +
        ".vm-ev{display:flex;flex-direction:column;gap:3px;min-width:0}\r\n" +
        ".vm-ev strong{font-size:1.1rem}\r\n" +
        ".vm-ev small{color:var(--muted,#6b6b6b)}\r\n" +
        ".vm-ev-text{font-size:15px}\r\n" +
        ".vm-ev>.vm-badge{align-self:flex-start}\r\n" +
        ".vm-ev a{font-weight:600;color:var(--verein-accent,var(--accent,#8a1f33))}\r\n" +
        ".vm-badge{display:inline-block;padding:2px 9px;border-radius:999px;font-size:12px;font-weight:600;background:#eee;color:#555}\r\n" +
        ".vm-badge.err{background:#fdecec;color:#9b1c1c}\r\n" +
        ".verein-events .vm-events{max-width:820px;margin:0 auto}\r\n" +
        ".verein-events.cards .vm-events{max-width:none;display:grid;grid-template-columns:repeat(auto-fill,minmax(260px,1fr));gap:16px}\r\n" +
        ".verein-events.cards .vm-events li{background:var(--verein-surface,var(--bg,#fff));border:1px solid var(--line,rgba(0,0,0,.1));border-radius:16px;padding:16px;box-shadow:0 8px 22px rgba(0,0,0,.05)}\r\n" +
        ".verein-events .verein-more{text-align:center;margin-top:22px}\r\n" +
        "@media (max-width:860px){\r\n" +
        " .vm .vm-grid2,.vm .vm-row2{grid-template-columns:1fr}\r\n" +
        " .vm .vm-card{padding:18px 16px}\r\n" +
        " .vm .vm-progress{width:70px}\r\n" +
        "}\r\n" +
        "/* The member area's schedule (VereinPublic.AgendaAsync): month headings, one line per date, the answer at the right. */\r\n" +
        ".vm .vm-agenda{display:flex;flex-direction:column}\r\n" +
        ".vm .vm-agenda-month{margin:20px 0 4px;font-size:12.5px;font-weight:700;letter-spacing:.08em;text-transform:uppercase;color:var(--vm-muted)}\r\n" +
        ".vm .vm-agenda-month:first-child{margin-top:2px}\r\n" +
        ".vm .vm-agenda-row{display:flex;align-items:center;gap:14px;padding:10px 0;border-top:1px solid var(--vm-line)}\r\n" +
        ".vm .vm-agenda-month+.vm-agenda-row{border-top:0}\r\n" +
        ".vm .vm-agenda-main{flex:1 1 auto;min-width:0;display:flex;align-items:center;gap:14px;color:inherit;text-decoration:none}\r\n" +
        ".vm .vm-agenda-main:hover strong{color:var(--vm-accent)}\r\n" +
        ".vm .vm-date.sm{width:50px;padding:6px 2px;border-radius:10px}\r\n" +
        ".vm .vm-date.sm b{font-size:1.3rem}\r\n" +
        ".vm .vm-date.sm em{font-size:11px;margin-top:1px}\r\n" +
        ".vm .vm-agenda-text{display:flex;flex-direction:column;gap:1px;min-width:0}\r\n" +
        ".vm .vm-agenda-text strong{font-size:1rem;line-height:1.3}\r\n" +
        ".vm .vm-agenda-text strong .ti{color:var(--vm-muted);font-size:.95em;vertical-align:-1px}\r\n" +
        ".vm .vm-agenda-text small{color:var(--vm-muted);font-size:13.5px;line-height:1.4;white-space:nowrap;overflow:hidden;text-overflow:ellipsis}\r\n" +
        ".vm .vm-agenda-desc{font-size:13px!important;opacity:.85}\r\n" +
        ".vm .vm-agenda-row.is-cancelled .vm-agenda-text strong{text-decoration:line-through;opacity:.65}\r\n" +
        ".vm .vm-agenda-row.is-cancelled .vm-date{opacity:.45}\r\n" +
        ".vm .vm-agenda-side{flex:none;display:flex;align-items:center;gap:8px;flex-wrap:wrap;justify-content:flex-end}\r\n" +
        ".vm .vm-agenda-side a.vm-badge{text-decoration:none}\r\n" +
        ".vm .vm-quick{display:inline-flex;border:1px solid var(--vm-line);border-radius:999px;overflow:hidden;background:var(--vm-surface)}\r\n" +
        ".vm .vm-pick{border:0;background:transparent;padding:7px 13px;font:inherit;font-size:13.5px;font-weight:600;color:var(--vm-muted);cursor:pointer;display:inline-flex;align-items:center;gap:4px;white-space:nowrap}\r\n" +
        ".vm .vm-pick+.vm-pick{border-left:1px solid var(--vm-line)}\r\n" +
        ".vm .vm-pick:hover{background:var(--vm-soft);color:inherit}\r\n" +
        ".vm .vm-pick.yes.on{background:#1e7a3c;color:#fff}\r\n" +
        ".vm .vm-pick.no.on{background:#6b6b6b;color:#fff}\r\n" +
        ".vm .vm-quick.is-busy{opacity:.6;pointer-events:none}\r\n" +
        ".vm .vm-agenda-more{margin:12px 0 0;font-weight:600}\r\n" +
        ".vm .vm-agenda-more a{color:var(--vm-accent);text-decoration:none}\r\n" +
        "@media (max-width:640px){\r\n" +
        " .vm .vm-agenda-row{flex-wrap:wrap;gap:8px 12px}\r\n" +
        " .vm .vm-agenda-main{gap:12px}\r\n" +
        " .vm .vm-agenda-side{width:100%;justify-content:flex-start;padding-left:62px}\r\n" +
        " .vm .vm-agenda-text strong{white-space:normal}\r\n" +
        " .vm .vm-pick{padding:9px 14px}\r\n" +
        "}\r\n" +
        "/* last, so it wins over the rules above: the head's picture keeps its size, the hint loses its icon on a phone */\r\n" +
        ".vm .vm-me{flex:none}.vm .vm-tile{align-content:start}\r\n" +
        "@media (max-width:600px){.vm .vm-hint .vm-hint-icon{display:none}.vm .vm-head h1{font-size:1.6rem}}\r\n" +
        "/* ---- the member area on a phone ---- */\r\n" +
        "/* a field never sticks out of its card: its padding and border are part of its width */\r\n" +
        ".vm input,.vm select,.vm textarea,.vm button{box-sizing:border-box;max-width:100%}\r\n" +
        ".vm .vm-head h1{overflow-wrap:break-word;hyphens:auto}\r\n" +
        "/* an answer is one segmented row: Dabei | Vielleicht | Nicht dabei */\r\n" +
        ".vm .vm-reply-row{border:1px solid var(--vm-line);border-radius:12px;padding:10px 12px;margin:0 0 10px;display:grid;grid-template-columns:minmax(0,1fr) auto;align-items:center;gap:8px 12px}\r\n" +
        ".vm .vm-reply-name{font-weight:700}\r\n" +
        ".vm .vm-choice{display:inline-flex;flex-wrap:nowrap;gap:0;border:1px solid var(--vm-line);border-radius:999px;overflow:hidden;background:var(--vm-surface);max-width:100%}\r\n" +
        ".vm .vm-choice label{position:relative;flex:1 1 auto;justify-content:center;border:0;border-radius:0;padding:8px 14px;white-space:nowrap;gap:0;font-size:14.5px}\r\n" +
        ".vm .vm-choice label+label{border-left:1px solid var(--vm-line)}\r\n" +
        ".vm .vm-choice input{position:absolute;opacity:0;pointer-events:none}\r\n" +
        ".vm .vm-choice label:has(input:checked){background:var(--vm-accent);color:#fff;font-weight:600}\r\n" +
        ".vm .vm-choice label:has(input:focus-visible){box-shadow:inset 0 0 0 2px var(--vm-accent)}\r\n" +
        ".vm .vm-reply-row .vm-note{grid-column:1/-1;padding:7px 11px;font-size:14px;border:1px solid var(--vm-line);border-radius:9px;width:100%}\r\n" +
        "/* the board's view of the answers: folded groups, names in columns */\r\n" +
        ".vm .vm-group{border-top:1px solid var(--vm-line);padding:8px 0}\r\n" +
        ".vm .vm-group summary{cursor:pointer;font-weight:600;display:flex;align-items:center;gap:8px}\r\n" +
        ".vm .vm-names{list-style:none;margin:8px 0 4px;padding:0;columns:2 220px;column-gap:24px;font-size:14.5px}\r\n" +
        ".vm .vm-names li{break-inside:avoid;padding:2px 0}\r\n" +
        ".vm .vm-names small{color:var(--vm-muted)}\r\n" +
        "/* a meeting's answer */\r\n" +
        ".vm .vm-rsvp{display:flex;align-items:center;gap:10px;flex-wrap:wrap}\r\n" +
        ".vm .vm-seg{display:inline-flex;border:1px solid var(--vm-line);border-radius:999px;overflow:hidden;background:var(--vm-surface)}\r\n" +
        ".vm .vm-seg .vm-pick+.vm-pick{border-left:1px solid var(--vm-line)}\r\n" +
        ".vm .vm-seg .vm-pick.on:not(.yes):not(.no){background:var(--vm-accent);color:#fff}\r\n" +
        "/* the member list: one line per person, the rest folds out */\r\n" +
        ".vm .vm-people{gap:10px;grid-template-columns:repeat(auto-fill,minmax(300px,1fr))}\r\n" +
        ".vm details.vm-person{display:block;padding:0;border:1px solid var(--vm-line);border-radius:12px;background:var(--vm-surface)}\r\n" +
        ".vm details.vm-person summary{display:flex;align-items:center;gap:12px;padding:10px 12px;cursor:pointer;list-style:none}\r\n" +
        ".vm details.vm-person summary::-webkit-details-marker{display:none}\r\n" +
        ".vm .vm-person-main{display:flex;flex-direction:column;min-width:0;flex:1 1 auto}\r\n" +
        "/* a name breaks between words (a card is wide enough for \"Mustermann\"); the roles may take two lines instead of being cut to \"Mitglied, Kas…\" */\r\n" +
        ".vm .vm-person-main strong{overflow-wrap:break-word;line-height:1.3}\r\n" +
        ".vm .vm-person-main small{display:-webkit-box;-webkit-line-clamp:2;-webkit-box-orient:vertical;overflow:hidden;line-height:1.35}\r\n" +
        ".vm .vm-person-acts{display:flex;gap:6px;flex:none}\r\n" +
        ".vm .vm-icon-btn{display:inline-grid;place-items:center;width:38px;height:38px;border-radius:50%;border:1px solid var(--vm-line);color:var(--vm-accent);background:var(--vm-surface);text-decoration:none;font-size:18px}\r\n" +
        ".vm .vm-icon-btn:hover{background:var(--vm-soft)}\r\n" +
        ".vm .vm-person-more{display:flex;flex-direction:column;gap:3px;padding:0 12px 12px 64px;font-size:14px}\r\n" +
        ".vm .vm-person-more small{color:var(--vm-muted)}\r\n" +
        "@media (max-width:600px){\r\n" +
        " .vm .vm-tiles{grid-template-columns:repeat(3,minmax(0,1fr));gap:8px}\r\n" +
        " .vm .vm-tile{padding:12px 6px;justify-items:center;text-align:center;gap:4px;border-radius:14px}\r\n" +
        " .vm .vm-tile .ti{font-size:24px}\r\n" +
        " .vm .vm-tile strong{font-size:12.5px;line-height:1.25}\r\n" +
        " .vm .vm-tile small{display:none}\r\n" +
        " .vm .vm-tile.hot small{display:block;font-size:11px}\r\n" +
        " .vm .vm-todo.is-empty{display:none}\r\n" +
        " .vm .vm-reply-row{grid-template-columns:1fr}\r\n" +
        " .vm .vm-choice{display:flex;width:100%}\r\n" +
        " .vm .vm-choice label{padding:9px 6px}\r\n" +
        " .vm .vm-rsvp .vm-seg{display:flex;width:100%}\r\n" +
        " .vm .vm-rsvp .vm-pick{flex:1;justify-content:center}\r\n" +
        " .vm .vm-people{grid-template-columns:1fr;gap:8px}\r\n" +
        " .vm .vm-person-more{padding-left:12px}\r\n" +
        "}\r\n" +
        "/* a long word (an e-mail address, a name) may not widen its column — it made the profile's card and the member list wider than the phone */\r\n" +
        ".vm .vm-grid2>*,.vm .vm-row2>*,.vm .vm-people>*,.vm .vm-main>*{min-width:0}\r\n" +
        ".vm .vm-facts dd,.vm .vm-person-more a{overflow-wrap:break-word;min-width:0}\r\n" +
        ".vm .vm-reply h3{margin-top:22px}\r\n" +
        "/* the calendar (/mitglied/kalender): a month grid on a wide screen, the list on a phone — both from the site's own variables */\r\n" +
        ".vm .vm-cal{display:grid;gap:16px}\r\n" +
        ".vm .vm-cal-head{display:flex;justify-content:space-between;align-items:center;gap:12px;flex-wrap:wrap}\r\n" +
        ".vm .vm-cal-nav{display:flex;align-items:center;gap:8px}.vm .vm-cal-nav h2{margin:0 6px;font-size:1.35rem;min-width:9em;text-align:center}\r\n" +
        ".vm .vm-cal-grid{border:1px solid var(--vm-line);border-radius:14px;overflow:hidden;background:var(--vm-surface)}\r\n" +
        ".vm .vm-cal-row{display:grid;grid-template-columns:repeat(7,minmax(0,1fr))}\r\n" +
        ".vm .vm-cal-row+.vm-cal-row{border-top:1px solid var(--vm-line)}\r\n" +
        ".vm .vm-cal-dow span{padding:8px;font-size:12.5px;font-weight:700;text-transform:uppercase;letter-spacing:.06em;color:var(--vm-muted);text-align:center;background:var(--vm-soft)}\r\n" +
        ".vm .vm-cal-day{min-height:96px;padding:6px;display:flex;flex-direction:column;gap:3px;min-width:0}\r\n" +
        ".vm .vm-cal-day+.vm-cal-day{border-left:1px solid var(--vm-line)}\r\n" +
        ".vm .vm-cal-day.out{background:var(--vm-soft)}.vm .vm-cal-day.out .vm-cal-num{opacity:.5}\r\n" +
        ".vm .vm-cal-num{font-size:13px;font-weight:700;width:26px;height:26px;display:grid;place-items:center;border-radius:50%}\r\n" +
        ".vm .vm-cal-day.today .vm-cal-num{background:var(--vm-accent);color:#fff}\r\n" +
        ".vm .vm-cal-item{display:block;font-size:12.5px;line-height:1.3;padding:3px 6px;border-radius:7px;text-decoration:none;color:inherit;background:color-mix(in srgb,var(--vm-accent) 10%,var(--vm-surface));white-space:nowrap;overflow:hidden;text-overflow:ellipsis}\r\n" +
        ".vm .vm-cal-item:hover{background:color-mix(in srgb,var(--vm-accent) 18%,var(--vm-surface))}\r\n" +
        ".vm .vm-cal-item .ti{color:var(--vm-accent)}\r\n" +
        ".vm .vm-cal-item.t-sitzungen{background:var(--vm-soft)}\r\n" +
        ".vm .vm-cal-item.t-geburtstage,.vm .vm-cal-item.t-eintritte{background:transparent;border:1px dashed var(--vm-line)}\r\n" +
        ".vm .vm-cal-item.is-round{border-color:var(--vm-accent);font-weight:600}\r\n" +
        ".vm .vm-cal-item.is-cancelled{text-decoration:line-through;opacity:.65}\r\n" +
        ".vm .vm-cal-list:not(.is-list){display:none}\r\n" +
        ".vm .vm-agenda-text .ti{color:var(--vm-accent)}\r\n" +
        "@media (max-width:700px){.vm .vm-cal-grid{display:none}.vm .vm-cal-list:not(.is-list){display:block}.vm .vm-cal-nav h2{min-width:0;font-size:1.15rem}}\r\n" +
        "/* a piece of the member area placed by the block \"Verein: Baustein\" on a page the editors laid out */\r\n" +
        ".vm.verein-slot{display:grid;gap:18px}\r\n" +
        "/* the question before a step that cannot be taken back (AskScript) */\r\n" +
        ".vm .vm-dialog{border:0;border-radius:16px;padding:22px 24px;width:min(420px,calc(100vw - 32px));background:var(--vm-surface);color:inherit;box-shadow:0 20px 60px rgba(0,0,0,.25)}\r\n" +
        ".vm .vm-dialog::backdrop{background:rgba(0,0,0,.45)}.vm .vm-dialog p{margin:0 0 18px}.vm .vm-dialog .vm-actions{justify-content:flex-end}\r\n" +
        "/* on a phone: the trash button is a finger's size, and the material list is two lines per file instead of six columns */\r\n" +
        "@media (pointer:coarse),(max-width:600px){.vm .vm-link-btn:has(> .ti){display:inline-flex;align-items:center;justify-content:center;min-width:40px;min-height:40px;padding:0 8px}}\r\n" +
        "@media (max-width:600px){.vm .vm-files thead{display:none}.vm .vm-files,.vm .vm-files tbody{display:block}.vm .vm-files tr{display:flex;flex-wrap:wrap;align-items:center;padding:10px 0;border-bottom:1px solid var(--vm-line)}\r\n" +
        ".vm .vm-files td{display:inline;padding:0;border:0;font-size:13.5px;color:var(--vm-muted);min-width:0;overflow-wrap:anywhere}.vm .vm-files td:first-child{flex:1 1 calc(100% - 48px);font-size:15px;color:inherit}\r\n" +
        ".vm .vm-files td:last-child{order:1;flex:none}.vm .vm-files td:nth-child(n+2):not(:last-child){order:2}.vm .vm-files td:nth-child(n+3):not(:last-child)::before{content:\" · \"}}";

    // ------------------------------------------------------ public pages

    static async Task<PluginResult> ListAsync(IPluginContext ctx, CancellationToken ct)
    {
        // Keeps events whose LastDay compares ordinally at or after V.Today, so an event running
        // over several days stays listed until its last day. The ordinal string comparison orders
        // dates correctly only while both sides use the same fixed-width year-month-day form.
        var all = (await PublicAsync(ctx, ct)).Where(e => string.CompareOrdinal(e.LastDay, V.Today) >= 0).ToList();

        // VereinSettings.Shown is given the setting key, a German fallback and a text key. When it
        // returns an empty string, the "verein.events.title" text is used instead, so the page
        // never has a blank heading.
        string shown = VereinSettings.Shown(ctx, "eventsTitle", "Kommende Termine", "verein.block.defaultHeading");
        string headline = shown is { Length: > 0 } ? shown : ctx.T("verein.events.title");
        var sb = new StringBuilder();
        // The club name goes above the heading as the kicker. Both the name and the headline pass
        // through V.H before they are appended to the markup, as every stored or configured string
        // on these pages does.
        sb.Append("<header class=\"vm-head\"><div><p class=\"vm-kicker\">")
          .Append(V.H(VereinSettings.Club(ctx)))
          .Append("</p><h1>").Append(V.H(headline)).Append("</h1></div></header>");
        // The whole filtered list, cancelled events included, is handed to VereinPublic.EventList,
        // which builds the list markup inside the card.
        sb.Append("<section class=\"vm-card\">").Append(VereinPublic.EventList(ctx, all, false, false, null, true)).Append("</section>");
        // A subscription link to the list path with ".ics" appended, for all events at once. It is
        // separate from the per-event IcsPath that PageAsync links to.
        sb.Append("<p class=\"verein-more\"><a href=\"").Append(ListPath + ".ics").Append("\">")
          .Append("<i class=\"ti ti-calendar-plus\" aria-hidden=\"true\"></i> ")
          .Append(V.H(ctx.T("verein.events.subscribeAll"))).Append("</a></p>");

        // Frame wraps the body in the section and container that carry the vm classes, and puts
        // the Style sheet in front of it. The headline doubles as the page title.
        return Frame(ctx, headline, sb.ToString());
    }

    /// <summary>
    /// Returns 0 when the id segment is not a number after every ".ics" is removed. "12.ics" parses
    /// to 12, and "abc" or an overflowing number gives 0.
    /// </summary>
    static long IdOf(IPluginContext ctx) =>
        long.TryParse(ctx.Request.R("id").Replace(".ics", ""), out var id) ? id : 0;

    /// <summary>Non-public and draft events are not shown.</summary>
    static async Task<Event?> OnePublicAsync(IPluginContext ctx, CancellationToken ct)
    {
        // Loads the event by id whatever its state. The pattern test then returns null unless it
        // is public and not a draft, so PageAsync and IcsAsync answer a hidden event with the same
        // not-found result as an unknown id.
        var e = await new VereinStore(ctx.Data).EventAsync(IdOf(ctx), ct);
        return e is { Public: true, Draft: false } ? e : null;
    }

    /// <summary>
    /// Renders one event in a fixed order: back link, date badge and heading, facts, description,
    /// action buttons and, for a signed-in member, a link into the member area.
    /// </summary>
    static async Task<PluginResult> PageAsync(IPluginContext ctx, CancellationToken ct)
    {
        var e = await OnePublicAsync(ctx, ct);
        // Unknown, non-public and draft events all end here with the same not-found result, so a
        // visitor cannot tell a hidden event from a missing one.
        if (e is null) return PluginResult.NotFound();

        // V.Badge returns three strings for the start. They fill the badge's b, small and em
        // elements, which the "vm-date big" rules in Style size.
        var (day, month, dow) = V.Badge(ctx, e.Starts);
        var sb = new StringBuilder();
        sb.Append("<p class=\"vm-back\"><a href=\"").Append(ListPath).Append("\">← ")
          .Append(V.H(ctx.T("verein.events.all"))).Append("</a></p>");

        // The is-cancelled class makes the Style rules strike through and fade the heading. The
        // badge added below also states the cancellation in words.
        sb.Append("<article class=\"vm-card vm-event-page");
        if (e.Cancelled) sb.Append(" is-cancelled");
        // When Kind is empty, the kicker shows the generic "verein.events.event" text instead of
        // an empty line.
        sb.Append("\"><div class=\"vm-event-head\"><span class=\"vm-date big\"><b>").Append(V.H(day))
          .Append("</b><small>").Append(V.H(month))
          .Append("</small><em>").Append(V.H(dow)).Append("</em></span><div>")
          .Append("<p class=\"vm-kicker\">").Append(V.H(e.Kind.Length > 0 ? e.Kind : ctx.T("verein.events.event")))
          .Append("</p><h1>").Append(V.H(e.Title)).Append("</h1>");
        if (e.Cancelled)
            sb.Append("<p><span class=\"vm-badge err\">").Append(V.H(ctx.T("verein.events.cancelled")))
              .Append("</span></p>");
        sb.Append("</div></div>");

        // The "when" entry always shows the start through V.When. An end is appended only when it
        // is non-empty and not the same string as the start.
        sb.Append("<dl class=\"vm-facts\"><dt>").Append(V.H(ctx.T("verein.events.when"))).Append("</dt><dd>")
          .Append(V.H(V.When(ctx, e.Starts, true)));
        // The first 10 characters of Ends, or all of them if Ends is shorter, are compared with
        // e.Day. On a match only the part of V.When's text after its last ", " is shown; otherwise
        // the full end text follows the dash. For example, an Ends of "2027-01-09T18:00" on an
        // event whose Day is "2027-01-09" takes the short form.
        if (e.Ends.Length > 0 && e.Ends != e.Starts)
        {
            // Ends the same day? Then only the time.
            sb.Append(" – ").Append(V.H(e.Ends[..Math.Min(10, e.Ends.Length)] == e.Day
                ? V.When(ctx, e.Ends, true).Split(", ").Last()
                : V.When(ctx, e.Ends, true)));
        }
        sb.Append("</dd>");
        // Place is optional. Without it, neither the "where" fact nor the map button appears.
        if (e.Place.Length > 0)
            sb.Append("<dt>").Append(V.H(ctx.T("verein.events.where"))).Append("</dt><dd>").Append(V.H(e.Place)).Append("</dd>");
        sb.Append("</dl>");

        // An empty description adds nothing. Otherwise it is rendered by V.Paragraphs inside a
        // vm-text block, whose Style rule spaces the paragraphs.
        if (e.Description.Length > 0)
            sb.Append("<div class=\"vm-text\">").Append(V.Paragraphs(e.Description)).Append("</div>");

        // The first button links to this event's IcsPath, which IcsAsync serves as a one-event
        // calendar file.
        sb.Append("<p class=\"vm-actions\">")
          .Append("<a class=\"vm-btn\" href=\"").Append(IcsPath(e.Id)).Append("\">")
          .Append("<i class=\"ti ti-calendar-plus\"></i> ").Append(V.H(ctx.T("verein.events.toCalendar"))).Append("</a>");
        if (e.Place.Length > 0)
        {
            // The place goes through Uri.EscapeDataString into an OpenStreetMap search query.
            // Spaces and commas in "12345 Musterstadt" therefore cannot break the query string.
            // The map opens in a new tab with rel="noopener".
            sb.Append("<a class=\"vm-btn ghost\" href=\"https://www.openstreetmap.org/search?query=")
              .Append(Uri.EscapeDataString(e.Place)).Append("\" rel=\"noopener\" target=\"_blank\">")
              .Append("<i class=\"ti ti-map-pin\"></i> ").Append(V.H(ctx.T("verein.events.map"))).Append("</a>");
        }
        // Applies the same rule Values enforces when storing: an https address, or a path on this
        // site that starts with a single slash. "//host" is refused because a browser reads it as
        // another host. Any other stored link simply gets no "more" button.
        if (e.Link.StartsWith("https://", StringComparison.Ordinal) ||
            (e.Link.StartsWith('/') && !e.Link.StartsWith("//", StringComparison.Ordinal)))
        {
            sb.Append("<a class=\"vm-btn ghost\" href=\"").Append(V.H(e.Link)).Append("\">")
              .Append(V.H(ctx.T("verein.events.more"))).Append("</a>");
        }
        sb.Append("</p></article>");

        // Signed-in members get a link to the same date in the member area.
        if (ctx.Member is not null)
        {
            // The member-area path is built by hand rather than through PagePath. It is the same
            // target the create operation returns for an event that is not on the public site.
            sb.Append("<p class=\"vm-muted\"><a href=\"").Append("/mitglied").Append("/termine/").Append(e.Id)
              .Append("\">").Append(V.H(ctx.T("verein.events.membersLink"))).Append(" →</a></p>");
        }

        // The event's title becomes the page title.
        return Frame(ctx, e.Title, sb.ToString());
    }

    /// <summary>
    /// Serves a calendar file for a single event, found by OnePublicAsync just as PageAsync finds
    /// it. VereinIcal.Calendar gets the title, a one-element event list, no meetings and the file
    /// name "termin-{id}.ics".
    /// </summary>
    static async Task<PluginResult> IcsAsync(IPluginContext ctx, CancellationToken ct)
    {
        var e = await OnePublicAsync(ctx, ct);
        return e is null
            ? PluginResult.NotFound()
            : VereinIcal.Calendar(ctx, e.Title, [e], Array.Empty<Meeting>(), "termin-" + e.Id + ".ics");
    }

    // ------------------------------------------- search integration (the site's AI assistant)

    static async Task<JsonNode?> SearchAsync(IPluginContext ctx, JsonNode? payload, CancellationToken ct)
    {
        // The question is lower-cased with invariant rules before splitting, so matching ignores
        // case the same way for every language. A missing "q" becomes an empty string and yields
        // no terms.
        string question = (payload?["q"]?.GetValue<string?>() ?? "").ToLowerInvariant();
        // Splits on spaces and common punctuation, then drops terms under 3 characters and
        // duplicates. "Wann ist der Umzug?" gives "wann", "ist", "der" and "umzug". Terms later
        // match as substrings, so "zug" would also hit a title containing "Umzug".
        var terms = question.Split([' ', ',', '.', '?', '!', ';', ':'], StringSplitOptions.RemoveEmptyEntries)
            .Where(t => t.Length >= 3).Distinct().ToList();
        // With no usable terms there is no answer at all, which is the same null that SearchAsync
        // returns when no event scores.
        if (terms.Count == 0) return null;

        // "Next event", "when" … → upcoming events count a little more.
        bool dateQuestion = terms.Any(t => t is "termin" or "events" or "termine" or "nächste" or "wann" or "when"
            or "next" or "nächster" or "nächsten" or "kalender" or "calendar" or "veranstaltung" or "veranstaltungen"
            or "event" or "dates");

        // "max" counts only when it is a JSON integer; otherwise 5 is used. The value is clamped
        // to 1–20, so 50 gives 20 and 0 gives 1.
        int max = Math.Clamp((payload?["max"] as JsonValue)?.TryGetValue<int>(out int m) == true ? m : 5, 1, 20);

        var items = new JsonArray();
        // Scores upcoming, non-cancelled public events. Each term adds 3 if it occurs in the
        // lower-cased title and 1 more if it occurs in kind, place or description; a date question
        // adds 1 once per event. For "Wann ist der Umzug?" and an event "Fasnetsumzug in
        // Musterstadt" of kind "Umzug" with no place or description, "umzug" gives 3+1 and "wann"
        // adds 1, a score of 5. Because the date bonus lifts every event above 0, a date question
        // lets all upcoming events through, best score first and earlier start on ties.
        foreach (var hit in (await PublicAsync(ctx, ct))
            .Where(e => !e.Cancelled && string.CompareOrdinal(e.LastDay, V.Today) >= 0)
            .Select(e => new
            {
                e,
                score = terms.Sum(t => (e.Title.ToLowerInvariant().Contains(t) ? 3 : 0)
                    + ((e.Kind + " " + e.Place + " " + e.Description).ToLowerInvariant().Contains(t) ? 1 : 0))
                    + (dateQuestion ? 1 : 0),
            })
            .Where(x => x.score > 0)
            .OrderByDescending(x => x.score).ThenBy(x => x.e.Starts)
            .Take(max))
        {
            // Each hit carries the public page URL, its score and a short text: the start, then
            // the place after " · ", then the description passed through V.Clip with 200 after " –
            // ". The kind is always the generic event label, not the event's own Kind.
            items.Add(new JsonObject
            {
                ["title"] = hit.e.Title,
                ["url"] = PagePath(hit.e.Id),
                ["score"] = hit.score,
                ["kind"] = ctx.T("verein.events.event"),
                ["text"] = V.When(ctx, hit.e.Starts, true)
                    + (hit.e.Place.Length > 0 ? " · " + hit.e.Place : "")
                    + (hit.e.Description.Length > 0 ? " – " + V.Clip(hit.e.Description, 200) : ""),
            });
        }
        // Returns null when nothing matched, otherwise an object holding the "items" array.
        return items.Count == 0 ? null : new JsonObject { ["items"] = items };
    }

    // ------------------------------------------------------- operations

    /// <summary>An end whose day lies before the start's day is dropped; anything shorter than a date stays.</summary>
    internal static string EndAfter(string ends, string starts) =>
        ends.Length < 10 || starts.Length < 10 || string.CompareOrdinal(ends[..10], starts[..10]) >= 0 ? ends : "";

    /// <summary>A date field that was given but could not be read.</summary>
    static JsonObject? BadDate(JsonObject o, Dictionary<string, object> v)
    {
        // Checks only the fields in DateFields. It must run after Values, because it compares the
        // raw input with the value Values stored for the same field.
        foreach (string field in DateFields)
        {
            // Fires when the input held a non-blank string but the stored value is an empty
            // string. A missing or blank input never fires here, and a non-string such as a number
            // is skipped both by Values and by this check. The message quotes the field and the
            // trimmed input, and gives the two accepted forms.
            if (o[field] is JsonValue raw && raw.TryGetValue<string>(out var text) && text.Trim().Length > 0
                && v.GetValueOrDefault(field) is string clean && clean == "")
                return Answer("failed", "„" + field + "“ ist kein Datum: \"" + text.Trim() + "\". Bitte 2027-01-09T14:30 oder 2027-01-09.");
        }
        // Null means every given date produced a non-empty value, and the caller goes on with its
        // checks.
        return null;
    }

    /// <summary>
    /// The common answer shape for every operation: status and message always, data and undo only
    /// when given. The statuses used in this class are "applied", "failed", "skipped" and
    /// "skipped-exists".
    /// </summary>
    static JsonObject Answer(string status, string message, JsonNode? data = null, JsonNode? undo = null)
    {
        var answer = new JsonObject { ["status"] = status, ["message"] = message };
        if (data is not null) answer["data"] = data;
        if (undo is not null) answer["undo"] = undo;
        return answer;
    }

    /// <summary>
    /// Holds every stored field except created, keyed exactly as in TextFields, DateFields and
    /// Flags, plus id. ReadOpAsync returns this object, and UpdateOpAsync puts it in its undo
    /// record, where RestoreOpAsync reads it back through Values. A field added to one side must
    /// therefore be added to the other.
    /// </summary>
    static JsonObject Full(Event e) => new()
    {
        ["id"] = e.Id,
        ["title"] = e.Title,
        ["kind"] = e.Kind,
        ["starts"] = e.Starts,
        ["ends"] = e.Ends,
        ["place"] = e.Place,
        ["description"] = e.Description,
        ["public"] = e.Public,
        ["draft"] = e.Draft,
        ["cancelled"] = e.Cancelled,
        ["link"] = e.Link,
        ["meeting"] = e.Meeting,
        ["parking"] = e.Parking,
        ["notes"] = e.Notes,
        ["schedule"] = e.Schedule,
        ["ask"] = e.Ask,
        ["ask_required"] = e.AskRequired,
        ["ask_due"] = e.AskDue,
    };

    /// <summary>
    /// Turns operation arguments into column values. Only keys present in the input appear in the
    /// result, which is what lets an update leave unnamed fields alone and lets an empty result
    /// mean "nothing to change".
    /// </summary>
    static Dictionary<string, object> Values(JsonObject o, bool isNew)
    {
        var v = new Dictionary<string, object>();
        // A text field must be a JSON value; objects and arrays are skipped. A number or boolean
        // is read through ToString, so "kind": 5 is stored as "5". Every text is trimmed before
        // its limit applies.
        foreach (string field in TextFields)
        {
            if (o[field] is not JsonValue raw) continue;
            string text = (raw.TryGetValue<string>(out var s) ? s : raw.ToString()).Trim();
            // The limits passed to V.Clip are 160 for the title, 2000 for the description, 3000
            // for notes, 4000 for the schedule and 500 for every other text field. The schedule
            // has its carriage returns removed first.
            v[field] = field switch
            {
                "title" => V.Clip(text, 160),
                "description" => V.Clip(text, 2000),
                "notes" => V.Clip(text, 3000),
                "schedule" => V.Clip(text.Replace("\r", ""), 4000),
                _ => V.Clip(text, 500),
            };
        }
        // Only an https address or a path on the site itself may be a link.
        if (v.TryGetValue("link", out var given) && given is string link && link.Length > 0
            && !link.StartsWith("https://", StringComparison.Ordinal)
            && (!link.StartsWith('/') || link.StartsWith("//", StringComparison.Ordinal)))
            v["link"] = "";
        // Dates are read only from JSON strings and stored as V.CleanDate returns them. BadDate
        // later relies on the empty string here to report input that gave no date.
        foreach (string field in DateFields)
            if (o[field] is JsonValue raw && raw.TryGetValue<string>(out var s))
                v[field] = V.CleanDate(s);
        // Flags count only as real JSON booleans. A string "true" or the number 1 is ignored, and
        // the field stays unset.
        foreach (string field in Flags)
            if (o[field] is JsonValue raw && raw.TryGetValue<bool>(out var flag))
                v[field] = flag;
        // A new event gets public true, draft false and cancelled false only where the input gave
        // no boolean, because TryAdd keeps given values. It always gets a creation time in UTC.
        // Updates never set created, so it keeps its first value.
        if (isNew)
        {
            v.TryAdd("public", true);
            v.TryAdd("draft", false);
            v.TryAdd("cancelled", false);
            v["created"] = DateTime.UtcNow;
        }
        return v;
    }

    /// <summary>
    /// Board listing over all stored events, hidden and draft ones included. Each event gets a
    /// short row rather than Full, which leaves out the planning fields.
    /// </summary>
    static async Task<JsonNode?> ListOpAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
    {
        // "all" counts only as a JSON true. Without it, events whose LastDay lies before V.Today
        // are left out, the same test the public list page uses.
        bool all = args?["all"] is JsonValue a && a.TryGetValue<bool>(out bool flag) && flag;
        // The search text is trimmed and lower-cased, then matched as a substring of title, kind
        // and place joined with spaces. An empty search lets every event through.
        string search = (args?["search"]?.GetValue<string>() ?? "").Trim().ToLowerInvariant();
        // The limit defaults to 50 and is clamped to 1–500, so 1000 gives 500. Take runs after
        // both filters, so the limit counts matching events.
        int limit = Math.Clamp(args?["limit"] is JsonValue l && l.TryGetValue<int>(out int n) ? n : 50, 1, 500);

        var list = new JsonArray();
        foreach (var ev in (await new VereinStore(ctx.Data).EventsAsync(ct))
            .Where(e => all || string.CompareOrdinal(e.LastDay, V.Today) >= 0)
            .Where(e => search.Length == 0 || (e.Title + " " + e.Kind + " " + e.Place).ToLowerInvariant().Contains(search))
            .Take(limit))
        {
            list.Add(new JsonObject
            {
                ["id"] = ev.Id,
                ["title"] = ev.Title,
                ["kind"] = ev.Kind,
                ["starts"] = ev.Starts,
                ["ends"] = ev.Ends,
                ["place"] = ev.Place,
                ["public"] = ev.Public,
                ["draft"] = ev.Draft,
                ["cancelled"] = ev.Cancelled,
            });
        }
        // The message states the count, e.g. "3 Termin(e).", and the array goes out as data.
        return Answer("applied", list.Count + " Termin(e).", list);
    }

    /// <summary>
    /// A missing or non-numeric id is looked up as 0. A found event is returned in full through
    /// Full, and a null from the store becomes "failed".
    /// </summary>
    static async Task<JsonNode?> ReadOpAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
    {
        long id = args?["id"] is JsonValue raw && raw.TryGetValue<long>(out long n) ? n : 0;
        var e = await new VereinStore(ctx.Data).EventAsync(id, ct);
        return e is null
            ? Answer("failed", "Termin nicht gefunden.")
            : Answer("applied", "Termin „" + e.Title + "“.", Full(e));
    }

    static async Task<JsonNode?> CreateOpAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
    {
        // Anything but a JSON object fails before the store is touched.
        if (args is not JsonObject o) return Answer("failed", "Argumente fehlen.");

        var v = Values(o, true);
        // ask falls back to the club's "askDefault" setting only when the input gave no boolean
        // ask. Values has already filled the other flags.
        v.TryAdd("ask", ctx.Settings.GetBool("askDefault"));
        // The title counts after trimming and clipping, and it needs at least 2 characters.
        if (v.GetValueOrDefault("title") is not string title || title.Length < 2)
            return Answer("failed", "Bitte einen Titel angeben.");
        // BadDate runs before the start check, so an unreadable start gets the message naming the
        // field and the input rather than the generic "please give a start".
        if (BadDate(o, v) is { } bad) return bad;
        // A start needs at least 10 characters, which is exactly a bare date such as "2027-01-09".
        // A start with a time, like "2027-01-09T14:30", is longer.
        if (v.GetValueOrDefault("starts") is not string starts || starts.Length < 10)
            return Answer("failed", "Bitte den Beginn angeben (2027-01-09T14:30 oder 2027-01-09).");
        // An end on an earlier day than the start is stored empty. A same-day or later end is
        // kept, and so is any end shorter than a date.
        if (v.GetValueOrDefault("ends") is string ends) v["ends"] = EndAfter(ends, starts);

        var store = new VereinStore(ctx.Data);
        // An existing event counts as a duplicate when its title matches ignoring case and its
        // Starts string is identical. "2027-01-09" and "2027-01-09T14:30" differ, so both could be
        // stored. The check loads every event to compare.
        var existing = (await store.EventsAsync(ct)).FirstOrDefault(e =>
            string.Equals(e.Title, title, StringComparison.OrdinalIgnoreCase) && e.Starts == starts);
        if (existing is not null)
            return Answer("skipped-exists", "Den Termin „" + title + "“ gibt es schon.", new JsonObject { ["id"] = existing.Id });

        // The insert writes exactly the keys in v, including the defaults and created, and returns
        // the new id. That id goes into the log line, the answer and the undo record.
        long id = await store.Events.InsertAsync(v, ct);
        ctx.Log($"Termin #{id} „{title}“ angelegt über eine Operation");

        // An event that is public and not a draft gets its public page as url; any other event
        // gets its member-area path. The undo record names OpRemove with the new id, so undoing a
        // create removes the event again.
        bool onSite = v["public"] is true && v["draft"] is not true;
        return Answer("applied", "Termin „" + title + "“ angelegt" + (v["draft"] is true ? " (Entwurf)." : "."),
            new JsonObject { ["id"] = id, ["url"] = onSite ? PagePath(id) : "/mitglied/termine/" + id },
            new JsonObject { ["name"] = OpRemove.Name, ["args"] = new JsonObject { ["id"] = id } });
    }

    static async Task<JsonNode?> UpdateOpAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
    {
        // The id must be a JSON number that fits a long; a string "12" is refused with the same
        // message as a missing id.
        if (args is not JsonObject o || o["id"] is not JsonValue raw || !raw.TryGetValue<long>(out long id))
            return Answer("failed", "Bitte die id des Termins angeben.");

        var store = new VereinStore(ctx.Data);
        var e = await store.EventAsync(id, ct);
        if (e is null) return Answer("failed", "Termin nicht gefunden.");

        // Values is called without defaults, so only the fields the caller named are written.
        var v = Values(o, false);
        // If no recognised field was given, for example when the arguments hold only id, nothing
        // is written and the answer is "skipped".
        if (v.Count == 0) return Answer("skipped", "Nichts zu ändern.");
        // A title given in the input must still have at least 2 characters after trimming; leaving
        // it out keeps the stored one.
        if (v.ContainsKey("title") && (v["title"] is not string title || title.Length < 2))
            return Answer("failed", "Der Titel braucht mindestens 2 Zeichen.");
        if (BadDate(o, v) is { } bad) return bad;
        // A start cannot be cleared. "starts": "" is blank, so BadDate lets it pass, but it fails
        // here because it is shorter than a date.
        if (v.ContainsKey("starts") && (v["starts"] is not string given || given.Length < 10))
            return Answer("failed", "Ein Termin braucht einen Beginn (2027-01-09T14:30 oder 2027-01-09).");

        // The effective start is the new one if given, otherwise the stored one. The end is
        // checked against that value.
        string starts = v.GetValueOrDefault("starts") as string ?? e.Starts;
        // A given end is checked by EndAfter against the effective start. If only the start moved,
        // an old end that now lies on an earlier day is cleared. For example, an event from
        // "2027-01-09" to "2027-01-09T18:00" moved to start "2027-01-12" gets an empty end.
        if (v.GetValueOrDefault("ends") is string ends)
            v["ends"] = EndAfter(ends, starts);
        else if (v.ContainsKey("starts") && EndAfter(e.Ends, starts).Length == 0 && e.Ends.Length > 0)
            v["ends"] = "";

        // UpdateAsync receives only the keys in v, so unnamed columns keep their values.
        await store.Events.UpdateAsync(id, v, ct);
        // The message uses the title from before the change. The undo record carries Full(e), a
        // snapshot taken before the write, so restoring writes the whole previous state back.
        return Answer("applied", "Termin „" + e.Title + "“ geändert.", new JsonObject { ["id"] = id },
            new JsonObject { ["name"] = OpRestore.Name, ["args"] = Full(e) });
    }

    /// <summary>
    /// The undo of event.create: removes the event with its replies; an event that is already
    /// gone answers skipped.
    /// </summary>
    static async Task<JsonNode?> RemoveOpAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
    {
        if (args is not JsonObject o || o["id"] is not JsonValue raw || !raw.TryGetValue<long>(out long id))
            return Answer("failed", "id fehlt.");

        var store = new VereinStore(ctx.Data);
        if (await store.EventAsync(id, ct) is not { } e) return Answer("skipped", "Termin gibt es nicht mehr.");
        // Die Rückmeldungen zuerst, wie beim Löschen in der Verwaltung.
        await store.Replies.DeleteWhereAsync(DataQuery.Everything.Eq("event_id", id), ct);
        await store.Events.DeleteAsync(id, ct);
        return Answer("applied", "Termin „" + e.Title + "“ entfernt.");
    }

    static async Task<JsonNode?> RestoreOpAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
    {
        // Same id rule as the update: it must be a JSON number that fits a long.
        if (args is not JsonObject o || o["id"] is not JsonValue raw || !raw.TryGetValue<long>(out long id))
            return Answer("failed", "id fehlt.");

        var store = new VereinStore(ctx.Data);
        // If the event has been deleted since the undo record was made, nothing is written and the
        // answer is "skipped".
        if (await store.EventAsync(id, ct) is null) return Answer("skipped", "Termin gibt es nicht mehr.");
        // The record is written as Values reads it, without the title, date or end checks that
        // create and update apply. Because Full supplies every field, the whole stored event
        // returns to the snapshot.
        await store.Events.UpdateAsync(id, Values(o, false), ct);
        return Answer("applied", "Termin wiederhergestellt.");
    }

    /*
     * The free text fields an operation may set; dates and flags are read
     * separately.
     */
    static readonly string[] TextFields =
        ["title", "kind", "place", "description", "link", "meeting", "parking", "notes", "schedule"];

    /// <summary>
    /// These fields are read only from strings through V.CleanDate in Values and checked by
    /// BadDate; they are not in TextFields, so they are never clipped as text.
    /// </summary>
    static readonly string[] DateFields = ["starts", "ends", "ask_due"];
    /// <summary>
    /// These fields accept only real JSON booleans, and create fills public, draft and cancelled
    /// with defaults.
    /// </summary>
    static readonly string[] Flags = ["public", "draft", "cancelled", "ask", "ask_required"];

    /// <summary>
    /// The list operation's name, its German description for the caller and an argument example.
    /// The example shows the defaults ListOpAsync applies: all false, no search, limit 50.
    /// </summary>
    public static readonly PluginOperationSpec OpList = new(
        "event.list", "Termine des Vereins auflisten (Umzüge, Feste, Ausflüge …): id, Titel, Art, Beginn, Ende, Ort, öffentlich, Entwurf, abgesagt. Ohne \"all\" nur kommende.",
        "{\"all\"?: false, \"search\"?: \"text\", \"limit\"?: 50}", false, false, false);

    /// <summary>
    /// The read operation takes only an id; the description promises the planning fields, which
    /// Full includes.
    /// </summary>
    public static readonly PluginOperationSpec OpRead = new(
        "event.read", "Einen Termin vollständig lesen, mit Planung (Treffpunkt, Ablauf, Hinweise).",
        "{\"id\": 12}", false, false, false);

    /// <summary>
    /// The description spells out the date forms that BadDate and the start check accept. It also
    /// gives the schedule's one-line-per-item format with "|", and ask's fallback to the club
    /// setting, as CreateOpAsync applies it.
    /// </summary>
    public static readonly PluginOperationSpec OpCreate = new(
        "event.create", "Neuen Termin anlegen. starts/ends: \"2027-01-09T14:30\" oder nur \"2027-01-09\". public: auf der Website im Block „Vereinstermine“. draft: nur im Admin. schedule: Ablauf, eine Zeile \"14:30|Umzug\" je Programmpunkt. ask: Mitglieder sollen zu- oder absagen (ohne Angabe: die Einstellung des Vereins), ask_required: Rückmeldung ist Pflicht, ask_due: bis wann. Es geht dabei keine E-Mail raus.",
        "{\"title\": \"Fasnetsumzug in Musterstadt\", \"kind\"?: \"Umzug\", \"starts\": \"2027-01-09T14:30\", \"ends\"?: \"2027-01-09T18:00\", \"place\"?: \"12345 Musterstadt\", \"description\"?: \"…\", \"public\"?: true, \"draft\"?: false, \"meeting\"?: \"Treffpunkt\", \"schedule\"?: \"17:00|Zunftmeisterempfang\", \"ask\"?: true, \"ask_required\"?: false, \"ask_due\"?: \"2027-01-05\"}",
        true, false, false);

    /// <summary>
    /// The description states that unnamed fields stay, which matches Values reading only the keys
    /// present. It adds that a cancelled event stays listed with a strike-through, as PageAsync and
    /// the list styles show it.
    /// </summary>
    public static readonly PluginOperationSpec OpUpdate = new(
        "event.update", "Einen Termin ändern; nicht genannte Felder bleiben. cancelled: absagen (bleibt durchgestrichen stehen). ask: Mitglieder sollen zu- oder absagen (Teilnahme abfragen), ask_required: Rückmeldung ist Pflicht, ask_due: bis wann (\"\" = ohne). Es geht dabei keine E-Mail raus.",
        "{\"id\": 12, \"title\"?, \"kind\"?, \"starts\"?, \"ends\"?, \"place\"?, \"description\"?, \"public\"?, \"draft\"?, \"cancelled\"?, \"meeting\"?, \"parking\"?, \"notes\"?, \"schedule\"?, \"ask\"?, \"ask_required\"?, \"ask_due\"?}",
        true, false, false);

    /// <summary>
    /// Its argument example is "{}" because it is reached through the undo record of CreateOpAsync,
    /// which supplies {"id": …} itself.
    /// </summary>
    public static readonly PluginOperationSpec OpRemove = new(
        "event.remove", "Entfernt einen eben angelegten Termin (Rückgängig).",
        "{}", true, false, true);

    /// <summary>
    /// Reached through the undo record of UpdateOpAsync, whose arguments are the Full snapshot of
    /// the event before the change.
    /// </summary>
    public static readonly PluginOperationSpec OpRestore = new(
        "event.restore", "Stellt einen Termin aus einer Rückgängig-Aufzeichnung wieder her.",
        "{}", true, false, true);
}
