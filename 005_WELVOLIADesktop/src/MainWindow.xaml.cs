/*
 * Hosts one screen at a time in `Host` and swaps it when a sidebar key or another screen's
 * callback asks for a new view. Every `Show*` method funnels into `Navigate`, which syncs case
 * photos, awaits the view's builder and keeps only the result of the newest request. The
 * `_navigation` ticket, the `_current` replay delegate and the `_alerts` snapshot are shared
 * between navigation, the refresh button and the bell menu. Alerts reload every minute and after
 * each successful navigation. Session expiry, a license demand, logout and backup restore all
 * close the window through `BackToLogin`.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Input;
using System.Text.Json;
using WELVOLIA.Desktop.Views;
using WELVOLIA.Desktop.Services;

namespace WELVOLIA.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Bound as the `DataContext`; its `SetActive` and `Item(key).Badge` drive the sidebar
    /// highlight and badges.
    /// </summary>
    private readonly ShellState _shell = new();
    /// <summary>
    /// The interval here is only a default, because `Notify` overwrites it on every call.
    /// </summary>
    private readonly DispatcherTimer _toastTimer = new() { Interval = TimeSpan.FromSeconds(3.6) };
    private readonly DispatcherTimer _alertTimer = new() { Interval = TimeSpan.FromSeconds(60) };
    /// <summary>
    /// Stays null until the first successful `RefreshAlertsAsync`, so `OnBell` shows a placeholder
    /// header until then.
    /// </summary>
    private AlertFeed? _alerts;
    /// <summary>
    /// Replays the most recent `Navigate` call for the refresh button, rerunning its builder so the
    /// data is fetched again.
    /// </summary>
    private Func<Task>? _current;
    /// <summary>
    /// Increments on every navigation; only the call holding the latest value may write to `Host`
    /// or the error panel.
    /// </summary>
    private int _navigation;
    /// <summary>
    /// Set once, so a second trigger (for example expiry and a license demand together) cannot
    /// close the window or reopen login twice.
    /// </summary>
    private bool _closingForLogin;

    public MainWindow()
    {
        InitializeComponent();
        DataContext = _shell;
        _toastTimer.Tick += (_, _) => HideToast();
        // `handledEventsToo` lets clicks that a button's own handler already marked handled still
        // reach `OnAnyClick`.
        AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnAnyClick), handledEventsToo: true);

        // Top bar: who is signed in, and which branch this session belongs to.
        if (Api.User is { } who)
        {
            UserInitials.Text = who.Initials;
            UserNameItem.Header = who.Name;
            UserRoleItem.Header = $"{who.Role} · {who.Email}";
            BranchText.Text = who.Branch;
            ConnSub.Text = $"{who.Branch} · {who.Name}";
        }

        Title = $"{License.Title} | Veteriner Yönetim Platformu";
        // `Api`'s events outlive this window, so the `Closed` handler detaches them; otherwise a
        // closed window would keep reacting and calling `BackToLogin`.
        Api.SessionExpired += OnSessionExpired;
        Api.LicenseRequired += OnLicenseRequired;
        Closed += (_, _) =>
        {
            Api.SessionExpired -= OnSessionExpired;
            Api.LicenseRequired -= OnLicenseRequired;
            _alertTimer.Stop();
        };

        // Öndeki uyarıları dakikada bir yenile.
        AlertFeed.Reset();
        // The task is discarded because `RefreshAlertsAsync` swallows `ApiException` itself. The
        // first tick comes after 60 seconds, so the first load comes from the navigation below.
        _alertTimer.Tick += (_, _) => _ = RefreshAlertsAsync();
        _alertTimer.Start();

        // Runs last, after the event handlers and timers are in place.
        ShowDashboard();
    }

    private void OnNavClick(object sender, RoutedEventArgs e)
    {
        // Only a `Button` whose `DataContext` is a `NavItem` navigates. Keys not listed in the
        // switch fall through and do nothing.
        if (e.OriginalSource is not Button { DataContext: NavItem item })
            return;

        switch (item.Key)
        {
            case "genel":
                ShowDashboard();
                return;
            case "hastalar":
                ShowPatients();
                return;
            case "randevular":
                ShowAppointments();
                return;
            case "ciftlik":
                ShowFarm();
                return;
            case "raporlar":
                ShowReports();
                return;
            case "ayarlar":
                ShowSettings();
                return;
            case "stok":
                ShowStock();
                return;
            case "klinik":
                ShowClinic();
                return;
            case "iletiler":
                ShowMessages();
                return;
            case "yatis":
                ShowHospital();
                return;
        }
    }

    /// <summary>
    /// Each view receives navigation callbacks instead of the window, so it can open other screens
    /// without knowing about the shell.
    /// </summary>
    private void ShowDashboard() => Navigate("genel", async () =>
    {
        var data = await DashboardData.LoadAsync();
        return new DashboardView(data, ShowPatients, ShowAppointments, ShowStock, ShowFarm,
            ShowPatientFile);
    });

    /// <summary>
    /// A parameterless overload so the method can be passed where a no-argument callback is
    /// expected.
    /// </summary>
    private void ShowPatients() => ShowPatients(null);

    /// <paramref name="query"/> — genel aramadan gelen terim; listeye filtre olarak uygulanır.
    private void ShowPatients(string? query) => Navigate("hastalar", async () =>
        new PatientsView(await PatientsData.LoadAsync(),
            ShowPatientFile,
            id => ShowExam(id),
            ShowAppointments,
            ShowPatients,
            query));

    /// <summary>
    /// Uses the "hastalar" key, so the sidebar keeps Patients highlighted while a single file is
    /// open.
    /// </summary>
    private void ShowPatientFile(string animalId) => Navigate("hastalar", async () =>
        new PatientDetailView(await PatientFile.LoadAsync(animalId),
            ShowPatients, ShowPatientFile,
            id => ShowExam(id), ShowAppointments,
            ShowHospital));

    /// <summary>
    /// Screens with no preloaded data are wrapped in `Task.FromResult` so they follow the same
    /// `Navigate` path.
    /// </summary>
    public void ShowOwners() => Navigate("hastalar", () =>
        Task.FromResult<UserControl>(new OwnersView(ShowPatientFile, ShowPatients)));

    private void ShowHospital() => ShowHospital(null);

    /// <summary>Yatan hastalar — verilen hasta açılışta seçili gelir.</summary>
    private void ShowHospital(string? selectAnimalId) => Navigate("yatis", async () =>
        new HospitalView(await HospitalData.LoadAsync(selectAnimalId), ShowPatientFile));

    private void ShowAppointments() => ShowAppointments(Fmt.Today);

    /// <param name="date">Açılacak gün — Takvim akışı günlere buradan gezdirir.</param>
    private void ShowAppointments(DateOnly date) => Navigate("randevular", async () =>
        new AppointmentsView(await AppointmentsData.LoadAsync(date), ShowPatientFile,
            ShowExam, ShowAppointments));

    public void ShowLabInbox() => Navigate("klinik", () =>
        Task.FromResult<UserControl>(new LabInboxView(ShowClinic, ShowPatientFile)));

    private void ShowClinic() => Navigate("klinik", async () =>
        new ClinicView(await ClinicData.LoadAsync(), ShowExam, ShowPatientFile,
            ShowAppointments));

    /// <summary>
    /// Some callers pass `id =&gt; ShowExam(id)`, which leaves `appointmentId` null. Others pass
    /// the method group, which lets the view supply an appointment id.
    /// </summary>
    private void ShowExam(string animalId, string? appointmentId = null) => Navigate("klinik", async () =>
        new ExamView(await ExamSession.StartAsync(animalId, appointmentId), ShowPatientFile, ShowClinic));

    private void ShowStock() => Navigate("stok", async () =>
        new StockView(await StockData.LoadAsync(), ShowStock));

    public void ShowCash() => Navigate("stok", () =>
        Task.FromResult<UserControl>(new CashView(ShowStock)));

    private void ShowFarm() => Navigate("ciftlik", async () =>
        new FarmView(await FarmsData.LoadAsync(), ShowFarm));

    public void ShowTarbil() => Navigate("ciftlik", () =>
        Task.FromResult<UserControl>(new TarbilView(ShowFarm)));

    private void ShowMessages() => Navigate("iletiler", async () =>
        new MessagesView(await MessagesData.LoadAsync(), ShowMessages));

    private void ShowReports() => Navigate("raporlar", async () =>
        new ReportView(await ReportsData.LoadAsync()));

    public void ShowAdvancedReports() => Navigate("raporlar", () =>
        Task.FromResult<UserControl>(new AdvancedReportView(ShowReports)));

    private void ShowSettings() => Navigate("ayarlar", async () =>
        new SettingsView(await SettingsData.LoadAsync(), ShowSettings));

    public void ShowDrive() => Navigate("ayarlar", () =>
        Task.FromResult<UserControl>(new DriveView(ShowSettings)));

    public void ShowIys() => Navigate("ayarlar", () =>
        Task.FromResult<UserControl>(new IysView(ShowSettings)));

    /// <summary>
    /// Only `ApiException` is caught here. Any other failure from the photo sync or the builder
    /// leaves this `async void` method.
    /// </summary>
    private async void Navigate(string key, Func<Task<UserControl>> build)
    {
        int ticket = ++_navigation;
        // Captures the same `key` and `build` pair, so a refresh repeats exactly this screen with
        // the same arguments.
        _current = () => { Navigate(key, build); return Task.CompletedTask; };

        // The highlight and hidden error panel change at once, before any data arrives.
        _shell.SetActive(key);
        ErrorPanel.Visibility = Visibility.Collapsed;

        // The spinner never appears for a fast answer; a slow one reads as progress.
        _ = Task.Delay(250).ContinueWith(_ =>
        {
            // The spinner shows only when this navigation is still current and `Host` is empty,
            // which means the first load or after an error. When a screen is already shown, it
            // fades to 0.45 instead.
            if (ticket == _navigation && Host.Content is null)
                LoadingPanel.Visibility = Visibility.Visible;
        }, TaskScheduler.FromCurrentSynchronizationContext());

        try
        {
            // Soft fade while the next screen is fetched, so moves do not snap.
            if (Host.Content is not null)
                Host.Opacity = 0.45;

            // Download any new/changed case photos first, so the patient view
            // always shows current images.
            await PhotoCache.SyncAsync();

            // Awaited after the photo sync, so the builder's view is created once the cache is
            // current.
            var view = await build();
            if (ticket != _navigation)
                return; // another screen was opened meanwhile
            LoadingPanel.Visibility = Visibility.Collapsed;
            Host.Content = view;

            // Removing the animation drops the value held by an earlier fade; without this,
            // setting `Opacity = 1` would not take effect.
            Host.BeginAnimation(OpacityProperty, null);
            Host.Opacity = 1;
            // Honours the system's client-area animation setting; when it is off, the view appears
            // at full opacity without a fade.
            if (SystemParameters.ClientAreaAnimation)
                Host.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220)));

            // Refresh sidebar badges in the background; never blocks the view.
            RefreshBadgesAsync();
            RefreshAlertsAsync();
        }
        catch (ApiException ex)
        {
            // A stale navigation must not overwrite the current screen. A 401 shows no error
            // panel, leaving the screen as it was.
            if (ticket != _navigation || ex.Status == 401)
                return;
            LoadingPanel.Visibility = Visibility.Collapsed;
            // Clearing `Host` also means the next navigation shows the spinner instead of fading
            // an old screen.
            Host.Content = null;
            Host.Opacity = 1;
            ErrorMessage.Text = ex.Message;
            ErrorPanel.Visibility = Visibility.Visible;
        }
    }

    /// <summary>Refreshes the sidebar badges from the dashboard counts.</summary>
    private async Task RefreshBadgesAsync()
    {
        try
        {
            var dash = await Api.GetAsync("/dashboard");
            // A missing object or field counts as 0, and a zero count clears the badge. For
            // example, `total` 0 gives a null badge, while 4 gives "4".
            int appointments = dash.Obj("appointments")?.Int("total") ?? 0;
            int alerts = dash.Obj("stock")?.Int("lowCount") ?? 0;
            _shell.Item("randevular").Badge = appointments > 0 ? appointments.ToString() : null;
            _shell.Item("stok").Badge = alerts > 0 ? alerts.ToString() : null;
        }
        catch (ApiException)
        {
            // badges are decorative
        }
    }

    /// <summary>
    /// Re-runs the last navigation through its stored delegate. It does nothing if no navigation
    /// has happened yet.
    /// </summary>
    private void OnRefresh(object sender, RoutedEventArgs e) => _current?.Invoke();

    // ------------------------------------------------------------------
    // Uyarı merkezi
    // ------------------------------------------------------------------

    /// <summary>Toplanmış uyarıları yeniler; yeni bir duyuru varsa bildirim gösterir.</summary>
    public async Task RefreshAlertsAsync()
    {
        AlertFeed feed;
        try
        {
            feed = await AlertFeed.LoadAsync();
        }
        catch (ApiException)
        {
            return;                         // an alert feed failure must not break screens
        }

        // Kept for `OnBell`, which builds its menu from this snapshot without reloading.
        _alerts = feed;
        int n = feed.Items.Count;
        bool hot = feed.Overdue > 0;

        // The hospital badge carries the alert item count, which is the same count shown on the
        // bell.
        _shell.Item("yatis").Badge = n > 0 ? n.ToString() : null;
        BellBadge.Visibility = n > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The bell caps its text at two characters, so 12 alerts read as "9+".
        BellCount.Text = n > 9 ? "9+" : n.ToString();
        // The colour depends on whether any item is overdue, not on how many items there are.
        BellBadge.Background = new SolidColorBrush(hot
            ? Color.FromRgb(0xE8, 0x73, 0x6C)          // rose — something is overdue
            : Color.FromRgb(0xE0, 0xA0, 0x3B));        // amber — just pending
        BellCount.Foreground = hot ? Brushes.White : new SolidColorBrush(Color.FromRgb(0x3A, 0x26, 0x06));
        BellIcon.Foreground = n == 0
            ? (Brush)FindResource("SlateBrush")
            : new SolidColorBrush(hot ? Color.FromRgb(0xB2, 0x3C, 0x35) : Color.FromRgb(0x9A, 0x6A, 0x12));

        // The label is used as both the tooltip and the automation name, so assistive tools read
        // the same summary.
        string label = n == 0 ? "Bildirimler" : $"Bildirimler: {feed.Summary}";
        BellButton.ToolTip = label;
        AutomationProperties.SetName(BellButton, label);

        // A new announcement gets a toast, a sound and a taskbar flash.
        if (feed.Announcement is { } news)
        {
            // An announcement toast stays for 9 seconds instead of the default 3.6.
            Notify(news, 9);
            if (AlertFeed.Sound)
                System.Media.SystemSounds.Exclamation.Play();
            // Flashes the taskbar only when the window is not active, since an active user already
            // sees the toast.
            if (!IsActive)
                Services.TaskbarFlash.Flash(
                    new System.Windows.Interop.WindowInteropHelper(this).Handle);
        }
    }

    private void OnBell(object sender, RoutedEventArgs e)
    {
        var menu = BellMenu;
        // The menu is rebuilt on every open, so it always reflects the latest `_alerts`.
        menu.Items.Clear();
        menu.Items.Add(new MenuItem { Header = _alerts?.Summary ?? "Uyarılar okunuyor…", IsEnabled = false });

        if (_alerts is { } feed && feed.Items.Count > 0)
        {
            menu.Items.Add(new Separator());
            // The menu shows at most 12 entries. For 15 items, the trailing line reads "… ve 3
            // uygulama daha".
            foreach (var a in feed.Items.Take(12))
            {
                var item = new MenuItem
                {
                    Header = a.MenuText,
                    FontWeight = a.Overdue ? FontWeights.SemiBold : FontWeights.Normal,
                };
                // Each entry opens the hospital screen with its own animal preselected.
                string animalId = a.AnimalId;
                item.Click += (_, _) => ShowHospital(animalId);
                menu.Items.Add(item);
            }

            if (feed.Items.Count > 12)
                menu.Items.Add(new MenuItem
                {
                    Header = $"… ve {feed.Items.Count - 12} uygulama daha (Yatan Hastalar ekranında)",
                    IsEnabled = false,
                });
        }

        menu.Items.Add(new Separator());
        if (_alerts is { } f)
            menu.Items.Add(new MenuItem { Header = f.NextText, IsEnabled = false });

        var sound = new MenuItem { Header = "Sesli uyarı", IsCheckable = true, IsChecked = AlertFeed.Sound };
        sound.Click += (_, _) =>
        {
            // The checkbox state is written back to `AlertFeed.Sound`, which `RefreshAlertsAsync`
            // reads before playing a sound.
            AlertFeed.Sound = sound.IsChecked;
            if (sound.IsChecked)
                System.Media.SystemSounds.Exclamation.Play();   // a sample, not nothing
            Notify(sound.IsChecked ? "Sesli uyarı açıldı." : "Sesli uyarı kapatıldı.");
        };
        menu.Items.Add(sound);

        menu.PlacementTarget = BellButton;
        menu.IsOpen = true;
    }

    // ------------------------------------------------------------------
    // Top-bar: global search, user menu, logout, toast
    // ------------------------------------------------------------------

    private void OnGlobalSearchChanged(object sender, TextChangedEventArgs e) =>
        GlobalHint.Visibility = GlobalSearch.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

    private void OnGlobalSearchKey(object sender, KeyEventArgs e)
    {
        // Acts only on Enter with non-blank text. The trimmed term becomes the patient list
        // filter, and the box is cleared.
        if (e.Key != Key.Return || GlobalSearch.Text.Trim().Length == 0)
            return;

        string q = GlobalSearch.Text.Trim();
        GlobalSearch.Clear();
        ShowPatients(q);
    }

    private void OnUserMenu(object sender, RoutedEventArgs e)
    {
        // The menu comes from the button's `ContextMenu`; if none is set, the click does nothing.
        if (UserButton.ContextMenu is not { } menu)
            return;
        menu.PlacementTarget = UserButton;
        menu.IsOpen = true;
    }

    /// <summary>
    /// LogoutAsync catches an ApiException itself, so BackToLogin is reached whatever the server
    /// answers.
    /// </summary>
    private async void OnLogout(object sender, RoutedEventArgs e)
    {
        await Api.LogoutAsync();
        BackToLogin();
    }

    /// <summary>
    /// Called after a backup restore. A failed logout is ignored so the user still reaches the
    /// login screen with the restore notice.
    /// </summary>
    public async Task LogoutAfterRestoreAsync()
    {
        try
        {
            await Api.LogoutAsync();
        }
        catch (ApiException)
        {
            // the restored database may no longer know this session
        }
        BackToLogin("Yedek geri yüklendi. Yedeğin alındığı andaki kullanıcı adı ve şifrenizle giriş yapın.");
    }

    /// <summary>
    /// Marshals onto the window's dispatcher, because `BackToLogin` closes the window and touches
    /// application state.
    /// </summary>
    private void OnSessionExpired() => Dispatcher.BeginInvoke(() =>
        BackToLogin("Oturum süresi doldu. Yeniden giriş yapın."));

    private void OnLicenseRequired(string reason) => Dispatcher.BeginInvoke(() => BackToLogin(reason));

    private async void BackToLogin(string? notice = null)
    {
        if (_closingForLogin)
            return;
        _closingForLogin = true;
        // Switching to explicit shutdown before `Close` keeps the application alive when its last
        // window closes. `App.OpenAsync` then shows login with the optional notice.
        Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        Close();
        await ((App)Application.Current).OpenAsync(notice);
    }

    /// <summary>
    /// Any button whose automation help text is "soon" shows a "not ready yet" toast instead of
    /// doing nothing silently.
    /// </summary>
    private void OnAnyClick(object sender, RoutedEventArgs e)
    {
        if (e.OriginalSource is not ButtonBase { } button)
            return;
        if (AutomationProperties.GetHelpText(button) != "soon")
            return;
        Notify($"“{LabelOf(button)}” henüz hazır değil.");
    }

    private static string LabelOf(ButtonBase button)
    {
        // The fallback order is: automation name, string tooltip, string content, a text block
        // found in the visual tree, and finally "Bu işlem".
        string? named = AutomationProperties.GetName(button);
        if (!string.IsNullOrEmpty(named))
            return named;
        if (button.ToolTip is string tip && tip.Length > 0)
            return tip;
        if (button.Content is string text && text.Length > 0)
            return text;

        string? label = null;
        FindText(button, ref label);
        return label ?? "Bu işlem";
    }

    private static void FindText(DependencyObject node, ref string? label)
    {
        // Walks the visual tree depth-first and overwrites `label` at each match, so the last
        // matching text block wins. One-character texts are skipped.
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
        {
            var child = VisualTreeHelper.GetChild(node, i);
            if (child is TextBlock { Text.Length: > 1 } text)
                label = text.Text;
            FindText(child, ref label);
        }
    }

    public void Notify(string text, double seconds = 3.6)
    {
        // Restarting the timer on each call gives a new toast its full duration, even if an older
        // toast was still showing.
        _toastTimer.Interval = TimeSpan.FromSeconds(seconds);
        ToastText.Text = text;
        // Removing any running animation cancels a fade-out in progress, so the new toast is not
        // hidden halfway.
        Toast.BeginAnimation(OpacityProperty, null);
        Toast.Opacity = 1;
        Toast.Visibility = Visibility.Visible;
        if (SystemParameters.ClientAreaAnimation)
            Toast.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)));
        _toastTimer.Stop();
        _toastTimer.Start();
    }

    private void HideToast()
    {
        _toastTimer.Stop();
        if (!SystemParameters.ClientAreaAnimation)
        {
            Toast.Visibility = Visibility.Collapsed;
            return;
        }
        var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(260));
        fade.Completed += (_, _) =>
        {
            // If `Notify` started a new toast during the fade, the timer is running again and the
            // toast must stay visible.
            if (!_toastTimer.IsEnabled)
                Toast.Visibility = Visibility.Collapsed;
        };
        Toast.BeginAnimation(OpacityProperty, fade);
    }
}
