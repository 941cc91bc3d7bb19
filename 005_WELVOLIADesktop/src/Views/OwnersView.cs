/*
 * Lists pet owners filtered by free text, tag group and time since the last visit. Writers can
 * edit an owner's tags, and senders can pick owners for a recall message. Every filter change
 * calls LoadAsync, which rebuilds the stats, the group choices and the rows from one directory
 * response. A ticket counter throws away answers that arrive after a newer request has started.
 * Picked owner ids live in _picked across reloads and filter changes, and RecallAsync sends all of
 * them, including owners not currently listed, then clears them.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using static WELVOLIA.Desktop.Views.Screen;

using Action = System.Action;

namespace WELVOLIA.Desktop.Views;

/// <summary>
/// Sahip rehberi: arama, grup (etiket) ve "uzun süredir gelmeyen" süzgeçleri; sahibin gruplarını
/// düzenleme ve seçilen sahiplere geri çağırma iletisi. Routes: GET /owners/directory,
/// PUT /owners/{id}/tags, POST /owners/recall.
/// </summary>
public sealed class OwnersView : UserControl
{
    /// <summary>
    /// Lapse filter choices. The index of the selected label picks the inactiveMonths value sent,
    /// which is 0 for "Tüm sahipler".
    /// </summary>
    static readonly (string Label, int Months)[] Lapses = [("Tüm sahipler", 0), ("3 aydır gelmeyen", 3), ("6 aydır gelmeyen", 6), ("12 aydır gelmeyen", 12)];
    readonly TextBlock _sub = new() { Text = "Sahipler okunuyor…" };
    readonly TextBox _search = new() { Style = Res<Style>("FormText"), Width = 260 };
    readonly ComboBox _group = new() { Style = Res<Style>("FormCombo"), Width = 200, Margin = new Thickness(10, 0, 0, 0) };
    readonly ComboBox _lapse = new() { Style = Res<Style>("FormCombo"), Width = 190, Margin = new Thickness(10, 0, 0, 0), ItemsSource = Lapses.Select(l => l.Label).ToList(), SelectedIndex = 0 };
    readonly UniformGrid _stats = new() { Rows = 1, Margin = new Thickness(-6, 14, -6, 0) };
    readonly StackPanel _rows = new();
    /// <summary>
    /// Owner ids ticked for recall, kept across reloads so the ticks survive filtering.
    /// </summary>
    readonly HashSet<string> _picked = [];
    /// <summary>
    /// Tag names in the same order as the group combo items from index 2 onward.
    /// </summary>
    List<string> _groupNames = [];
    readonly Action<string> _openPatient;
    /// <summary>
    /// Raised on every load; a response is applied only if no newer load started in the meantime.
    /// </summary>
    int _ticket;
    /// <summary>
    /// Set while the group combo is refilled, so its SelectionChanged does not start another load.
    /// </summary>
    bool _filling;

    public OwnersView(Action<string> openPatient, Action back)
    {
        _openPatient = openPatient;
        var actions = new List<Button> { Action("Hasta Listesi", "\uE72B", "Hasta listesine dön", false, back) };
        if (Shell.Can("messages.send"))
            actions.Add(Action("Geri Çağır", "\uE715", "Seçilen sahiplere geri çağırma iletisi gönder", true, () => Try(RecallAsync)));
        AutomationProperties.SetName(_search, "Sahip, telefon ya da hasta adı");
        AutomationProperties.SetName(_group, "Grup");
        AutomationProperties.SetName(_lapse, "Son gelişe göre");
        // Every keystroke starts a load, and the ticket check drops the slower, earlier answers.
        _search.TextChanged += (_, _) => Try(LoadAsync);
        _group.SelectionChanged += (_, _) => { if (!_filling) Try(LoadAsync); };
        _lapse.SelectionChanged += (_, _) => Try(LoadAsync);

        var filters = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 16, 0, 0) };
        filters.Children.Add(_search);
        filters.Children.Add(_group);
        filters.Children.Add(_lapse);
        Content = Page("Sahipler", _sub, actions, filters, _stats, Card("Sahip Rehberi", _rows));
        Loaded += (_, _) => Try(LoadAsync);
    }

    async Task LoadAsync()
    {
        var ticket = ++_ticket;
        // Math.Max guards against the -1 index of an empty selection. Group index 0 sends no
        // group, index 1 sends "-" for owners without a group, and index 3 sends _groupNames[1],
        // the second tag.
        var query = $"/owners/directory?q={Uri.EscapeDataString(_search.Text.Trim())}&inactiveMonths={Lapses[Math.Max(0, _lapse.SelectedIndex)].Months}"
            + (_group.SelectedIndex > 0 ? "&group=" + Uri.EscapeDataString(_group.SelectedIndex == 1 ? "-" : _groupNames[_group.SelectedIndex - 2]) : "");
        JsonElement d;
        try { d = await Api.GetAsync(query); }
        catch (ApiException ex) { _sub.Text = ex.Message; return; }
        // A slower, older answer is dropped so fast typing never shows a stale list.
        if (ticket != _ticket) return;

        var s = d.Obj("stats") ?? default;
        _sub.Text = $"{s.Int("total")} sahip · {s.Int("ungrouped")} sahip hiçbir grupta değil · geri çağırma {d.Int("recallMinDays", 90)} günden uzun süredir gelmeyenlere gider";
        Tiles(_stats, ("Toplam", s.Int("total").ToString(Fmt.Tr), Tone.Teal), ("3+ ay gelmeyen", s.Int("lapsed3").ToString(Fmt.Tr), Tone.Amber),
            ("6+ ay", s.Int("lapsed6").ToString(Fmt.Tr), Tone.Coral), ("12+ ay", s.Int("lapsed12").ToString(Fmt.Tr), Tone.Violet),
            ("Hiç gelmemiş", s.Int("neverVisited").ToString(Fmt.Tr), Tone.Slate));

        // Group choices come from every tag in use, whatever the current filter.
        _filling = true;
        var groups = new List<string> { "Tüm gruplar", "Grubu olmayanlar" };
        _groupNames = d.List("counts").Select(c => c.Str("name")).ToList();
        groups.AddRange(d.List("counts").Select(c => $"{c.Str("name")} ({c.Int("count")})"));
        // The old index is kept if it is still in range and falls back to 0 otherwise. The refill
        // does not trigger a load because _filling is set.
        var keep = _group.SelectedIndex;
        _group.ItemsSource = groups;
        _group.SelectedIndex = keep >= 0 && keep < groups.Count ? keep : 0;
        _filling = false;

        _rows.Children.Clear();
        var rows = d.List("rows").ToList();
        if (rows.Count == 0) _rows.Children.Add(Note("Bu süzgeçle eşleşen sahip yok."));
        foreach (var o in rows)
        {
            var id = o.Str("id");
            var right = new List<UIElement>();
            if (Shell.Can("records.write"))
                right.Add(Link("Gruplar", o.Str("fullName") + " gruplarını düzenle", () => Try(() => TagsAsync(o))));
            // The balance appears only when present and non-zero. A positive balance is drawn in
            // coral ink, a negative one in the default color.
            if (o.NumOrNull("balance") is { } balance && balance != 0)
                right.Add(Figure(Fmt.Lira(o.Dec("balance")), balance > 0 ? Tone.Coral.Ink : null));
            right.AddRange(o.List("tags").Select(t => (UIElement)Pill(t.GetString() ?? "", Tone.Indigo)));
            // At most three animals get links. aid is copied so each lambda opens its own animal.
            foreach (var a in o.List("animals").Take(3))
            {
                var aid = a.Str("id");
                right.Add(Link(a.Str("name"), a.Str("name") + " dosyasını aç", () => _openPatient(aid)));
            }

            var last = o.Time("lastVisitUtc") is { } lv ? $"son geliş {Fmt.Day(lv)}" : "hiç gelmedi";
            var row = Row(o.Str("fullName"), $"{o.Str("phone")} · {o.Int("animalCount")} hasta · {last}"
                + (o.StrOrNull("skipReason") is { } why ? " · " + why : ""), right.ToArray());
            // The box is disabled for owners the server marks as not recallable, and its check
            // state is restored from _picked.
            var pick = new CheckBox { IsEnabled = o.Bool("recallable"), IsChecked = _picked.Contains(id), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
            AutomationProperties.SetName(pick, o.Str("fullName") + " geri çağrılsın");
            pick.Checked += (_, _) => _picked.Add(id);
            pick.Unchecked += (_, _) => _picked.Remove(id);
            // Docked left and inserted first in the row's DockPanel. The cast needs Row to return
            // an element whose Child is a DockPanel.
            DockPanel.SetDock(pick, Dock.Left);
            ((DockPanel)row.Child).Children.Insert(0, pick);
            _rows.Children.Add(row);
        }
    }

    async Task TagsAsync(JsonElement owner)
    {
        // The current tags become one comma-separated string for editing.
        var tags = string.Join(", ", owner.List("tags").Select(t => t.GetString()));
        // On save the text is split on commas, trimmed, and empty parts are dropped. So "Aşı, ,
        // Kedi " becomes ["Aşı", "Kedi"], and an empty box sends an empty list.
        if (!FormDialog.Show(owner.Str("fullName") + " · Gruplar", "Grupları virgülle ayırın; bir sahip en çok 5 gruba eklenebilir. Boş bırakırsanız gruplardan çıkar.",
                [new FormField("tags", "Gruplar") { Value = tags, Hint = "Örnek: Aşı, Çiftlik, Kedi kulübü" }],
                async f => await Api.PutAsync($"/owners/{owner.Str("id")}/tags", new { tags = f["tags"].Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries) }),
                "Grupları Kaydet")) return;
        await LoadAsync();
    }

    async Task RecallAsync()
    {
        // Nothing is sent when nothing is picked; the user gets a hint instead.
        if (_picked.Count == 0)
        {
            Shell.Notify("Geri çağrılacak sahipleri listeden işaretleyin.");
            return;
        }
        if (MessageBox.Show($"{_picked.Count} sahibe geri çağırma iletisi gönderilsin mi?", "Geri Çağır", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        var r = await Api.PostAsync("/owners/recall", new { ownerIds = _picked.ToArray() });
        var skipped = r.List("notRecallable").Count();
        // Each part of the notice is added only when non-zero. For example, 5 sent, 0 attempted, 1
        // failed, 2 skipped and liveDispatch false give "5 ileti gönderildi, 1 hata, 2 sahip
        // atlandı (gerçek gönderim kapalı)."
        Shell.Notify($"{r.Int("sent")} ileti gönderildi" + (r.Int("attempted") > 0 ? $", {r.Int("attempted")} deneme" : "")
            + (r.Int("failed") > 0 ? $", {r.Int("failed")} hata" : "") + (skipped > 0 ? $", {skipped} sahip atlandı" : "")
            + (r.Bool("liveDispatch") ? "." : " (gerçek gönderim kapalı)."));
        // Picks are cleared after any answer, so a retry must tick the owners again.
        _picked.Clear();
        await LoadAsync();
    }
}
