/*
 * Code-behind for the settings screen. It binds SettingsData, shows the forget-device button only
 * when Api.Remembered is set, and, for users who can edit, starts loading the SMS, hospital-SMS
 * and backup cards. Each card loads on its own without being awaited, becomes visible only after
 * its load succeeds, and stores its model in a field that stays null otherwise; every handler for
 * that card does nothing while its field is null. User add, edit and toggle go through FormDialog
 * or direct Api calls, then reload the data via RefreshAsync. API failures are reported with
 * Shell.Notify rather than thrown.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace WELVOLIA.Desktop.Views;

public partial class SettingsView : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Shared by the password hints shown in the forms and by CheckPassword, so the text and the
    /// check stay in step.
    /// </summary>
    private const int MinPassword = 10;

    private readonly SettingsData _data;
    private SmsProvider? _sms;
    private HospitalSms? _hospitalSms;
    private Backups? _backups;

    public SettingsView(SettingsData data, Action reload)
    {
        _data = data;
        InitializeComponent();
        DataContext = data;
        // Fill-only: settle the header, then the board below it.
        Loaded += (_, _) => Motion.RiseAll(Header, Board);
        // Shown only when this computer opens the signed-in account without a password.
        ForgetDeviceButton.Visibility = Api.Remembered ? Visibility.Visible : Visibility.Collapsed;

        // Without edit rights none of the three cards is loaded, so their fields stay null and
        // their handlers return early.
        if (data.CanEdit)
        {
            // These calls are async void and not awaited, so the three loads run concurrently and
            // may finish in any order.
            LoadSms();
            LoadHospitalSms();
            LoadBackups();
            SettingsExtras.BuildAsync(ExtraCards);
        }
    }

    // ----- SMS: delivery health and the active provider ------------------

    private async void LoadSms()
    {
        try
        {
            _sms = await SmsProvider.LoadAsync();
            SmsCard.DataContext = _sms;
            SmsCard.Visibility = Visibility.Visible;
        }
        catch (ApiException ex) { Shell.Notify(ex.Message); }
    }

    private void OnEditSms(object sender, RoutedEventArgs e)
    {
        // Compares with true so that a null _sms, or any result other than a confirmed save, shows
        // no message.
        if (_sms?.EditDialog() == true)
        {
            // Say what just changed: only a live provider sends messages.
            Shell.Notify(_sms.Live
                ? _sms.StateText + ": iletiler artık bu sağlayıcıyla gönderilecek."
                : "Kaydedildi. Etkin sağlayıcı telefona ileti göndermiyor.");
        }
    }

    private void OnIys(object sender, RoutedEventArgs e) => Shell.ShowIys();
    private void OnDrive(object sender, RoutedEventArgs e) => Shell.ShowDrive();

    private async void OnLicense(object sender, RoutedEventArgs e) => await License.ShowDialogAsync();

    private async void OnVerifySms(object sender, RoutedEventArgs e)
    {
        if (_sms != null)
        {
            // Only ApiException is caught here; what verification shows on success is left to the
            // SmsProvider model.
            try { await _sms.VerifyAsync(); }
            catch (ApiException ex) { Shell.Notify(ex.Message); }
        }
    }

    private void OnTestSms(object sender, RoutedEventArgs e) => _sms?.TestDialog();

    // ----- Hospital SMS: alert on delayed appointments -------------------

    private async void LoadHospitalSms()
    {
        try
        {
            _hospitalSms = await HospitalSms.LoadAsync();
            HospitalSmsCard.DataContext = _hospitalSms;
            HospitalSmsCard.Visibility = Visibility.Visible;
        }
        catch (ApiException ex) { Shell.Notify(ex.Message); }
    }

    private void OnEditHospitalSms(object sender, RoutedEventArgs e)
    {
        if (_hospitalSms?.EditDialog() == true)
        {
            // The message reflects the Enabled value after the dialog has saved.
            Shell.Notify(_hospitalSms.Enabled
                ? "Geciken uygulama SMS uyarısı açık."
                : "Kaydedildi. Geciken uygulama SMS uyarısı kapalı.");
        }
    }

    private async void OnTestHospitalSms(object sender, RoutedEventArgs e)
    {
        if (_hospitalSms != null)
        {
            try { await _hospitalSms.TestAsync(); }
            catch (ApiException ex) { Shell.Notify(ex.Message); }
        }
    }

    // ----- Backups -------------------------------------------------------

    private async void LoadBackups()
    {
        try
        {
            _backups = await Backups.LoadAsync();
            BackupCard.DataContext = _backups;
            BackupCard.Visibility = Visibility.Visible;
        }
        catch (ApiException ex) { Shell.Notify(ex.Message); }
    }

    private async void OnBackupNow(object sender, RoutedEventArgs e)
    {
        // The button is needed as well as a loaded model, because the handler disables that same
        // button during the copy.
        if (_backups is null || sender is not Button button)
        {
            return;
        }

        // The call waits for the copy to finish; the button reopens after it.
        button.IsEnabled = false;
        try
        {
            await _backups.BackupNowAsync();
        }
        catch (ApiException ex) { Shell.Notify(ex.Message); }
        finally { button.IsEnabled = true; }
    }

    private async void OnToggleBackup(object sender, RoutedEventArgs e)
    {
        if (_backups is null)
        {
            return;
        }

        try { await _backups.ToggleAsync(); }
        catch (ApiException ex) { Shell.Notify(ex.Message); }
    }

    private void OnBackupKeep(object sender, RoutedEventArgs e) => _backups?.KeepDialog();

    private async void OnDownloadBackup(object sender, RoutedEventArgs e)
    {
        if (_backups is null || sender is not Button { DataContext: BackupRow backup })
        {
            return;
        }

        // Download failures come in two kinds: API errors, and local file errors when writing the
        // copy to disk.
        try { await _backups.DownloadAsync(backup); }
        catch (ApiException ex) { Shell.Notify(ex.Message); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Shell.Notify("Yedek kaydedilemedi: " + ex.Message);
        }
    }

    private async void OnExportData(object sender, RoutedEventArgs e)
    {
        try
        {
            var path = await DataExport.RunAsync();
            // A null path produces no message, so nothing is reported when RunAsync yields no
            // file.
            if (path is not null)
            {
                Shell.Notify("Excel dosyası kaydedildi: " + path);
            }
        }
        catch (ApiException ex) { Shell.Notify(ex.Message); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Shell.Notify("Dosya kaydedilemedi: " + ex.Message);
        }
    }

    private async void OnSave(object sender, RoutedEventArgs e)
    {
        try
        {
            // SaveAsync yields null on a clean save. A non-null string is a delivery problem the
            // server reported alongside a successful save.
            var delivery = await _data.SaveAsync();
            if (delivery is not null)
            {
                // Saved, but the server reported a delivery problem: show it.
                Shell.Notify(delivery);
                // This path skips the success message and the refresh, leaving the form as the
                // user left it.
                return;
            }

            Shell.Notify("Ayarlar kaydedildi.");
            await RefreshAsync();
        }
        catch (ApiException ex) { Shell.Notify(ex.Message); }
    }

    private void OnUndo(object sender, RoutedEventArgs e) => _data.Undo();

    /// <summary>Drops this computer's password-less sign-in for the current account.</summary>
    private async void OnForgetDevice(object sender, RoutedEventArgs e)
    {
        // The button is hidden only after the call completes; if it throws, the button stays
        // visible.
        await Api.ForgetDeviceAsync();
        ForgetDeviceButton.Visibility = Visibility.Collapsed;
        Shell.Notify("Bu bilgisayar unutuldu; bir sonraki girişte şifreniz sorulacak.");
    }

    private async System.Threading.Tasks.Task RefreshAsync()
    {
        try
        {
            await _data.RefreshAsync();
        }
        catch (ApiException ex) { Shell.Notify(ex.Message); }
    }

    /// A clear inline error instead of a round trip to the server. An edit may
    /// leave it blank (keeps the password); a new user must have one.
    private static void CheckPassword(string password, bool required)
    {
        // Worked cases: an empty password with required false passes. An empty password with
        // required true, or a 9-character one, throws. A 10-character password passes.
        if (password.Length == 0 && !required)
        {
            return;
        }

        if (password.Length < MinPassword)
        {
            // Uses ApiException with status 400, the same exception type the callers already catch
            // for server errors.
            throw new ApiException($"Şifre en az {MinPassword} karakter olmalı.", 400);
        }
    }

    private async void OnAddUser(object sender, RoutedEventArgs e)
    {
        // Captured by the submit lambda and set only after PostAsync returns, so the notice names
        // the user the server accepted.
        var added = "";
        var accepted = FormDialog.Show(
            "Yeni Kullanıcı", "Kullanıcı, e-posta adresi ve burada belirlediğiniz şifreyle giriş yapar.",
            new[]
            {
                new FormField("name", "Adı soyadı", FieldKind.Text) { Required = true },
                new FormField("email", "E-posta", FieldKind.Text) { Required = true },
                new FormField("role", "Rol", FieldKind.Choice)
                {
                    Options = _data.Roles,
                    Value = _data.Roles.Contains("Sekreter") ? "Sekreter" : null,
                    Half = true
                },
                new FormField("password", "Şifre", FieldKind.Password)
                {
                    Required = true, Hint = $"En az {MinPassword} karakter.", Half = true
                }
            },
            async values =>
            {
                // Runs before the request, so a short password never reaches the server.
                CheckPassword(values["password"], required: true);
                await Api.PostAsync("/users",
                    new { Email = values["email"], DisplayName = values["name"], Role = values["role"], Password = values["password"] });
                added = values["name"];
            },
            "Kullanıcıyı Ekle");

        if (!accepted)
        {
            return;
        }

        Shell.Notify(added + " eklendi.");
        await RefreshAsync();
    }

    private async void OnEditUser(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: UserRow user })
        {
            return;
        }

        var passwordChanged = false;
        var accepted = FormDialog.Show(
            user.Name + " · Rol ve Şifre", user.Email,
            new[]
            {
                new FormField("name", "Adı soyadı", FieldKind.Text) { Required = true, Value = user.Name },
                new FormField("role", "Rol", FieldKind.Choice) { Options = _data.Roles, Value = user.Role, Half = true },
                new FormField("password", "Yeni şifre", FieldKind.Password)
                {
                    Hint = $"Değiştirmeyecekseniz boş bırakın. En az {MinPassword} karakter.", Half = true
                }
            },
            async values =>
            {
                CheckPassword(values["password"], required: false);
                // Taken from the entered length: an empty field means the password is left
                // unchanged and the plain update notice is shown.
                passwordChanged = values["password"].Length > 0;
                await Api.PatchAsync("/users/" + user.Id,
                    new { DisplayName = values["name"], Role = values["role"], Password = values.Text("password") });
            },
            "Kaydet");

        if (!accepted)
        {
            return;
        }

        Shell.Notify(passwordChanged ? user.Name + " güncellendi; şifresi sıfırlandı." : user.Name + " güncellendi.");
        await RefreshAsync();
    }

    private async void OnToggleUser(object sender, RoutedEventArgs e)
    {
        // By the time this runs, the click has already flipped IsChecked. If it matches
        // user.Active, nothing actually changed and no request is sent. For example, an active
        // user whose toggle is now unchecked gets a patch with IsActive false.
        if (sender is not ToggleButton { DataContext: UserRow user } toggle || toggle.IsChecked == user.Active)
        {
            return;
        }

        try
        {
            await Api.PatchAsync("/users/" + user.Id, new { IsActive = !user.Active });
            // user.Active still holds the value from before the patch, so true here means the user
            // has just been deactivated.
            Shell.Notify(user.Name + " " + (user.Active ? "pasif yapıldı" : "etkinleştirildi") + ".");
        }
        catch (ApiException ex) { Shell.Notify(ex.Message); }

        // Reloads whether the patch succeeded or failed, so the list is rebuilt from the server's
        // current state.
        await RefreshAsync();
    }
}
