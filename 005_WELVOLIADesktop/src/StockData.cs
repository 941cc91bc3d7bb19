/*
 * Builds the data behind a stock and sales dashboard from several API responses. LoadAsync starts
 * all requests at once, and the private constructor parses them in one pass. Shell.Can permission
 * checks decide which endpoints are called, and a skipped or 403 request arrives as null, which
 * the constructor turns into "denied" flags or empty lists. After construction only the order
 * draft changes: Toggle, Remove, Step and AddAllNeeded edit Order, and Changed copies the
 * quantities into a static draft that the next instance restores for the same user. The selected
 * period key is also static, so a reload keeps the user's choice.
 */
using System.Collections.ObjectModel;
using System.Text.Json;

namespace WELVOLIA.Desktop;

public sealed class StockData : Observable
{
    /// <summary>
    /// Whole amounts drop the decimals, for example 1250 uses N0. Because Math.Round(1250.5) is
    /// 1250, which is not equal to 1250.5, that amount uses N2.
    /// </summary>
    public static string Lira(decimal amount) =>
        "₺" + amount.ToString(amount == Math.Round(amount) ? "N0" : "N2", Fmt.Tr);
    public static string Amount(decimal value) => value.ToString("#,0.##", Fmt.Tr);

    /// <summary>
    /// How many open sales OpenShown lists before the user expands it.
    /// </summary>
    private const int OpenPreview = 5;

    /// <summary>
    /// Static, so it outlives each reloaded instance. It maps product Id to order quantity, and
    /// _draftUser records which user's draft it is.
    /// </summary>
    private static Dictionary<string, decimal>? _draft;
    private static string? _draftUser;

    /// <summary>
    /// Gives null without calling the API when the permission is missing, or when the server
    /// answers 403. Any other ApiException still propagates and fails LoadAsync.
    /// </summary>
    private static async Task<JsonElement?> Soft(bool allowed, string path)
    {
        if (!allowed) return null;
        try
        {
            return await Api.GetAsync(path);
        }
        catch (ApiException ex) when (ex.Status == 403) { return null; }
    }

    public static async Task<StockData> LoadAsync()
    {
        var reportsOk = Shell.Can("reports.view");
        var financeOk = Shell.Can("finance.view");
        // Every task starts before any is awaited, so the requests overlap. The products call is
        // not wrapped in Soft, so its failure, even a 403, fails the whole load.
        var stockTask = Api.GetAsync("/inventory/products");
        var todayTask = Soft(reportsOk, "/reports/summary?period=today");
        var weekTask = Soft(reportsOk, "/reports/summary?period=week");
        var monthTask = Soft(reportsOk, "/reports/summary?period=month");
        var dayTask = Soft(financeOk, $"/finance/invoices?date={Fmt.Iso(Fmt.Today)}");
        var openTask = Soft(financeOk, "/finance/invoices?open=true");
        var debtorsTask = Soft(financeOk, "/finance/debtors");
        var metaTask = Soft(Shell.Can("finance.write"), "/meta");
        var stock = await stockTask;
        var today = await todayTask;
        var week = await weekTask;
        var month = await monthTask;
        var day = await dayTask;
        var open = await openTask;
        var meta = await metaTask;
        var debtors = await debtorsTask;
        return new StockData(stock, today, week, month, day, open, meta, debtors);
    }

