/*
 * Immutable records holding display-ready dashboard rows, bars, chart slices and recent patients,
 * with brushes and grid lengths already computed so views can bind to them directly.
 */
using System.Windows;
using System.Windows.Media;

namespace WELVOLIA.Desktop;

public sealed record FlowItem(
    string Time, string Name, string PhotoKey, Tone Tone,
    string Kind, string What, string Owner, string Status,
    Brush Dot, Brush StatusBack, Brush StatusFore,
    bool Live = false, bool Last = false)
{
    /// <summary>
    /// Takes the first character of Name, and falls back to "?" when the name is empty.
    /// </summary>
    public string Initial => Name.Length > 0 ? Name[..1] : "?";
    public string Avatar => Fmt.Photo(PhotoKey, avatar: true);
}

public sealed record WeekBar(string Day, int Value, GridLength Fill, GridLength Rest, bool Today = false);

public sealed record Slice(string Label, string Percent, Brush Color, DoubleCollection Dash, double Offset);

public sealed record RecentPatient(
    string Id, string Name, string PhotoKey, string Breed,
    string Owner, string Tag, Tone Tone)
{
    public string Initial => Name.Length > 0 ? Name[..1] : "?";
    public string Photo => Fmt.Photo(PhotoKey);
    /// <summary>
    /// Appends a fixed suffix to the name, e.g. Name "Max" gives "Max dosyasını aç".
    /// </summary>
    public string OpenLabel => $"{Name} dosyasını aç";
}
