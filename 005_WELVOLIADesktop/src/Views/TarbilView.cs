/*
 * Shows a queue of notifications that must be keyed into external state systems, filtered by
 * status. Writers can change an item's status or add an item by hand. LoadAsync reads the selected
 * status, or pending when none is chosen, and asks the server for items in that status. From the
 * reply it refills the status combo, the system list used by the add form, the count tiles and the
 * rows. MarkAsync and AddAsync each post one change and then reload.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using static WELVOLIA.Desktop.Views.Screen;

using Action = System.Action;

namespace WELVOLIA.Desktop.Views;

/// <summary>
/// TarBIL kuyruğu: çiftlik ve aşı işlemlerinden doğan, Türkvet/PetVet'e elle girilecek bildirimler.
/// Girildikçe "Bildirildi" ya da "Gerekmiyor" işaretlenir; yanlış işaretlenen yeniden
/// "Bekliyor"a alınır. Routes: GET /tarbil?status=, POST /tarbil, POST /tarbil/{id}/status.
/// </summary>
public sealed class TarbilView : UserControl
{
    readonly TextBlock _sub = new() { Text = "Bildirimler okunuyor…" };
    readonly ComboBox _status = new() { Style = Res<Style>("FormCombo"), Width = 230, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 16, 0, 0) };
    readonly UniformGrid _stats = new() { Rows = 1, Margin = new Thickness(-6, 14, -6, 0) };
    readonly StackPanel _rows = new();
    /// <summary>
    /// Read once, at construction. Without it, rows get no status links and the add button is
    /// missing.
    /// </summary>
    readonly bool _canWrite = Shell.Can("records.write");
    /// <summary>
    /// Used by the add form. Each successful load replaces it with the server's list.
    /// </summary>
    string[] _systems = ["Türkvet", "PetVet"];
    /// <summary>
    /// Set while the status combo is refilled, so the selection change does not trigger a second
    /// load.
    /// </summary>
    bool _filling;

    public TarbilView(Action back)
    {
        var actions = new List<Button> { Action("Çiftlik & Sürü", "\uE72B", "Çiftlik ekranına dön", false, back) };
        if (_canWrite) actions.Add(Action("Bildirim Ekle", "\uE710", "Kuyruğa elle bildirim ekle", true, () => Try(AddAsync)));
        System.Windows.Automation.AutomationProperties.SetName(_status, "Durum süzgeci");
        _status.SelectionChanged += (_, _) => { if (!_filling) Try(LoadAsync); };
        Content = Page("TarBIL Bildirimleri", _sub, actions, _stats, _status, Card("Kuyruk", _rows));
        Loaded += (_, _) => Try(LoadAsync);
    }

    async Task LoadAsync()
    {
        // Before the first load the combo is empty, so the pending status "Bekliyor" is requested.
        var status = _status.SelectedItem as string ?? "Bekliyor";
        JsonElement d;
        try { d = await Api.GetAsync("/tarbil?status=" + Uri.EscapeDataString(status)); }
        catch (ApiException ex) { _sub.Text = ex.Message; return; }

        _filling = true;
        // The combo items come from the server on each load, and the requested status is
        // reselected while _filling is set.
        _status.ItemsSource = d.List("statuses").Select(s => s.GetString()).ToList();
        _status.SelectedItem = status;
        _filling = false;
        _systems = d.List("systems").Select(s => s.GetString() ?? "").ToArray();
        var counts = d.Obj("counts") ?? default;
        // The count keys are the status names themselves.
        _sub.Text = $"{counts.Int("Bekliyor")} bildirim devlet sistemine girilmeyi bekliyor";
        Tiles(_stats, ("Bekliyor", counts.Int("Bekliyor").ToString(Fmt.Tr), Tone.Amber),
            ("Bildirildi", counts.Int("Bildirildi").ToString(Fmt.Tr), Tone.Emerald), ("Gerekmiyor", counts.Int("Gerekmiyor").ToString(Fmt.Tr), Tone.Slate));

        _rows.Children.Clear();
        var items = d.List("items").ToList();
        if (items.Count == 0) _rows.Children.Add(Note($"“{status}” durumunda bildirim yok."));
        foreach (var t in items)
        {
            // Each field becomes "key: value". The same strings are joined with " · " in the row
            // and with line breaks for the clipboard.
            var fields = t.List("fields").Select(f => $"{f.Str("key")}: {f.Str("value")}").ToList();
            var right = new List<UIElement>();
            if (_canWrite)
            {
                // Pending items can move to either closed status; any other status only offers a
                // move back to pending.
                if (t.Str("status") == "Bekliyor")
                {
                    right.Add(Link("Gerekmiyor", t.Str("title") + " gerekmiyor", () => Try(() => MarkAsync(t, "Gerekmiyor"))));
                    right.Add(Link("Bildirildi", t.Str("title") + " bildirildi", () => Try(() => MarkAsync(t, "Bildirildi"))));
                }
                else right.Add(Link("Bekliyor'a al", t.Str("title") + " yeniden bekliyor", () => Try(() => MarkAsync(t, "Bekliyor"))));
            }
            if (fields.Count > 0)
                right.Add(Link("Kopyala", t.Str("title") + " alanlarını kopyala", () => { Clipboard.SetText(string.Join(Environment.NewLine, fields)); Shell.Notify("Alanlar panoya kopyalandı."); }));
            // The pill color depends only on the system name: one specific name is violet and
            // every other name is teal.
            right.Add(Pill(t.Str("system"), t.Str("system") == "PetVet" ? Tone.Violet : Tone.Teal));
            // Report details appear only once reportedAtUtc is set, with the reference number
            // added when present.
            var done = t.Time("reportedAtUtc") is { } at ? $" · bildirildi {at.ToString("d MMM HH:mm", Fmt.Tr)} {t.Str("reportedBy")}" + (t.StrOrNull("reference") is { } r ? $" (no: {r})" : "") : "";
            _rows.Children.Add(Row($"{t.Str("title")}" + (t.Str("subject") is { Length: > 0 } s ? " · " + s : ""),
                $"{Fmt.Day(t.Date("occurredOn"))} · {t.Str("kind")}" + (fields.Count > 0 ? " · " + string.Join(" · ", fields) : "")
                + (t.StrOrNull("note") is { } n ? " · " + n : "") + done, right.ToArray()));
        }
    }

    async Task MarkAsync(JsonElement task, string status)
    {
        // Stays null unless the dialog for a reported item is submitted.
        string? reference = null;
        // Marking as reported asks for the reference number the state system gave; it may stay empty.
        if (status == "Bildirildi" && !FormDialog.Show(task.Str("title"), "Bildirimi devlet sistemine girdiyseniz verilen numarayı yazabilirsiniz.",
                [new FormField("reference", "Bildirim numarası") { Value = task.StrOrNull("reference") }],
                f => { reference = f["reference"]; return Task.CompletedTask; }, "Bildirildi")) return;
        // The same endpoint serves all three transitions.
        await Api.PostAsync($"/tarbil/{task.Str("id")}/status", new { status, reference });
        Shell.Notify($"{task.Str("title")}: {status}.");
        await LoadAsync();
    }

    async Task AddAsync()
    {
        // The holding number and tag numbers become "label, tab, value" lines only when non-empty,
        // joined with "\n". For example, holding 123 with no tags gives "İşletme no\t123". The
        // system defaults to the first loaded system and the date to today.
        if (!FormDialog.Show("Bildirim Ekle", "Programın kendiliğinden sıraya koymadığı bir bildirimi hatırlatma olarak ekleyin.",
                [
                    new FormField("system", "Sistem", FieldKind.Choice) { Options = _systems, Value = _systems.FirstOrDefault(), Half = true },
                    new FormField("date", "Tarih", FieldKind.Date) { Value = Fmt.Iso(Fmt.Today), Half = true },
                    new FormField("title", "Başlık") { Required = true, Hint = "Örnek: Doğum bildirimi" },
                    new FormField("subject", "Hayvan / işletme"),
                    new FormField("holding", "İşletme no", FieldKind.Text) { Half = true },
                    new FormField("tags", "Küpe numaraları", FieldKind.Text) { Half = true },
                    new FormField("note", "Not", FieldKind.Multiline),
                ],
                async f =>
                {
                    var lines = new[] { ("İşletme no", f["holding"]), ("Küpe numaraları", f["tags"]) }.Where(p => p.Item2.Length > 0).Select(p => p.Item1 + "\t" + p.Item2);
                    await Api.PostAsync("/tarbil", new { system = f["system"], title = f["title"], subject = f.Text("subject"), occurredOn = f.Date("date"), fields = string.Join("\n", lines), note = f.Text("note") });
                }, "Ekle")) return;
        Shell.Notify("Bildirim kuyruğa eklendi.");
        await LoadAsync();
    }
}
