/*
 * Display models: priced toggleable services and numbered steps route mutable state through the
 * inherited Set helper, while condition cells and follow-up options are immutable records whose
 * ToString gives their display text.
 */
namespace WELVOLIA.Desktop;

public sealed class ServiceItem : Observable
{
    public ServiceItem(string productId, string name, decimal price, bool on = false)
    {
        // The backing field is assigned directly, so construction bypasses Set.
        _on = on;
        ProductId = productId; Name = name; Price = price;
    }
    public string ProductId { get; }
    public string Name { get; }
    public decimal Price { get; }
    public string PriceText => Fmt.Lira(Price);
    private bool _on;
    public bool On { get => _on; set => Set(ref _on, value); }
}

public sealed record BcsCell(int Number, string Text, Tone Tone)
{
    /// <summary>
    /// For example, Number 3 with Text "A" gives "Kondisyon 3 · A".
    /// </summary>
    public override string ToString() => $"Kondisyon {Number} · {Text}";
}

public sealed record FollowUp(string Label, int Days)
{
    /// <summary>
    /// Only Label appears in the text; Days stays with the record.
    /// </summary>
    public override string ToString() => "Kontrol: " + Label;
}

public sealed class StepItem : Observable
{
    /// <summary>
    /// Sub starts as an empty string rather than null.
    /// </summary>
    public StepItem(int number, string label) { Number = number; Label = label; _sub = ""; }
    public int Number { get; }
    public string Label { get; }
    private string _sub;
    public string Sub { get => _sub; set => Set(ref _sub, value); }
    private bool _done, _current;
    public bool Done { get => _done; set => Set(ref _done, value); }
    public bool Current { get => _current; set => Set(ref _current, value); }
}
