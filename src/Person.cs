/*
 * Defines Person, the member record. It is a positional record whose optional parameters default
 * to empty strings, false or null, and its derived views Address, Extra, Guardians, HasAccount and
 * Name are recomputed on every access.
 */
using System.Text.Json;

namespace NorreRo.Plugin.Verein;

/// <summary>Ein Mitglied mit seinen Rollen.</summary>
public sealed record Person(
    long Id, long MemberId, string First, string Last, string Email, string Phone,
    IReadOnlyList<string> Roles, string Joined, bool Active, string Note, DateTime? Created,
    bool Child = false, IReadOnlyList<long>? GuardianIds = null, string Born = "",
    string Street = "", string Zip = "", string City = "",
    IReadOnlyDictionary<string, string>? ExtraValues = null, string CalToken = "", string Photo = "",
    bool Passive = false)
{
    /// <summary>Passives Mitglied.</summary>
    public bool Passive { get; init; } = Passive;

    /// <summary>Foto (leer = keins).</summary>
    public string Photo { get; init; } = Photo;

    /// <summary>Persönlicher Schlüssel für den Kalender.</summary>
    public string CalToken { get; init; } = CalToken;

    /// <summary>Post-Anschrift.</summary>
    public string Street { get; init; } = Street;
    public string Zip { get; init; } = Zip;
    public string City { get; init; } = City;
    /// <summary>
    /// Empty parts are dropped, so Street "Hauptstr. 1" with Zip "" and City "Berlin" gives
    /// "Hauptstr. 1, Berlin", and all parts empty gives "".
    /// </summary>
    public string Address => string.Join(", ", new[] { Street, (Zip + " " + City).Trim() }.Where(x => x.Length > 0));

    /// <summary>Geburtsdatum.</summary>
    public string Born { get; init; } = Born;

    /// <summary>Zusatzfelder, Schlüssel = Feldbezeichnung der Einstellungen.</summary>
    public IReadOnlyDictionary<string, string> Extra => ExtraValues ?? new Dictionary<string, string>();

    /// <summary>Minderjährig.</summary>
    public bool Child { get; init; } = Child;

    /// <summary>Erziehungsberechtigte (für Minderjährige).</summary>
    public IReadOnlyList<long> Guardians => GuardianIds ?? Array.Empty<long>();

    /// <summary>Hat schon ein Login (MemberId vergeben).</summary>
    public bool HasAccount => MemberId > 0;

    /// <summary>
    /// Trim keeps a lone first or last name free of the joining space.
    /// </summary>
    public string Name => $"{First} {Last}".Trim();
    /// <summary>
    /// Role checks ignore case, matching the comparison BoardRank uses.
    /// </summary>
    public bool Has(string role) => Roles.Contains(role, StringComparer.OrdinalIgnoreCase);
}
