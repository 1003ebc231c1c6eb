using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorreRo.Plugin.Verein;

/// <summary>
/// un lavoro, una foto, un messaggio che fa vedere chi sei fuori dalle quote.
/// </summary>
public sealed record Upload(
        long Id,
        long MemberId,
        string Kind,
        string Title,
        string File,
        string FileName,
        string FileType,
        long Size,
        bool Shared,
        DateTime? Created,
        bool Approved = true,
        long EventId = 0,
        string Taken = "")
{
    /// <summary>
    /// shared, and the admin has let it through.
    /// </summary>
    public bool ForEveryone => Shared && Approved;
}
