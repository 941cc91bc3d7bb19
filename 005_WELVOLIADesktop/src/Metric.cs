/*
 * A dashboard metric tile with a fixed Value and a Display string that Show recomputes from a
 * progress fraction. Bindings are notified through PropertyChanged, so repeated calls with growing
 * progress step the shown number toward Value.
 */
namespace WELVOLIA.Desktop;

/// <summary>Gösterge panosunun ölçü kutucuğu.</summary>
public sealed class Metric : System.ComponentModel.INotifyPropertyChanged
{
    private string _display = "";

    public required string Label { get; init; }
    public required string Glyph { get; init; }
    public required double Value { get; init; }
    public string Prefix { get; init; } = "";
    public string Badge { get; init; } = "";
    public bool HasBadge => Badge.Length > 0;
    public string Target { get; init; } = "";
    public bool HasTarget => Target.Length > 0;
    public required string Note { get; init; }
    public required Tone Tone { get; init; }
    /// <summary>
    /// Display stays empty until Show first runs. Every set raises PropertyChanged, even for
    /// unchanged text. Value 1250 at progress 0.5 shows "625", and at 1 shows "1.250" with Turkish
    /// grouping.
    /// </summary>
    public string Display { get => _display; private set { _display = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Display))); } }

    /// <summary>Gösterilen değeri Value × progress'in yuvarlanmış haliyle günceller.</summary>
    public void Show(double progress) => Display = Prefix + System.Math.Round(Value * progress).ToString("N0", Fmt.Tr);

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
}
