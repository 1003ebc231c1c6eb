using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorreRo.Plugin.Verein;

/// <summary>
/// document that needs the club's yes — things people read or sign.
/// </summary>
public sealed record Doc(
        long Id,
        string Title,
        string Body,
        string Kind,
        string Audience,
        string File,
        string FileName,
        string FileType,
        string Due,
        bool Archived,
        DateTime? Created,
        string CreatedBy);

/// <summary>
/// someone's answer to a doc — agreed, or not agreed.
/// </summary>
public sealed record Answer(
        long Id,
        long DocId,
        long MemberId,
        string Status,
        string Signature,
        string Ip,
        DateTime? At);
