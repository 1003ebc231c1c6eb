/*
 * Stand-in for the CMS host: replaces the host's request pipeline and the per-request plugin
 * context (IPluginContext, IPluginRequest, IPluginUpload, IPluginBlock, IPluginUser). HostRequest
 * and HostResponse are the transport-neutral request and answer that PluginHost handles; the Host
 * program maps HTTP onto them and tests build them directly.
 */
using System.Globalization;
using System.Text;

namespace NorreRo.Plugin;

/// <summary>An uploaded file of a request.</summary>
public sealed record HostFile(string Field, string FileName, byte[] Content, string ContentType = "application/octet-stream");

/// <summary>One request to the host, without HTTP.</summary>
public sealed class HostRequest
{
    public string Method { get; init; } = "GET";
    /// <summary>The path without query, e.g. "/verein/termine".</summary>
    public string Path { get; init; } = "/";
    public IReadOnlyDictionary<string, string> Query { get; init; } = new Dictionary<string, string>();
    public IReadOnlyDictionary<string, string> Form { get; init; } = new Dictionary<string, string>();
    public IReadOnlyList<HostFile> Files { get; init; } = [];
    /// <summary>Request cookies; the session is the "verein_session" cookie.</summary>
    public IReadOnlyDictionary<string, string> Cookies { get; init; } = new Dictionary<string, string>();
    public string? AcceptLanguage { get; init; }
    /// <summary>The JSON body of /api/ops and /api/events calls.</summary>
    public string? Body { get; init; }
    /// <summary>The request's own origin, e.g. "http://127.0.0.1:5080".</summary>
    public string Origin { get; init; } = "http://127.0.0.1:5080";
    public string ClientIp { get; init; } = "127.0.0.1";

    public bool IsPost => string.Equals(Method, "POST", StringComparison.OrdinalIgnoreCase);

    /// <summary>A GET of "path?query" (the query part is parsed), in the given session.</summary>
    public static HostRequest Get(string pathAndQuery, string? session = null) =>
        Make("GET", pathAndQuery, new Dictionary<string, string>(), session);

    /// <summary>A form POST of "path?query", in the given session.</summary>
    public static HostRequest Post(string pathAndQuery, IReadOnlyDictionary<string, string> form, string? session = null, IReadOnlyList<HostFile>? files = null) =>
        Make("POST", pathAndQuery, form, session, files);

    private static HostRequest Make(string method, string pathAndQuery, IReadOnlyDictionary<string, string> form, string? session, IReadOnlyList<HostFile>? files = null)
    {
        var q = pathAndQuery.IndexOf('?');
        var query = new Dictionary<string, string>();
        if (q >= 0)
            foreach (var pair in pathAndQuery[(q + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var eq = pair.IndexOf('=');
                var k = Uri.UnescapeDataString((eq < 0 ? pair : pair[..eq]).Replace('+', ' '));
                query[k] = eq < 0 ? "" : Uri.UnescapeDataString(pair[(eq + 1)..].Replace('+', ' '));
            }
        return new HostRequest
        {
            Method = method,
            Path = q < 0 ? pathAndQuery : pathAndQuery[..q],
            Query = query,
            Form = form,
            Files = files ?? [],
            Cookies = session is null ? new Dictionary<string, string>() : new Dictionary<string, string> { [SessionStore.Cookie] = session },
        };
    }
}

/// <summary>The host's answer.</summary>
public sealed class HostResponse
{
    public int Status { get; set; } = 200;
    public string ContentType { get; set; } = "text/html; charset=utf-8";
    public byte[] Body { get; set; } = [];
    public List<KeyValuePair<string, string>> Headers { get; } = [];

    /// <summary>The body as UTF-8 text.</summary>
    public string Text => Encoding.UTF8.GetString(Body);

    /// <summary>The first header of that name, or null.</summary>
    public string? Header(string name) =>
        Headers.FirstOrDefault(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase)).Value;

    public static HostResponse Html(string html, int status = 200) => new() { Status = status, Body = Encoding.UTF8.GetBytes(html) };
}

internal sealed class HostUpload(HostFile f) : IPluginUpload
{
    public string Field => f.Field;
    public string FileName => f.FileName;
    public long Length => f.Content.LongLength;
    public Stream OpenRead() => new MemoryStream(f.Content, writable: false);
}

internal sealed class RequestView(HostRequest req, IReadOnlyDictionary<string, string> route) : IPluginRequest
{
    public bool IsPost => req.IsPost;
    public string Action => F("action");
    public string Q(string name) => req.Query.TryGetValue(name, out var v) ? v : "";
    public string F(string name) => req.Form.TryGetValue(name, out var v) ? v : "";
    public string R(string name) => route.TryGetValue(name, out var v) ? v : "";
    public string ClientIp => req.ClientIp;
    public IReadOnlyDictionary<string, string> Form => req.Form;
    public IReadOnlyList<IPluginUpload> Files { get; } = req.Files.Select(f => new HostUpload(f)).ToList();
    public IPluginUpload? File(string field) => Files.FirstOrDefault(f => f.Field == field);
}

internal sealed class BlockValues(IReadOnlyDictionary<string, string> values) : IPluginBlock
{
    public string? Get(string field) => values.TryGetValue(field, out var v) ? v : null;
}

internal sealed class AdminUser : IPluginUser
{
    public string Name => "Admin";
}

/// <summary>The context handed to one callback of the plugin.</summary>
internal sealed class HostContext : IPluginContext
{
    private readonly PluginHost host;