    private StockData(JsonElement stock, JsonElement? today, JsonElement? week, JsonElement? month, JsonElement? day, JsonElement? open, JsonElement? meta, JsonElement? debtors)
    {
        CanStock = Shell.Can("stock.write");
        CanSell = Shell.Can("finance.write");
        var canPay = CanSell;
        All = [.. stock.List("items").Select(p => new Product(p))];
        StockValue = stock.Dec("stockValue");
        // Prefers the server's count and counts NeedsOrder locally only when the field is absent.
        NeedsOrderCount = stock.IntOrNull("needsOrder") ?? All.Count(p => p.NeedsOrder);
        // Finance visibility depends on the day's invoices alone. A null there means either no
        // finance.view permission or a 403 response.
        FinanceDenied = day is null;
        Sales = [.. (day?.Items() ?? []).Select(i => Sale.From(i, canPay))];
        OpenSales = [.. (open?.Items() ?? []).Select(i => Sale.From(i, canPay))];
        Debtors = [.. (debtors?.List("rows") ?? []).Select(Debtor.From)];
        var totals = debtors?.Obj("summary");
        // The total comes from the server summary when present and otherwise from summing the
        // rows. The overdue part is added only when it is above zero.
        DebtorNote = Debtors.Count == 0 ? ""
            : $"{Debtors.Count} müşteri · toplam {Lira(totals?.Dec("totalBalance") ?? Debtors.Sum(d => d.Balance))}"
              + (totals?.Dec("overdue") is { } o30 && o30 > 0 ? $" · 30 günü aşan {Lira(o30)}" : "");
        var periods = new List<Period>();
        // Only periods whose summary request returned data become selectable.
        foreach (var (key, label, element) in new (string, string, JsonElement?)[] { ("today", "Bugün", today), ("week", "Bu hafta", week), ("month", "Bu ay", month) })
        {
            if (element is { } e)
                periods.Add(new Period(key, label, e.Dec("revenue"), e.Dec("collected"), e.Dec("due")));
        }
        // Without any report summaries, today's invoices still give a "today" period, built from
        // the Sales totals.
        if (periods.Count == 0 && day is not null)
            periods.Add(new Period("today", "Bugün", Sales.Sum(s => s.Total), Sales.Sum(s => s.Paid), Sales.Sum(s => s.Balance)));
        Periods = periods;
        // Restores the period chosen in an earlier instance, falls back to the first, and is null
        // when no period exists.
        _period = periods.FirstOrDefault(p => p.Key == _periodKey) ?? periods.FirstOrDefault();

        IncomeDenied = week is null;
        var series = (week?.List("buckets") ?? []).Select(s => (Label: s.Str("label"), Value: s.Dec("amount"))).ToList();
        var max = series.Count > 0 ? series.Max(s => s.Value) : 0;
        // Bars are built only when some bucket is positive. Heights scale to 104 with a floor of
        // 3: for buckets 2000 and 500, max is 2000, so the heights are 104 and 26 and the labels
        // are in thousands. The last bucket is flagged.
        if (max > 0)
            Income = [.. series.Select((s, i) => new IncomeBar(
                s.Label, (s.Value / 1000).ToString("0.#", Fmt.Tr),
                Math.Max(3, (double)(s.Value / max) * 104), i == series.Count - 1))];
        IncomeNote = week is { } wk ? "Son 7 gün · " + Lira(wk.Dec("revenue")) : "";
        // Treats the last bucket as today.
        IncomeFoot = series.Count > 0 ? "Bin ₺ · bugün " + Lira(series[^1].Value) : "";

        // Blank names are dropped. When meta is missing or yields nothing, the fixed default list
        // is used.
        var methods = new List<string>((meta?.List("paymentMethods") ?? []).Select(m => m.GetString() ?? "").Where(m => m.Length > 0));
        Methods = methods.Count > 0 ? methods : new[] { "Nakit", "Kart", "Havale", "Açık hesap" };

        // Reseeds the draft when none exists or the user changed, using every "Kritik" product at
        // its suggested quantity.
        if (_draft is null || _draftUser != Api.User?.Id)
            _draft = All.Where(p => p.Level == "Kritik").ToDictionary(p => p.Id, p => p.Suggested);
        _draftUser = Api.User?.Id;
        // Restores drafted items by walking All, so Order keeps All's order. Changed is not called
        // here, so loading does not rewrite the draft.
        foreach (var product in All)
            if (_draft.TryGetValue(product.Id, out var qty))
            {
                product.OrderQty = qty;
                product.InOrder = true;
                Order.Add(product);
            }
    }

    public bool CanStock { get; }
    public bool CanSell { get; }
    public IReadOnlyList<string> Methods { get; }
    public IReadOnlyList<Product> All { get; }
    public decimal StockValue { get; }
    public int NeedsOrderCount { get; }

    /// <summary>
    /// Any value other than the three fixed labels is compared as a category name.
    /// </summary>
    public static bool Matches(Product p, string filter) => filter switch
    {
        "Tümü" => true,
        "Sipariş gereken" => p.NeedsOrder,
        "SKT yaklaşan" => p.Expiring,
        _ => p.Category == filter,
    };

