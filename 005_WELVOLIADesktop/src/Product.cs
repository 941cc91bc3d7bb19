/*
 * Builds a bindable stock row from one JSON element, copying its fields once in the constructor
 * and deriving display text, tones and bar widths from them. Only InOrder and OrderQty change
 * after construction. Their setters re-announce the labels and totals computed from them, so the
 * order panel stays current without rebuilding the row.
 */
using System.Text.Json;
using System.Windows;

namespace WELVOLIA.Desktop;

/// <summary>
/// One stocked item, ready to bind.
/// </summary>
public sealed class Product : Observable
{
    private bool _inOrder;
    private decimal _orderQty;

    public Product(JsonElement p)
    {
        Id = p.Str("id", "");
        Name = p.Str("name", "");
        Category = p.Str("category", "Diğer");
        Unit = p.Str("unit", "adet");
        Barcode = p.StrOrNull("barcode");
        Qty = p.Dec("quantity");
        Min = p.Dec("minQuantity");
        Price = p.Dec("salePrice");
        Cost = p.Dec("purchasePrice");
        // The computed level is passed as the default to Str. With Min 10, Qty 4 is under 5 and
        // gives "Kritik", Qty 7 gives "Azalıyor", and Qty 12 gives "Yeterli".
        Level = p.Str("level", Qty < Min / 2 ? "Kritik" : Qty < Min ? "Azalıyor" : "Yeterli");
        NeedsOrder = p.Bool("needsOrder");
        // Raised to at least 1, so a zero or negative suggestion still proposes one unit.
        Suggested = Math.Max(p.Dec("suggested"), 1m);
        ExpiresOn = p.Date("expiresOn");
        ExpiryDays = p.IntOrNull("expiryDays");
        Expiring = p.Bool("expiring");

        // Several lots show only a count, so 3 lots give " · 3 parti". A single lot shows its
        // number if it has one. No lots, or an empty lot number, leave the note empty.
        var lots = p.List("lots").ToList();
        if (lots.Count > 1)
        {
            LotNote = $" · {lots.Count} parti";
        }
        else
        {
            var lotNo = lots.Count == 1 ? lots[0].Str("lotNo", "") : null;
            LotNote = string.IsNullOrEmpty(lotNo) ? "" : " · parti " + lotNo;
        }
    }

    public string Id { get; }
    public string Name { get; }
    public string Category { get; }
    public string Unit { get; }
    public string? Barcode { get; }
    public decimal Qty { get; }
    public decimal Min { get; }
    public decimal Price { get; }
    public decimal Cost { get; }
    public string Level { get; }
    public bool NeedsOrder { get; }
    public decimal Suggested { get; }
    public DateOnly? ExpiresOn { get; }
    public int? ExpiryDays { get; }
    public bool Expiring { get; }
    private string LotNote { get; }

    public string CategoryInitial => Category.Length > 0 ? Category.Substring(0, 1) : "?";

    public string CategoryDetail => Category + LotNote;

    public Tone CategoryTone => Category switch
    {
        "Aşı" => Tone.Emerald,
        "İlaç" => Tone.Violet,
        "Sarf" => Tone.Indigo,
        "Mama" => Tone.Amber,
        _ => Tone.Slate,
    };

    public Tone LevelTone => Level switch
    {
        "Kritik" => Tone.Coral,
        "Azalıyor" => Tone.Amber,
        _ => Tone.Emerald,
    };

    public string QtyText => StockData.Amount(Qty) + " " + Unit;

    public string MinText => "Asgari " + StockData.Amount(Min);

    public string PriceText => StockData.Lira(Price);

    public string ExpiryText => ExpiresOn.HasValue ? Fmt.Day(ExpiresOn) : "—";

    public string ExpiryWarning => ExpiryDays switch
    {
        null => "",
        < 0 => "Süresi geçti",
        0 => "Bugün doluyor",
        int days => $"{days} gün kaldı",
    };

    public string SearchText => $"{Name} {Category} {Barcode}".ToLower(Fmt.Tr);

    public string StockInName => Name + " stok girişi";

    public string OrderName => Name + " sipariş";

    public string StockChoice => Name + " · mevcut " + QtyText;

    public string SaleChoice => $"{Name} · stok {QtyText} · {PriceText}";

    /// <summary>
    /// Stock as a fraction of twice the minimum, clamped to 0–1, so Min 10 and Qty 5 give 5/20 =
    /// 0.25. The divisor is at least 1, so Min 0 never divides by zero.
    /// </summary>
    private double Share => (double)Math.Clamp(Qty / Math.Max(Min * 2, 1m), 0m, 1m);

    /// <summary>
    /// Fill and Rest split one row as star widths that always sum to 1.
    /// </summary>
    public GridLength Fill => new(Share, GridUnitType.Star);

    public GridLength Rest => new(1d - Share, GridUnitType.Star);

    public bool InOrder
    {
        get => _inOrder;
        set
        {
            // OrderLabel is derived from _inOrder, so it is re-announced only when Set reports a
            // change.
            if (Set(ref _inOrder, value, nameof(InOrder)))
                Raise(nameof(OrderLabel));
        }
    }

    public string OrderLabel => _inOrder ? "Siparişte" : "Sipariş";

    public decimal OrderQty
    {
        get => _orderQty;
        set
        {
            // Both the quantity text and the line total (quantity times Cost) depend on _orderQty,
            // so they are re-announced together with it.
            if (Set(ref _orderQty, value, nameof(OrderQty)))
            {
                Raise(nameof(OrderQtyText));
                Raise(nameof(LineTotal));
            }
        }
    }

    public string OrderQtyText => StockData.Amount(_orderQty);

    public string LineTotal => StockData.Lira(_orderQty * Cost);

    public string LineNote => Unit + " × " + StockData.Lira(Cost);
}
