/*
 * Builds the laboratory inbox screen. It fetches results from the server filtered by status and
 * shows each one as a card. On pending results the user can file the result to a patient, pick a
 * different patient or reject it. The screen can also import a result file, save a blank template
 * and manage connector keys. LoadAsync is the single refresh path: every action that changes inbox
 * items ends by calling it, and it rebuilds the filter labels with their counts and the whole card
 * grid from scratch. Permission flags read once in the constructor decide which action buttons
 * exist at all.
 */
using System.IO;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace WELVOLIA.Desktop.Views;

/// <summary>
/// Gelen sonuçlar. Laboratuvarın çıktı düzenlerini ve cihaz köprülerini
/// tek bir gelen kutusuna toplar. Tanınan hastanın sonucu dosyaya kendiliğinden
/// işlenir; tanınmayanlar burada bekler. Hiçbir sonuç sormadan kaybolmaz.
/// Yalnızca adı tutan hasta için önce önerilir; onay olmadan yazılmaz.
/// </summary>
public sealed class LabInboxView : UserControl
{
    /// <summary>
    /// Read once at construction, so a permission change only takes effect when the view is created
    /// again. _canWrite gates import and the per-card actions; _canManage gates the connectors
    /// button.
    /// </summary>
    private readonly bool _canWrite, _canManage;
    private readonly TextBlock _sub, _warning;
    private readonly Border _warningBox;
    private readonly ComboBox _status;
    private readonly UniformGrid _cards;
    /// <summary>
    /// Server-side status values sent as the query filter and compared against each item's status.
    /// Their order must match the three entries of the status combo box, because StatusKey maps
    /// between them by index.
    /// </summary>
    private static readonly string[] Statuses = { "Bekliyor", "Dosyaya işlendi", "Reddedildi" };
    /// <summary>
    /// Callback that receives an animal id from a filed card's patient-file link. Navigation itself
    /// happens outside this view.
    /// </summary>
    private readonly Action<string> _openFile;
    /// <summary>
    /// Set while LoadAsync replaces the combo's ItemsSource and restores its index. It stops the
    /// SelectionChanged handler from starting another load in the middle of a refresh.
    /// </summary>
    private bool _filling;

