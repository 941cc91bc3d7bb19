using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using static WELVOLIA.Desktop.Views.Screen;

using Action = System.Action;

namespace WELVOLIA.Desktop.Views;

/// <summary>
/// Gelişmiş raporlar: seçilen dönemin ciro, tahsilat ve net sonucu önceki eş dönemle; kalemler,
/// müşteriler, hekimler, tahsilat yöntemleri, giderler, randevular ve 12 aylık gidiş; Excel'e
/// aktarma. Routes: GET /reports/detail?from&amp;to, GET /reports/detail.xlsx?from&amp;to.
/// </summary>
public sealed class AdvancedReportView : UserControl
{
    readonly TextBlock _sub = new() { Text = "Rapor hazırlanıyor…" };
    readonly DatePicker _from = new() { SelectedDate = new DateTime(Fmt.Today.Year, Fmt.Today.Month, 1), Width = 150 };
    readonly DatePicker _to = new() { SelectedDate = Fmt.Today.ToDateTime(TimeOnly.MinValue), Width = 150, Margin = new Thickness(10, 0, 0, 0) };
    readonly UniformGrid _stats = new() { Rows = 1, Margin = new Thickness(-6, 14, -6, 0) };
    readonly StackPanel _items = new(), _customers = new(), _vets = new(), _methods = new(), _expenses = new(), _visits = new(), _trend = new();

