using System.Collections.Generic;

namespace WELVOLIA.Desktop;

/// <summary>
/// One input of a form. <see cref="Half"/> lets two short fields share a row
/// instead of one field per line.
/// </summary>
public sealed record FormField(string Key, string Label, FieldKind Kind = FieldKind.Text)
{
    public string? Value { get; init; }
    public IReadOnlyList<string> Options { get; init; } = [];
    public bool Required { get; init; }
    public string? Hint { get; init; }
    public bool Half { get; init; }
}

/// <summary>Values read from a form, keyed by <see cref="FormField.Key"/>.</summary>
public sealed class FormValues
{
    private readonly Dictionary<string, string> _values;
    public FormValues(Dictionary<string, string> values) => _values = values;

    /// <summary>
    /// A missing key reads as empty, and values are always trimmed, so callers never see null or
    /// surrounding spaces.
    /// </summary>
    public string this[string key] => _values.GetValueOrDefault(key, "").Trim();
    public string? Text(string key) => this[key] is { Length: > 0 } value ? value : null;
    /// <summary>True when a checkbox was ticked.</summary>
    public bool Checked(string key) => this[key] == "1";
    /// <summary>A number with either decimal separator; null when empty or not a number.</summary>
    public decimal? Number(string key) => decimal.TryParse(this[key].Replace(',', '.'),
        System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : null;
    /// <summary>
    /// Math.Round on decimal rounds halves to even: 2.5 gives 2, 3.5 gives 4. Values outside the
    /// int range throw on the cast.
    /// </summary>
    public int? Whole(string key) => Number(key) is { } n ? (int)Math.Round(n) : null;
    /// <summary>
    /// Only the exact yyyy-MM-dd form is accepted; anything else gives null.
    /// </summary>
    public DateOnly? Date(string key) => DateOnly.TryParseExact(this[key], "yyyy-MM-dd",
        System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d) ? d : null;
}
