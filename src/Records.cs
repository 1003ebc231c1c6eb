/*
 * Records for events, member replies and templates; an event takes its first and last day from the
 * start and end strings and parses its schedule text into time and title pairs, which decide
 * whether replies are open and whether a plan exists.
 */
using System.Data.Common;

namespace NorreRo.Plugin.Verein;

public sealed record Event(
    long Id, string Title, string Kind, string Starts, string Ends,
    string Place, string Description, bool Public, string Link, bool Cancelled, DateTime? Created,
    bool Draft = false, string Meeting = "", string Parking = "", string Notes = "", string Schedule = "",
    bool Ask = false, string AskAudience = "", string AskDue = "", bool AskRequired = false, DateTime? AskedAt = null)
{
    /// <summary>
    /// Comparison is ordinal on text, so dates only order correctly when they share one
    /// fixed-width, year-first form; replies stay open through the last day itself.
    /// </summary>
    public bool ReplyOpen(string today) => Ask && !Cancelled && !Draft
        && string.CompareOrdinal(LastDay, today) >= 0;   // nach dem Termin ist Ende . Ohne Ende ein Tag
    /// <summary>
    /// An end shorter than ten characters, or one that sorts before the start day, falls back to
    /// the start day.
    /// </summary>
    public string LastDay => Ends.Length >= 10 && string.CompareOrdinal(Ends[..10], Day) >= 0 ? Ends[..10] : Day;
    public string Day => Starts.Length >= 10 ? Starts[..10] : Starts;
    /// <summary> Der Ablauf: Zeit | Titel, je Zeile.</summary>
    public IReadOnlyList<(string Time, string What)> Steps => Schedule.Replace("\r", "")
        .Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.Split('|', 2))
        .Select(p => (Time: p[0].Trim(), What: p.Length > 1 ? p[1].Trim() : "")).Where(p => p.Time.Length + p.What.Length > 0).ToList();
    /// <summary>
    /// Steps is parsed again on every read, so this call splits the schedule text anew.
    /// </summary>
    public bool HasPlan => Steps.Count > 0 || Meeting.Length > 0 || Parking.Length > 0 || Notes.Length > 0;
}

public sealed record EventReply(
    long Id, long EventId, long MemberId, string Answer, string Note, long By, DateTime? At);

public sealed record Template(
    long Id, string Name, string Kind, string Title, string Body, DateTime? Created);
