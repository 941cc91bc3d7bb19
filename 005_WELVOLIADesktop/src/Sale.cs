/*
 * Turns one invoice JSON element into an immutable row through From, with every display string
 * computed from the stored fields.
 */
using System.Text.Json;

namespace WELVOLIA.Desktop;

/// <summary>
/// One open or paid invoice, shaped for the list and the dialogs that sit on top of it.
/// </summary>
public sealed record Sale(
    string Id,
    string Number,
    string Who,
    string Description,
    decimal Total,
    decimal Paid,
    decimal Balance,
    string Status,
    string Method,
    DateTime? At,
    bool CanPay)
{
    public static Sale From(JsonElement i, bool canPay)
    {
        // Balance is read first because it decides both the default status and whether payment is
        // offered. CanPay holds only when the caller allows it and something is still owed.
        var balance = i.Dec("balance");
        return new Sale(
            i.Str("id", ""),
            i.Str("number", ""),
            i.Str("customerName", "Perakende müşteri"),
            i.Str("description", ""),
            i.Dec("total"),
            i.Dec("paid"),
            balance,
            i.Str("status", balance > 0 ? "Bekliyor" : "Ödendi"),
            i.Str("method", "Açık hesap"),
            i.Time("issuedAtUtc"),
            canPay && balance > 0);
    }

    public bool Open => Balance > 0;

    public string Initial => Who.Length > 0 ? Who.Substring(0, 1) : "?";

    public string? Avatar => null;

    public Tone Tone => Open ? Tone.Amber : Tone.Emerald;

    /// <summary>
    /// Null or empty parts are dropped before joining, so a sale with no description or time still
    /// gets no stray separators.
    /// </summary>
    public string Detail => string.Join(" · ",
        new[] { Description, Number, At?.ToString("HH:mm"), Method }.Where(s => !string.IsNullOrEmpty(s)));

    public string OpenDetail => Number + " · " + Fmt.Day(At);

    public string AmountText => StockData.Lira(Total);

    public string BalanceText => StockData.Lira(Balance);

    /// <summary>
    /// A partly paid open sale shows the remaining amount. Unpaid and settled sales show Status.
    /// </summary>
    public string State => Open && Paid > 0 ? "Kalan " + StockData.Lira(Balance) : Status;

    public string PayName => Number + " tahsil et";

    public string ReceiptName => Number + " makbuzu";
}
