/*
 * Immutable records carry preformatted display rows for the report view (periods, stat cards,
 * chart bars, vet and species rows), with WPF layout values such as GridLength, Thickness and
 * CornerRadius precomputed.
 */
using System.Windows;

namespace WELVOLIA.Desktop;

// Displayed rows
public sealed record ReportPeriod(string Key, string Label);

public sealed record ReportStat(string Label, string Value, string Note, string Glyph, Tone Tone);

public sealed record ReportBar(string Label, string ValueText, double Height, bool Last, bool Empty, string Tip, Thickness Gap, CornerRadius Corner);

public sealed record VetRow(string Name, string Initials, string Detail, string Exams, string Share, GridLength Fill, GridLength Rest, System.Windows.Media.Brush Avatar);

public sealed record SpeciesRow(string Label, string Text, GridLength Fill, GridLength Rest, Tone Tone);
