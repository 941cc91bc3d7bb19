/*
 * Shows one farm's herd, lets the user filter and pick animals, and sends farm, animal, import and
 * batch-treatment changes to the API through FormDialog forms. The constructor fills the farm
 * list, and selecting a farm runs OnFarmChanged, which binds the group filters and calls Refresh
 * to rebuild _rows from farm.Animals. Pick state lives on the AnimalRow objects, and SyncAllBox
 * keeps the header check box in step with the visible rows. After a successful save, handlers set
 * FarmsData.LastFarmId, call the reload callback and show a notice.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using WELVOLIA.Desktop.Services;

namespace WELVOLIA.Desktop.Views;

public partial class FarmView : UserControl
{
    /// <summary>
    /// Standard group choices for the animal forms. An animal whose group is outside this list gets
    /// its own group appended in OnEditAnimal, so it is not silently changed.
    /// </summary>
    private static readonly string[] HerdGroups = ["Sağmal", "Gebe", "Kuru", "Düve", "Buzağı", "Besi"];
    private static readonly string[] HealthStates = ["Sağlıklı", "Gözlemde", "Tedavide"];
    /// <summary>
    /// Default value of the removal choice. OnEditAnimal compares against this exact string to
    /// decide between removing the animal and patching it.
    /// </summary>
    private const string KeepInHerd = "Sürüde kalsın";

    /// <summary>
    /// Supplied by the caller and invoked after each successful change here, so the screen is
    /// rebuilt from fresh data.
    /// </summary>
    private readonly Action _reload;
    /// <summary>
    /// Only the rows that pass the current group and search filter. Select-all and the header check
    /// box act on these rows, not on the whole herd.
    /// </summary>
    private List<AnimalRow> _rows = [];
    /// <summary>
    /// The farm currently shown. It is kept so that its picks can be cleared when another farm is
    /// selected.
    /// </summary>
    private Farm? _farm;

    public FarmView(FarmsData data, Action reload)
    {
        _reload = reload;
        InitializeComponent();

        // Kayıt yalnız okuma yetkisiyle alınınca bu butonlar çalışmayacak — gizlenir.
        var canWrite = Shell.Can("records.write");
        // Chained assignment gives all four buttons the same visibility from one permission check.
        NewFarmButton.Visibility = AddAnimalButton.Visibility = EditFarmButton.Visibility = ImportHerdButton.Visibility = canWrite ? Visibility.Visible : Visibility.Collapsed;

        Subtitle.Text = data.Subtitle;

        if (data.Initial is not { } first)
        {
            NoFarms.Visibility = Visibility.Visible;
            // Without farms, every farm-specific control is hidden whatever the permission is.
            // NewFarmButton keeps its permission-based visibility, so a first farm can still be
            // created.
            FarmPicker.Visibility = Hero.Visibility = TotalsRow.Visibility = Board.Visibility
                = AddAnimalButton.Visibility = EditFarmButton.Visibility = ImportHerdButton.Visibility = Visibility.Collapsed;
            return;
        }

        FarmList.ItemsSource = data.Farms;
        // Setting SelectedItem raises the selection change that runs OnFarmChanged and fills the
        // board.
        FarmList.SelectedItem = first;
        Loaded += (_, _) =>
        {
            // Registered only when farms exist, because the early return above skips this for the
            // empty case.
            Motion.RiseAll(Header, Hero, TotalsRow, Board);
        };
    }

    private void OnTarbil(object sender, RoutedEventArgs e) => Shell.ShowTarbil();

    // Yeni işletme kaydeder; sonra “Hayvan Ekle” ile sürü kulak numaralarıyla kurulur.
    private void OnNewFarm(object sender, RoutedEventArgs e)
    {
        // Captured by the save callback and read only after Show returns true. They carry the
        // server's id and name for the reload and the notice.
        string? savedId = null;
        string? savedName = null;
        var fields = new[]
        {
            new FormField("name", "İşletme adı") { Required = true, Hint = "ör. Yılmaz Süt Çiftliği" },
            new FormField("place", "Yer", FieldKind.Text) { Half = true, Hint = "ör. Silivri / İstanbul" },
            new FormField("owner", "Sahibi / sorumlusu", FieldKind.Text) { Half = true },
            new FormField("phone", "Telefon", FieldKind.Text) { Half = true },
            new FormField("holdingNo", "Tarbil işletme no", FieldKind.Text) { Half = true, Hint = "Türkvet bildirimlerinde kullanılır." },
            new FormField("campaign", "Sıradaki toplu uygulama", FieldKind.Text) { Hint = "ör. Şap aşısı. Boş bırakılabilir." },
        };
        var ok = FormDialog.Show("Yeni İşletme", "İşletmeyi kaydettikten sonra “Hayvan Ekle” ile sürüyü kulak numaralarıyla girebilirsiniz.", fields,
            async f =>
            {
                var created = await Api.PostAsync("/farms", new
                {
                    name = f["name"],
                    farmNo = f["place"],
                    managerName = f["owner"],
                    phone = f["phone"],
                    campaign = f["campaign"],
                    holdingNo = f["holdingNo"],
                });
                savedId = created.Str("id");
                savedName = created.Str("name");
            }, "İşletmeyi Kaydet");
        if (!ok) return;

        // Remembered so that the reload can select the new farm.
        FarmsData.LastFarmId = savedId;
        _reload();
        Shell.Notify($"{savedName} eklendi.");
    }

    private void OnImportHerdMenu(object sender, RoutedEventArgs e)
    {
        // The import choices live in the button's context menu. Setting PlacementTarget and IsOpen
        // opens it on an ordinary click, next to the button.
        if (ImportHerdButton.ContextMenu is not { } menu) return;
        menu.PlacementTarget = ImportHerdButton;
        menu.IsOpen = true;
    }

    private async void OnImportHerd(object sender, RoutedEventArgs e)
    {
        if (FarmList.SelectedItem is not Farm farm) return;
        try
        {
            var message = await Imports.RunHerdAsync(farm.Id, farm.Name);
            // A null message ends the handler without reloading or notifying.
            if (message is null) return;
            FarmsData.LastFarmId = farm.Id;
            _reload();
            Shell.Notify(message);
        }
        catch (ApiException ex)
        {
            // API errors are shown as a notice instead of escaping the async void handler.
            Shell.Notify(ex.Message);
        }
    }

    private async void OnHerdTemplate(object sender, RoutedEventArgs e)
    {
        try
        {
            var saved = await Imports.SaveTemplateAsync("/import/herd-template", "welvolia-suru-sablonu.xlsx");
            // A null path means nothing was saved, so no notice is shown.
            if (saved is not null) Shell.Notify($"Şablon kaydedildi: {saved}");
        }
        catch (ApiException ex)
        {
            Shell.Notify(ex.Message);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Shell.Notify($"Şablon kaydedilemedi: {ex.Message}");
        }
    }

    // Düzenle / kaldır düğmesinin düştüğü yer: işletme bilgileri + uygulama başlangıcı.
    // Toplu uygulamanın adı değişirse sürüdeki bütün hayvanlar yeniden “bekliyor” olur.
    private void OnEditFarm(object sender, RoutedEventArgs e)
    {
        if (FarmList.SelectedItem is not Farm farm) return;

        // Set inside the callback: removed when the remove box was ticked, restarted from the
        // server's "restarted" flag.
        var restarted = false;
        var removed = false;
        var fields = new[]
        {
            new FormField("name", "İşletme adı") { Required = true, Value = farm.Name },
            new FormField("place", "Yer", FieldKind.Text) { Half = true, Value = farm.RawPlace },
            new FormField("owner", "Sahibi / sorumlusu", FieldKind.Text) { Half = true, Value = farm.RawOwner },
            new FormField("phone", "Telefon", FieldKind.Text) { Half = true, Value = farm.RawPhone },
            new FormField("holdingNo", "Tarbil işletme no", FieldKind.Text) { Half = true, Value = farm.HoldingNo, Hint = "Türkvet bildirimlerinde kullanılır." },
            new FormField("campaign", "Sıradaki toplu uygulama", FieldKind.Text) { Value = farm.RawCampaign },
            new FormField("remove", "İşletmeyi kaldır (yalnızca sürüsü boşken)", FieldKind.Check)
            {
                Hint = farm.Total > 0 ? $"Sürüde {farm.Total} hayvan var; önce hayvanları sürüden çıkarın." : "Kayıt silinmez ama listede görünmez.",
            },
        };
        var ok = FormDialog.Show($"{farm.Name} · Düzenle", "Toplu uygulamanın adı değişirse yeni uygulama başlamış sayılır ve sürüdeki bütün hayvanlar yeniden “bekliyor” olur.", fields,
            async f =>
            {
                // A ticked remove box sends only the DELETE. Edits made to the other fields in the
                // same dialog are not saved.
                if (f.Checked("remove"))
                {
                    await Api.DeleteAsync($"/farms/{farm.Id}");
                    removed = true;
                    return;
                }
                var updated = await Api.PatchAsync($"/farms/{farm.Id}", new
                {
                    name = f["name"],
                    farmNo = f["place"],
                    managerName = f["owner"],
                    phone = f["phone"],
                    campaign = f["campaign"],
                    holdingNo = f["holdingNo"],
                });
                restarted = updated.Bool("restarted");
            }, "Değişiklikleri Kaydet");
        if (!ok) return;

        // After a removal no farm id is remembered. Otherwise the edited farm stays selected after
        // the reload.
        FarmsData.LastFarmId = removed ? null : farm.Id;
        _reload();
        // Three outcomes in order of priority: removed, then restarted campaign, then plain
        // update.
        Shell.Notify(removed ? $"{farm.Name} kaldırıldı." : restarted ? "İşletme güncellendi; yeni toplu uygulama için sürü yeniden bekliyor." : "İşletme güncellendi.");
    }

    // Sürüdeki tek hayvanın düzenle / kaldır düğmesi: kulak no ve kimlik (grup, ırk, adı, doğum tarihi) + sağım/sağlık/gebelik.
    private void OnEditAnimal(object sender, RoutedEventArgs e)
    {
        // The button's DataContext is the row it belongs to. The handler also needs a selected
        // farm, and it does nothing if either is missing.
        if ((sender as FrameworkElement)?.DataContext is not AnimalRow animal) return;
        if (FarmList.SelectedItem is not Farm farm) return;

        e.Handled = true; // satır tıklamasına akmasın

        // tag starts as the current ear tag and is replaced in the callback, so the notice shows
        // the tag the animal has after saving.
        var removed = false;
        var tag = animal.Tag;
        var fields = new[]
        {
            new FormField("earTag", "Kulak numarası") { Required = true, Half = true, Value = animal.Tag },
            new FormField("name", "Adı", FieldKind.Text) { Half = true, Value = animal.RawName },
            new FormField("breed", "Irk", FieldKind.Text) { Half = true, Value = animal.Breed == "—" ? "" : animal.Breed },
            new FormField("group", "Grup", FieldKind.Choice) { Options = HerdGroups.Contains(animal.Group) ? HerdGroups : [..HerdGroups, animal.Group], Value = animal.Group, Half = true },
            new FormField("birthDate", "Doğum tarihi", FieldKind.Date) { Half = true, Value = animal.BirthDate is { } born ? Fmt.Iso(born) : "" },
            new FormField("health", "Sağlık durumu", FieldKind.Choice) { Options = HealthStates, Value = HealthStates.Contains(animal.Health) ? animal.Health : HealthStates[0], Half = true },
            new FormField("milk", "Günlük süt (L)", FieldKind.Number) { Half = true, Value = animal.Milk is { } lt ? lt.ToString("0.#", Fmt.Tr) : "", Hint = "Sağılmıyorsa boş bırakın." },
            new FormField("calvingOn", "Beklenen doğum", FieldKind.Date) { Half = true, Value = animal.CalvingOn is { } due ? Fmt.Iso(due) : "", Hint = "Gebe hayvanlar için." },
            // Seçilirse hayvan sürüden çıkarılır (kayıt durur, silinmez).
            new FormField("remove", "Sürüden çıkar", FieldKind.Choice) { Options = [KeepInHerd, "Satıldı", "Öldü", "Yanlış kayıt", "Başka işletmeye gitti"], Value = KeepInHerd, Hint = "Bir neden seçerseniz hayvan sürüden çıkarılır; kayıt silinmez." },
        };
        var ok = FormDialog.Show($"{animal.DisplayName} · Düzenle", $"{farm.Name} · kulak no {animal.Tag}", fields, async f =>
        {
            // Any reason other than KeepInHerd posts a removal with that reason and skips the
            // PATCH. Field edits made in the same dialog are then dropped.
            if (f["remove"] != KeepInHerd)
            {
                await Api.PostAsync($"/farm-animals/{animal.Id}/remove", new { reason = f["remove"] });
                removed = true;
                return;
            }
            // Updated before the request. The notice uses it only when Show returns true.
            tag = f["earTag"];
            await Api.PatchAsync($"/farm-animals/{animal.Id}", new
            {
                earTag = f["earTag"],
                name = f.Text("name"),
                breed = f["breed"],
                group = f["group"],
                birthDate = f.Text("birthDate"),
                health = f["health"],
                dailyMilkLt = f.Number("milk"),
                calvingOn = f.Text("calvingOn"),
                version = animal.Version, // iyimser kilit: başkası araya girdiyse kayıt reddedilir
            });
        }, "Değişiklikleri Kaydet");
        if (!ok) return;

        FarmsData.LastFarmId = farm.Id;
        _reload();
        // A removal is reported with the old tag, because the removal path leaves tag unchanged.
        Shell.Notify(removed ? $"{animal.Tag} sürüden çıkarıldı." : $"{tag} güncellendi.");
    }

    // Tek hayvan ekle: kulak numarası zorunlu; ad ve ırk isteğe bağlı.
    private void OnAddAnimal(object sender, RoutedEventArgs e)
    {
        if (FarmList.SelectedItem is not Farm farm) return;

        // Filled from the server response, so the notice shows the tag as the server stored it.
        string? savedTag = null;
        var fields = new[]
        {
            new FormField("earTag", "Kulak numarası") { Required = true, Half = true, Hint = "ör. TR34 000123" },
            new FormField("name", "Adı", FieldKind.Text) { Half = true, Hint = "İsteğe bağlı" },
            new FormField("breed", "Irk", FieldKind.Text) { Half = true, Hint = "ör. Holstein" },
            new FormField("group", "Grup", FieldKind.Choice) { Options = HerdGroups, Value = HerdGroups[0], Half = true },
            new FormField("birthDate", "Doğum tarihi", FieldKind.Date) { Half = true },
        };
        var ok = FormDialog.Show($"{farm.Name} · Hayvan Ekle", "Kulak numarası işletme içinde tek olmalıdır.", fields,
            async f =>
            {
                var created = await Api.PostAsync($"/farms/{farm.Id}/animals", new
                {
                    earTag = f["earTag"],
                    name = f.Text("name"),
                    breed = f["breed"],
                    group = f["group"],
                    birthDate = f.Text("birthDate"),
                });
                savedTag = created.Str("earTag");
            }, "Hayvanı Ekle");
        if (!ok) return;

        FarmsData.LastFarmId = farm.Id;
        _reload();
        Shell.Notify($"{farm.Name}: {savedTag} sürüye eklendi.");
    }

    private void OnFarmChanged(object sender, SelectionChangedEventArgs e)
    {
        if (FarmList.SelectedItem is not Farm farm) return;
        // Picks on the previous farm are cleared so they are not still set when the user returns
        // to it.
        _farm?.ClearPicked();
        _farm = farm;
        FarmsData.LastFarmId = farm.Id;
        DataContext = farm; // komut çubuğu bu işletmeyi bilsin diye

        SearchBox.Text = "";
        GroupList.ItemsSource = farm.Groups;
        // The index change normally refreshes through OnGroupChanged. The explicit Refresh covers
        // the case where no SelectionChanged event is raised.
        GroupList.SelectedIndex = 0; // “Tümü” SelectionChanged'i tetikler → Refresh
        Refresh();
    }

    // Seçili gruba ve aramaya uyan hayvanları listeler.
    private void Refresh()
    {
        if (_farm is not { } farm) return;

        // Without a selected filter the label defaults to "Tümü", which matches every animal.
        var group = (GroupList.SelectedItem as StockFilter)?.Label ?? "Tümü";
        // The query is trimmed and lower-cased with Fmt.Tr, then matched with the case-sensitive
        // string.Contains. A match therefore depends on SearchText being in the same lower-case
        // form.
        var query = SearchBox.Text.Trim().ToLower(Fmt.Tr);
        _rows = farm.Animals
            .Where(a => (group == "Tümü" || a.Group == group) && (query.Length == 0 || a.SearchText.Contains(query)))
            .ToList();
        List.ItemsSource = _rows;

        // NoAnimals tells an empty herd apart from a filter that simply matches nothing, and each
        // case gets its own title and hint.
        EmptyTitle.Text = farm.NoAnimals ? "Bu işletmede kayıtlı hayvan yok" : "Eşleşen hayvan yok";
        EmptyHint.Text = farm.NoAnimals ? "Hayvan kayıtları eklendiğinde burada listelenir." : "Aramayı veya grubu değiştirin.";
        EmptyState.Visibility = _rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        CountText.Text = farm.CountText(_rows.Count);
        SyncAllBox();
    }

    /// <summary>
    /// An empty list leaves the box unchecked. Without the Count check, All would return true for
    /// zero rows.
    /// </summary>
    private void SyncAllBox() => AllBox.IsChecked = _rows.Count > 0 && _rows.All(a => a.Picked);

    private void OnGroupChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Replacing ItemsSource can raise this event with no selection. That case is skipped, and
        // the following index change refreshes the list instead.
        if (GroupList.SelectedItem is not null) Refresh();
    }

    private void OnSearchChanged(object? sender, TextChangedEventArgs e)
    {
        SearchHint.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // IsInitialized keeps text changes made while the XAML loads from running Refresh before
        // the view is ready.
        if (IsInitialized && GroupList.SelectedItem is not null) Refresh();
    }

    /// <summary>The nearest visual ancestor (or the element itself) of the given type.</summary>
    private static T? FindParent<T>(DependencyObject? child) where T : DependencyObject
    {
        // Walks visual parents, falling back to logical parents for non-visual elements such as
        // text runs. The walk stops at the first T or at the root. If the child is already a T, it
        // is returned unchanged.
        while (child is not null and not T)
            child = child is System.Windows.Media.Visual ? System.Windows.Media.VisualTreeHelper.GetParent(child) : LogicalTreeHelper.GetParent(child);
        return child as T;
    }

    private void OnRowClick(object sender, MouseButtonEventArgs e)
    {
        // Onay kutusuna ya da düzenleme düğmesine basılınca satırın davranışı da çalışmasın diye.
        if (e.OriginalSource is DependencyObject src && FindParent<ButtonBase>(src) is not null) return;
        // A click anywhere else on the row flips that animal's pick.
        if (sender is FrameworkElement { DataContext: AnimalRow a }) a.Picked = !a.Picked;
        SyncAllBox();
    }

    // Onay kutusunun olayı satır tıklamasına gitmiyor; bunu da burada izliyoruz.
    private void OnRowTick(object? sender, RoutedEventArgs e) => SyncAllBox();

    private void OnToggleAll(object sender, RoutedEventArgs e)
    {
        var all = AllBox.IsChecked == true;
        // Only the visible rows change, so hidden animals keep their picks.
        foreach (var a in _rows) a.Picked = all;
    }

    // Uygulama bekleyen hayvanların hepsini işaretler; hepsi görünsün diye filtreler sıfırlanır.
    private void OnPickDue(object sender, RoutedEventArgs e)
    {
        if (_farm is not { } farm) return;
        // Clearing the search and choosing the first group makes every picked animal visible.
        SearchBox.Text = "";
        GroupList.SelectedIndex = 0;
        farm.PickDue();
        // Refresh rebinds the rows and updates the header check box after PickDue changes the
        // picks.
        Refresh();
    }

    private void OnClearPicked(object sender, RoutedEventArgs e)
    {
        _farm?.ClearPicked();
        AllBox.IsChecked = false;
    }

    // İşaretli hayvanlara toplu uygulama kaydeder; ürün, parti no, doz ve arınma süresi saklanır.
    private void OnRecord(object sender, RoutedEventArgs e)
    {
        // Nothing happens until at least one animal is picked.
        if (_farm is not { } farm || farm.PickedCount == 0) return;
        // The picked tags are taken before the dialog opens, so the request sends exactly the
        // animals counted in its message.
        var tags = farm.PickedTags;
        var applied = 0;

        var fields = new[]
        {
            new FormField("product", "Ürün adı") { Hint = "ör. Şap aşısı" },
            new FormField("lot", "Parti no", FieldKind.Text) { Half = true },
            new FormField("dose", "Doz", FieldKind.Text) { Half = true },
            new FormField("withdrawal", "Arınma süresi (gün)", FieldKind.Number) { Hint = "Süt ve et için bekleme süresi; boş bırakılabilir." },
        };
        var ok = FormDialog.Show($"{farm.Campaign} · Toplu Uygulama", $"{tags.Count} hayvan seçildi; {farm.PickedDue} tanesi uygulama bekliyor. Uygulanan hayvanlar ve parti numarası olduğu gibi saklanır.", fields,
            async f =>
            {
                // An empty field is allowed. A negative number is rejected before any request is
                // sent.
                var withdrawal = f.Whole("withdrawal");
                if (withdrawal is < 0) throw new ApiException("Arınma süresi eksi olamaz.", 400);

                var result = await Api.PostAsync($"/farms/{farm.Id}/batch-treatments", new
                {
                    earTags = tags,
                    product = f.Text("product"),
                    lotCode = f.Text("lot"),
                    dose = f.Text("dose"),
                    withdrawalDays = withdrawal,
                });
                // The server's applied count is shown. It can be lower than the number of tags
                // sent.
                applied = result.Int("applied");
            }, "Uygulamayı Kaydet");
        if (!ok) return;

        FarmsData.LastFarmId = farm.Id;
        _reload();
        // CampaignLower is the campaign name as used inside the sentence.
        Shell.Notify($"{farm.Name}: {applied} hayvana {farm.CampaignLower} uygulaması kaydedildi.");
    }
}
