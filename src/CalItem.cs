namespace NorreRo.Plugin.Verein;

/// <summary>Record-level POJO pro MatCalu obsah.</summary>
internal sealed record CalItem(string Type, string Start, string End, string Title, string Place, string Url, bool Cancelled, bool Highlight, string Note)
{
    /// <summary>Start in YYYY-MM-DD form (first 10 chars, or the whole value if shorter).</summary>
    public string Day => Start.Length >= 10 ? Start[..10] : Start;

    /// <summary>Start time HH:MM (5 chars) or empty; 00:00 counts as no time.</summary>
    public string Time => (Start.Length >= 16 && Start.Substring(11, 5) != "00:00") ? Start.Substring(11, 5) : "";
}
