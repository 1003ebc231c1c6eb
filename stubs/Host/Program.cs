/*
 * Stand-in for the CMS host: replaces the host's web server. An ASP.NET Core app on 127.0.0.1
 * (default http://127.0.0.1:5080, or --urls) with one catch-all endpoint that maps every request
 * (query, form with uploaded files, cookies, Accept-Language, the JSON body of /api/…) onto PluginHost.HandleAsync
 * and the HostResponse back. The data folder is --data <folder> (default data/).
 */
using NorreRo.Plugin;
using NorreRo.Plugin.Verein;

var data = "data";
for (var i = 0; i < args.Length - 1; i++)
    if (args[i] == "--data") data = args[i + 1];

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:5080");
var app = builder.Build();
var host = new PluginHost(new VereinPlugin(), data);
Console.WriteLine($"Daten: {host.DataFolder}");

app.Map("/{**path}", async (HttpContext http) =>
{
    var r = http.Request;
    var form = new Dictionary<string, string>();
    var files = new List<HostFile>();
    string? body = null;
    if (r.Path.StartsWithSegments("/api"))
        body = await new StreamReader(r.Body).ReadToEndAsync();
    else if (r.HasFormContentType)
    {
        var f = await r.ReadFormAsync();
        foreach (var (k, v) in f) form[k] = v.ToString();
        foreach (var file in f.Files)
        {
            using var ms = new MemoryStream();
            await file.CopyToAsync(ms);
            files.Add(new HostFile(file.Name, file.FileName, ms.ToArray(), file.ContentType ?? "application/octet-stream"));
        }
    }

    var res = await host.HandleAsync(new HostRequest
    {
        Method = r.Method,
        Path = r.Path.Value ?? "/",
        Query = r.Query.ToDictionary(q => q.Key, q => q.Value.ToString()),
        Form = form,
        Files = files,
        Cookies = r.Cookies.ToDictionary(c => c.Key, c => c.Value),
        AcceptLanguage = r.Headers.AcceptLanguage.ToString(),
        Body = body,
        Origin = $"{r.Scheme}://{r.Host}",
        ClientIp = http.Connection.RemoteIpAddress?.ToString() ?? "",
    }, http.RequestAborted);

    http.Response.StatusCode = res.Status;
    http.Response.ContentType = res.ContentType;
    foreach (var (k, v) in res.Headers) http.Response.Headers.Append(k, v);
    await http.Response.Body.WriteAsync(res.Body, http.RequestAborted);
});

app.Run();