    public IReadOnlyList<StockFilter> Filters
    {
        get
        {
            string[] ozel = ["Aşı", "İlaç", "Sarf", "Mama"];
            // The four listed categories come first, in fixed order and only if some product has
            // them. The rest follow, sorted case-sensitively with Fmt.Tr's comparer. The list is
            // rebuilt, with counts, on every get.
            var seri = ozel.Where(c => All.Any(p => p.Category == c))
                .Concat(All.Select(p => p.Category).Where(c => !ozel.Contains(c)).Distinct()
                    .OrderBy(c => c, StringComparer.Create(Fmt.Tr, false)));
            return [.. new[] { "Tümü", "Sipariş gereken", "SKT yaklaşan" }.Concat(seri)
                .Select(f => new StockFilter(f, All.Count(p => Matches(p, f))))];
        }
    }

    public string Subtitle => $"{Api.User?.Branch ?? "Klinik"} · {All.Count} ürün · stok değeri {Lira(StockValue)} (satış fiyatıyla)";

    public IReadOnlyList<Period> Periods { get; }
    public bool ShowPeriods => Periods.Count > 1;

    /// <summary>
    /// Static, so the selected period survives a reload.
    /// </summary>
    private static string _periodKey = "today";
    private Period? _period;
    public Period? SelectedPeriod
    {
        get => _period;
        set
        {
            // Null is ignored, and Set returning false for an unchanged value skips the Stats
            // notification.
            if (value is null || !Set(ref _period, value)) return;
            _periodKey = value.Key; Raise(nameof(Stats));
        }
    }
    /// <summary>
    /// Shows "—" in the money tiles when no period exists. The order-count tile does not depend on
    /// the period.
    /// </summary>
    public IReadOnlyList<Total> Stats => new[]
    {
        new Total("Ciro · " + (_period?.Label ?? "Bugün").ToLower(Fmt.Tr), _period is null ? "—" : Lira(_period.Revenue), "\uE8C7", Tone.Teal),
        new Total("Tahsil edilen", _period is null ? "—" : Lira(_period.Collected), "\uE930", Tone.Emerald),
        new Total("Bekleyen tahsilat", _period is null ? "—" : Lira(_period.Pending), "\uE823", Tone.Indigo),
        new Total("Sipariş gereken ürün", NeedsOrderCount.ToString(), "\uE7B8", Tone.Amber),
    };

    public IReadOnlyList<IncomeBar> Income { get; } = [];
    public bool IncomeDenied { get; }
    public bool HasIncome => Income.Count > 0;
    /// <summary>
    /// Kept apart from IncomeDenied so "no data" and "not allowed" can be shown differently.
    /// </summary>
    public bool IncomeEmpty => !IncomeDenied && Income.Count == 0;
    public string IncomeNote { get; }
    public string IncomeFoot { get; }

    public bool FinanceDenied { get; }
    public bool FinanceAllowed => !FinanceDenied;
    public IReadOnlyList<Sale> Sales { get; }
    public bool SalesEmpty => FinanceAllowed && Sales.Count == 0;
    public string PendingText => $"{Sales.Count(s => s.Open)} bekliyor";

    public IReadOnlyList<Debtor> Debtors { get; }
    public bool DebtorsEmpty => FinanceAllowed && Debtors.Count == 0;
    public string DebtorNote { get; }
    public int DebtorCount => Debtors.Count;

    public IReadOnlyList<Sale> OpenSales { get; }
    private bool _openAll;
    public IReadOnlyList<Sale> OpenShown => _openAll ? OpenSales : OpenSales.Take(OpenPreview).ToArray();
    public bool OpenEmpty => FinanceAllowed && OpenSales.Count == 0;
    public bool OpenMore => OpenSales.Count > OpenPreview;
    public string OpenMoreText => _openAll ? "Daha az göster" : $"Tümünü göster ({OpenSales.Count})";
    public string OpenTotal => Lira(OpenSales.Sum(s => s.Balance));
    public int OpenCount => OpenSales.Count;
    /// <summary>
    /// Only the two properties that depend on _openAll are raised.
    /// </summary>
    public void ToggleOpen() { _openAll = !_openAll; Raise(nameof(OpenShown)); Raise(nameof(OpenMoreText)); }