    public AdvancedReportView(Action back)
    {
        System.Windows.Automation.AutomationProperties.SetName(_from, "Başlangıç tarihi");
        System.Windows.Automation.AutomationProperties.SetName(_to, "Bitiş tarihi");
        _from.SelectedDateChanged += (_, _) => Try(LoadAsync);
        _to.SelectedDateChanged += (_, _) => Try(LoadAsync);
        var range = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 16, 0, 0) };
        range.Children.Add(_from);
        range.Children.Add(_to);
        var twin = new UniformGrid { Columns = 2, Margin = new Thickness(-8, 0, -8, 0) };
        foreach (var (title, panel) in new[] { ("Tahsilat Yöntemleri", _methods), ("Giderler", _expenses), ("Hekimler", _vets), ("Randevu ve Türler", _visits) })
        {
            var card = Card(title, panel);
            card.Margin = new Thickness(8, 16, 8, 0);
            twin.Children.Add(card);
        }
        Content = Page("Gelişmiş Raporlar", _sub,
            [Action("Raporlar", "\uE72B", "Raporlar ekranına dön", false, back), Action("Excel'e Aktar", "\uE896", "Raporu Excel dosyası olarak kaydet", true, () => Try(ExcelAsync))],
            range, _stats, Card("Kalemler", _items), Card("Müşteriler", _customers), twin, Card("Son 12 Ay", _trend));
        Loaded += (_, _) => Try(LoadAsync);
    }

    string Range => $"from={Fmt.Iso(DateOnly.FromDateTime(_from.SelectedDate ?? DateTime.Today))}&to={Fmt.Iso(DateOnly.FromDateTime(_to.SelectedDate ?? DateTime.Today))}";

    static string Change(JsonElement c) => c.NumOrNull("change") is { } p ? $"{(p >= 0 ? "+" : "")}{Fmt.Number(p, "0.#")}% · önceki {Fmt.Lira(c.Dec("previous"))}" : "önceki dönem yok";

    static void Fill(StackPanel into, IEnumerable<JsonElement> rows, Func<JsonElement, Border> row)
    {
        into.Children.Clear();
        foreach (var r in rows) into.Children.Add(row(r));
        if (into.Children.Count == 0) into.Children.Add(Note("Bu dönemde kayıt yok."));
    }

    async Task LoadAsync()
    {
        JsonElement d;
        try { d = await Api.GetAsync("/reports/detail?" + Range); }
        catch (ApiException ex) { _sub.Text = ex.Message; return; }

        _sub.Text = $"{Fmt.Day(d.Date("from"))} – {Fmt.Day(d.Date("to"))} ({d.Int("days")} gün) · karşılaştırma {Fmt.Day(d.Date("previousFrom"))} – {Fmt.Day(d.Date("previousTo"))}"
            + $" · brüt kâr {Fmt.Lira(d.Dec("grossProfit"))} · marj %{Fmt.Number(d.Num("margin"), "0.#")} · ortalama satış {Fmt.Lira(d.Dec("avgTicket"))}";
        var rev = d.Obj("revenue") ?? default;
        var col = d.Obj("collected") ?? default;
        var net = d.Obj("net") ?? default;
        Tiles(_stats, ("Ciro · " + Change(rev), Fmt.Lira(rev.Dec("value")), Tone.Teal), ("Tahsilat · " + Change(col), Fmt.Lira(col.Dec("value")), Tone.Emerald),
            ("Net · " + Change(net), Fmt.Lira(net.Dec("value")), net.Dec("value") < 0 ? Tone.Coral : Tone.Indigo),
            ("Satış / muayene / yeni hasta", $"{(d.Obj("invoiceCount") ?? default).Int("value")} / {(d.Obj("examCount") ?? default).Int("value")} / {(d.Obj("newPatients") ?? default).Int("value")}", Tone.Violet));

        Fill(_items, d.List("items").Take(20), i => Row(i.Str("name"), $"{i.Str("category")} · {Fmt.Number(i.Num("quantity"))} adet · maliyet {Fmt.Lira(i.Dec("cost"))} · kâr {Fmt.Lira(i.Dec("profit"))}",
            Figure(Fmt.Lira(i.Dec("amount"))), Pill($"%{Fmt.Number(i.Num("share"), "0.#")}", Tone.Slate)));
        Fill(_customers, d.List("customers").Take(20), c => Row(c.Str("name"), $"{c.Int("invoices")} satış · ödenen {Fmt.Lira(c.Dec("paid"))}" + (c.Dec("balance") != 0 ? $" · kalan {Fmt.Lira(c.Dec("balance"))}" : ""),
            Figure(Fmt.Lira(c.Dec("amount")))));
        Fill(_vets, d.List("vets"), v => Row(v.Str("name"), $"{v.Int("exams")} muayene · ort. {v.Int("avgMinutes")} dk · muayene başına {Fmt.Lira(v.Dec("avgTicket"))}", Figure(Fmt.Lira(v.Dec("revenue")))));
        Fill(_methods, d.List("methods"), m => Row(m.Str("label"), $"{m.Int("count")} işlem · %{Fmt.Number(m.Num("share"), "0.#")}", Figure(Fmt.Lira(m.Dec("amount")))));
        Fill(_expenses, d.List("expenseCategories"), m => Row(m.Str("label"), $"{m.Int("count")} kayıt · %{Fmt.Number(m.Num("share"), "0.#")}", Figure(Fmt.Lira(m.Dec("amount")))));
        var a = d.Obj("appointments") ?? default;
        Fill(_visits, d.List("species"), s => Row(s.Str("label"), $"{s.Int("visits")} ziyaret", Figure(Fmt.Lira(s.Dec("revenue")))));
        _visits.Children.Insert(0, Row($"{a.Int("total")} randevu",
            $"{a.Int("done")} geldi · {a.Int("noShow")} gelmedi (%{Fmt.Number(a.Num("noShowRate"), "0.#")}) · {a.Int("cancelled")} iptal · {a.Int("online")} çevrim içi"));
        Fill(_trend, d.List("trend"), t => Row(t.Str("label"), $"ciro {Fmt.Lira(t.Dec("revenue"))} · maliyet {Fmt.Lira(t.Dec("cost"))} · gider {Fmt.Lira(t.Dec("expenses"))}",
            Figure(Fmt.Lira(t.Dec("net")), t.Dec("net") < 0 ? Tone.Coral.Ink : null)));
    }

    async Task ExcelAsync()
    {
        var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "Excel dosyası (*.xlsx)|*.xlsx", FileName = $"welvolia-rapor-{Range.Replace("from=", "").Replace("&to=", "_")}.xlsx" };
        if (dialog.ShowDialog() != true) return;
        var bytes = await Api.GetBytesAsync("/reports/detail.xlsx?" + Range);
        try { await File.WriteAllBytesAsync(dialog.FileName, bytes); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Shell.Notify("Dosya kaydedilemedi: " + ex.Message); return; }
        Shell.Notify("Excel dosyası kaydedildi: " + dialog.FileName);
    }
}
