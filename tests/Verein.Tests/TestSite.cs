/*
 * Test harness: one site per test, with a fresh data folder, loaded through PluginHost exactly as
 * the host program loads the plugin. Requests go through PluginHost.HandleAsync; forms get the
 * session's antiforgery token as the site's own forms carry it.
 */
using System.Net;
using System.Text.Json.Nodes;
using NorreRo.Plugin;
using NorreRo.Plugin.Verein;

namespace Verein.Tests;

public sealed class TestSite : IDisposable
{
    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "verein-test-" + Guid.NewGuid().ToString("N"));
    public PluginHost Host { get; }
    /// <summary>The admin's session (the stand-in's admin area is open on localhost).</summary>
    public string Admin { get; }

    public TestSite()
    {
        Host = new PluginHost(new VereinPlugin(), Folder);
        Admin = Host.NewSession();
    }

    /// <summary>A site around another plugin object, e.g. one that wraps VereinPlugin to reach the context the host makes.</summary>
    public TestSite(IPlugin plugin)
    {
        Host = new PluginHost(plugin, Folder);
        Admin = Host.NewSession();
    }

    /// <summary>The same site started again: a new PluginHost on this data folder, whose OnLoad hooks run once more.</summary>
    public TestSite Restart() => new(Folder);

    private TestSite(string folder)
    {
        Folder = folder;
        Host = new PluginHost(new VereinPlugin(), Folder);
        Admin = Host.NewSession();
    }

    public void Dispose()
    {
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }

    public Task<HostResponse> Get(string url, string? session = null) =>
        Host.HandleAsync(HostRequest.Get(url, session ?? Admin));

    public Task<HostResponse> Post(string url, Dictionary<string, string> form, string? session = null, params HostFile[] files)
    {
        session ??= Admin;
        form[PluginHost.TokenField] = Host.AntiforgeryToken(session);
        return Host.HandleAsync(HostRequest.Post(url, form, session, files));
    }

    /// <summary>The page's HTML, decoded so that texts can be looked for as they read; fails unless 200.</summary>
    public async Task<string> Html(string url, string? session = null)
    {
        var r = await Get(url, session);
        Assert.True(r.Status == 200, url + " → " + r.Status + ": " + r.Text);
        return WebUtility.HtmlDecode(r.Text);
    }

    /// <summary>Runs an operation as POST /api/ops/{name} does.</summary>
    public async Task<JsonObject> Op(string name, string json = "{}")
    {
        var r = await Host.HandleAsync(new HostRequest { Method = "POST", Path = "/api/ops/" + name, Body = json });
        Assert.Equal(200, r.Status);
        return JsonNode.Parse(r.Text)!.AsObject();
    }

    /// <summary>Raises a host event as POST /api/events/{name} does.</summary>
    public async Task<JsonNode?> Event(string name, string json = "{}")
    {
        var r = await Host.HandleAsync(new HostRequest { Method = "POST", Path = "/api/events/" + name, Body = json });
        Assert.Equal(200, r.Status);
        return JsonNode.Parse(r.Text);
    }

    /// <summary>Creates an event through event.create and answers its id.</summary>
    public async Task<long> NewEvent(string json) => (long)(await Op("event.create", json))["data"]!["id"]!;

    /// <summary>Saves settings through the stand-in's settings page.</summary>
    public async Task Set(params (string Key, string Value)[] values)
    {
        var r = await Post("/admin/p/verein/_settings", values.ToDictionary(v => v.Key, v => v.Value));
        Assert.Equal(302, r.Status);
    }

    /// <summary>
    /// An admin creates a member with an account and an initial password on the member page;
    /// answers the person id and a session signed in through POST /anmelden.
    /// </summary>
    public async Task<(long Id, string Session)> Member(string first, string last, string roles = "Mitglied", string? email = null)
    {
        email ??= (first + "." + last + "@example.org").ToLowerInvariant();
        var r = await Post("/admin/p/verein/members/new", new()
        {
            ["first"] = first, ["last"] = last, ["email"] = email, ["roles"] = roles,
            ["access"] = "1", ["initpw"] = "geheim123",
        });
        var location = r.Header("Location")!;
        Assert.True(r.Status == 302 && !location.EndsWith("/new"), location);
        var id = long.Parse(location.Split('/').Last().Split('?')[0]);
        return (id, await SignIn(email, "geheim123"));
    }

    /// <summary>Signs in through the stand-in's POST /anmelden; answers the session.</summary>
    public async Task<string> SignIn(string email, string password)
    {
        var session = Host.NewSession();
        var r = await Post("/anmelden", new() { ["username"] = email, ["password"] = password, ["returnUrl"] = "/mitglied" }, session);
        Assert.Equal("/mitglied", r.Header("Location"));
        return session;
    }

    /// <summary>A form from (name, value) pairs.</summary>
    public static Dictionary<string, string> Form(params (string Key, string Value)[] fields) => fields.ToDictionary(f => f.Key, f => f.Value);

    /// <summary>The text of all pages of a PDF, without blanks (the extractor may split words).</summary>
    public static string PdfText(byte[] pdf)
    {
        using var doc = UglyToad.PdfPig.PdfDocument.Open(pdf);
        return string.Concat(doc.GetPages().Select(p => p.Text)).Replace(" ", "");
    }

    /// <summary>The mails written to the outbox so far.</summary>
    public string[] Outbox() => Directory.Exists(Path.Combine(Folder, "outbox"))
        ? Directory.GetFiles(Path.Combine(Folder, "outbox")).Order().Select(File.ReadAllText).ToArray()
        : [];
}
