/*
 * Code-behind for a stock screen. It filters and searches the product list held in StockData and
 * edits an order draft that is written to a CSV file. It also records stock movements, defines
 * products, runs quick sales, records payments on sales and handles debtor reminders and
 * statements. Barcode scans are resolved by the server and then lead into the stock-in, sale or
 * new-product forms. Each form goes through FormDialog.Show with an async callback that posts
 * through Api; values the callback captures are read only after the dialog returns true, and then
 * the injected reload action runs and a Shell notification is shown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace WELVOLIA.Desktop.Views;

/// <summary>
/// Ürünler, sipariş taslağı, açık hesap ve borçlular. Tedarikçiye gönderim
/// yapılmaz; sipariş taslağı dosyaya kaydedilir.
/// </summary>
public partial class StockView : UserControl
{
    /// <summary>
    /// Placeholder in the second and third sale slots; it is never a key in the choices map, so a
    /// slot left on it is skipped.
    /// </summary>
    private const string None = "—";
    /// <summary>
    /// Payment method that means "nothing collected now": Sale forces the paid amount to zero for
    /// it and OnPay removes it from the method list.
    /// </summary>
    private const string OpenAccount = "Açık hesap";
    /// <summary>
    /// Shared screen state, also used as the DataContext for bindings.
    /// </summary>
    private readonly StockData _data;
    /// <summary>
    /// Called after every successful server write so the screen picks up new server data; what it
    /// reloads is up to the caller.
    /// </summary>
    private readonly Action _reload;

    // Stok girişlerinin defteri artıran hareketleri; geri kalanı düşürür.
    private static readonly string[] Incoming = ["Giriş", "İade"];
    /// <summary>
    /// Listed after Incoming in the movement-type choice; only membership in Incoming is tested, so
    /// any other type counts as outgoing.
    /// </summary>
    private static readonly string[] Outgoing = ["Çıkış", "Kullanım", "Sayım düzeltme"];

    // Barkod okutulduğunda yapılacak iş; son seçim hatırlanır.
    private static readonly string[] ScanActions = ["Ürünü göster", "Stok girişi", "Hızlı satış"];
    /// <summary>
    /// Static, so the last chosen scan action outlives this view instance; it is updated only after
    /// a scan dialog succeeds.
    /// </summary>
    private static string _lastScanAction = ScanActions[0];

    public StockView(StockData data, Action reload)
    {
        _data = data;
        _reload = reload;
        InitializeComponent();
        // The cash button appears only with the finance.view permission.
        CashButton.Visibility = Shell.Can("finance.view") ? Visibility.Visible : Visibility.Collapsed;

        DataContext = data;
        // Selecting the first filter raises OnFilterChanged, which runs the first Refresh.
        FilterList.SelectedIndex = 0;
        // Loaded can be raised more than once, so the handler re-selects the first filter only
        // while no filter is selected.
        Loaded += delegate
        {
            if (FilterList.SelectedIndex < 0) FilterList.SelectedIndex = 0;
            Motion.RiseAll(Header, TotalsRow, Board);
        };
    }

    // ======================================================================
    // Liste
    // ======================================================================

    private void Refresh()
    {
        // With no filter item selected, the "Tümü" label is used. The query is trimmed and
        // lowercased with the Fmt.Tr culture, and Contains is an ordinal, case-sensitive match
        // against SearchText.
        var filter = (FilterList.SelectedItem as StockFilter)?.Label ?? "Tümü";
        var query = SearchBox.Text.Trim().ToLower(Fmt.Tr);
        var rows = _data.All.Where(p => StockData.Matches(p, filter)
                                        && (query.Length == 0 || p.SearchText.Contains(query))).ToList();

        List.ItemsSource = rows;
        // Separates "no products at all" from "filter and search hide everything"; with 12
        // products and 0 matches, the hint asks to change the search and the count reads 12 to 0.
        var empty = _data.All.Count == 0;
        EmptyTitle.Text = empty ? "Kayıtlı ürün yok" : "Eşleşen ürün yok";
        EmptyHint.Text = empty ? "Stok takibi için önce ürün tanımlayın." : "Aramayı veya filtreyi değiştirin.";
        EmptyState.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        CountText.Text = $"{_data.All.Count} üründen {rows.Count} tanesi gösteriliyor";
    }

    private void OnFilterChanged(object sender, SelectionChangedEventArgs e) => Refresh();

    private void OnSearchChanged(object sender, TextChangedEventArgs e)
    {
        SearchHint.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // TextChanged can fire while the control is still being built, so Refresh waits until the
        // control is initialized and a filter is selected.
        if (IsInitialized && FilterList.SelectedItem is not null) Refresh();
    }

    // Satırdaki düğmeler için: hangi ürüne tıklandığı.
    private static Product? Of(object sender) => (sender as FrameworkElement)?.DataContext as Product;

    /// <summary>Seçim metni → ürün; aynı metni veren ürünler sıra numarasıyla ayrılır, hepsi seçilebilir kalır.</summary>
    private static Dictionary<string, Product> Choices(IEnumerable<Product> products, Func<Product, string> text)
    {
        // For each product it tries the plain text, then "text (2)", "text (3)" and so on until
        // TryAdd accepts a key. Two products both shown as "Serum" become "Serum" and "Serum (2)"
        // in input order, so no product is lost to a duplicate key.
        var choices = new Dictionary<string, Product>();
        foreach (var p in products)
            for (var n = 1; !choices.TryAdd(n == 1 ? text(p) : $"{text(p)} ({n})", p); n++) { }
        return choices;
    }

    private void OnToggleOrder(object sender, RoutedEventArgs e)
    {
        // Row buttons carry their product through DataContext; a click whose context is not a
        // Product does nothing.
        if (Of(sender) is { } p) _data.Toggle(p);
    }

    private void OnRemoveLine(object sender, RoutedEventArgs e)
    {
        if (Of(sender) is { } p) _data.Remove(p);
    }

    private void OnMinus(object sender, RoutedEventArgs e)
    {
        if (Of(sender) is { } p) _data.Step(p, -1);
    }

    private void OnPlus(object sender, RoutedEventArgs e)
    {
        if (Of(sender) is { } p) _data.Step(p, +1);
    }

    // ======================================================================
    // Sipariş listesi
    // ======================================================================

    private void OnAddAll(object sender, RoutedEventArgs e)
    {
        // Comparing the order count before and after shows whether anything was added. The message
        // then tells an empty draft apart from a draft that already holds every needed product.
        var before = _data.OrderCount;
        _data.AddAllNeeded();
        if (_data.OrderCount == before)
            Shell.Notify(before == 0 ? "Sipariş gereken ürün yok." : "Sipariş gereken ürünlerin hepsi zaten taslakta.");
    }

    private void OnSend(object sender, RoutedEventArgs e)
    {
        // With an empty draft nothing happens. A cancelled or failed save returns null and leaves
        // the draft unmarked, and MarkSaved receives only the file name.
        if (_data.OrderCount == 0) return;
        // The suggested file name carries today's date in ISO form.
        var saved = SaveCsv($"welvolia-siparis-{Fmt.Iso(Fmt.Today)}.csv", "Sipariş taslağını kaydet", _data.OrderCsv());
        if (saved is null) return;
        _data.MarkSaved(Path.GetFileName(saved));
        Shell.Notify("Sipariş taslağı dosyaya kaydedildi. Tedarikçiye gönderim yapılmadı.");
    }

    private void OnExport(object sender, RoutedEventArgs e)
    {
        // The export is refused when there are no products; on cancel or a write error no success
        // message is shown.
        if (_data.All.Count == 0) { Shell.Notify("Dışa aktarılacak ürün yok."); return; }
        var saved = SaveCsv($"welvolia-stok-{Fmt.Iso(Fmt.Today)}.csv", "Stok listesini kaydet", _data.StockCsv());
        if (saved is not null) Shell.Notify($"Stok listesi “{Path.GetFileName(saved)}” dosyasına kaydedildi.");
    }

    /// <summary>
    /// Returns the full path that was written, or null when the user cancels or the write fails.
    /// </summary>
    private static string? SaveCsv(string fileName, string title, string content)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = title,
            FileName = fileName,
            DefaultExt = ".csv",
            Filter = "CSV dosyası (*.csv)|*.csv",
            AddExtension = true,
            OverwritePrompt = true
        };
        // ShowDialog returns bool?, so comparing with true treats both false and null as a cancel.
        if (dialog.ShowDialog(Application.Current.MainWindow) != true) return null;
        try
        {
            // UTF8Encoding(true) writes a byte-order mark, so readers that look for it detect
            // UTF-8 and Turkish characters.
            File.WriteAllText(dialog.FileName, content, new System.Text.UTF8Encoding(true));
            return dialog.FileName;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Shell.Notify("Dosya kaydedilemedi: " + ex.Message);
            return null;
        }
    }

    private void OnToggleOpen(object sender, RoutedEventArgs e) => _data.ToggleOpen();

    // ======================================================================
    // Stok hareketi · tek formda ürün, hareket türü, miktar, parti ve son kullanma tarihi
    // ======================================================================

    private void OnStockIn(object sender, RoutedEventArgs e) => StockIn();
    private void OnBarcode(object sender, RoutedEventArgs e) => Scan();

    // Stok sütunundaki hızlı giriş; satırın ürünü formda hazır gelir.
    private void OnRowStockIn(object sender, RoutedEventArgs e) => StockIn(preset: Of(sender));

    // Barkoddan gelen parti ve son kullanma tarihi formda önerilir.
    private void StockIn(Product? preset = null, string? lotNo = null, DateOnly? expiresOn = null)
    {
        // The form preselects _data.All[0] when there is no preset, so at least one product is
        // required.
        if (_data.All.Count == 0) { Shell.Notify("Önce bir ürün tanımlayın."); return; }

        // StockChoice is the dictionary key; two products with the same StockChoice get a running
        // number.
        var choices = Choices(_data.All, p => p.StockChoice);
        // These locals are set inside the callback and keep their defaults if the dialog is
        // cancelled; the code after Show reads them.
        Product? product = null;
        decimal quantity = 0;
        var incoming = true;

        // The product field maps its chosen text back through the choices dictionary. Lot and
        // expiry may come prefilled from a scan, and the expiry is turned into ISO text for the
        // date field.
        var ok = FormDialog.Show("Stok Girişi",
            "Hareket; parti ve son kullanma tarihiyle stok defterine yazılır.",
        [
            new FormField("product", "Ürün", FieldKind.Choice) { Options = [.. choices.Keys], Value = choices.First(c => c.Value == (preset ?? _data.All[0])).Key },
            new FormField("type", "Hareket türü", FieldKind.Choice)
            {
                Options = [.. Incoming, .. Outgoing],
                Value = Incoming[0], Half = true, Hint = "Giriş ve İade stoğu artırır; diğerleri düşer."
            },
            new FormField("quantity", "Miktar", FieldKind.Number) { Required = true, Half = true },
            new FormField("lotNo", "Parti no", FieldKind.Text) { Half = true, Value = lotNo, Hint = "Boşsa günün tarihiyle parti açılır." },
            new FormField("expiresOn", "Son kullanma tarihi", FieldKind.Date) { Half = true, Value = expiresOn is { } d ? Fmt.Iso(d) : null },
            new FormField("unitCost", "Birim alış fiyatı (₺)", FieldKind.Number) { Half = true },
            new FormField("reason", "Açıklama", FieldKind.Text) { Half = true }
        ],
            async values =>
            {
                // The field value is the dictionary key, so the lookup returns the exact product
                // even for numbered duplicates like "X (2)".
                product = choices[values["product"]];
                // An empty quantity becomes 0; the quantity is always sent unsigned, and the
                // movement type carries the direction.
                quantity = values.Number("quantity") ?? 0;
                var type = values["type"];
                // Only Incoming types send lot, expiry and unit cost; for outgoing types they are
                // sent as null.
                incoming = Incoming.Contains(type);
                // An empty reason defaults to "Stok girişi" for incoming types and to the type
                // name itself for outgoing ones.
                await Api.PostAsync("/inventory/stock-movements", new
                {
                    productId = product.Id,
                    quantity,
                    movementType = type,
                    lotNo = incoming ? values.Text("lotNo") : null,
                    expiresOn = incoming ? values.Date("expiresOn") is { } date ? Fmt.Iso(date) : null : null,
                    unitCost = incoming ? values.Number("unitCost") : null,
                    reason = values.Text("reason") ?? (incoming ? "Stok girişi" : type)
                });
            },
            "Hareketi Kaydet");

        // Reload and notify only when the dialog saved and the callback set a product.
        if (!ok || product is null) return;
        _reload();
        Shell.Notify(incoming
            ? $"{product.Name}: {StockData.Amount(quantity)} {product.Unit} stok girişi kaydedildi."
            : $"{product.Name}: {StockData.Amount(quantity)} {product.Unit} stoktan düşüldü.");
    }

    // ======================================================================
    // Ürün · tanım ayrı, miktar ayrı
    // ======================================================================

    private void OnNewProduct(object sender, RoutedEventArgs e) => NewProduct();
    private void OnAddFromCatalog(object sender, RoutedEventArgs e)
    {
        // AddToStock reports whether something was added; reload only in that case.
        if (CatalogPicker.AddToStock()) _reload();
    }

    // Barkod okutulup bir ürüne bağlanmadıysa okunan barkod yeni tanıma düşer.
    private void NewProduct(string? barcode = null)
    {
        // Set in the callback so the notification can name the new product.
        var name = "";
        var ok = FormDialog.Show("Yeni Ürün", "Ürün tanımlandıktan sonra miktar “Stok Girişi” ile eklenir.",
        [
            new FormField("name", "Ürün adı", FieldKind.Text) { Required = true },
            new FormField("category", "Kategori", FieldKind.Choice) { Options = ["İlaç", "Aşı", "Sarf", "Mama"], Half = true },
            new FormField("unit", "Birim", FieldKind.Text) { Value = "adet", Half = true, Hint = "adet, kutu, doz…" },
            new FormField("min", "Asgari stok", FieldKind.Number) { Half = true },
            new FormField("price", "Satış fiyatı (₺)", FieldKind.Number) { Half = true },
            new FormField("cost", "Alış fiyatı (₺)", FieldKind.Number) { Half = true },
            new FormField("barcode", "Barkod", FieldKind.Text) { Half = true, Value = barcode },
            new FormField("drugGroup", "İlaç grubu", FieldKind.Text) { Hint = "Alerji uyarısı için. Ör. “Penisilin”." }
        ],
            async values =>
            {
                name = values["name"];
                // Missing minimum, sale and cost values are sent as 0, and a product made here is
                // never a service.
                await Api.PostAsync("/inventory/products", new
                {
                    name,
                    category = values["category"],
                    unit = values["unit"],
                    barcode = values.Text("barcode"),
                    minQuantity = values.Number("min") ?? 0,
                    salePrice = values.Number("price") ?? 0,
                    costPrice = values.Number("cost") ?? 0,
                    isService = false,
                    drugGroup = values.Text("drugGroup")
                });
            },
            "Ürünü Kaydet");

        // A cancelled dialog changes nothing and skips the reload.
        if (!ok) return;
        _reload();
        Shell.Notify($"{name} tanımlandı. Miktar eklemek için stok girişi yapın.");
    }

    // ======================================================================
    // Hızlı satış · ürünler stoktan düşer, tahsilat aynı anda yazılır
    // ======================================================================

    private void OnCash(object sender, RoutedEventArgs e) => Shell.ShowCash();
    private void OnSale(object sender, RoutedEventArgs e) => Sale();

    private void Sale(Product? preset = null)
    {
        // Only products with positive stock can be sold. Repeated SaleChoice texts get a running
        // number.
        var choices = Choices(_data.All.Where(p => p.Qty > 0), p => p.SaleChoice);
        // With no product in stock, no form opens.
        if (choices.Count == 0) { Shell.Notify("Stokta satılabilir ürün yok."); return; }

        // Slot one must pick a product; slots two and three also get the None option so they can
        // stay empty.
        var items = choices.Keys.ToArray();
        string[] extra = [None, .. choices.Keys];

        var note = "";
        // With no preset, FirstOrDefault yields a default pair whose Key is null, so slot one
        // starts without a selection.
        var ok = FormDialog.Show("Hızlı Satış",
            "Ürünler stoktan düşer; tahsilat aynı anda yazılır. Fiyat, ürünün satış fiyatıdır.",
        [
            new FormField("customer", "Müşteri", FieldKind.Text) { Hint = "Boş bırakılırsa “Perakende müşteri” yazılır." },
            new FormField("p1", "Ürün", FieldKind.Choice) { Options = items, Half = true, Value = choices.FirstOrDefault(c => c.Value == preset).Key },
            new FormField("q1", "Miktar", FieldKind.Number) { Value = "1", Required = true, Half = true },
            new FormField("p2", "2. ürün", FieldKind.Choice) { Options = extra, Half = true },
            new FormField("q2", "2. ürün miktarı", FieldKind.Number) { Half = true },
            new FormField("p3", "3. ürün", FieldKind.Choice) { Options = extra, Half = true },
            new FormField("q3", "3. ürün miktarı", FieldKind.Number) { Half = true },
            new FormField("method", "Ödeme yöntemi", FieldKind.Choice) { Options = _data.Methods, Half = true },
            new FormField("paid", "Tahsil edilen (₺)", FieldKind.Number) { Half = true, Hint = "Boşsa tamamı tahsil edilir; kısmi tutar yazılabilir." }
        ],
            async values =>
            {
                // Stoktan düşülecekler; üç satırlık formdan seçilen aynı ürünler tek kalem olur.
                var lines = new Dictionary<Product, decimal>();
                // Reads the three product/quantity pairs in slot order and validates each selected
                // slot.
                foreach (var slot in new[] { 1, 2, 3 })
                {
                    // None or any text that is not a product key skips the slot, and its quantity
                    // is ignored.
                    if (!choices.TryGetValue(values[$"p{slot}"], out var product)) continue;
                    var qty = values.Number($"q{slot}");
                    // A selected product with a missing, zero or negative quantity stops the
                    // callback before anything is posted.
                    if (qty is null or <= 0)
                        throw new ApiException($"“{product.Name}” için sıfırdan büyük bir miktar yazın.", 400);
                    // The same product in two slots is merged: 2 in slot one and 1 in slot three
                    // post one line of 3.
                    lines[product] = (lines.GetValueOrDefault(product)) + qty.Value;
                }

                // Every slot left on None means there is nothing to sell.
                if (lines.Count == 0) throw new ApiException("En az bir ürün seçin.", 400);
                // Total is the sum of price times quantity: 3 at 45 plus 1 at 20 gives 155.
                var total = lines.Sum(l => l.Key.Price * l.Value);
                var method = values["method"];

                // "Açık hesap" tahsilat değildir; tahsil edilen tutar sıfır yazılır.
                var onAccount = method == OpenAccount;
                // A positive paid amount together with the open-account method is rejected instead
                // of being silently dropped.
                if (onAccount && values.Number("paid") is > 0)
                    throw new ApiException("“Açık hesap” seçiliyken tahsilat tutarı yazılmaz. Tutarı silin ya da başka bir ödeme yöntemi seçin.", 400);
                // Open account forces 0; otherwise an empty paid field means the full total is
                // collected.
                var paid = onAccount ? 0 : values.Number("paid") ?? total;
                if (paid < 0) throw new ApiException("Tahsilat tutarı eksi olamaz.", 400);

                // One invoice post carries both the stock lines and the amount paid.
                await Api.PostAsync("/finance/invoices", new
                {
                    customer = values.Text("customer"),
                    items = lines.Select(l => new { productId = l.Key.Id, quantity = l.Value }).ToArray(),
                    paidAmount = paid,
                    paymentMethod = method
                });
                // With a total of 155, paying 155 or more gives the full-payment note and paying 0
                // gives the all-on-account note. Paying 100 reports 100 collected and 55 on
                // account.
                note = paid >= total
                    ? $"Satış ve {StockData.Lira(total)} tahsilat kaydedildi."
                    : paid == 0
                        ? $"{StockData.Lira(total)} tutarındaki satış açık hesaba kaydedildi."
                        : $"Satış kaydedildi: {StockData.Lira(paid)} tahsil edildi, {StockData.Lira(total - paid)} açık hesapta.";
            },
            "Satışı Kaydet");

        if (!ok) return;
        _reload();
        Shell.Notify(note);
    }

    // ======================================================================
    // Açık hesap · tahsilat
    // ======================================================================

    private async void OnReceipt(object sender, RoutedEventArgs e)
    {
        // Only a Sale row opens a receipt; API errors become a notification, and other exceptions
        // are not caught in this async void handler.
        if ((sender as FrameworkElement)?.DataContext is not Sale s) return;
        try
        {
            var (document, title) = await PrintDocs.ReceiptAsync(s.Id);
            PrintPreview.Show(document, title);
        }
        catch (ApiException ex) { Shell.Notify(ex.Message); }
    }

    // ======================================================================
    // Borçlular · hatırlatma + hesap dökümü
    // ======================================================================

    // Yalnız hatırlatılabilecek borçlu için, onay alındıktan sonra gönderilir.
    private async void OnDebtorRemind(object sender, RoutedEventArgs e)
    {
        // The handler stops for a debtor without an owner or one that cannot be reminded.
        if ((sender as FrameworkElement)?.DataContext is not Debtor d
            || !d.HasOwner || !d.CanRemind) return;
        // No is the default button, and only an explicit Yes sends the reminder.
        if (MessageBox.Show(Window.GetWindow(this),
                $"{d.Name} adlı müşteriye {d.BalanceText} borç hatırlatması SMS ile gönderilsin mi?\n\nİleti, İletiler ekranındaki “Borç hatırlatma” şablonuyla hazırlanır; aynı müşteriye günde bir kez gönderilir.",
                "Borç hatırlatması", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        try
        {
            // The post has an empty body; the response "detail" text is shown, with a fixed
            // fallback, after the reload.
            var result = await Api.PostAsync($"/finance/debtors/{d.OwnerId}/remind", new { });
            _reload();
            Shell.Notify(JsonExtensions.Str(result, "detail", "Hatırlatma hazırlandı."));
        }
        catch (ApiException ex)
        {
            Shell.Notify(ex.Message);
        }
    }

    private async void OnDebtorStatement(object sender, RoutedEventArgs e)
    {
        // A statement needs an owner, since it is fetched by OwnerId.
        if ((sender as FrameworkElement)?.DataContext is not Debtor d || !d.HasOwner) return;
        try
        {
            var (document, title) = await PrintDocs.StatementAsync(d.OwnerId);
            PrintPreview.Show(document, title);
        }
        catch (ApiException ex) { Shell.Notify(ex.Message); }
    }

    // ======================================================================
    // Tahsilat · kaydedildikten sonra değiştirilemez
    // ======================================================================

    private void OnPay(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not Sale sale) return;
        // Open account is removed because it collects nothing; if no method remains, a fixed list
        // of three methods is offered instead.
        var methods = _data.Methods.Where(m => m != OpenAccount).ToArray();
        decimal amount = 0;

        // The amount starts at the remaining balance, formatted "0.##" with the Turkish culture,
        // so 55.5 shows as "55,5".
        var ok = FormDialog.Show("Tahsilat", $"{sale.Who} · {sale.Number} · kalan {sale.BalanceText}",
        [
            new FormField("amount", "Tutar (₺)", FieldKind.Number) { Value = sale.Balance.ToString("0.##", Fmt.Tr), Required = true, Half = true },
            new FormField("method", "Yöntem", FieldKind.Choice) { Options = methods.Length > 0 ? methods : ["Nakit", "Kart", "Havale"], Half = true },
            new FormField("note", "Not", FieldKind.Text),
            new FormField("info", "Tahsilat defter kaydıdır; kaydedildikten sonra değiştirilemez.", FieldKind.Note)
        ],
            async values =>
            {
                // An empty amount becomes 0; no upper or lower limit is checked here before
                // posting.
                amount = values.Number("amount") ?? 0;
                await Api.PostAsync("/finance/payments", new
                {
                    invoiceId = sale.Id,
                    amount,
                    method = values["method"],
                    notes = values.Text("note")
                });
            },
            "Tahsilatı Kaydet");

        if (!ok) return;
        _reload();
        // The message compares with the balance captured before the reload: balance 55 and payment
        // 20 reports 35 remaining; paying 55 or more reports the account closed.
        Shell.Notify(amount >= sale.Balance
            ? $"{sale.Who}: {StockData.Lira(amount)} tahsil edildi, hesap kapandı."
            : $"{sale.Who}: {StockData.Lira(amount)} tahsil edildi, kalan {StockData.Lira(sale.Balance - amount)}.");
    }

    // ======================================================================
    // Barkod · okutunca ne yapılacağı sorulur
    // ======================================================================

    /// <summary>
    /// Okutulan kodu sunucuda çözer. Kayıtlı ürün bulunursa seçilen işe göre ürün
    /// gösterilir, stok girişi ya da hızlı satış açılır; bulunmazsa barkod
    /// kayıtlı bir ürüne bağlanır ya da yeni ürün tanımlanır.
    /// </summary>
    private void Scan()
    {
        var canStock = Shell.Can("stock.write");
        var canSell = Shell.Can("finance.write");
        // Showing the product is always offered; stock entry needs stock.write and quick sale
        // needs finance.write.
        var actions = ScanActions.Where(a => a == ScanActions[0]
                                             || (a == ScanActions[1] && canStock)
                                             || (a == ScanActions[2] && canSell)).ToArray();
        // Filled by the callback; it stays default if the dialog is cancelled, but then the method
        // returns first.
        JsonElement result = default;
        // The remembered action is reused only if the current user may still choose it; otherwise
        // the first action is preselected.
        var action = actions.Contains(_lastScanAction) ? _lastScanAction : actions[0];

        var ok = FormDialog.Show("Barkod Oku",
            "Okuyucuyla ürünü okutun ya da kodu yazıp Enter'a basın. Düz barkod ve ilaç karekodu okunur.",
        [
            new FormField("code", "Barkod", FieldKind.Text) { Required = true, Hint = "İmleç bu alandayken okutun; okuyucu kodu yazıp Enter gönderir." },
            new FormField("action", "Okutunca", FieldKind.Choice) { Options = actions, Value = action }
        ],
            async values =>
            {
                action = values["action"];
                result = await Api.PostAsync("/inventory/scan", new { raw = values["code"] });
            },
            "Bul");
        if (!ok) return;
        // Remembered only after a successful scan, so a cancelled dialog keeps the previous
        // choice.
        _lastScanAction = action;

        // Code, expiry and lot are read whether or not a product was found, and they feed the
        // stock-in form or the unbound-barcode text.
        var scanned = JsonExtensions.Str(result, "code", "");
        var expires = JsonExtensions.Date(result, "expiresOn");
        var lotNo = JsonExtensions.StrOrNull(result, "lotNo");

        // A product counts as found only when the server says so and also returns a product
        // object.
        if (JsonExtensions.Bool(result, "found") && JsonExtensions.Obj(result, "product") is { } found)
        {
            var id = JsonExtensions.Str(found, "id", "");
            // The server's product is matched by id against the loaded list; if it is not there,
            // the list is out of date, so the user is asked to refresh.
            var product = _data.All.FirstOrDefault(p => p.Id == id);
            if (product is null)
            {
                Shell.Notify($"{JsonExtensions.Str(found, "name", "")} bulundu ama listede yok; ekranı yenileyin.");
                return;
            }

            var warning = JsonExtensions.StrOrNull(found, "warning");
            // The warning gets a " · " prefix so it can be appended to the "show" message;
            // caution[3..] strips those three characters when the warning is shown on its own.
            var caution = string.IsNullOrEmpty(warning) ? "" : " · " + warning;
            // Stock entry opens with this product, the scanned lot and the scanned expiry already
            // filled in.
            if (action == ScanActions[1])
            {
                if (caution.Length > 0) Shell.Notify(caution[3..]);
                StockIn(product, lotNo, expires);
                return;
            }

            if (action == ScanActions[2])
            {
                // Sale lists only products with stock above zero, so an out-of-stock product is
                // refused here rather than left unselected in the form.
                if (product.Qty <= 0) { Shell.Notify($"{product.Name} stokta yok; satılamaz."); return; }
                if (caution.Length > 0) Shell.Notify(caution[3..]);
                Sale(product);
                return;
            }

            // Setting the search text raises OnSearchChanged, which narrows the list to this
            // product by barcode or, lacking one, by name.
            SearchBox.Text = product.Barcode ?? product.Name;
            Shell.Notify($"{product.Name}: stok {product.QtyText} · {product.PriceText}" + caution);
            return;
        }

        // Hiç kayıtlı değil: yetkisiz kullanıcı tanımlayamaz.
        if (!canStock)
        {
            // Without stock.write the unknown code is only reported; it cannot be bound or used to
            // create a product.
            Shell.Notify($"“{scanned}” barkodu kayıtlı değil. Barkodu bir ürüne bağlamak için stok yetkisi gerekir.");
            return;
        }

        // Barkodsuz ürünler üstte; barkodlu olanlara işaret konur.
        var choices = Choices(_data.All
            .OrderBy(p => p.Barcode is not null)
            .ThenBy(p => p.Name, StringComparer.Create(Fmt.Tr, false)),
            p => p.Name + (p.Barcode is null ? "" : " · barkodu var (değişir)"));
        // Set by the callback: bound names the product that got the barcode, and create asks for a
        // new product instead.
        var bound = "";
        var create = false;
        // For a data-matrix result the message adds lot and expiry when the scan supplied them.
        var flags = JsonExtensions.Bool(result, "dataMatrix")
            ? " (ilaç karekodu" + (lotNo is null ? "" : ", parti " + lotNo) + (expires is null ? "" : ", SKT " + Fmt.Day(expires)) + ")"
            : "";

        var ok2 = FormDialog.Show("Barkod Kayıtlı Değil",
            $"“{scanned}”{flags} hiçbir ürüne bağlı değil. Kayıtlı bir ürüne bağlayın ya da yeni ürün tanımlayın.",
            [
                new FormField("product", "Ürün", FieldKind.Choice)
                {
                    // The "new product" entry is not a key in choices, so picking it fails the
                    // lookup in the callback and sets create.
                    Options = ["— Yeni ürün tanımla —", .. choices.Keys],
                    Value = "— Yeni ürün tanımla —",
                    Required = true,
                    Hint = "Barkodu olmayan ürünler üstte listelenir."
                }
            ],
            async values =>
            {
                if (!choices.TryGetValue(values["product"], out var target)) { create = true; return; }
                // Products already holding a barcode are marked as changing, since this PUT gives
                // them the scanned code.
                await Api.PutAsync($"/inventory/products/{target.Id}/barcode", new { raw = scanned });
                bound = target.Name;
            },
            "Devam");
        if (!ok2) return;
        // NewProduct reloads on its own after saving, so this branch returns before the reload
        // below.
        if (create) { NewProduct(barcode: scanned); return; }
        _reload();
        Shell.Notify($"Barkod “{bound}” ürününe bağlandı.");
    }
}
