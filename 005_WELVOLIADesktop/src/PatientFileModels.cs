/*
 * Immutable records holding patient-file display data, where lab rows derive their status text,
 * tone and labels from their counts.
 */
using System.Windows;
using System.Windows.Controls;

namespace WELVOLIA.Desktop;

public sealed record TimelineEntry(string Date, string Kind, string Title, string Vet, string Note, Tone Tone, bool Last = false)
{
    public string? ExamId { get; init; }
    /// <summary>
    /// Printing is offered only when an ExamId was set through an initializer.
    /// </summary>
    public bool CanPrint => ExamId is not null;
}

public sealed record VaccineEntry(string Name, string Date, string State, string Glyph, Tone Tone)
{
    public bool Pending { get; init; }
}
public sealed record Medication(string Name, string Dose, string Until);
public sealed record Vital(string Label, string Value, string Unit, string Note, string Glyph, Tone Tone);

public sealed record LabRow(string Id, string Panel, string Date, int Count, int Abnormal, string Summary, string By)
{
    /// <summary>
    /// Any Abnormal above zero yields the count text; zero or below reads Normal.
    /// </summary>
    public string State => Abnormal > 0 ? $"{Abnormal} referans dışı" : "Normal";
    public Tone Tone => Abnormal > 0 ? Tone.Coral : Tone.Emerald;
    /// <summary>
    /// An empty By drops its segment, so no trailing separator appears.
    /// </summary>
    public string Meta => $"{Date} · {Count} değer{(By.Length > 0 ? " · " + By : "")}";
    public string OpenName => Panel + " " + Date + " sonucunu aç";
}
