/*
 * Immutable answer tying one member to one meeting by their ids.
 */
namespace NorreRo.Plugin.Verein;

/// <summary>
/// At may be null; Answer is an unchecked string.
/// </summary>
public sealed record Rsvp(long Id, long MeetingId, long MemberId,
    string Answer, DateTime? At);