    private static T Res<T>(string key) => (T)System.Windows.Application.Current.FindResource(key);
    private static System.Windows.Media.Brush Hex(string hex) =>
        (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(hex)!;
    /// <summary>
    /// Rounds to at most three decimals and drops trailing zeros, using the Fmt.Tr culture for
    /// separators. For example, 4.50 shows as 4.5 and 12.3456 as 12.346.
    /// </summary>
    private static string Num(decimal value) => value.ToString("0.###", Fmt.Tr);

    public LabInboxView(Action openClinic, Action<string> openFile)
    {
        // Permission checks run before any control is built, because they decide which toolbar
        // buttons get added below.
        _canWrite = Shell.Can("clinical.write");
        _canManage = Shell.Can("settings.manage");
        _sub = new TextBlock();
        _warning = new TextBlock();
        _cards = new UniformGrid { Columns = 2, Margin = new System.Windows.Thickness(-8, 6, -8, 0), VerticalAlignment = System.Windows.VerticalAlignment.Top };
        _openFile = openFile;

        var header = new StackPanel();
        header.Children.Add(new TextBlock { Text = "Laboratuvar Gelen Kutusu", FontFamily = Res<System.Windows.Media.FontFamily>("DisplayFont"), FontSize = 29, FontWeight = System.Windows.FontWeights.Bold });
        _sub.Foreground = Res<System.Windows.Media.Brush>("MuteBrush");
        _sub.FontSize = 14;
        _sub.Margin = new System.Windows.Thickness(0, 4, 0, 0);
        _sub.Text = "Sonuçlar okunuyor…";
        header.Children.Add(_sub);

        // The toolbar shares the single Grid cell with the header and is right-aligned, so it sits
        // on the same row as the title without column definitions.
        var bar = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        bar.Children.Add(Action("Klinik İşlemleri", "\uE72B", "Klinik işlemleri ekranına dön", false, openClinic));
        bar.Children.Add(Action("Şablon", "\uE896", "Boş sonuç şablonunu kaydet", false, async () => await TemplateAsync()));
        if (_canManage) bar.Children.Add(Action("Bağlantılar", "\uE8D7", "Laboratuvar bağlantıları", false, async () => await ConnectorsAsync()));
        if (_canWrite) bar.Children.Add(Action("Dosyadan Sonuç Al", "\uE8B5", "Dosyadan sonuç al", true, async () => await ImportAsync()));

        var top = new Grid { Margin = new System.Windows.Thickness(0, 16, 0, 0) };
        top.Children.Add(header);
        top.Children.Add(bar);

        var note = new Border { CornerRadius = new System.Windows.CornerRadius(14), Background = Hex("#EEF6F8"), Padding = new System.Windows.Thickness(16, 12, 16, 12), Margin = new System.Windows.Thickness(0, 16, 0, 0) };
        note.Child = new TextBlock { TextWrapping = System.Windows.TextWrapping.Wrap, FontSize = 13.5, LineHeight = 20, Foreground = Res<System.Windows.Media.Brush>("SlateBrush"),
            Text = "Mikroçip ya da küpe numarası tek bir hastayla birebir tutan sonuç hasta dosyasına kendiliğinden işlenir. Tutmayanlar burada bekler; yalnızca adı tutan hasta öneri olarak gösterilir, onayınız olmadan işlenmez." };

        _warning.TextWrapping = System.Windows.TextWrapping.Wrap;
        _warning.FontSize = 13;
        _warning.Foreground = Hex("#8A5A0B");
        _warningBox = new Border { CornerRadius = new System.Windows.CornerRadius(12), Background = Hex("#FDF1DC"), Padding = new System.Windows.Thickness(14, 10, 14, 10), Margin = new System.Windows.Thickness(0, 12, 0, 0), Visibility = System.Windows.Visibility.Collapsed };
        _warningBox.Child = _warning;

        // These initial labels carry no counts. The first successful LoadAsync replaces them with
        // versions that show how many items are in each list.
        _status = new ComboBox { Style = Res<System.Windows.Style>("FormCombo"), Width = 230, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new System.Windows.Thickness(0, 18, 0, 0), ItemsSource = new[] { "Eşleşme bekleyen", "Dosyaya işlenen", "Reddedilen" }, SelectedIndex = 0 };
        System.Windows.Automation.AutomationProperties.SetName(_status, "Durum süzgeci");
        // Replacing ItemsSource resets the selection and raises SelectionChanged. The _filling
        // guard ignores those programmatic changes, so only a user's choice triggers a reload.
        _status.SelectionChanged += (_, _) => { if (!_filling) _ = LoadAsync(); };

        var body = new StackPanel { Margin = new System.Windows.Thickness(32, 0, 32, 28) };
        body.Children.Add(top);
        body.Children.Add(note);
        body.Children.Add(_warningBox);
        body.Children.Add(_status);
        body.Children.Add(_cards);

        // Horizontal scrolling is disabled, so the two-column card grid is sized to the view width
        // instead of growing sideways.
        Content = new ScrollViewer { VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto, HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled, Focusable = false, Content = body };

        // Loaded can fire again whenever the control re-enters the visual tree. Each time, the
        // entrance animation replays and the list is fetched fresh.
        Loaded += async (_, _) =>
        {
            Motion.RiseAll(top, note, _status, _cards);
            await LoadAsync();
        };
    }

    /// <summary>
    /// Shared toolbar button factory. The `name` text serves as both tooltip and automation name,
    /// and `solid` switches to the filled style with extra horizontal padding for the primary
    /// action.
    /// </summary>
    private static System.Windows.Controls.Button Action(string text, string glyph, string name, bool solid, Action run)
    {
        var content = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        content.Children.Add(new TextBlock { Style = Res<System.Windows.Style>("Icon"), Text = glyph, FontSize = 13, Margin = new System.Windows.Thickness(0, 0, 8, 0) });
        content.Children.Add(new TextBlock { Text = text });
        var button = new System.Windows.Controls.Button
        {
            Style = Res<System.Windows.Style>(solid ? "SolidButton" : "ChipButton"),
            Height = 42,
            Margin = new System.Windows.Thickness(10, 0, 0, 0),
            Content = content,
            ToolTip = name
        };
        if (solid) button.Padding = new System.Windows.Thickness(18, 0, 18, 0);
        System.Windows.Automation.AutomationProperties.SetName(button, name);
        button.Click += (_, _) => run();
        return button;
    }

    /// <summary>
    /// Clamps a -1 selection to 0, so the query falls back to the pending list whenever the combo
    /// has no selection.
    /// </summary>
    private string StatusKey { get => Statuses[Math.Max(0, _status.SelectedIndex)]; }

    /// <summary>
    /// On a failed fetch, the error text replaces the subtitle and the existing cards stay on
    /// screen unchanged.
    /// </summary>
    private async Task LoadAsync()
    {
        JsonElement doc;
        try { doc = await Api.GetAsync("/lab/inbox?status=" + Uri.EscapeDataString(StatusKey)); }
        catch (ApiException ex) { _sub.Text = ex.Message; return; }

        // A missing counts object becomes a default JsonElement, and the Int lookups below then
        // read from that instead of from a real object.
        var counts = doc.Obj("counts") ?? default;

        var pending = counts.Int("pending");
        _sub.Text = (pending > 0 ? $"{pending} sonuç hasta eşleşmesi bekliyor" : "Eşleşme bekleyen sonuç yok")
            + " · cihaz, dış laboratuvar ve dosyadan gelen sonuçlar";

        _filling = true;
        // The current index is saved before the new labels are assigned, because swapping
        // ItemsSource clears the selection. Restoring the index keeps the user on the same list,
        // now with updated counts such as "Eşleşme bekleyen (3)".
        var keep = Math.Max(0, _status.SelectedIndex);
        _status.ItemsSource = new[] { $"Eşleşme bekleyen ({pending})", $"Dosyaya işlenen ({counts.Int("filed")})", $"Reddedilen ({counts.Int("rejected")})" };
        _status.SelectedIndex = keep;
        _filling = false;

        var items = doc.List("items").ToList();
        _cards.Children.Clear();
        // With no items, a single column lets the empty-state card span the full width. Otherwise
        // cards are laid out two per row.
        _cards.Columns = items.Count == 0 ? 1 : 2;

        if (items.Count == 0)
        {
            var message = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new System.Windows.Thickness(0, 30, 0, 30) };
            // The empty-state wording depends on the list: the pending list explains where
            // unmatched results come from, while the handled lists use a short neutral message.
            message.Children.Add(new TextBlock { Text = StatusKey == "Bekliyor" ? "Bekleyen sonuç yok" : "Bu listede kayıt yok", FontSize = 16, FontWeight = System.Windows.FontWeights.Bold, HorizontalAlignment = System.Windows.HorizontalAlignment.Center });
            message.Children.Add(new TextBlock
            {
                Style = Res<System.Windows.Style>("Muted"), FontSize = 13, Margin = new System.Windows.Thickness(0, 6, 0, 0),
                TextAlignment = System.Windows.TextAlignment.Center, TextWrapping = System.Windows.TextWrapping.Wrap, MaxWidth = 460,
                Text = StatusKey == "Bekliyor" ? "Cihazdan, dış laboratuvardan ya da dosyadan gelen ve hastası kendiliğinden bulunamayan sonuçlar burada görünür." : "Ele alınan sonuçlar burada durur."
            });
            _cards.Children.Add(new System.Windows.Controls.ContentControl { Style = Res<System.Windows.Style>("Card"), Margin = new System.Windows.Thickness(8), Content = message, Focusable = false });
        }
        foreach (var item in items) _cards.Children.Add(Card(item));
    }