    public HostContext(PluginHost host, HostRequest req, HostSession session, IReadOnlyDictionary<string, string>? route = null)
    {
        this.host = host;
        Req = req;
        Session = session;
        Request = new RequestView(req, route ?? new Dictionary<string, string>());
        Language = req.Query.TryGetValue("lang", out var l) && l == "en"
                   || (req.AcceptLanguage ?? "").TrimStart().StartsWith("en", StringComparison.OrdinalIgnoreCase) ? "en" : "de";
        Culture = CultureInfo.GetCultureInfo(Language == "en" ? "en-GB" : "de-DE");
        Members = new RequestMembers(host.Accounts, session, req.Origin);
        Site = new HostSite(req.Origin, host.Files);
    }

    public HostRequest Req { get; }
    public HostSession Session { get; }
    public string Language { get; }

    public string T(string key, params object?[] args)
    {
        var text = host.Text(Language, key);
        return args is { Length: > 0 } ? string.Format(Culture, text, args) : text;
    }

    public void Log(string message) => host.Log(message);
    public IPluginData Data => host.Data;
    public IPluginFiles Files => host.Files;
    public IPluginRequest Request { get; }
    public IPluginSettings Settings => host.Settings;
    public IPluginSite Site { get; }
    public IPluginMail Mail => host.Mail;
    public IPluginMembers Members { get; }

    public PluginMember? Member
    {
        get
        {
            if (Session.MemberId is not { } id) return null;
            var a = host.Accounts.FindAsync(id).GetAwaiter().GetResult();
            return a is { IsActive: true } ? new PluginMember(a.Id, a.Email, a.DisplayName, a.TwoFactorEnabled) : null;
        }
    }

    public IPluginUser User { get; } = new AdminUser();
    public IPluginBlock? Block { get; init; }
    public string Antiforgery => $"<input type=\"hidden\" name=\"{PluginHost.TokenField}\" value=\"{Session.Token}\">";
    public CultureInfo Culture { get; }
    public IReadOnlyDictionary<string, string> PageScope { get; init; } = new Dictionary<string, string>();

    public Task<string> RenderPageAsync(string role, PageScope scope, CancellationToken ct = default) =>
        host.RenderPageAsync(this, role, scope, ct);

    /// <summary>A copy for rendering a block with these field values and page scope.</summary>
    public HostContext ForBlock(IReadOnlyDictionary<string, string> fields, IReadOnlyDictionary<string, string>? scope = null) =>
        new(host, Req, Session) { Block = new BlockValues(fields), PageScope = scope ?? PageScope };
}
