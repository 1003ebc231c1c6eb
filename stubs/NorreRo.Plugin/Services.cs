/*
 * Stand-in for the CMS host: replaces the host's services behind the plugin context with plain
 * ones in the data folder — plugin files in files/ (IPluginFiles), settings in settings.json with
 * their declarations (ISettingsBuilder, IPluginSettings), mail written to outbox/ (IPluginMail),
 * front-end member accounts in the host table host_members of the same SQLite file with PBKDF2
 * passwords (IPluginMembers) and in-memory sessions, and the site (IPluginSite: origin, images).
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace NorreRo.Plugin;

// ── Files ───────────────────────────────────────────────────────────────────

/// <summary>The plugin's files in a folder.</summary>
public sealed class FolderFiles(string root) : IPluginFiles
{
    public string Root { get; } = root;

    /// <summary>The full path of a plugin path like "u/guid.jpg"; ".." is refused.</summary>
    public string Full(string path)
    {
        var parts = path.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0 || parts.Any(p => p == ".." || p == ".")) throw new ArgumentException("Bad file path: " + path);
        return Path.Combine([Root, .. parts]);
    }

    public async Task SaveAsync(string path, Stream content, CancellationToken ct = default)
    {
        var full = Full(path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        await using var f = File.Create(full);
        await content.CopyToAsync(f, ct);
    }

    public Task<Stream?> OpenAsync(string path, CancellationToken ct = default)
    {
        var full = Full(path);
        return Task.FromResult<Stream?>(File.Exists(full) ? File.OpenRead(full) : null);
    }

    public Task DeleteAsync(string path, CancellationToken ct = default)
    {
        var full = Full(path);
        if (File.Exists(full)) File.Delete(full);
        return Task.CompletedTask;
    }
}

// ── Settings ────────────────────────────────────────────────────────────────

/// <summary>Records the declared settings in order; a spec without a group takes the group before it.</summary>
public sealed class SettingsBuilder : ISettingsBuilder
{
    public List<SettingSpec> Specs { get; } = [];

    public ISettingsBuilder Add(SettingSpec spec)
    {
        Specs.Add(spec.Group is null && Specs.Count > 0 ? spec with { Group = Specs[^1].Group } : spec);
        return this;
    }

    public ISettingsBuilder Choice(string key, string labelKey, string defaultValue, IReadOnlyList<SettingOption> options, string? helpKey = null) =>
        Add(new SettingSpec(key, labelKey, SettingKind.Text) { Default = defaultValue, Options = options, Help = helpKey });

    public ISettingsBuilder Text(string key, string labelKey, string defaultValue = "", string? helpKey = null, bool multiline = false) =>
        Add(new SettingSpec(key, labelKey, multiline ? SettingKind.Lines : SettingKind.Text) { Default = defaultValue, Help = helpKey });
}

/// <summary>Setting values in settings.json; unset keys give the declared default.</summary>
public sealed class JsonSettings(string file, IReadOnlyList<SettingSpec> specs) : IPluginSettings
{
    private readonly object gate = new();

    public IReadOnlyList<SettingSpec> Specs { get; } = specs;

    public Dictionary<string, string> Load()
    {
        lock (gate)
            return File.Exists(file)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)) ?? []
                : [];
    }

    public void Save(IReadOnlyDictionary<string, string> values)
    {
        lock (gate)
        {
            var all = Load();
            foreach (var (k, v) in values) all[k] = v;
            File.WriteAllText(file, JsonSerializer.Serialize(all, new JsonSerializerOptions { WriteIndented = true }));
        }
    }

    public string? Get(string key) =>
        Load().TryGetValue(key, out var v) ? v : Specs.FirstOrDefault(s => s.Key == key)?.Default;

    public bool GetBool(string key) => Get(key)?.Trim().ToLowerInvariant() is "1" or "true" or "on";
}

// ── Mail ────────────────────────────────────────────────────────────────────

/// <summary>Fills the registered template and writes the message into outbox/.</summary>
public sealed class OutboxMail(string folder, IReadOnlyDictionary<string, MailTemplateSpec> templates, Action<string> log) : IPluginMail
{
    private static int counter;

    public async Task<MailResult> SendAsync(string template, IReadOnlyList<string> to, IReadOnlyDictionary<string, string> values,
                                            string? replyTo = null, CancellationToken ct = default)
    {
        if (!templates.TryGetValue(template, out var spec)) return new MailResult(false, "Unknown mail template: " + template);
        string Fill(string s) => Regex.Replace(s, @"\{\{\s*([\w.]+)\s*\}\}", m => values.TryGetValue(m.Groups[1].Value, out var v) ? v : "");
        await WriteAsync(to, Fill(spec.Subject), Fill(spec.Body), template, replyTo, ct);
        return new MailResult(true);
    }

    /// <summary>Writes one message into outbox/; the host's own mails (password forgotten) come without a template.</summary>
    public async Task WriteAsync(IReadOnlyList<string> to, string subject, string body, string? template = null, string? replyTo = null, CancellationToken ct = default)
    {
        var text = new StringBuilder()
            .Append("To: ").Append(string.Join(", ", to)).Append('\n');
        if (!string.IsNullOrWhiteSpace(replyTo)) text.Append("Reply-To: ").Append(replyTo).Append('\n');
        text.Append("Subject: ").Append(subject).Append('\n');
        if (template is not null) text.Append("X-Template: ").Append(template).Append('\n');
        text.Append('\n').Append(body).Append('\n');
        Directory.CreateDirectory(folder);
        var name = $"{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}-{Interlocked.Increment(ref counter):D4}.eml";
        await File.WriteAllTextAsync(Path.Combine(folder, name), text.ToString(), ct);
        log($"Mail „{subject}“ an {string.Join(", ", to)} → outbox/{name}");
    }
}

// ── Members ─────────────────────────────────────────────────────────────────

/// <summary>A visitor's session: the signed-in member, the antiforgery token, a pending flash message.</summary>
public sealed class HostSession(string id)
{
    public string Id { get; } = id;
    public long? MemberId { get; set; }
    public string Token { get; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    public (string Text, bool Error)? Flash { get; set; }
}

/// <summary>Sessions in memory, keyed by the verein_session cookie.</summary>
public sealed class SessionStore
{
    public const string Cookie = "verein_session";
    private readonly ConcurrentDictionary<string, HostSession> sessions = new();

    public HostSession? Find(string? id) => id is not null && sessions.TryGetValue(id, out var s) ? s : null;

    public HostSession Create()
    {
        var s = new HostSession(Convert.ToHexString(RandomNumberGenerator.GetBytes(20)).ToLowerInvariant());
        sessions[s.Id] = s;
        return s;
    }
}

/// <summary>Front-end accounts in the host table host_members; passwords as PBKDF2 "iterations.salt.hash".</summary>
public sealed class MemberAccounts(SqliteData db)
{
    private const int Iterations = 100_000;

    public void Create()
    {
        using var c = db.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "CREATE TABLE IF NOT EXISTS host_members (id INTEGER PRIMARY KEY AUTOINCREMENT, email TEXT NOT NULL UNIQUE COLLATE NOCASE, " +
                          "display_name TEXT NOT NULL DEFAULT '', password_hash TEXT, active INTEGER NOT NULL DEFAULT 1, " +
                          "two_factor INTEGER NOT NULL DEFAULT 0, confirmed INTEGER NOT NULL DEFAULT 1, invite_token TEXT)";
        cmd.ExecuteNonQuery();
    }

    private async Task<T?> OneAsync<T>(string where, object value, Func<SqliteDataReader, T> read, CancellationToken ct)
    {
        using var c = db.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT id, email, display_name, active, two_factor, password_hash, confirmed FROM host_members WHERE " + where + " = @v";
        cmd.Parameters.AddWithValue("@v", value);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        return await r.ReadAsync(ct) ? read(r) : default;
    }

    private static MemberAccount Account(SqliteDataReader r) =>
        new(r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetInt64(3) != 0, r.GetInt64(4) != 0);

    private async Task<int> ExecAsync(string sql, CancellationToken ct, params (string, object?)[] ps)
    {
        using var c = db.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (n, v) in ps) cmd.Parameters.AddWithValue(n, v ?? DBNull.Value);
        return await cmd.ExecuteNonQueryAsync(ct);
    }

    public Task<MemberAccount?> FindAsync(long memberId, CancellationToken ct = default) =>
        OneAsync("id", memberId, Account, ct);

    public Task<MemberAccount?> FindByEmailAsync(string email, CancellationToken ct = default) =>
        OneAsync("email", email.Trim(), Account, ct);

    /// <summary>The account whose password matches, or null.</summary>
    public async Task<MemberAccount?> CheckPasswordAsync(string email, string password, CancellationToken ct = default)
    {
        var hit = await OneAsync("email", email.Trim(), r => (Account(r), r.IsDBNull(5) ? null : r.GetString(5)), ct);
        return hit.Item1 is { IsActive: true } a && hit.Item2 is { } h && Verify(password, h) ? a : null;
    }

    /// <summary>The account of an unused set-password link, or null.</summary>
    public async Task<long?> IdOfInviteAsync(string token, CancellationToken ct = default)
    {
        using var c = db.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT id FROM host_members WHERE invite_token = @t";
        cmd.Parameters.AddWithValue("@t", token);
        return await cmd.ExecuteScalarAsync(ct) is long id ? id : null;
    }

    public async Task<MemberInviteResult> InviteAsync(string email, string displayName, string returnUrl, CancellationToken ct = default)
    {
        email = email.Trim();
        if (!MailAddress.TryCreate(email, out var parsed) || parsed.Address != email || !email.Contains('.', StringComparison.Ordinal))
            return new MemberInviteResult(MemberInviteStatus.Invalid, null, null);
        var token = NewToken();
        var link = "/anmelden/passwort?token=" + token + "&returnUrl=" + Uri.EscapeDataString(returnUrl);
        if (await OneAsync("email", email, r => (Account(r), HasPassword: !r.IsDBNull(5)), ct) is ({ } existing, var hasPassword))
        {
            // An account that never got a password gets a fresh set-password link; one with a password none.
            if (hasPassword) return new MemberInviteResult(MemberInviteStatus.Existing, existing, null);
            await InviteTokenAsync(existing.Id, token, ct);
            return new MemberInviteResult(MemberInviteStatus.Existing, existing, link);
        }
        await ExecAsync("INSERT INTO host_members (email, display_name, active, invite_token) VALUES (@e, @n, 1, @t)", ct,
            ("@e", email), ("@n", displayName), ("@t", token));
        return new MemberInviteResult(MemberInviteStatus.Created, await FindByEmailAsync(email, ct), link);
    }

    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(20)).ToLowerInvariant();

    /// <summary>Stores the account's set-password token; null uses the link up.</summary>
    private Task<int> InviteTokenAsync(long memberId, string? token, CancellationToken ct) =>
        ExecAsync("UPDATE host_members SET invite_token = @t WHERE id = @id", ct, ("@t", token), ("@id", memberId));

    /// <summary>A fresh set-password link for an active account (password forgotten), or null.</summary>
    public async Task<string?> ResetLinkAsync(string email, CancellationToken ct = default)
    {
        if (await FindByEmailAsync(email, ct) is not { IsActive: true } account) return null;
        var token = NewToken();
        await InviteTokenAsync(account.Id, token, ct);
        return "/anmelden/passwort?token=" + token;
    }

    /// <summary>Sets the password; an open set-password link stays good until the set-password page uses it up.</summary>
    public async Task<bool> SetPasswordAsync(long memberId, string password, CancellationToken ct = default)
    {
        if (password.Length < 8) return false;
        return await ExecAsync("UPDATE host_members SET password_hash = @h WHERE id = @id", ct,
            ("@h", Hash(password)), ("@id", memberId)) > 0;
    }

    /// <summary>Uses up the set-password link of an account.</summary>
    public Task UseInviteAsync(long memberId, CancellationToken ct = default) => InviteTokenAsync(memberId, null, ct);

    public async Task<bool> ChangePasswordAsync(long memberId, string currentPassword, string newPassword, CancellationToken ct = default)
    {
        var hash = await OneAsync("id", memberId, r => r.IsDBNull(5) ? null : r.GetString(5), ct);
        if (hash is null || !Verify(currentPassword, hash)) return false;
        return await SetPasswordAsync(memberId, newPassword, ct);
    }

    public Task ResetTwoFactorAsync(long memberId, CancellationToken ct = default) => SetTwoFactorAsync(memberId, false, ct);

    /// <summary>Switches the two-step sign-in flag of an account (the stand-in's security page; no real one-time codes).</summary>
    public Task SetTwoFactorAsync(long memberId, bool on, CancellationToken ct = default) =>
        ExecAsync("UPDATE host_members SET two_factor = @on WHERE id = @id", ct, ("@on", on ? 1 : 0), ("@id", memberId));

    public Task DeleteAsync(long memberId, CancellationToken ct = default) =>
        ExecAsync("DELETE FROM host_members WHERE id = @id", ct, ("@id", memberId));

    private static string Hash(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        var hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, 32);
        return $"{Iterations}.{Convert.ToBase64String(salt)}.{Convert.ToBase64String(hash)}";
    }

    private static bool Verify(string password, string stored)
    {
        var parts = stored.Split('.');
        if (parts.Length != 3 || !int.TryParse(parts[0], CultureInfo.InvariantCulture, out var iterations)) return false;
        var expected = Convert.FromBase64String(parts[2]);
        var actual = Rfc2898DeriveBytes.Pbkdf2(password, Convert.FromBase64String(parts[1]), iterations, HashAlgorithmName.SHA256, expected.Length);
        return CryptographicOperations.FixedTimeEquals(actual, expected);
    }
}

/// <summary>The members service of one request: the accounts plus the request's session.
/// The set-password link of an invite is made absolute with the request's origin, as it goes into a mail.</summary>
internal sealed class RequestMembers(MemberAccounts accounts, HostSession session, string origin) : IPluginMembers
{
    public Task<MemberAccount?> FindAsync(long memberId, CancellationToken ct = default) => accounts.FindAsync(memberId, ct);

    public async Task<MemberInviteResult> InviteAsync(string email, string displayName, string returnUrl, CancellationToken ct = default)
    {
        var r = await accounts.InviteAsync(email, displayName, returnUrl, ct);
        return r.Link is null ? r : r with { Link = origin.TrimEnd('/') + r.Link };
    }

    public Task<bool> SetPasswordAsync(long memberId, string password, CancellationToken ct = default) => accounts.SetPasswordAsync(memberId, password, ct);
    public Task<bool> ChangePasswordAsync(long memberId, string currentPassword, string newPassword, CancellationToken ct = default) =>
        accounts.ChangePasswordAsync(memberId, currentPassword, newPassword, ct);
    public Task ResetTwoFactorAsync(long memberId, CancellationToken ct = default) => accounts.ResetTwoFactorAsync(memberId, ct);
    public Task DeleteAsync(long memberId, CancellationToken ct = default) => accounts.DeleteAsync(memberId, ct);

    public Task SignOutAsync(CancellationToken ct = default)
    {
        session.MemberId = null;
        return Task.CompletedTask;
    }
}

// ── Site ────────────────────────────────────────────────────────────────────

/// <summary>The site: its origin and images from the files folder (JPEG only, not scaled).</summary>
internal sealed class HostSite(string? origin, FolderFiles files) : IPluginSite
{
    public string? Origin { get; } = origin;
    public string? LogoUrl => null;

    public async Task<PluginImage?> LoadImageAsync(string path, int maxSize, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        var full = files.Full(path.Split('?')[0]);
        if (!File.Exists(full)) return null;
        var bytes = await File.ReadAllBytesAsync(full, ct);
        return JpegSize(bytes) is var (w, h) ? new PluginImage(bytes, w, h) : null;
    }

    /// <summary>Width and height from the first SOF marker, or null when the bytes are no JPEG.</summary>
    public static (int W, int H)? JpegSize(byte[] b)
    {
        if (b.Length < 4 || b[0] != 0xFF || b[1] != 0xD8) return null;
        var i = 2;
        while (i + 9 < b.Length)
        {
            if (b[i] != 0xFF) { i++; continue; }
            var marker = b[i + 1];
            if (marker == 0xFF) { i++; continue; }
            if (marker is 0xD8 or 0x01 || marker is >= 0xD0 and <= 0xD7) { i += 2; continue; }
            var len = (b[i + 2] << 8) | b[i + 3];
            if (marker is >= 0xC0 and <= 0xCF && marker is not 0xC4 and not 0xC8 and not 0xCC)
                return ((b[i + 7] << 8) | b[i + 8], (b[i + 5] << 8) | b[i + 6]);
            i += 2 + len;
        }
        return null;
    }
}