    /// <summary>
    /// Builds one result card in stages: a heading with badges, a value table, then depending on
    /// status a suggestion or note box, a handled footer, and action buttons. A card is pending
    /// exactly when status equals "Bekliyor".
    /// </summary>
    private System.Windows.UIElement Card(JsonElement i)
    {
        var id = i.Str("id");
        var status = i.Str("status");
        // The display name falls back in order: incoming patient name, then patient code, then a
        // fixed placeholder. For example, an empty name with code "A12" shows "A12".
        var patient = i.Str("patientName").Length > 0 ? i.Str("patientName") : i.Str("patientCode") is { Length: > 0 } given ? given : "Adsız hasta";
        var panel = i.Str("panel");
        var abnormal = i.Int("abnormal");
        // Any out-of-range value turns the card's top border coral; otherwise it is teal.
        var tone = abnormal > 0 ? Tone.Coral : Tone.Teal;

        var body = new StackPanel();

        // Üst satır: hasta · panel ile kaynak ve uyarı rozeti
        var heading = new DockPanel();
        var badges = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        badges.Children.Add(Pill(i.Str("source"), Tone.Indigo));
        if (abnormal > 0) badges.Children.Add(Pill($"{abnormal} referans dışı", Tone.Coral));
        // Docking the badges right before adding the info panel lets the info text take the
        // remaining width and be trimmed with an ellipsis.
        DockPanel.SetDock(badges, System.Windows.Controls.Dock.Right);
        heading.Children.Add(badges);

        var info = new StackPanel();
        info.Children.Add(new TextBlock { Text = patient + " · " + panel, FontSize = 15.5, FontWeight = System.Windows.FontWeights.Bold, TextTrimming = System.Windows.TextTrimming.CharacterEllipsis });
        var code = i.Str("patientCode");
        var external = i.Str("externalId");
        info.Children.Add(new TextBlock
        {
            Style = Res<System.Windows.Style>("Muted"), FontSize = 12.5, TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
            Text = string.Join(" · ", new[] { i.Str("species"), i.Str("ownerName"), code.Length > 0 ? "no " + code : "", i.Date("takenOn")?.ToString("d MMM yyyy", Fmt.Tr) ?? "", external.Length > 0 ? "numune " + external : "" }.Where(x => x.Length > 0))
        });
        heading.Children.Add(info);
        body.Children.Add(heading);

        // Sonuçlar
        var table = new Grid { Margin = new System.Windows.Thickness(0, 12, 0, 0) };
        table.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1.3, System.Windows.GridUnitType.Star) });
        table.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        table.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        table.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
        var row = 0;
        // Each value adds one table row. The local Cell function captures `row`, so `row` must be
        // incremented only after all cells of the current value are placed.
        foreach (var v in i.List("values"))
        {
            table.RowDefinitions.Add(new System.Windows.Controls.RowDefinition());
            void Cell(System.Windows.UIElement element, int column) { System.Windows.Controls.Grid.SetRow(element, row); System.Windows.Controls.Grid.SetColumn(element, column); table.Children.Add(element); }

            var flag = v.Str("flag");
            // Only these two flag values count as outside the reference range. Any other flag text
            // is neither highlighted nor given a pill.
            var outside = flag == "Düşük" || flag == "Yüksek";
            var low = v.NumOrNull("refLow");
            var high = v.NumOrNull("refHigh");
            // A numeric value takes priority and is formatted with Num; otherwise the free-text
            // result is used, and an empty string if there is neither.
            var value = v.NumOrNull("value") is double numericValue ? Num((decimal)numericValue) : (v.StrOrNull("text") ?? "");

            Cell(new TextBlock { Text = v.Str("name"), FontSize = 13, FontWeight = System.Windows.FontWeights.SemiBold, Foreground = Res<System.Windows.Media.Brush>("SlateBrush"), Margin = new System.Windows.Thickness(0, 5, 8, 5), TextTrimming = System.Windows.TextTrimming.CharacterEllipsis }, 0);
            // Trim removes the trailing space when the unit is null, which happens when
            // concatenating with an absent unit.
            Cell(new TextBlock { Text = (value + " " + v.StrOrNull("unit")).Trim(), FontSize = 13.5, FontWeight = System.Windows.FontWeights.Bold, Foreground = outside ? Hex("#B23C35") : Res<System.Windows.Media.Brush>("NavyBrush"), Margin = new System.Windows.Thickness(0, 5, 8, 5) }, 1);
            // A range missing one bound shows an ellipsis for that side. For example, refLow 3.5
            // with no refHigh displays "3.5 – …", and a value with neither bound shows nothing.
            Cell(new TextBlock { Text = low is null && high is null ? "" : (low is not null ? Num((decimal)low) : "…") + " – " + (high is not null ? Num((decimal)high) : "…"), Style = Res<System.Windows.Style>("Muted"), FontSize = 12.5, Margin = new System.Windows.Thickness(0, 5, 8, 5) }, 2);
            if (outside) { var flagPill = Pill(flag, Tone.Coral); flagPill.VerticalAlignment = System.Windows.VerticalAlignment.Center; Cell(flagPill, 3); }
            row++;
        }
        body.Children.Add(table);

        // Gerekçe ve öneri
        var suggestion = i.Obj("suggestion");
        var animal = i.Obj("animal");
        var note = i.StrOrNull("matchNote");
        // The box appears only on pending cards. It is green when there is a suggested patient and
        // amber when there is only a match note. The condition guarantees note is non-empty in the
        // no-suggestion branch, which is why it can be used with the null-forgiving operator.
        if (status == "Bekliyor" && (suggestion is not null || !string.IsNullOrEmpty(note)))
        {
            var hasSuggestion = suggestion is not null;
            var text = suggestion is { } s
                ? $"Öneri: {s.Str("name")} ({string.Join(" · ", new[] { s.Str("species"), s.StrOrNull("owner") ?? "" }.Where(x => x.Length > 0))}). {note}"
                : note!;
            body.Children.Add(new Border
            {
                CornerRadius = new System.Windows.CornerRadius(10),
                Background = hasSuggestion ? Tone.Emerald.Soft : Hex("#FDF1DC"),
                Padding = new System.Windows.Thickness(11, 8, 11, 8),
                Margin = new System.Windows.Thickness(0, 12, 0, 0),
                Child = new TextBlock { Text = text, FontSize = 12.5, FontWeight = System.Windows.FontWeights.SemiBold, Foreground = hasSuggestion ? Tone.Emerald.Ink : Hex("#8A5A0B"), TextWrapping = System.Windows.TextWrapping.Wrap }
            });
        }

        // İşlendiyse nereye işlendiği, reddedildiyse neden
        if (status != "Bekliyor")
        {
            var handledAt = i.Time("handledAtUtc") is { } at ? at.ToString("d MMM yyyy HH:mm", Fmt.Tr) : "";
            // Filed results name the animal they went to. Any other handled status shows the
            // stored note (the rejection reason) or the bare word "Reddedildi" if no note exists.
            var line = status == "Dosyaya işlendi" ? (animal.HasValue ? animal.Value.Str("name") : "") + " dosyasına işlendi" : (note ?? "Reddedildi");
            var foot = new DockPanel { Margin = new System.Windows.Thickness(0, 14, 0, 0) };
            // The patient-file link is added only when the item is filed and the response includes
            // the animal object. The id is copied to a local before the click handler captures it.
            if (status == "Dosyaya işlendi" && animal is { } a)
            {
                var open = new System.Windows.Controls.Button { Style = Res<System.Windows.Style>("LinkButton"), Content = "Hasta dosyası", Foreground = Res<System.Windows.Media.Brush>("TealBrush"), FontSize = 12.5, FontWeight = System.Windows.FontWeights.SemiBold };
                System.Windows.Automation.AutomationProperties.SetName(open, a.Str("name") + " dosyasını aç");
                var animalId = a.Str("id");
                open.Click += (_, _) => _openFile(animalId);
                DockPanel.SetDock(open, System.Windows.Controls.Dock.Right);
                foot.Children.Add(open);
            }
            // Joins outcome, handler and handled time, leaving out empty parts so missing metadata
            // leaves no stray separators.
            foot.Children.Add(new TextBlock { Text = string.Join(" · ", new[] { line, i.StrOrNull("handledBy") ?? "", handledAt }.Where(x => x.Length > 0)), Style = Res<System.Windows.Style>("Muted"), FontSize = 12.5, TextWrapping = System.Windows.TextWrapping.Wrap });
            body.Children.Add(foot);
        }

        // Eylemler
        if (_canWrite && status == "Bekliyor")
        {
            var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new System.Windows.Thickness(0, 16, 0, 0) };
            if (suggestion is { } suggested)
            {
                var assign = new System.Windows.Controls.Button { Style = Res<System.Windows.Style>("SoftButton"), Height = 38, Padding = new System.Windows.Thickness(16, 0, 16, 0), Content = suggested.Str("name") + " Dosyasına İşle", Margin = new System.Windows.Thickness(0, 0, 8, 0) };
                System.Windows.Automation.AutomationProperties.SetName(assign, patient + " sonucunu önerilen hastaya işle");
                var suggestedId = suggested.Str("id");
                assign.Click += async (_, _) => await AssignAsync(id, suggestedId);
                buttons.Children.Add(assign);
            }
            // Without a suggestion, "pick patient" is the main action and gets the soft style.
            // With one, it becomes the secondary "another patient" chip next to the assign button.
            var pick = new System.Windows.Controls.Button { Style = Res<System.Windows.Style>(suggestion is null ? "SoftButton" : "ChipButton"), Height = 38, Padding = new System.Windows.Thickness(16, 0, 16, 0), Content = suggestion is null ? "Hastayı Seç" : "Başka Hasta", Margin = new System.Windows.Thickness(0, 0, 8, 0) };
            System.Windows.Automation.AutomationProperties.SetName(pick, patient + " sonucu için hasta seç");
            pick.Click += async (_, _) => await PickAsync(i);
            var reject = new System.Windows.Controls.Button { Style = Res<System.Windows.Style>("ChipButton"), Height = 38, Content = "Reddet" };
            System.Windows.Automation.AutomationProperties.SetName(reject, patient + " sonucunu reddet");
            reject.Click += async (_, _) => await RejectAsync(i);
            buttons.Children.Add(pick);
            buttons.Children.Add(reject);
            body.Children.Add(buttons);
        }

        var card = new System.Windows.Controls.ContentControl { Style = Res<System.Windows.Style>("Card"), Padding = new System.Windows.Thickness(20, 18, 20, 18), Content = body, Focusable = false };
        return new Border
        {
            Margin = new System.Windows.Thickness(8),
            VerticalAlignment = System.Windows.VerticalAlignment.Top,
            CornerRadius = new System.Windows.CornerRadius(18),
            BorderThickness = new System.Windows.Thickness(0, 3, 0, 0),
            BorderBrush = tone.Fill,
            Child = card
        };
    }

    private static Border Pill(string text, Tone tone) => new()
    {
        CornerRadius = new System.Windows.CornerRadius(10),
        Padding = new System.Windows.Thickness(9, 2, 9, 2),
        Background = tone.Soft,
        Margin = new System.Windows.Thickness(6, 0, 0, 0),
        VerticalAlignment = System.Windows.VerticalAlignment.Top,
        Child = new TextBlock { Text = text, FontSize = 12, FontWeight = System.Windows.FontWeights.Bold, Foreground = tone.Ink }
    };

    /// <summary>
    /// One-click filing to the suggested animal. The success message uses the animal name returned
    /// by the server, and the list is reloaded so the item leaves the pending view.
    /// </summary>
    private async Task AssignAsync(string id, string animalId)
    {
        try
        {
            var created = await Api.PostAsync("/lab/inbox/" + id + "/assign", new { animalId });
            Shell.Notify("Sonuç " + created.Str("animal") + " dosyasına işlendi.");
            await LoadAsync();
        }
        catch (ApiException ex) { Shell.Notify(ex.Message); }
    }

    private async Task PickAsync(JsonElement item)
    {
        JsonElement animals;
        try { animals = await Api.GetAsync("/animals"); }
        catch (ApiException ex) { Shell.Notify(ex.Message); return; }

        var options = new Dictionary<string, string>();
        // Animals are sorted by name without regard to case, using the Fmt.Tr culture. Labels
        // combine name, species, owner and identifier.
        foreach (var a in animals.List("items").OrderBy(a => a.Str("name"), StringComparer.Create(Fmt.Tr, true)))
        {
            var label = $"{a.Str("name")} · {a.Str("species")} · {a.Obj("owner")?.Str("name")}" + (a.StrOrNull("identifierNo") is { Length: > 0 } id ? " · " + id : "");
            // Labels double as dictionary keys, so when two animals produce an identical label
            // only the first can be chosen.
            options.TryAdd(label, a.Str("id"));
        }
        // Stops before opening the dialog if there are no animals, since the required choice could
        // never be satisfied.
        if (options.Count == 0) { Shell.Notify("Kayıtlı hasta yok; önce hastayı ekleyin."); return; }

        var suggestion = item.Obj("suggestion");
        // Preselects the suggested animal's label. If the suggested id is not in the fetched list,
        // FirstOrDefault yields a default pair whose Key is null, so nothing is preselected.
        var start = suggestion is not null ? options.FirstOrDefault(o => o.Value == suggestion.Value.Str("id")).Key : null;

        var animal = "";
        var ok = FormDialog.Show("Sonucu Hastaya İşle", $"{item.Str("panel")} · kaynak: {item.Str("source")} · gelen ad: {item.Str("patientName")}" + (item.Str("patientCode") is { Length: > 0 } c ? " · no: " + c : ""),
            new[] { new FormField("animal", "Hasta", FieldKind.Choice) { Options = options.Keys.ToArray(), Value = start, Required = true, Hint = "Hasta listede yoksa önce Hasta & Sahipler ekranından ekleyin." } },
            async f =>
            {
                // The chosen label is mapped back to an animal id. An unmatched choice is raised
                // as an ApiException with status 400, the same exception type the server calls
                // raise.
                if (!options.TryGetValue(f["animal"], out var animalId)) throw new ApiException("Hastayı seçin.", 400);
                var created = await Api.PostAsync("/lab/inbox/" + item.Str("id") + "/assign", new { animalId });
                // The returned animal name is stored in a captured local, so it can be used in the
                // notification after the dialog closes.
                animal = created.Str("animal");
            }, "Dosyaya İşle");
        if (!ok) return;
        Shell.Notify("Sonuç " + animal + " dosyasına işlendi.");
        await LoadAsync();
    }

    private async Task RejectAsync(JsonElement item)
    {
        // The reason is required and is posted from inside the dialog callback. When Show returns
        // false, nothing is notified and the list is not reloaded.
        if (!FormDialog.Show("Sonucu Reddet", "Reddedilen sonuç silinmez; “Reddedilen” listesinde nedeniyle durur.",
            new[] { new FormField("reason", "Neden?", FieldKind.Text) { Required = true, Hint = "ör. Başka kliniğin hastası, yinelenen sonuç" } },
            async f => await Api.PostAsync("/lab/inbox/" + item.Str("id") + "/reject", new { reason = f["reason"] }), "Reddet")) return;
        Shell.Notify("Sonuç reddedildi.");
        await LoadAsync();
    }

    private async Task ImportAsync()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Sonuç dosyası (*.csv;*.txt)|*.csv;*.txt|Tüm dosyalar|*.*", Title = "Laboratuvar sonuç dosyasını seçin" };
        if (dialog.ShowDialog(System.Windows.Window.GetWindow(this)) != true) return;
        try
        {
            // The whole file is read as text and sent as content together with its bare file name;
            // the local path is not included.
            var content = await File.ReadAllTextAsync(dialog.FileName);
            var result = await Api.PostAsync("/lab/inbox/import", new { fileName = Path.GetFileName(dialog.FileName), content });
            var created = result.Int("created");
            var errors = result.Int("errorCount");
            // The message depends on the counts. For example, created 5, filed 3, waiting 2
            // reports both outcomes. If nothing was created, a positive duplicates count is
            // reported as already imported, and anything else as nothing imported.
            Shell.Notify(created > 0
                ? $"{created} sonuç alındı: {result.Int("filed")} dosyaya işlendi, {result.Int("waiting")} eşleşme bekliyor."
                : result.Int("duplicates") > 0 ? "Dosyadaki sonuçlar daha önce alınmış." : "Dosyadan sonuç alınamadı.");
            // The warning box is shown only when some rows failed, so a later clean import hides a
            // warning left over from an earlier one.
            _warningBox.Visibility = errors > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            _warning.Text = $"{errors} satır alınamadı: " + string.Join(" ", result.List("errors").Select(e => e.GetString()));
            await LoadAsync();
        }
        catch (ApiException ex) { Shell.Notify(ex.Message); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Shell.Notify("Dosya okunamadı: " + ex.Message); }
    }

    private async Task TemplateAsync()
    {
        try
        {
            // The template is downloaded before the save dialog opens. If the user cancels, the
            // bytes are discarded and nothing is written.
            var bytes = await Api.GetBytesAsync("/lab/inbox/template.csv");
            var dialog = new Microsoft.Win32.SaveFileDialog { FileName = "welvolia-laboratuvar-sablonu.csv", Filter = "CSV dosyası (*.csv)|*.csv", Title = "Şablonu kaydet" };
            if (dialog.ShowDialog(System.Windows.Window.GetWindow(this)) != true) return;
            await File.WriteAllBytesAsync(dialog.FileName, bytes);
            Shell.Notify("Şablon “" + Path.GetFileName(dialog.FileName) + "” dosyasına kaydedildi.");
        }
        catch (ApiException ex) { Shell.Notify(ex.Message); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Shell.Notify("Dosya yazılamadı: " + ex.Message); }
    }

    // Cihaz ve dış laboratuvar köprüleri için anahtar. Anahtar yalnızca
    // oluşturma anında gösterilir.
    private async Task ConnectorsAsync()
    {
        JsonElement existing;
        try { existing = await Api.GetAsync("/lab/connectors"); }
        catch (ApiException ex) { Shell.Notify(ex.Message); return; }

        // Connector choices are keyed by a label made of the name plus last-use time (or a "no
        // results yet" note), and each label maps to the connector id that the delete call needs.
        var connectors = existing.EnumerateArray().ToDictionary(
            c => c.Str("name") + " (" + (c.Time("lastUsedAtUtc") is { } used ? "son sonuç " + used.ToString("d MMM HH:mm", Fmt.Tr) : "henüz sonuç göndermedi") + ")",
            c => c.Str("id"));

        var fields = new List<FormField> { new("name", "Yeni bağlantı adı", FieldKind.Text) { Hint = "ör. IDEXX, Hemogram cihazı. Boş bırakırsanız yeni anahtar oluşturulmaz." } };
        // The removal choice is offered only when connectors exist. Its default placeholder
        // matches no dictionary key, so leaving it unchanged deletes nothing.
        if (connectors.Count > 0) fields.Add(new FormField("remove", "Bağlantıyı kaldır", FieldKind.Choice) { Options = new[] { "— Kaldırma —" }.Concat(connectors.Keys).ToArray(), Value = "— Kaldırma —", Hint = "Kaldırılan bağlantının anahtarı geçersiz olur." });
        fields.Add(new FormField("info", "Cihaz köprüsü ya da dış laboratuvar bağlantısı sonuçları POST /api/v1/ingest/lab adresine X-Lab-Key başlığıyla bırakır. Anahtar yalnızca oluşturulurken gösterilir.", FieldKind.Note));

        string key = "", made = "";
        bool removed = false;
        var ok = FormDialog.Show("Laboratuvar Bağlantıları", connectors.Count == 0 ? "Henüz bağlantı yok." : $"{connectors.Count} bağlantı tanımlı.", fields, async f =>
        {
            // Deletion runs before creation, so one submit can remove one connector and add a new
            // one.
            if (connectors.Count > 0 && connectors.TryGetValue(f["remove"], out var id))
            {
                await Api.DeleteAsync("/lab/connectors/" + id);
                removed = true;
            }

            if (f["name"].Trim().Length > 0)
            {
                var created = await Api.PostAsync("/lab/connectors", new { name = f["name"] });
                key = created.Str("key");
                made = created.Str("name");
            }
            else if (!removed) throw new ApiException("Yeni bağlantı adı yazın ya da kaldırılacak bağlantıyı seçin.", 400);
        }, "Uygula");
        if (!ok) return;

        // A non-empty key means a connector was created in this submit. The key is displayed once
        // in a follow-up dialog whose callback does nothing.
        if (key.Length > 0)
        {
            // Clipboard failures are swallowed, so the key is still shown in the follow-up dialog
            // for manual copying.
            try { System.Windows.Clipboard.SetText(key); } catch (System.Runtime.InteropServices.ExternalException) { }
            FormDialog.Show(made + " Anahtarı", "Anahtar panoya kopyalandı. Bağlantıyı kuracak programa şimdi girin; bu pencere kapandıktan sonra bir daha gösterilmez.",
                new[] { new FormField("key", "Bağlantı anahtarı", FieldKind.Text) { Value = key } }, _ => Task.CompletedTask, "Tamam");
        }
        // If both a removal and a creation happened, only the creation is reported.
        Shell.Notify(key.Length > 0 ? made + " bağlantısı oluşturuldu." : "Bağlantı kaldırıldı.");
    }
}