    public ObservableCollection<Product> Order { get; } = new();
    public int OrderCount => Order.Count;
    public bool OrderEmpty => Order.Count == 0;
    public bool OrderAny => Order.Count > 0;
    /// <summary>
    /// Valued at cost, while Subtitle values stock at sale price.
    /// </summary>
    public string OrderTotal => Lira(Order.Sum(p => p.OrderQty * p.Cost));

    private string _savedNote = "";
    public string SavedNote
    {
        get => _savedNote;
        // Saved is derived from the note, so it is raised together with it.
        private set { if (Set(ref _savedNote, value)) Raise(nameof(Saved)); }
    }

    public bool Saved => _savedNote.Length > 0;

    /// <summary>
    /// Does nothing for an item already ordered, otherwise it resets the quantity to Suggested. The
    /// insert index counts the ordered items that come earlier in All: with All A,B,C and Order
    /// A,C, adding B inserts at 1.
    /// </summary>
    private void Add(Product product)
    {
        if (product.InOrder) return;
        product.OrderQty = product.Suggested;
        product.InOrder = true;
        var all = All.ToList();
        Order.Insert(Order.Count(p => all.IndexOf(p) < all.IndexOf(product)), product);
    }
    /// <summary>
    /// Rewrites the static draft so a later LoadAsync restores this order. It also clears the saved
    /// note, because any saved file no longer matches.
    /// </summary>
    private void Changed()
    {
        _draft = Order.ToDictionary(p => p.Id, p => p.OrderQty);
        SavedNote = "";
        Raise(nameof(OrderCount)); Raise(nameof(OrderEmpty)); Raise(nameof(OrderAny)); Raise(nameof(OrderTotal));
    }
    public void Toggle(Product product)
    {
        // Remove already calls Changed, so only the add path calls it here.
        if (product.InOrder) Remove(product); else { Add(product); Changed(); }
    }
    public void Remove(Product product)
    {
        product.InOrder = false; Order.Remove(product); Changed();
    }
    public void Step(Product product, int delta)
    {
        // A quantity that would fall below 1 removes the item, for example 1 with delta -1.
        if (product.OrderQty + delta < 1) { Remove(product); return; }
        product.OrderQty += delta; Changed();
    }
    public void AddAllNeeded()
    {
        // Add skips items already ordered, so their edited quantities stay. Changed runs once for
        // the whole batch.
        foreach (var product in All.Where(p => p.NeedsOrder)) Add(product);
        Changed();
    }
    public void MarkSaved(string fileName) =>
        SavedNote = $"Taslak “{fileName}” dosyasına kaydedildi. Tedarikçiye gönderim yapılmadı; dosyayı siz iletirsiniz.";

    private static string Csv(IEnumerable<string> head, IEnumerable<IEnumerable<string>> rows)
    {
        // Every cell is quoted with inner quotes doubled. Cells are separated by semicolons, rows
        // end with CRLF, and the header comes first.
        static string Cell(string value) => "\"" + value.Replace("\"", "\"\"") + "\"";
        var sb = new System.Text.StringBuilder();
        foreach (var row in new[] { head }.Concat(rows))
            sb.Append(string.Join(';', row.Select(Cell))).Append("\r\n");
        return sb.ToString();
    }

    /// <summary>
    /// Like Amount but without group separators.
    /// </summary>
    private static string Plain(decimal value) => value.ToString("0.##", Fmt.Tr);

    /// <summary>Sipariş taslağı dosyası. Hiçbir şey gönderilmez.</summary>
    public string OrderCsv() => Csv(
        ["Ürün", "Kategori", "Miktar", "Birim", "Birim alış (₺)", "Tutar (₺)"],
        Order.Select(p => new[] { p.Name, p.Category, Plain(p.OrderQty), p.Unit, Plain(p.Cost), Plain(p.OrderQty * p.Cost) }));

    /// <summary>Stok çıkarımı. Tam liste — ekranda süzülen değil.</summary>
    public string StockCsv() => Csv(
        ["Ürün", "Kategori", "Miktar", "Birim", "Asgari", "Durum", "En yakın SKT", "Satış fiyatı (₺)"],
        All.Select(p => new[] { p.Name, p.Category, Plain(p.Qty), p.Unit, Plain(p.Min), p.Level, p.ExpiresOn is { } skt ? Fmt.Iso(skt) : "", Plain(p.Price) }));
}
