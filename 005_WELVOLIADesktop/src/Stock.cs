using System.Text.Json;

namespace WELVOLIA.Desktop;

public sealed record StockFilter(string Label, int Count);

/// <summary>
/// Borç önceliği rozetleri: ≤7 gün Yeni (Slate), ≤30 gün
/// Bekliyor (Amber), >30 gün Gecikmiş (Coral).
/// </summary>
public sealed record Debtor(
    string OwnerId, string Name, string Phone, decimal Balance,
    int Count, int DaysOld, DateTime? LastPayment)
{
    /// <summary>Borç hatırlatması için kimlik ve mesaj gönderme yetkisi gerekir.</summary>
    public bool ShowRemind => HasOwner && Shell.Can("messages.send");

    public string RemindName => Name + ": borç hatırlatması gönder";

    /// <summary>Hatırlatma gönderilemiyorsa nedenini açıklayan ipucu.</summary>
    public string RemindTip => !CanRemind
        ? "Hatırlatma gönderilemez: " + RemindBlock
        : "Borç hatırlatması gönder (SMS)";

    /// <summary>
    /// Set only from the "remindable" field; ShowRemind does not read it, so the button can be
    /// visible while the tip reports a block.
    /// </summary>
    public bool CanRemind { get; init; }
    public string RemindBlock { get; init; } = "";
    public DateTime? LastReminder { get; init; }

    /// <summary>
    /// Missing ownerId or phone become empty strings, so HasOwner and Tip test Length instead of
    /// null; a missing name falls back to "Perakende müşteri".
    /// </summary>
    public static Debtor From(JsonElement d) => new(
        d.StrOrNull("ownerId") ?? "",
        d.Str("name", "Perakende müşteri"),
        d.StrOrNull("phone") ?? "",
        d.Dec("balance"), d.Int("invoices", 0), d.Int("daysOld", 0),
        d.Time("lastPayment"))
    { CanRemind = d.Bool("remindable"), RemindBlock = d.StrOrNull("why") ?? "",
      LastReminder = d.Time("remindedAt") };

    public string BalanceText => StockData.Lira(Balance);
    /// <summary>
    /// DaysOld 0 reads "bugün"; payment and reminder dates are appended only when present, as day
    /// and short month in Turkish culture.
    /// </summary>
    public string Detail =>
        $"{Count} açık satış · en eskisi {(DaysOld == 0 ? "bugün" : $"{DaysOld} gün")}" +
        (LastPayment is { } l ? " · son tahsilat " + l.ToString("dd MMM", Fmt.Tr) : "") +
        (LastReminder is { } r ? " · hatırlatıldı " + r.ToString("dd MMM", Fmt.Tr) : "");
    /// <summary>
    /// Boundaries are inclusive: 7 days is still Slate, 30 still Amber, 31 becomes Coral; Age uses
    /// the same cut-offs.
    /// </summary>
    public Tone Tone => DaysOld <= 7 ? Tone.Slate : DaysOld <= 30 ? Tone.Amber : Tone.Coral;
    public string Age => DaysOld <= 7 ? "Yeni" : DaysOld <= 30 ? "Bekliyor" : "Gecikmiş";

    /// <summary>Kimliği belirli cari var mı?</summary>
    public bool HasOwner => OwnerId.Length > 0;
    public string StatementName => Name + ": hesap ekstresi";
    public string Tip => Phone.Length > 0 ? Name + " · " + Phone : Name;
}

public sealed record IncomeBar(string Day, string Label, double Height, bool Today);

public sealed record Period(string Key, string Label, decimal Revenue, decimal Collected, decimal Pending);
