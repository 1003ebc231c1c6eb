/*
 * Immutable meeting record whose value equality compares all twelve fields.
 */
namespace NorreRo.Plugin.Verein;

/// <summary>
/// Starts stays plain text, while Created and InvitedAt may be null.
/// </summary>
public sealed record Meeting(long Id, string Title, string Kind,
    string Starts, string Place, string Agenda, string Audience,
    string Status, string Minutes, string MinutesStatus,
    DateTime? Created, DateTime? InvitedAt);
