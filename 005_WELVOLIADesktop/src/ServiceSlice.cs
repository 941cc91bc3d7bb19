/*
 * Models one segment of a service-share chart: label, percent, amount, brush, dash pattern and
 * offset are fixed at construction, while Selected and Dimmed can change afterwards. Changing
 * Dimmed also raises a notification for Opacity, so bound views redraw the faded state.
 */
using System.Windows.Media;

namespace WELVOLIA.Desktop;

// One service share segment
public sealed class ServiceSlice : Observable
{
    private bool _selected;
    private bool _dimmed;

    public ServiceSlice(string label, double percent, double amount, Brush color, DoubleCollection dash, double offset)
    {
        Label = label;
        Percent = percent;
        AmountValue = amount;
        Color = color;
        Dash = dash;
        Offset = offset;
    }

    public string Label { get; }

    public double Percent { get; }

    public double AmountValue { get; }

    // "%7"
    public string PercentText => "%" + Fmt.Number(Percent, "0.#");

    // "₺136.000"
    public string Amount => Fmt.Lira(AmountValue);

    public Brush Color { get; }

    public DoubleCollection Dash { get; }

    public double Offset { get; }

    public bool Selected
    {
        get => _selected;
        set => Set(ref _selected, value);
    }

    public bool Dimmed
    {
        get => _dimmed;
        set
        {
            if (Set(ref _dimmed, value))
            {
                Raise(nameof(Opacity));
            }
        }
    }

    /// <summary>
    /// A dimmed slice draws at a quarter of full opacity (0.25); otherwise it is fully opaque (1).
    /// </summary>
    public double Opacity => _dimmed ? 0.25 : 1;
}
