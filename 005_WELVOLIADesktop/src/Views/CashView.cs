/*
 * Shows the cash registers' balances and today's movement, and lets permitted users post manual
 * entries, transfers, end-of-day counts and register definitions. Everything on screen comes from
 * one JsonElement, _data, which LoadAsync fetches. The register list, the name-to-id lookup, the
 * register kinds and the payment methods are all read from it, so every dialog depends on a
 * successful load. Each write follows the same order: a FormDialog whose submit callback calls the
 * API, an early return when Show gives false, then usually a notice and a LoadAsync.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using static WELVOLIA.Desktop.Views.Screen;

using Action = System.Action;

namespace WELVOLIA.Desktop.Views;

/// <summary>
/// Kasa: kasaların bakiyesi ve bugünkü hareketi, elle giriş/çıkış, kasalar arası devir, gün sonu
/// sayımı ve kasa tanımları. Routes: GET /cash, GET /cash/entries, POST /cash/entries,
/// POST /cash/transfers, POST /cash/closings, POST /cash/registers, PATCH and DELETE
/// /cash/registers/{id}.
/// </summary>
public sealed class CashView : UserControl
{
    /// <summary>
    /// Subtitle that holds the register summary after a load, or the API error message when the
    /// load fails.
    /// </summary>
    readonly TextBlock _sub = new() { Text = "Kasalar okunuyor…" };
    readonly UniformGrid _stats = new() { Rows = 1, Margin = new Thickness(-6, 14, -6, 0) };
    readonly StackPanel _registers = new(), _entries = new(), _closings = new();
    readonly TextBlock _entriesTitle = new() { Style = Res<Style>("Muted"), FontSize = 13 };
    /// <summary>
    /// Permissions are read once, at construction. They decide which buttons and row links exist,
    /// so a permission change appears only in a newly built view.
    /// </summary>
    readonly bool _canWrite = Shell.Can("finance.write"), _canManage = Shell.Can("settings.manage");
    /// <summary>
    /// Last /cash response. Only a successful LoadAsync replaces it, so after a failed load the
    /// dialogs still work from the older data.
    /// </summary>
    JsonElement _data;

    public CashView(Action back)
    {
        var actions = new List<Button> { Action("Stok & Finans", "\uE72B", "Stok ve finans ekranına dön", false, back) };
        // Passing null to RegisterAsync is the create path; the edit links pass the register
        // element instead.
        if (_canManage) actions.Add(Action("Yeni Kasa", "\uE710", "Yeni kasa tanımla", false, () => Try(() => RegisterAsync(null))));
        if (_canWrite)
        {
            actions.Add(Action("Devir", "\uE8AB", "Kasalar arası devir", false, () => Try(TransferAsync)));
            actions.Add(Action("Giriş / Çıkış", "\uE8C7", "Kasaya elle giriş ya da çıkış", true, () => Try(EntryAsync)));
        }
        var entries = new StackPanel();
        entries.Children.Add(_entriesTitle);
        entries.Children.Add(_entries);
        Content = Page("Kasa", _sub, actions, _stats, Card("Kasalar", _registers), Card("Hareketler", entries), Card("Gün Sonu Kayıtları", _closings));
        // Every Loaded event runs a full reload, so the view refreshes each time it is shown
        // again.
        Loaded += (_, _) => Try(LoadAsync);
    }

    IEnumerable<JsonElement> Registers => _data.List("registers");
    /// <summary>
    /// Recomputed from _data on every access, in server order, and used as the register choices in
    /// the dialogs.
    /// </summary>
    string[] Names => Registers.Select(r => r.Str("name")).ToArray();
    /// <summary>
    /// Maps a chosen display name back to an id. When two registers share a name, the first one in
    /// the list wins.
    /// </summary>
    string IdOf(string name) => Registers.FirstOrDefault(r => r.Str("name") == name).Str("id");

    async Task LoadAsync()
    {
        // Only ApiException is handled here: its message goes to the subtitle and the old content
        // stays on screen. Other exceptions go back to the caller.
        try { _data = await Api.GetAsync("/cash"); }
        catch (ApiException ex) { _sub.Text = ex.Message; return; }
        var t = _data.Obj("totals") ?? default;
        _sub.Text = $"{Registers.Count()} kasa · nakit kasalarda {Fmt.Lira(t.Dec("cashBalance"))}";
        Tiles(_stats, ("Toplam bakiye", Fmt.Lira(t.Dec("balance")), Tone.Teal), ("Nakit", Fmt.Lira(t.Dec("cashBalance")), Tone.Emerald),
            ("Bugün giren", Fmt.Lira(t.Dec("todayIn")), Tone.Indigo), ("Bugün çıkan", Fmt.Lira(t.Dec("todayOut")), Tone.Coral));

        // Rows are rebuilt from scratch on each load. Each link lambda captures its own register
        // element r.
        _registers.Children.Clear();
        foreach (var r in Registers)
        {
            var right = new List<UIElement>();
            if (_canManage)
            {
                right.Add(Link("Kaldır", r.Str("name") + " kasasını kaldır", () => Try(() => RemoveAsync(r))));
                right.Add(Link("Düzenle", r.Str("name") + " kasasını düzenle", () => Try(() => RegisterAsync(r))));
            }
            if (_canWrite) right.Add(Link("Gün Sonu", r.Str("name") + " gün sonu sayımı", () => Try(() => CloseAsync(r))));
            right.Add(Link("Hareketler", r.Str("name") + " hareketleri", () => Try(() => EntriesAsync(r))));
            right.Add(Figure(Fmt.Lira(r.Dec("balance"))));
            if (r.Bool("todayClosed")) right.Add(Pill("Gün kapandı", Tone.Emerald));
            // Adds the day and user of the last count when the register has a lastClosing object,
            // and adds nothing otherwise.
            var last = r.Obj("lastClosing") is { } c ? $" · son sayım {Fmt.Day(c.Date("day"))} ({c.Str("user")})" : "";
            _registers.Children.Add(Row(r.Str("name"), $"{r.Str("kind")} · {string.Join(", ", r.List("methods").Select(m => m.GetString()))} · bugün "
                + $"+{Fmt.Lira(r.Dec("todayIn"))} / −{Fmt.Lira(r.Dec("todayOut"))} · {r.Int("todayCount")} hareket{last}", right.ToArray()));
        }

        // Resets the movement list to the all-register view, replacing any single-register view
        // opened through EntriesAsync.
        _entriesTitle.Text = "Son 40 hareket, tüm kasalar";
        ShowEntries(_data.List("recent"), false);

        _closings.Children.Clear();
        var closings = _data.List("closings").ToList();
        if (closings.Count == 0) _closings.Children.Add(Note("Henüz gün sonu sayımı yapılmadı."));
        foreach (var c in closings)
        {
            // The sign of the difference picks the pill. 0 gives "Tuttu" in emerald. 12.5 gives
            // "Fazla " plus 12.5 lira, and -7 gives "Eksik " plus 7 lira, both in coral.
            var diff = c.Dec("difference");
            _closings.Children.Add(Row($"{c.Str("registerName")} · {Fmt.Day(c.Date("day"))}",
                $"beklenen {Fmt.Lira(c.Dec("expected"))} · sayılan {Fmt.Lira(c.Dec("counted"))} · {c.Str("user")}" + (c.StrOrNull("note") is { } n ? " · " + n : ""),
                Pill(diff == 0 ? "Tuttu" : (diff > 0 ? "Fazla " : "Eksik ") + Fmt.Lira(Math.Abs(diff)), diff == 0 ? Tone.Emerald : Tone.Coral)));
        }
    }

    /// <summary>
    /// Fills the shared movement list. withBalance is false for the recent list and true for one
    /// register's history, where a running-balance figure goes before the amount.
    /// </summary>
    void ShowEntries(IEnumerable<JsonElement> entries, bool withBalance)
    {
        _entries.Children.Clear();
        foreach (var e in entries)
        {
            var amount = e.Dec("amount");
            // The amount is shown as a sign plus its absolute value: -250 renders as "−" and 250
            // lira in coral ink, while 250 renders as "+" and 250 lira in emerald ink.
            var parts = new List<UIElement> { Figure((amount < 0 ? "−" : "+") + Fmt.Lira(Math.Abs(amount)), amount < 0 ? Tone.Coral.Ink : Tone.Emerald.Ink) };
            if (withBalance) parts.Insert(0, Figure(Fmt.Lira(e.Dec("balance")), Res<System.Windows.Media.Brush>("MuteBrush")));
            _entries.Children.Add(Row(e.Str("note"), $"{e.Time("at")?.ToString("d MMM HH:mm", Fmt.Tr)} · {e.Str("registerName")} · {e.Str("kind")} · {e.Str("user")}", parts.ToArray()));
        }
        // Checked after the loop, so an empty sequence leaves a single "Hareket yok." note.
        if (_entries.Children.Count == 0) _entries.Children.Add(Note("Hareket yok."));
    }

    /// <summary>One register's last 30 days, newest first, with the running balance.</summary>
    async Task EntriesAsync(JsonElement register)
    {
        // The window runs from 30 days before today up to today, both sent in ISO form.
        // ApiException is not caught here, so it reaches the caller.
        var d = await Api.GetAsync($"/cash/entries?registerId={register.Str("id")}&from={Fmt.Iso(Fmt.Today.AddDays(-30))}&to={Fmt.Iso(Fmt.Today)}");
        // The title shows this register's totals until the next LoadAsync puts back the
        // all-register title.
        _entriesTitle.Text = $"{register.Str("name")} · son 30 gün · açılış {Fmt.Lira(d.Dec("opening"))} · giren {Fmt.Lira(d.Dec("totalIn"))} · çıkan {Fmt.Lira(d.Dec("totalOut"))} · bakiye {Fmt.Lira(d.Dec("net"))}";
        ShowEntries(d.List("items"), true);
    }

    async Task EntryAsync()
    {
        // The register choice defaults to the first name. The amount falls back to 0 when f.Number
        // gives null. Only the choice "Çıkış" maps to direction "out"; anything else is sent as
        // "in". When Show gives false, the method ends without a notice or reload.
        if (!FormDialog.Show("Kasaya Giriş / Çıkış", "Satış ve ödemeler kasaya kendiliğinden işlenir; bunu yalnız elle yapılan hareketler için kullanın.",
                [
                    new FormField("register", "Kasa", FieldKind.Choice) { Options = Names, Value = Names.FirstOrDefault(), Half = true },
                    new FormField("direction", "Yön", FieldKind.Choice) { Options = ["Giriş", "Çıkış"], Value = "Giriş", Half = true },
                    new FormField("amount", "Tutar (₺)") { Required = true, Half = true },
                    new FormField("note", "Açıklama") { Required = true },
                ],
                async f => await Api.PostAsync("/cash/entries", new
                {
                    registerId = IdOf(f["register"]), amount = f.Number("amount") ?? 0, direction = f["direction"] == "Çıkış" ? "out" : "in", note = f["note"]
                }), "Kaydet")) return;
        Shell.Notify("Kasa hareketi kaydedildi.");
        await LoadAsync();
    }

    async Task TransferAsync()
    {
        // The source defaults to the first register and the target to the second; with a single
        // register the target default is null. IdOf turns both names into ids, and an amount that
        // is not a number is sent as 0.
        if (!FormDialog.Show("Kasalar Arası Devir", "Tutar kaynak kasadan düşer, hedef kasaya eklenir.",
                [
                    new FormField("from", "Kaynak kasa", FieldKind.Choice) { Options = Names, Value = Names.FirstOrDefault(), Half = true },
                    new FormField("to", "Hedef kasa", FieldKind.Choice) { Options = Names, Value = Names.Skip(1).FirstOrDefault(), Half = true },
                    new FormField("amount", "Tutar (₺)") { Required = true, Half = true },
                    new FormField("note", "Açıklama"),
                ],
                async f => await Api.PostAsync("/cash/transfers", new
                {
                    fromId = IdOf(f["from"]), toId = IdOf(f["to"]), amount = f.Number("amount") ?? 0, note = f.Text("note")
                }), "Devret")) return;
        Shell.Notify("Devir kaydedildi.");
        await LoadAsync();
    }

    async Task CloseAsync(JsonElement register)
    {
        // Filled by the submit callback with the server's closing record, and read only after the
        // dialog returns true.
        var closed = default(JsonElement);
        // The prompt shows the ledger balance as of the last load, taken from the register element
        // that row was built from.
        if (!FormDialog.Show(register.Str("name") + " · Gün Sonu", $"Kasadaki tutarı sayıp yazın. Defterdeki bakiye {Fmt.Lira(register.Dec("balance"))}; fark varsa nedenini açıklayın.",
                [
                    new FormField("counted", "Sayılan tutar (₺)") { Required = true, Half = true },
                    new FormField("note", "Açıklama", FieldKind.Multiline),
                ],
                async f => closed = await Api.PostAsync("/cash/closings", new { registerId = register.Str("id"), counted = f.Number("counted"), note = f.Text("note") }),
                "Günü Kapat")) return;
        // The server's difference decides the notice. Zero means the count matched; any other
        // value is reported as posted to the register.
        var diff = closed.Dec("difference");
        Shell.Notify(diff == 0 ? "Gün kapandı; sayım defterle tuttu." : $"Gün kapandı; sayım farkı {Fmt.Lira(diff)} kasaya işlendi.");
        await LoadAsync();
    }

    /// <summary>New register when <paramref name="register"/> is null, otherwise edits it.</summary>
    async Task RegisterAsync(JsonElement? register)
    {
        // A null register becomes default(JsonElement), so the same field-building code serves
        // both create and edit.
        var r = register ?? default;
        // The register's current methods, used only to precheck the boxes when editing.
        var methods = r.List("methods").Select(m => m.GetString()).ToHashSet();
        var fields = new List<FormField>
        {
            new("name", "Kasa adı") { Required = true, Value = r.StrOrNull("name"), Half = true },
            new("kind", "Tür", FieldKind.Choice) { Options = _data.List("kinds").Select(k => k.GetString() ?? "").ToList(), Value = r.StrOrNull("kind") ?? "Nakit", Half = true },
        };
        // Adds one checkbox per available payment method, keyed "m:" plus the method name so it
        // cannot collide with the name and kind fields. A new register starts with every box set
        // to "1"; an edited one has only the methods it already has.
        fields.AddRange(_data.List("methods").Select(m => new FormField("m:" + m.GetString(), m.GetString() + " ile ödeme alınır", FieldKind.Check)
        {
            Value = register is null || methods.Contains(m.GetString()) ? "1" : "0"
        }));
        if (!FormDialog.Show(register is null ? "Yeni Kasa" : r.Str("name") + " · Düzenle", "Kasanın adı, türü ve üzerinden geçen ödeme yöntemleri.", fields,
                async f =>
                {
                    // The methods are rebuilt from the full list in _data, keeping only checked
                    // boxes, so their order follows the server's list rather than the order of
                    // clicks.
                    var body = new
                    {
                        name = f["name"], kind = f["kind"],
                        methods = _data.List("methods").Select(m => m.GetString()!).Where(m => f.Checked("m:" + m)).ToArray()
                    };
                    // Create posts to /cash/registers, while edit patches the register by its id
                    // with the same body.
                    if (register is null) await Api.PostAsync("/cash/registers", body);
                    else await Api.PatchAsync("/cash/registers/" + r.Str("id"), body);
                })) return;
        // Saving a register shows no notice; the reload shows the change.
        await LoadAsync();
    }

    async Task RemoveAsync(JsonElement register)
    {
        // Any answer other than Yes cancels before a request is made.
        if (MessageBox.Show($"{register.Str("name")} kasası kaldırılsın mı? Geçmiş hareketleri korunur.", "Kasayı Kaldır", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        await Api.DeleteAsync("/cash/registers/" + register.Str("id"));
        Shell.Notify(register.Str("name") + " kaldırıldı.");
        await LoadAsync();
    }
}
