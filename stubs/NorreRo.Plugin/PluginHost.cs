/*
 * Stand-in for the CMS host: replaces the host itself. PluginHost runs the plugin's Configure
 * against a recording builder, creates the declared tables, runs the OnLoad hooks once, and then
 * dispatches transport-neutral requests (HostRequest → HostResponse) to what was registered:
 * public routes, admin pages in a plain admin frame, the settings page, blocks, page roles,
 * operations, host events, menus, the sitemap, link targets and the sign-in stand-in (/anmelden,
 * with its set-password, password-forgotten and two-step pages).
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace NorreRo.Plugin;

/// <summary>The host around one plugin, on one data folder.</summary>
public sealed partial class PluginHost
{
    public const string TokenField = "__RequestVerificationToken";

    private readonly Recorder rec = new();
    private readonly SessionStore sessions = new();
    private readonly string logFile;
    private readonly object logGate = new();

    public string PluginId { get; }
    public string DataFolder { get; }
    public SqliteData Data { get; }
    public FolderFiles Files { get; }
    public JsonSettings Settings { get; }
    public OutboxMail Mail { get; }
    /// <summary>The front-end accounts (tests create members and passwords through it).</summary>
    public MemberAccounts Accounts { get; }

    /// <summary>Configures the plugin, creates its tables in dataFolder/verein.db and runs its OnLoad hooks.</summary>
    public PluginHost(IPlugin plugin, string dataFolder, string pluginId = "verein")
    {
        PluginId = pluginId;
        DataFolder = Path.GetFullPath(dataFolder);
        Directory.CreateDirectory(DataFolder);
        logFile = Path.Combine(DataFolder, "log.txt");
        plugin.Configure(rec);
        Data = new SqliteData(Path.Combine(DataFolder, "verein.db"), rec.DataBuilder.Tables);
        Data.Create();
        Accounts = new MemberAccounts(Data);
        Accounts.Create();
        Files = new FolderFiles(Path.Combine(DataFolder, "files"));
        Settings = new JsonSettings(Path.Combine(DataFolder, "settings.json"), rec.SettingsBuilder.Specs);
        Mail = new OutboxMail(Path.Combine(DataFolder, "outbox"), rec.MailTemplates, Log);
        var ctx = NewContext(HostRequest.Get("/"), sessions.Create());
        foreach (var hook in rec.OnLoad) hook(ctx).GetAwaiter().GetResult();
    }

    // ── Services used by the context ──────────────────────────────────────────

    /// <summary>The text of key in the language ("de"/"en"), else German, else the key.</summary>
    public string Text(string language, string key) =>
        rec.Texts.TryGetValue(language, out var s) && s.TryGetValue(key, out var t) ? t
        : rec.Texts.TryGetValue("de", out var de) && de.TryGetValue(key, out var g) ? g
        : key;

    public void Log(string message)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{PluginId}] {message}";
        Console.WriteLine(line);
        lock (logGate) File.AppendAllText(logFile, line + Environment.NewLine);
    }

    private HostContext NewContext(HostRequest req, HostSession session, IReadOnlyDictionary<string, string>? route = null) =>
        new(this, req, session, route);

    // ── Test helpers ─────────────────────────────────────────────────────────

    /// <summary>A new session (cookie value), signed in as that member when given.</summary>
    public string NewSession(long? memberId = null)
    {
        var s = sessions.Create();
        s.MemberId = memberId;
        return s.Id;
    }

    /// <summary>The antiforgery token of a session, for the "__RequestVerificationToken" form field.</summary>
    public string AntiforgeryToken(string session) => sessions.Find(session)?.Token ?? "";

    private async Task<JsonNode?> RaiseAsync(HostContext ctx, string eventName, JsonNode? payload, CancellationToken ct)
    {
        var fire = rec.Events.Where(e => e.Name == eventName).ToList();
        var ask = rec.Questions.Where(e => e.Name == eventName).ToList();
        if (fire.Count == 0 && ask.Count == 0) throw new KeyNotFoundException("No handler for event: " + eventName);
        foreach (var (_, h) in fire) await h(ctx, payload?.DeepClone());
        JsonNode? answer = null;
        foreach (var (_, h) in ask) answer ??= await h(ctx, payload?.DeepClone(), ct);
        return ask.Count == 0 ? new JsonObject() : answer;
    }

    /// <summary>Renders a page role's default layout with the scope's values as "role.name".</summary>
    internal async Task<string> RenderPageAsync(HostContext ctx, string role, PageScope scope, CancellationToken ct)
    {
        var spec = rec.PageRoles.FirstOrDefault(r => r.Key == role);
        if (spec?.Layout is null) return null!;
        var values = scope.Values.ToDictionary(kv => role + "." + kv.Key, kv => kv.Value);
        var html = new StringBuilder();
        foreach (var seed in spec.Layout(ctx))
        {
            var block = rec.Blocks.FirstOrDefault(b => b.Spec.Type == seed.BlockType);
            if (block is null) continue;
            var r = await block.Render(ctx.ForBlock(seed.Data, values), ct);
            html.Append(r.Html);
        }
        return html.ToString();
    }

    // ── Dispatch ────────────────────────────────────────────────────────────

    /// <summary>Answers one request.</summary>
    public async Task<HostResponse> HandleAsync(HostRequest req, CancellationToken ct = default)
    {
        var session = sessions.Find(req.Cookies.GetValueOrDefault(SessionStore.Cookie));
        var fresh = session is null;
        session ??= sessions.Create();
        HostResponse res;
        try
        {
            res = await DispatchAsync(req, session, ct);
        }
        catch (Exception e)
        {
            Log($"Fehler bei {req.Method} {req.Path}: {e}");
            res = new HostResponse { Status = 500, ContentType = "text/plain; charset=utf-8", Body = Encoding.UTF8.GetBytes(e.ToString()) };
        }
        if (fresh) res.Headers.Add(new("Set-Cookie", $"{SessionStore.Cookie}={session.Id}; Path=/; HttpOnly; SameSite=Lax"));
        return res;
    }

    private async Task<HostResponse> DispatchAsync(HostRequest req, HostSession session, CancellationToken ct)
    {
        var path = req.Path.Length > 1 ? req.Path.TrimEnd('/') : req.Path;
        var ctx = NewContext(req, session);
        var admin = "/admin/p/" + PluginId;

        if (path == "/") return HostResponse.Html(SiteFrame(ctx, "Start",
            "<ul><li><a href=\"/verein/termine\">/verein/termine</a></li><li><a href=\"/mitglied\">/mitglied</a></li><li><a href=\"/admin\">/admin</a></li></ul>"));
        if (path == "/anmelden" && req.IsPost) return await SignInAsync(req, session, ct);
        if (path == "/anmelden/passwort") return await SetPasswordPageAsync(ctx, ct);
        if (path == "/anmelden/vergessen") return await ForgotPageAsync(ctx, ct);
        if (path == "/anmelden/sicherheit") return await SecurityPageAsync(ctx, ct);
        if (path == "/admin") return HostResponse.Html(await DashboardAsync(ctx, ct));
        if (path == admin + "/_settings") return SettingsPage(ctx);
        if (path.StartsWith(admin + "/", StringComparison.Ordinal)) return await AdminAsync(req, session, path[(admin.Length + 1)..], ct);
        if (Match(path, "/blocks/{type}") is { } bm) return await BlockAsync(ctx, bm["type"], ct);
        if (Match(path, "/pages/{role}") is { } pm) return await PageRoleAsync(ctx, pm["role"], ct);
        if (path == "/api/ops" && !req.IsPost) return Json(OperationList());
        if (Match(path, "/api/ops/{name}") is { } om && req.IsPost)
        {
            var op = rec.Operations.FirstOrDefault(o => o.Spec.Name == om["name"]);
            if (op is null) return NotFoundPage(ctx);
            return Json(await op.Handler(ctx, ParseBody(req), ct));
        }
        if (Match(path, "/api/events/{name}") is { } em && req.IsPost)
        {
            if (!rec.Events.Any(e => e.Name == em["name"]) && !rec.Questions.Any(e => e.Name == em["name"])) return NotFoundPage(ctx);
            return Json(await RaiseAsync(ctx, em["name"], ParseBody(req), ct));
        }
        if (Match(path, "/api/menu/{menu}") is { } mm) return Json(new JsonArray((await MenuAsync(ctx, mm["menu"], ct)).Select(MenuJson).ToArray()));
        if (path == "/sitemap.xml") return await SitemapAsync(ctx, ct);
        if (path == "/api/links") return Json(await LinksAsync(ctx, ct));
        return await PublicAsync(req, session, path, ct);
    }

    private static JsonNode? ParseBody(HostRequest req) =>
        string.IsNullOrWhiteSpace(req.Body) ? null : JsonNode.Parse(req.Body);

    /// <summary>Route values when path fits the template ("{x}" takes one segment), else null.</summary>
    private static Dictionary<string, string>? Match(string path, string template)
    {
        var p = path.Trim('/').Split('/');
        var t = template.Trim('/').Split('/');
        if (p.Length != t.Length) return null;
        var values = new Dictionary<string, string>();
        for (var i = 0; i < t.Length; i++)
        {
            if (t[i].StartsWith('{') && t[i].EndsWith('}'))
            {
                if (p[i].Length == 0) return null;
                values[t[i][1..^1]] = Uri.UnescapeDataString(p[i]);
            }
            else if (!string.Equals(t[i], p[i], StringComparison.Ordinal)) return null;
        }
        return values;
    }

    /// <summary>The best of the templates for path: the most fixed segments, then the first registered.</summary>
    private static (T Item, Dictionary<string, string> Values)? Best<T>(string path, IEnumerable<T> items, Func<T, string> template)
    {
        (T, Dictionary<string, string>, int)? best = null;
        foreach (var item in items)
        {
            var tpl = template(item);
            if (Match(path, tpl) is not { } v) continue;
            var score = tpl.Trim('/').Split('/').Count(s => !s.StartsWith('{'));
            if (best is null || score > best.Value.Item3) best = (item, v, score);
        }
        return best is { } b ? (b.Item1, b.Item2) : null;
    }

    private async Task<HostResponse> PublicAsync(HostRequest req, HostSession session, string path, CancellationToken ct)
    {
        var hit = Best(path, rec.Routes, r => r.Path);
        if (hit is not { } h) return NotFoundPage(NewContext(req, session));
        var (route, values) = h;
        var options = route.Options ?? new PublicRouteOptions();
        var method = req.IsPost ? PluginMethod.Post : PluginMethod.Get;
        if (!options.Methods.HasFlag(method))
            return new HostResponse { Status = 405, ContentType = "text/plain; charset=utf-8", Body = Encoding.UTF8.GetBytes("Method not allowed") };
        if (req.IsPost && options.Antiforgery && req.Form.GetValueOrDefault(TokenField) != session.Token)
            return new HostResponse { Status = 400, ContentType = "text/plain; charset=utf-8", Body = Encoding.UTF8.GetBytes("Antiforgery token missing or wrong") };
        var ctx = NewContext(req, session, values);
        return await ToResponseAsync(ctx, await route.Handler(ctx, ct), (html, title) => SiteFrame(ctx, title, html), ct);
    }

    private async Task<HostResponse> AdminAsync(HostRequest req, HostSession session, string sub, CancellationToken ct)
    {
        var hit = Best(sub, rec.Sections.SelectMany(s => s.Pages.Select(p => (Section: s, Page: p))), x => x.Page.Path);
        if (hit is not { } h) return NotFoundPage(NewContext(req, session));
        var ((section, page), values) = h;
        var ctx = NewContext(req, session, values);
        return await ToResponseAsync(ctx, await page.Handler(ctx, ct),
            (html, title) => AdminFrame(ctx, section, sub, title ?? page.Title, html), ct);
    }

    /// <summary>Turns a plugin result into a response; frame wraps the HTML of pages.</summary>
    private async Task<HostResponse> ToResponseAsync(HostContext ctx, PluginResult r, Func<string, string?, string> frame, CancellationToken ct)
    {
        HostResponse res;
        switch (r.Kind)
        {
            case PluginResult.Kinds.Page:
                res = HostResponse.Html(frame(r.Html ?? "", r.Title));
                break;
            case PluginResult.Kinds.Tree:
                res = HostResponse.Html(frame(UiHtml.Render(r.Tree!, ctx.Antiforgery), r.Title));
                break;
            case PluginResult.Kinds.Fragment:
                res = HostResponse.Html(r.Html ?? "");
                break;
            case PluginResult.Kinds.Redirect:
                if (!string.IsNullOrEmpty(r.Message)) ctx.Session.Flash = (r.Message, r.Error);
                res = Redirect(r.Url ?? "/");
                break;
            case PluginResult.Kinds.NotFound:
                res = NotFoundPage(ctx);
                break;
            case PluginResult.Kinds.Json:
                res = Json(r.JsonBody);
                break;
            case PluginResult.Kinds.Text:
                res = new HostResponse { ContentType = r.ContentType ?? "text/plain; charset=utf-8", Body = Encoding.UTF8.GetBytes(r.Html ?? "") };
                break;
            case PluginResult.Kinds.File:
                res = new HostResponse { ContentType = r.ContentType ?? "application/octet-stream", Body = r.Bytes ?? [] };
                break;
            case PluginResult.Kinds.Stream:
                await using (var s = r.Content!)
                {
                    var ms = new MemoryStream();
                    await s.CopyToAsync(ms, ct);
                    res = new HostResponse { ContentType = r.ContentType ?? "application/octet-stream", Body = ms.ToArray() };
                }
                break;
            case PluginResult.Kinds.Lookup:
                res = Json(new JsonObject
                {
                    ["items"] = new JsonArray((r.Items ?? []).Select(i => (JsonNode)new JsonObject
                    {
                        ["value"] = i.Value, ["label"] = i.Label, ["meta"] = i.Meta, ["group"] = i.Group,
                    }).ToArray()),
                    ["more"] = r.More,
                });
                break;
            default:
                throw new InvalidOperationException("Unknown result kind " + r.Kind);
        }
        if (r.FileName is { Length: > 0 } name && !r.Headers.Any(h => h.Key.Equals("Content-Disposition", StringComparison.OrdinalIgnoreCase)))
            res.Headers.Add(new("Content-Disposition", $"attachment; filename=\"{Ascii(name)}\"; filename*=UTF-8''{Uri.EscapeDataString(name)}"));
        res.Headers.AddRange(r.Headers);
        return res;
    }

    private static string Ascii(string s) =>
        new(s.Select(c => c is >= ' ' and < (char)127 and not '"' and not '\\' ? c : '_').ToArray());

    private static HostResponse Json(JsonNode? node) => new()
    {
        ContentType = "application/json; charset=utf-8",
        Body = Encoding.UTF8.GetBytes(node?.ToJsonString() ?? "null"),
    };

    private HostResponse NotFoundPage(HostContext ctx) =>
        HostResponse.Html(SiteFrame(ctx, ctx.Language == "en" ? "Not found" : "Nicht gefunden",
            "<h1>404</h1><p>" + (ctx.Language == "en" ? "This page does not exist." : "Diese Seite gibt es nicht.") + "</p>"), 404);

    // ── Sign-in stand-in ──────────────────────────────────────────────────────

    private async Task<HostResponse> SignInAsync(HostRequest req, HostSession session, CancellationToken ct)
    {
        string target;
        if (req.Query.GetValueOrDefault("handler") == "Logout")
        {
            session.MemberId = null;
            target = "/";
        }
        else if (await Accounts.CheckPasswordAsync(req.Form.GetValueOrDefault("username") ?? "", req.Form.GetValueOrDefault("password") ?? "", ct) is { } account)
        {
            session.MemberId = account.Id;
            target = LocalOr(req.Form.GetValueOrDefault("returnUrl"));
            Log($"Anmeldung: {account.Email}");
        }
        else target = "/mitglied?fehler=1";
        return Redirect(target);
    }

    /// <summary>A redirect to url.</summary>
    private static HostResponse Redirect(string url)
    {
        var res = new HostResponse { Status = 302 };
        res.Headers.Add(new("Location", url));
        return res;
    }

    /// <summary>back when it is a local path, else /mitglied.</summary>
    private static string LocalOr(string? back) =>
        back is { } b && b.StartsWith('/') && !b.StartsWith("//", StringComparison.Ordinal) && !b.StartsWith("/\\", StringComparison.Ordinal) ? b : "/mitglied";

    /// <summary>The set-password page behind the invite link: GET shows the form, POST sets the password.</summary>
    private async Task<HostResponse> SetPasswordPageAsync(HostContext ctx, CancellationToken ct)
    {
        var req = ctx.Req;
        var token = req.IsPost ? req.Form.GetValueOrDefault("token") ?? "" : req.Query.GetValueOrDefault("token") ?? "";
        var back = req.IsPost ? req.Form.GetValueOrDefault("returnUrl") ?? "/mitglied" : req.Query.GetValueOrDefault("returnUrl") ?? "/mitglied";
        var id = token.Length > 0 ? await Accounts.IdOfInviteAsync(token, ct) : null;
        if (id is null) return NotFoundPage(ctx);
        var error = "";
        if (req.IsPost)
        {
            if (await Accounts.SetPasswordAsync(id.Value, req.Form.GetValueOrDefault("password") ?? "", ct))
            {
                await Accounts.UseInviteAsync(id.Value, ct);
                ctx.Session.MemberId = id;
                return Redirect(LocalOr(back));
            }
            error = "<p class=\"flash error\">Mindestens 8 Zeichen.</p>";
        }
        return HostResponse.Html(SiteFrame(ctx, "Passwort festlegen",
            "<h1>Passwort festlegen</h1>" + error + "<form method=\"post\">" + ctx.Antiforgery +
            $"<input type=\"hidden\" name=\"token\" value=\"{E(token)}\"><input type=\"hidden\" name=\"returnUrl\" value=\"{E(back)}\">" +
            "<p><label>Passwort <input type=\"password\" name=\"password\" minlength=\"8\" required></label></p>" +
            "<p><button type=\"submit\">Speichern</button></p></form>"));
    }

    /// <summary>Password forgotten: POST mails a fresh set-password link to an active account; the answer is the same for any address.</summary>
    private async Task<HostResponse> ForgotPageAsync(HostContext ctx, CancellationToken ct)
    {
        var note = "";
        if (ctx.Req.IsPost)
        {
            var email = ctx.Req.Form.GetValueOrDefault("email") ?? "";
            if (await Accounts.ResetLinkAsync(email, ct) is { } link)
                await Mail.WriteAsync([email.Trim()], "Passwort festlegen",
                    "Hier kannst du ein neues Passwort festlegen:\n" + (ctx.Site.Origin ?? "").TrimEnd('/') + link, ct: ct);
            note = "<p class=\"flash\">Wenn es zu dieser Adresse ein Konto gibt, ist eine E-Mail mit einem Link unterwegs.</p>";
        }
        return HostResponse.Html(SiteFrame(ctx, "Passwort vergessen",
            "<h1>Passwort vergessen</h1>" + note + "<form method=\"post\">" + ctx.Antiforgery +
            "<p><label>E-Mail <input type=\"email\" name=\"email\" required></label></p>" +
            "<p><button type=\"submit\">Link schicken</button></p></form>"));
    }

    /// <summary>
    /// The two-step sign-in page of a signed-in account: shows whether it is on, and POST switches it and
    /// returns to returnUrl. A stand-in for the host's sign-in service: it keeps only the account's flag,
    /// no real one-time codes.
    /// </summary>
    private async Task<HostResponse> SecurityPageAsync(HostContext ctx, CancellationToken ct)
    {
        var req = ctx.Req;
        if (ctx.Member is not { } member) return Redirect("/mitglied");
        var back = (req.IsPost ? req.Form.GetValueOrDefault("returnUrl") : req.Query.GetValueOrDefault("returnUrl")) ?? "/mitglied";
        if (req.IsPost)
        {
            await Accounts.SetTwoFactorAsync(member.Id, req.Form.GetValueOrDefault("on") == "1", ct);
            return Redirect(LocalOr(back));
        }
        var on = member.TwoFactorEnabled;
        return HostResponse.Html(SiteFrame(ctx, "Zwei-Faktor-Anmeldung",
            "<h1>Zwei-Faktor-Anmeldung</h1>" +
            (req.Query.GetValueOrDefault("pflicht") == "1" ? "<p class=\"flash error\">Für dein Konto ist die Zwei-Faktor-Anmeldung Pflicht.</p>" : "") +
            $"<p>Die Zwei-Faktor-Anmeldung ist {(on ? "eingeschaltet" : "ausgeschaltet")}.</p><form method=\"post\">" + ctx.Antiforgery +
            $"<input type=\"hidden\" name=\"returnUrl\" value=\"{E(back)}\"><input type=\"hidden\" name=\"on\" value=\"{(on ? "0" : "1")}\">" +
            $"<p><button type=\"submit\">{(on ? "Ausschalten" : "Einschalten")}</button></p></form>"));
    }

    // ── Blocks, page roles, providers ─────────────────────────────────────────

    private async Task<HostResponse> BlockAsync(HostContext ctx, string type, CancellationToken ct)
    {
        var block = rec.Blocks.FirstOrDefault(b => b.Spec.Type == type);
        if (block is null) return NotFoundPage(ctx);
        var fields = block.Spec.Fields.Where(f => f.Default is not null).ToDictionary(f => f.Key, f => f.Default!);
        foreach (var (k, v) in ctx.Req.Query) fields[k] = v;
        var r = await block.Render(ctx.ForBlock(fields), ct);
        return HostResponse.Html(SiteFrame(ctx, ctx.T(block.Spec.NameKey), r.Html ?? ""));
    }

    private async Task<HostResponse> PageRoleAsync(HostContext ctx, string role, CancellationToken ct)
    {
        var spec = rec.PageRoles.FirstOrDefault(r => r.Key == role);
        if (spec is null) return NotFoundPage(ctx);
        var scope = spec.Scope is null ? new PageScope(new Dictionary<string, string>(), []) : await spec.Scope(ctx, ct);
        var html = await RenderPageAsync(ctx, role, scope, ct) ?? "";
        return HostResponse.Html(SiteFrame(ctx, scope.Values.GetValueOrDefault("title") ?? ctx.T(spec.NameKey), html));
    }

    private JsonArray OperationList() => new(rec.Operations.Select(o => (JsonNode)new JsonObject
    {
        ["name"] = o.Spec.Name, ["description"] = o.Spec.Description, ["example"] = o.Spec.Example,
        ["write"] = o.Spec.Write, ["personal"] = o.Spec.Personal, ["undoable"] = o.Spec.Undoable,
    }).ToArray());

    private async Task<List<MenuEntry>> MenuAsync(HostContext ctx, string menu, CancellationToken ct)
    {
        var all = new List<MenuEntry>();
        foreach (var p in rec.Menus) all.AddRange(await p(ctx, menu, ct));
        return all.OrderBy(m => m.Order).ToList();
    }

    private static JsonNode MenuJson(MenuEntry m) => new JsonObject
    {
        ["label"] = m.Label, ["url"] = m.Url, ["icon"] = m.Icon, ["order"] = m.Order, ["badge"] = m.Badge,
        ["children"] = new JsonArray(m.Children.OrderBy(c => c.Order).Select(MenuJson).ToArray()),
    };

    private async Task<HostResponse> SitemapAsync(HostContext ctx, CancellationToken ct)
    {
        var origin = (ctx.Site.Origin ?? "").TrimEnd('/');
        var xml = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<urlset xmlns=\"http://www.sitemaps.org/schemas/sitemap/0.9\">\n");
        foreach (var p in rec.Sitemaps)
            foreach (var e in await p(ctx, ct))
            {
                xml.Append("  <url><loc>").Append(E(origin + e.Path)).Append("</loc>");
                if (e.LastModified is { } at) xml.Append("<lastmod>").Append(at.ToUniversalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)).Append("</lastmod>");
                xml.Append("</url>\n");
            }
        xml.Append("</urlset>\n");
        return new HostResponse { ContentType = "application/xml; charset=utf-8", Body = Encoding.UTF8.GetBytes(xml.ToString()) };
    }

    private async Task<JsonObject> LinksAsync(HostContext ctx, CancellationToken ct)
    {
        var groups = new JsonObject();
        foreach (var (groupKey, provider) in rec.Links)
        {
            var items = groups[ctx.T(groupKey)] as JsonArray ?? new JsonArray();
            foreach (var l in await provider(ctx, ct)) items.Add(new JsonObject { ["label"] = l.Label, ["url"] = l.Url });
            groups[ctx.T(groupKey)] = items;
        }
        return groups;
    }

    // ── Frames ─────────────────────────────────────────────────────────────────

    internal static string E(string? s) => UiHtml.E(s);

    private static string FlashHtml(HostSession session)
    {
        if (session.Flash is not { } f) return "";
        session.Flash = null;
        return $"<p class=\"flash{(f.Error ? " error" : "")}\">{E(f.Text)}</p>";
    }

    private const string SiteCss =
        "body{font-family:system-ui,sans-serif;margin:0;color:#222}header{display:flex;gap:18px;align-items:center;padding:12px 24px;border-bottom:1px solid #ddd}" +
        "header nav a{margin-right:12px}main{max-width:1100px;margin:0 auto;padding:24px}.flash{padding:10px 14px;background:#e9f6ec;border-radius:8px}" +
        ".flash.error{background:#fdecec}header ul{list-style:none;display:flex;gap:12px;margin:0;padding:0}header li ul{display:none}";

    /// <summary>The site frame of a public page: title, header menu of the signed-in member, flash, content.</summary>
    private string SiteFrame(HostContext ctx, string? title, string html)
    {
        var menu = MenuAsync(ctx, "header", CancellationToken.None).GetAwaiter().GetResult();
        var nav = new StringBuilder("<ul>");
        foreach (var m in menu)
        {
            nav.Append("<li><a href=\"").Append(E(m.Url)).Append("\">").Append(E(m.Label)).Append("</a>");
            if (m.Badge is { Length: > 0 } b) nav.Append(" <span class=\"badge\">").Append(E(b)).Append("</span>");
            if (m.Children.Count > 0)
                nav.Append("<ul>").Append(string.Concat(m.Children.OrderBy(c => c.Order).Select(c => $"<li><a href=\"{E(c.Url)}\">{E(c.Label)}</a></li>"))).Append("</ul>");
            nav.Append("</li>");
        }
        nav.Append("</ul>");
        return $"<!DOCTYPE html>\n<html lang=\"{ctx.Language}\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">" +
               $"<title>{E(title)}</title><style>{SiteCss}</style></head><body>" +
               $"<header><a href=\"/\"><strong>Website</strong></a><nav>{nav}</nav></header><main>{FlashHtml(ctx.Session)}{html}</main></body></html>";
    }

    private const string AdminCss =
        "body{font-family:system-ui,sans-serif;margin:0;display:flex;color:#222;font-size:15px}aside{width:220px;min-height:100vh;background:#1f2937;color:#fff;padding:16px}" +
        "aside a{display:block;color:#d1d5db;padding:6px 8px;border-radius:6px;text-decoration:none}aside a.active{background:#374151;color:#fff}" +
        "aside .badge{background:#d97706;color:#fff;border-radius:99px;padding:0 7px;font-size:12px;margin-left:6px}main{flex:1;padding:24px;min-width:0}" +
        ".flash{padding:10px 14px;background:#e9f6ec;border-radius:8px}.flash.error{background:#fdecec}" +
        ".ui-card{border:1px solid #e5e7eb;border-radius:10px;padding:16px;margin:0 0 16px}.ui-columns{display:grid;grid-template-columns:2fr 1fr;gap:16px}" +
        ".ui-grid{display:grid;grid-template-columns:repeat(auto-fill,minmax(220px,1fr));gap:12px}.ui-inline{display:flex;gap:8px;flex-wrap:wrap;align-items:center}" +
        ".ui-table table{width:100%;border-collapse:collapse}.ui-table td,.ui-table th{padding:6px 8px;border-bottom:1px solid #eee;text-align:left;vertical-align:top}" +
        ".ui-field{display:flex;flex-direction:column;gap:4px;margin:0 0 12px}.ui-help{color:#6b7280;font-size:13px}.ui-badge{background:#eef;border-radius:99px;padding:1px 8px;font-size:12px}" +
        ".ui-tone-success{color:#166534}.ui-tone-warning{color:#92400e}.ui-tone-danger{color:#991b1b}.ui-tone-muted{color:#6b7280}" +
        ".ui-tabs{display:flex;gap:8px;margin:0 0 12px}.ui-tabs a.active{font-weight:700}.ui-stats{display:flex;gap:16px}.ui-stat{border:1px solid #eee;border-radius:8px;padding:10px}" +
        ".ui-alert{padding:10px;border-radius:8px;background:#fff7ed}input,select,textarea{font:inherit;padding:6px}";

    /// <summary>The admin frame: the section's nav (with badge), flash, page title and content.</summary>
    private string AdminFrame(HostContext ctx, Recorder.AdminSection? section, string sub, string? title, string html)
    {
        section ??= rec.Sections.FirstOrDefault();
        var nav = new StringBuilder();
        if (section is not null)
        {
            var badge = section.BadgeProvider is null ? null : section.BadgeProvider(ctx, CancellationToken.None).GetAwaiter().GetResult();
            nav.Append("<p><strong>").Append(E(ctx.T(section.TitleKey))).Append("</strong></p>");
            foreach (var l in section.Links)
            {
                var active = sub == l.Path || l.ActivePrefixes.Any(p => sub.StartsWith(p, StringComparison.Ordinal));
                nav.Append($"<a href=\"/admin/p/{PluginId}/{E(l.Path)}\"{(active ? " class=\"active\"" : "")}>{E(ctx.T(l.LabelKey))}");
                if (l.Badge && badge is { Length: > 0 }) nav.Append("<span class=\"badge\">").Append(E(badge)).Append("</span>");
                nav.Append("</a>");
            }
        }
        var head = title is { Length: > 0 } ? "<h1>" + E(title) + "</h1>" : "";
        return $"<!DOCTYPE html>\n<html lang=\"{ctx.Language}\"><head><meta charset=\"utf-8\"><title>{E(title ?? "Admin")}</title><style>{AdminCss}</style></head><body>" +
               $"<aside><p><a href=\"/admin\">Admin</a></p>{nav}</aside><main>{FlashHtml(ctx.Session)}{head}{html}</main></body></html>";
    }

    /// <summary>/admin: the dashboard cards and the attention notes.</summary>
    private async Task<string> DashboardAsync(HostContext ctx, CancellationToken ct)
    {
        var html = new StringBuilder();
        foreach (var provider in rec.Attention)
            foreach (var n in await provider(ctx, ct))
                html.Append($"<div class=\"ui-alert ui-tone-{n.Tone.ToString().ToLowerInvariant()}\"><strong>{E(n.Title)}</strong> {E(n.Text)} <a href=\"{E(n.Url)}\">→</a></div>");
        foreach (var card in rec.Cards)
        {
            if (await card(ctx, ct) is not { } c) continue;
            html.Append("<div class=\"ui-card\"><h2>").Append(E(c.Title)).Append("</h2><ul>");
            foreach (var r in c.Rows)
            {
                html.Append($"<li><a href=\"{E(r.Url)}\">{E(r.Title)}</a>");
                if (r.Meta is { Length: > 0 }) html.Append(" <small>").Append(E(r.Meta)).Append("</small>");
                if (r.Badge is { Length: > 0 }) html.Append(" <span class=\"ui-badge\">").Append(E(r.Badge)).Append("</span>");
                html.Append("</li>");
            }
            html.Append("</ul>");
            if (c.AllUrl is { Length: > 0 }) html.Append($"<p><a href=\"{E(c.AllUrl)}\">{E(c.AllLabel ?? c.AllUrl)}</a></p>");
            html.Append("</div>");
        }
        return AdminFrame(ctx, null, "", "Dashboard", html.ToString());
    }
}
