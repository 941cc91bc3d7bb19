/*
 * Runs a WPF setup wizard built entirely in code, whose pages are rebuilt by Show from the title
 * of the current step in _titles. The step list depends on the chosen role and on whether earlier
 * data exists: a client gets four steps, a fresh install gets six including the admin account, and
 * a reinstall over existing data gets five. NextAsync validates the current page, copies accepted
 * values into the _options record through with-expressions, and then either advances with Show or
 * calls InstallAsync. InstallAsync runs Installer.InstallAsync off the UI thread and then shows
 * the final page. The _busy flag is shared by the Back and Next buttons, the LAN search, the
 * install and the window's Closing handler, so no second operation starts while one is running.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WELVOLIA.Licensing;
using WELVOLIA.Lan;
namespace WELVOLIA.Setup;
/// <summary>
/// WELVOLIA kurulum sihirbazı: kurulum türünü sorar, lisans anahtarını doğrular, ilk yönetici hesabını oluşturur ve programı kurar.
/// </summary>
public sealed class Wizard : Window
{
    /// <summary>
    /// Parses a colour string through BrushConverter; the null-forgiving cast assumes every string
    /// passed in is a valid colour.
    /// </summary>
    private static Brush Hex(string hex) => (Brush)new BrushConverter().ConvertFromString(hex)!;

    private static readonly Brush Navy = Hex("#10243A");
    private static readonly Brush Teal = Hex("#0F8F86");
    private static readonly Brush Mute = Hex("#6B7A8A");
    private static readonly Brush Line = Hex("#DCE3EA");
    private static readonly Brush Canvas = Hex("#F3F6FA");

    /// <summary>
    /// Not readonly because each accepted page replaces it with a modified copy; InstallAsync hands
    /// the final copy to the installer.
    /// </summary>
    private Options _options;
    private readonly bool _update, _fresh;
    /// <summary>
    /// Title returned by the server probe, shown in the client summary on the final page with
    /// "WELVOLIA" as fallback.
    /// </summary>
    private string? _serverTitle;
    private LicenseGrant? _grant;              // doğrulanan lisans anahtarı bilgisi
    /// <summary>
    /// Host of the page on screen; Show swaps its content on every step.
    /// </summary>
    private readonly ContentControl _page = new();
    private readonly StackPanel _steps = new() { Margin = new Thickness(26, 26, 22, 0) };
    private readonly Button _back = new(), _next = new();
    private readonly TextBlock _error = new()
    { Foreground = Hex("#B23C35"), FontSize = 13, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
      Margin = new Thickness(0, 14, 0, 0), Visibility = Visibility.Collapsed };

    /// <summary>
    /// These input controls live for the whole wizard and are re-added to a new panel each time
    /// their page is shown, which is why Show first detaches the old page with Release.
    /// </summary>
    private readonly TextBox _folder = new(), _key = new(), _name = new(), _email = new(), _server = new();
    private readonly RadioButton _single = new(), _main = new(), _client = new();
    private readonly Button _find = new() { Content = "Ağda Bul" };
    private readonly TextBlock _found = new()
    { FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(26, 6, 0, 0) };
    private readonly PasswordBox _password = new(), _repeat = new();
    private readonly ProgressBar _bar = new()
    { Height = 10, Minimum = 0, Maximum = 100, Foreground = Teal, Background = Hex("#E3E9EF"), BorderThickness = new(0) };
    private readonly TextBlock _progressText = new() { FontSize = 13.5, Foreground = Mute, Margin = new(0, 12, 0, 0) };
    /// <summary>
    /// Show and NextAsync switch on these exact strings, and InstallAsync finds pages with IndexOf,
    /// so renaming a title must be mirrored in all three places.
    /// </summary>
    private string[] _titles = Array.Empty<string>();
    /// <summary>
    /// Index into _titles of the page currently shown.
    /// </summary>
    private int _step;
    /// <summary>
    /// _busy blocks navigation, LAN search and closing during async work; _done is set only after a
    /// successful install and selects the final page's wording and button.
    /// </summary>
    private bool _busy, _done;

    public Wizard(Options options)
    {
        _options = options;
        // _update means an installed folder already exists, and _fresh means the data folder holds
        // no earlier data; the two are independent. _fresh alone decides whether the admin page
        // appears and whether the license key may be left empty.
        _update = Installer.InstalledFolder() is not null;
        _fresh = !Installer.HasExistingData(options.DataFolder);
        Title = "WELVOLIA Kurulum";
        Width = 800; Height = 560; ResizeMode = ResizeMode.CanMinimize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        FontFamily = new FontFamily("Segoe UI");
        Background = Brushes.White;
        Foreground = Navy;

        (options.IsClient ? _client : options.Share ? _main : _single).IsChecked = true;
        _server.Text = options.ServerUrl ?? "";
        foreach (var radio in new[] { _single, _main, _client })
        {
            // The shared group name keeps the three role choices mutually exclusive.
            radio.GroupName = "tur";
            radio.FontSize = 14.5;
            radio.FontWeight = FontWeights.SemiBold;
            radio.Foreground = Navy;
            radio.Margin = new(0, 16, 0, 0);
            radio.VerticalContentAlignment = VerticalAlignment.Center;
            // Changing the role changes the step list, so the titles are recomputed on every
            // selection.
            radio.Checked += (_, _) => SetTitles();
        }
        _single.Content = "Tek bilgisayar";
        _main.Content = "Ana bilgisayar (klinikte birden çok bilgisayar var)";
        _client.Content = "Ek bilgisayar (ana bilgisayara bağlan)";
        System.Windows.Automation.AutomationProperties.SetName(_single, "Tek bilgisayar");
        System.Windows.Automation.AutomationProperties.SetName(_main, "Ana bilgisayar");
        System.Windows.Automation.AutomationProperties.SetName(_client, "Ek bilgisayar");

        Dress(_find, primary: false); _find.Height = 40; _find.MinWidth = 104; _find.Margin = new Thickness(10, 0, 0, 0);
        _find.Click += async (_, _) => await FindAsync();
        SetTitles();

        // Sol kenar çubuğu: kurulum adımları.
        var sidebar = new Border { Width = 232,
            Background = new LinearGradientBrush((Hex("#10243A") as SolidColorBrush)?.Color ?? Colors.Black, ((SolidColorBrush)Hex("#12565B")).Color, 55) };
        var side = new DockPanel();
        var brand = new StackPanel { Margin = new Thickness(26, 30, 22, 0) };
        brand.Children.Add(new TextBlock { Text = "WELVOLIA", Foreground = Brushes.White, FontSize = 22, FontWeight = FontWeights.Bold });
        brand.Children.Add(new TextBlock { Text = "Veteriner Yönetim Platformu", Foreground = Hex("#A9BCCD"), FontSize = 12, Margin = new(0, 2, 0, 0) });
        DockPanel.SetDock(brand, Dock.Top);
        side.Children.Add(brand);
        var version = new TextBlock { Text = "Sürüm " + Installer.Version, Foreground = Hex("#7F93A6"), FontSize = 11.5, Margin = new(26, 0, 0, 20), VerticalAlignment = VerticalAlignment.Bottom };
        DockPanel.SetDock(version, Dock.Bottom);
        side.Children.Add(version);
        // Added last so it fills the space between the brand at the top and the version docked at
        // the bottom.
        side.Children.Add(_steps);
        sidebar.Child = side;

        Dress(_back, false); _back.Content = "Geri";
        // Ignored while work is running and on the first page.
        _back.Click += (_, _) => { if (!_busy && _step > 0) Show(_step - 1); };
        Dress(_next, true); _next.IsDefault = true;
        // Next is the default button, so pressing Enter also runs NextAsync.
        _next.Click += async (_, _) => await NextAsync();
        System.Windows.Automation.AutomationProperties.SetName(_next, "İleri");
        var bottom = new StackPanel
        { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new(0, 0, 30, 24) };
        bottom.Children.Add(_back); bottom.Children.Add(_next);

        var content = new DockPanel();
        DockPanel.SetDock(bottom, Dock.Bottom); content.Children.Add(bottom);
        _page.Margin = new(36, 34, 36, 0);
        content.Children.Add(_page);

        var root = new DockPanel();
        DockPanel.SetDock(sidebar, Dock.Left);
        root.Children.Add(sidebar);
        root.Children.Add(content);
        Content = root;
        // Upper casing converts letters as they are typed, so a key entered in lowercase appears
        // in capitals before it is normalized.
        _folder.Text = options.Folder; _key.Text = options.Key; _key.CharacterCasing = CharacterCasing.Upper;
        // İşlem sürüyorken pencere kapatılırsa yarım kurulumu bırakmamak için.
        Closing += (_, e) =>
        {
            // Keeps the window open while _busy is set; once the running operation clears the
            // flag, closing works normally.
            if (_busy)
            {
                e.Cancel = true;
                System.Windows.MessageBox.Show(this, "Kurulum sürüyor; lütfen bitmesini bekleyin.", "WELVOLIA Kurulum");
            }
        };
        // Starts on the welcome page; the step list was already computed by SetTitles above.
        Show(0);
    }

    private void SetTitles()
    {
        // Example: the client role gives 4 steps with "Kurulum" at index 2, a fresh single or main
        // install gives 6 with it at index 4, and existing data gives 5 with it at index 3.
        _titles = _client.IsChecked == true
            ? new[] { "Hoş geldiniz", "Kurulum türü", "Kurulum", "Bitti" }
            : _fresh ? new[] { "Hoş geldiniz", "Kurulum türü", "Lisans anahtarı", "Yönetici hesabı", "Kurulum", "Bitti" }
            : new[] { "Hoş geldiniz", "Kurulum türü", "Lisans anahtarı", "Kurulum", "Bitti" };
        // Redraws the sidebar only while the role page is showing, since that is where the choice
        // changes; Math.Min keeps the index inside a shorter list. Before the window has loaded,
        // Show draws the steps itself.
        if (IsLoaded && _titles[Math.Min(_step, _titles.Length - 1)] == "Kurulum türü") DrawSteps(_step);
        // The server address box and search button are usable only for the client role.
        _server.IsEnabled = _find.IsEnabled = _client.IsChecked == true;
    }

    private void DrawSteps(int step)
    {
        // The sidebar list is rebuilt from scratch on every call.
        _steps.Children.Clear();
        for (var i = 0; i < _titles.Length; i++)
        {
            _steps.Children.Add(new TextBlock
            {
                Text = (i < step ? "✓" : (i + 1).ToString()) + "   " + _titles[i],
                Foreground = i == step ? Brushes.White : Hex(i < step ? "#7FE3D9" : "#7F93A6"),
                FontSize = 13.5, FontWeight = i == step ? FontWeights.Bold : FontWeights.Normal,
                Margin = new(0, 0, 0, 14),
            });
        }
    }

    private async Task FindAsync()
    {
        // Shares _busy with NextAsync, so a search never overlaps a server probe or an install.
        if (_busy) return;
        // Also clears any earlier error message.
        _busy = true; _find.IsEnabled = false; _find.Content = "Aranıyor…"; Fail(null);
        try
        {
            // An empty result leaves the address box as the user typed it and only shows the hint
            // below.
            var servers = await WELVOLIA.Lan.LanDiscovery.FindAsync(2500, 51870);
            if (servers.Count == 0)
            {
                _found.Foreground = Hex("#B23C35");
                _found.Text = "Ağda ana bilgisayar bulunamadı. Ana bilgisayarın açık olduğunu ve kurulumunda " +
                              "“Ana bilgisayar” seçildiğini denetleyin ya da adresini elle yazın (ana bilgisayarda " +
                              "Ayarlar ekranının altında yazar).";
                return;
            }
            // Only the first server found fills the address and has its id stored in the options;
            // all found servers are listed in the message.
            _server.Text = servers[0].Url;
            _options = _options with { ServerId = servers[0].Id };
            _found.Foreground = Hex("#0F6B4C");
            _found.Text = "✓ Bulundu: " + string.Join("  ·  ",
                servers.Select(s => $"{(s.Clinic.Length > 0 ? s.Clinic : "WELVOLIA")} ({s.Name}, {s.Url})"));
        }
        finally { _busy = false; _find.Content = "Ağda Bul"; _find.IsEnabled = _client.IsChecked == true; }
    }

    // --- sayfa şablonları --------------------------------------------------------------

    private static void Dress(Button button, bool primary)
    {
        // Shared button styling: primary buttons are filled teal, others are white with a thin
        // border.
        button.MinWidth = 118; button.Height = 40; button.Margin = new(10, 0, 0, 0);
        button.FontSize = 14; button.FontWeight = FontWeights.SemiBold; button.Cursor = System.Windows.Input.Cursors.Hand;
        button.Background = primary ? Teal : Brushes.White;
        button.Foreground = primary ? Brushes.White : Navy;
        button.BorderBrush = primary ? Teal : Line;
        button.Padding = new(18, 0, 18, 0);
    }

    private static TextBlock Heading(string text) => new() { Text = text, FontSize = 25, FontWeight = FontWeights.Bold };

    private static TextBlock Text(string text, double top = 10) => new()
    { Text = text, FontSize = 13.5, Foreground = Mute, TextWrapping = TextWrapping.Wrap, LineHeight = 20, Margin = new(0, top, 0, 0) };

    private static void Field(Panel panel, string label, Control box, string name, string? hint = null)
    {
        panel.Children.Add(new TextBlock
        { Text = label, FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = Hex("#42526A"), Margin = new(0, 14, 0, 5) });
        // Gives every field the same height and padding, plus an automation name for screen
        // readers.
        box.Height = 40; box.Padding = new(10, 0, 10, 0); box.VerticalContentAlignment = VerticalAlignment.Center;
        box.FontSize = 14; box.BorderBrush = Line;
        System.Windows.Automation.AutomationProperties.SetName(box, name);
        panel.Children.Add(box);
        if (hint is not null)
            panel.Children.Add(new TextBlock { Text = hint, FontSize = 12, Foreground = Mute, Margin = new(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap });
    }

    /// <summary>
    /// Null hides the error line; any other text, even an empty string, makes it visible.
    /// </summary>
    private void Fail(string? message) { _error.Text = message ?? ""; _error.Visibility = message is null ? Visibility.Collapsed : Visibility.Visible; }

    private static void Release(object? element)
    {
        // WPF lets an element have only one logical parent, so the field controls, radios and
        // progress bar must be detached from the old page before the next page can add them again.
        // Only Panel and Border are descended; other containers are left attached.
        switch (element)
        {
            case Panel panel:
                // Descendants are released depth-first before this panel lets go of its own
                // children.
                foreach (var child in panel.Children.Cast<object>().ToList()) Release(child);
                panel.Children.Clear();
                break;
            case Border border:
                // The progress bar sits inside a Border on the install page, so borders are
                // unwrapped too.
                Release(border.Child);
                border.Child = null;
                break;
        }
    }

    // --- gezinti -----------------------------------------------------------------------

    private void Show(int step)
    {
        // The old page is released before any control is re-added, and the error line is hidden
        // because each page starts without one.
        _step = step;
        Release(_page.Content);
        _page.Content = null;
        Fail(null);
        DrawSteps(step);
        // step must be a valid index into the current _titles.
        string title = _titles[step];
        var panel = new StackPanel();

        // Back is shown only from the second page on, and never on the install or final page.
        _back.Visibility = step > 0 && title != "Kurulum" && title != "Bitti" ? Visibility.Visible : Visibility.Collapsed;
        _next.Content = "İleri";
        // Each page starts from the default Next label and state; individual cases override them.
        _next.IsEnabled = true;

        switch (title)
        {
            case "Hoş geldiniz":
                panel.Children.Add(Heading(_update ? "WELVOLIA'i Güncelleyin" : "WELVOLIA'e Hoş Geldiniz"));
                panel.Children.Add(Text(_update
                    ? "Bu bilgisayarda WELVOLIA kurulu. Kurulum program dosyalarını yeniler; hasta kayıtlarınıza, ayarlarınıza ve yedeklerinize dokunmaz."
                    : "Bu sihirbaz WELVOLIA'i bilgisayarınıza kurar ve lisans anahtarınızla etkinleştirir. Kurulum için internet bağlantısı gerekir (lisans bir kez doğrulanır)."));
                Field(panel, "Kurulum klasörü", _folder, "Kurulum klasörü",
                    $"Yönetici izni gerekmez. Hasta kayıtları ayrı bir klasörde tutulur: {_options.DataFolder ?? Installer.DefaultDataFolder}");
                panel.Children.Add(Text("Kurulumdan sonra masaüstünde ve Başlat menüsünde WELVOLIA kısayolu oluşur. Hatırlatmalar ve otomatik yedek için programın sunucu parçası Windows açılışında kendiliğinden başlar.", 18));
                break;

            case "Kurulum türü":
                panel.Children.Add(Heading("Kurulum Türü"));
                panel.Children.Add(Text("Klinikte birden çok bilgisayar varsa hepsi aynı kayıtları görür: veriler tek bir ana bilgisayarda durur, diğer bilgisayarlar ağ üzerinden ona bağlanır.", 8));
                panel.Children.Add(_single);
                panel.Children.Add(WizardText.Indent(Text("Program yalnızca bu bilgisayarda kullanılacak.", 2)));
                panel.Children.Add(_main);
                panel.Children.Add(WizardText.Indent(Text("Veriler bu bilgisayarda durur; diğer bilgisayarlar buna bağlanır. Bu bilgisayar mesai boyunca açık kalmalıdır. Kurulum, Windows Güvenlik Duvarı'na izin eklemek için bir kez onay ister.", 2)));
                panel.Children.Add(_client);
                panel.Children.Add(WizardText.Indent(Text("Bu bilgisayara veri kaydedilmez; lisans anahtarı da gerekmez. Önce ana bilgisayarın kurulumu tamamlanmış olmalıdır.", 2)));
                // The search button is docked right and the address box fills the rest of the row.
                var find = new DockPanel { Margin = new(26, 8, 0, 0) };
                DockPanel.SetDock(_find, Dock.Right);
                find.Children.Add(_find);
                // Styled inline rather than through Field because this box has no label of its
                // own.
                _server.Height = 40; _server.Padding = new(10, 0, 10, 0); _server.VerticalContentAlignment = VerticalAlignment.Center;
                _server.FontSize = 14; _server.BorderBrush = Line;
                System.Windows.Automation.AutomationProperties.SetName(_server, "Ana bilgisayar adresi");
                find.Children.Add(_server);
                panel.Children.Add(find);
                panel.Children.Add(_found);
                // Runs again so the sidebar and the enabled state of the address controls match
                // the selected radio when the page appears.
                SetTitles();
                break;

            case "Lisans anahtarı":
                panel.Children.Add(Heading("Lisans Anahtarı"));
                panel.Children.Add(Text(_fresh
                    ? "Size verilen lisans anahtarını girin. Anahtar internet üzerinden doğrulanır ve lisansın kayıtlı olduğu kliniğin adı programa işlenir."
                    : "Bu bilgisayarda önceki kurulumun verileri bulundu. Lisans anahtarınızı girin; kayıtlarınız olduğu gibi kalır. Lisansınız hâlâ geçerliyse alanı boş bırakabilirsiniz."));
                Field(panel, "Lisans anahtarı", _key, "Lisans anahtarı", "NESTA-XXXX-XXXX-XXXX biçimindedir. Küçük harfle ve tiresiz de yazabilirsiniz.");
                // After a successful check, returning to this page shows the verified company and
                // the licence end date.
                if (_grant is not null)
                    panel.Children.Add(new Border
                    {
                        Background = Hex("#E3F6EF"), CornerRadius = new(10), Padding = new(14, 11, 14, 11), Margin = new(0, 16, 0, 0),
                        Child = new TextBlock
                        {
                            Text = $"✓  {_grant.Company}\nLisans {_grant.EndDate:dd.MM.yyyy} tarihine kadar geçerli.",
                            Foreground = Hex("#0F6B4C"), FontSize = 13.5, FontWeight = FontWeights.SemiBold, LineHeight = 21,
                        },
                    });
                _next.Content = "Doğrula ve İlerle";
                break;

            case "Yönetici hesabı":
                panel.Children.Add(Heading("İlk Yönetici Hesabı"));
                // This page is reached only after activation succeeds in a fresh install, so
                // _grant is set here.
                panel.Children.Add(Text($"{_grant?.Company} için programa bu hesapla giriş yapacaksınız. Diğer kullanıcıları (hekim, sekreter) sonra Ayarlar'dan eklersiniz."));
                Field(panel, "Adınız", _name, "Yönetici adı");
                Field(panel, "E-posta (giriş için)", _email, "Yönetici e-postası");
                var pair = new Grid();
                pair.ColumnDefinitions.Add(new ColumnDefinition());
                // The middle column is a fixed 14-unit gap between the two password fields.
                pair.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
                pair.ColumnDefinitions.Add(new ColumnDefinition());
                var left = new StackPanel(); var right = new StackPanel();
                Field(left, "Şifre", _password, "Yönetici şifresi", "En az 8 karakter.");
                Field(right, "Şifre (yeniden)", _repeat, "Yönetici şifresi yeniden");
                Grid.SetColumn(right, 2);
                pair.Children.Add(left); pair.Children.Add(right);
                panel.Children.Add(pair);
                _next.Content = "Kur";
                break;

            case "Kurulum":
                panel.Children.Add(Heading("Kuruluyor…"));
                panel.Children.Add(Text("Program dosyaları kopyalanıyor ve lisans etkinleştiriliyor. Bu birkaç dakika sürebilir.", 10));
                panel.Children.Add(new Border { Margin = new(0, 30, 0, 0), Child = _bar });
                panel.Children.Add(_progressText);
                // Bu adımda ilerlemenin kendi yolu var: kullanıcı yarıda yeni bir kurulum başlatmasın.
                _next.IsEnabled = false;
                break;

            case "Bitti":
                // _done is false when InstallAsync caught an error; the reason itself is placed in
                // the error line by Fail after this page is built.
                panel.Children.Add(Heading(_done ? "Kurulum Tamamlandı" : "Kurulum Tamamlanamadı"));
                // The summary is chosen by _options.IsClient, which follows ServerUrl: picking the
                // extra-computer role in the wizard sets ServerUrl.
                string summary = !_options.IsClient
                    ? "WELVOLIA" + (_grant is null ? "" : " - " + _grant.Company) + " kullanıma hazır." +
                      (_fresh ? $"\n\nGiriş için e-posta: {_email.Text.Trim()}\nŞifreniz kurulumda belirlediğiniz şifredir." : "\n\nKayıtlarınız ve kullanıcılarınız olduğu gibi duruyor.") +
                      (!_options.Share ? "" :
                        "\n\nDiğer bilgisayarlara aynı kurulum dosyasını çalıştırıp “Ek bilgisayar”ı seçin; “Ağda Bul” bu bilgisayarı bulur." +
                        (Installer.FirewallAllowed is false
                            ? "\nDikkat: Güvenlik duvarı izni eklenemedi (onay verilmedi). Diğer bilgisayarlar bağlanamazsa kurulumu yeniden çalıştırıp onay verin." : "") +
                        (WELVOLIA.Lan.LanDiscovery.LocalAddresses() is { Count: > 0 } addresses
                            ? "\nBu bilgisayarın adresi: " + string.Join(" ya da ", addresses.Select(a => $"http://{a}:{Installer.LastPort}"))
                            : "")) +
                      "\n\nVerilerinizi korumak için Ayarlar > Google Drive Yedeği'nden yedeklemeyi açmanızı öneririz."
                    : (_serverTitle ?? "WELVOLIA") + $" bu bilgisayarda kullanıma hazır.\n\nAna bilgisayar: {_options.ServerUrl}\nAna bilgisayarda tanımlı kullanıcı hesabınızla (e-posta ve şifre) giriş yapın. Yeni kullanıcıları yönetici Ayarlar > Kullanıcılar'dan ekler.";
                // On failure only a generic instruction is shown here, and the actual reason
                // appears in the error line below it.
                panel.Children.Add(Text(_done ? summary : "Aşağıdaki sorunu giderip kurulumu yeniden çalıştırın.", 10));
                _next.Content = _done ? "WELVOLIA'i Başlat" : "Kapat";
                break;
        }

        // The single error line is reused on every page and always placed last.
        panel.Children.Add(_error);
        _page.Content = panel;
        (_page.Content as Panel)?.Dispatcher.BeginInvoke(() => (title switch
        {
            "Lisans anahtarı" => (Control)_key,
            "Yönetici hesabı" => _name,
            _ => _next,
        }).Focus());
    }

    private async Task NextAsync()
    {
        // Clicks during async work are dropped, not queued.
        if (_busy) return;
        Fail(null);
        switch (_titles[_step])
        {
            case "Hoş geldiniz":
                var folder = _folder.Text.Trim();
                // Needs at least 4 characters and a rooted path: "C:\" (3 characters) is rejected,
                // "C:\App" is accepted, and a relative path fails the root test.
                if (folder.Length < 4 || !System.IO.Path.IsPathRooted(folder)) { Fail("Geçerli bir kurulum klasörü yazın."); return; }
                _options = _options with { Folder = folder };
                Show(_step + 1);
                break;

            case "Kurulum türü":
                if (_client.IsChecked == true)
                {
                    // A null result means the input could not be turned into an address; only the
                    // normalized form is probed and stored.
                    var url = Installer.NormalizeServerUrl(_server.Text);
                    if (url is null) { Fail("Ana bilgisayarın adresini yazın (ör. 192.168.1.10) ya da “Ağda Bul”a basın."); return; }
                    // Next is disabled during the probe; the finally block re-enables it whether
                    // the probe succeeds or fails.
                    _busy = true; _next.IsEnabled = false; _next.Content = "Bağlanılıyor…";
                    try
                    {
                        var (ok, title) = await Installer.ProbeServerAsync(url);
                        // On failure the second tuple value carries the error text shown to the
                        // user.
                        if (!ok) { Fail(title); _next.Content = "İleri"; return; }
                        _serverTitle = title;
                        // Share is forced off because a client does not host data.
                        _options = _options with { ServerUrl = url, Share = false };
                    }
                    finally { _busy = false; _next.IsEnabled = true; }
                    // SetTitles switches to the four-step client list first, so InstallAsync finds
                    // the install page at its client index; a client skips the license and admin
                    // pages.
                    SetTitles(); await InstallAsync();
                }
                else
                {
                    // Leaving the client role clears any server address and id picked up by an
                    // earlier search or probe.
                    _options = _options with { ServerUrl = null, ServerId = null, Share = _main.IsChecked == true };
                    SetTitles(); Show(_step + 1);
                }
                break;

            case "Lisans anahtarı":
                var key = LicenseServer.NormalizeKey(_key.Text);
                // Önceki kurulumun üzerine geliniyorsa anahtar zorunlu değil.
                if (key.Length == 0 && !_fresh)
                {
                    // Stored as an empty key, and installation starts without contacting the
                    // license server.
                    _options = _options with { Key = "" };
                    await InstallAsync();
                    break;
                }
                // The format is checked locally before any network call.
                if (!LicenseServer.IsValidKey(key))
                { Fail("Lisans anahtarı NESTA-XXXX-XXXX-XXXX biçiminde olmalı."); return; }
                _busy = true; _next.IsEnabled = false; _next.Content = "Doğrulanıyor…";
                try
                {
                    // 20-second timeout; the client is disposed when the try block ends.
                    using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(20) };
                    // The machine identity is taken from the data folder in use, falling back to
                    // the default folder.
                    var reply = await LicenseServer.ActivateAsync(http, _options.LicenseServerUrl ?? "https://license.vendor.example", key, MachineIdentity.Get(_options.DataFolder ?? Installer.DefaultDataFolder), null);
                    // A failed reply and a missing grant both count as failure; the server's
                    // message is shown and the button label is restored.
                    if (!reply.Ok || reply.Grant is null) { Fail(reply.Message); _next.Content = "Doğrula ve İlerle"; return; }
                    _grant = reply.Grant;
                    // Only the normalized key is kept in the options.
                    _options = _options with { Key = key };
                }
                finally { _busy = false; _next.IsEnabled = true; }
                // Only a fresh install needs the admin page; over existing data, installation
                // starts at once.
                if (_fresh) Show(_step + 1); else await InstallAsync();
                break;

            case "Yönetici hesabı":
                if (_name.Text.Trim().Length < 2) { Fail("Adınızı yazın."); return; }
                // A loose check: any text with an @ and no spaces passes, for example "a@b".
                if (!_email.Text.Contains('@') || _email.Text.Contains(' ')) { Fail("Geçerli bir e-posta adresi yazın."); return; }
                // Matches the 8-character hint shown under the password field.
                if (_password.Password.Length < 8) { Fail("Şifre en az 8 karakter olmalı."); return; }
                if (_password.Password != _repeat.Password) { Fail("Şifreler aynı değil."); return; }
                _options = _options with
                {
                    AdminName = _name.Text.Trim(),
                    AdminEmail = _email.Text.Trim(),
                    AdminPassword = _password.Password,
                };
                await InstallAsync();
                break;

            case "Bitti":
                // Launches the program only after a successful install; the window closes either
                // way, and since _busy is false by now the Closing handler allows it.
                if (_done) Installer.Launch(_options.Folder);
                Close();
                break;
        }
    }

    private async Task InstallAsync()
    {
        // The install page is found by title because its index differs between the step lists (2,
        // 3 or 4).
        Show(Array.IndexOf(_titles, "Kurulum"));
        // Set after Show so the install page is drawn first; from here on Back, Next and closing
        // are blocked.
        _busy = true;
        string? problem = null;
        try
        {
            // The installer runs on a thread-pool thread, and each progress report is marshalled
            // to the UI thread before it touches the bar and label. Task.Run unwraps the returned
            // task, so the await waits for the whole install and rethrows its exceptions.
            await Task.Run(() => Installer.InstallAsync(_options, (text, percent) => Dispatcher.BeginInvoke(() =>
            { _bar.Value = percent; _progressText.Text = text; })));
            _done = true;
        }
        catch (InstallException ex)
        {
            // Expected failures become a message on the final page; exception types not listed
            // here are not caught in this method.
            problem = ex.Message;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or HttpRequestException)
        {
            problem = ex.Message;
        }
        finally
        {
            _busy = false;
            // Şifre işi bitince bellekte kalmaz.
            _password.Clear(); _repeat.Clear(); _options = _options with { AdminPassword = "" };
        }
        // Show clears the error line, so Fail must come after it to keep the problem visible.
        Show(Array.IndexOf(_titles, "Bitti"));
        Fail(problem);
    }
}
