/*
 * Runs the login window, which shows the clinic's accounts as cards and offers either a
 * device-remembered login with no password or a password prompt, plus an email login path and an
 * administrator password reset. When the window loads, LoadCardsAsync pulls the accounts from the
 * server and marks those with a device token on this computer. It then picks the starting mode
 * through Show, which is the single place that switches panels, buttons, heading and focus. The
 * _busy flag blocks overlapping logins while a request is in flight. Every successful path ends in
 * Enter, which swaps this window for the main window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WELVOLIA.Client;
using WELVOLIA.Desktop.Views;

namespace WELVOLIA.Desktop;

/// <summary>
/// Kimlik Doğrulama — klinik + hekim/sekreter seçici.
///
/// <para>Giriş hesapları ad/soyad + rol rozetli kartlarla gösterilir. Bu bilgisayarda
/// hatırlanan hesaplar aygıt sırrıyla şifresiz açılır.</para>
///
/// <para>Kart seçilince hatırlanan aygıtsa doğrudan içeri; değilse hesabın kendi şifresi
/// sorulur (istenirse “Beni hatırla”). E-posta ile giriş kartların altında ikincil yol
/// olarak kaldı; yönetici şifresi “Şifremi unuttum” ile lisans anahtarıyla sıfırlanır.</para>
/// </summary>
public partial class LoginWindow : Window
{
    /// <summary>Sıra: <see cref="Cards"/> → <see cref="Password"/> (kart seçilince)
    /// → <see cref="Email"/> (“E-posta ile giriş” bağlantısı). Kart yoksa doğrudan
    /// e-postayla başlanır.</summary>
    private enum Mode { Cards, Password, Email }

    /// <summary>Kartlarda gösterilen giriş hesabı. <see cref="Remembered"/> doğruysa
    /// bu bilgisayarda aygıt sırrı kayıtlı; hesap şifresiz açılır.</summary>
    public sealed record Card(string Id, string Name, string Initials, string Role, bool Remembered)
    {
        /// <summary>
        /// The card's role line gets a passwordless suffix only when a device secret is stored for
        /// this account here.
        /// </summary>
        public string RoleLine => Remembered ? Role + " · şifresiz" : Role;

        public string Hint => Remembered
            ? "Bu bilgisayarda hatırlanıyor: tıklayınca açılır."
            : "Şifrenizle giriş yapın.";

        /// <summary>
        /// Maps the three known role names to colour tones; any other role string, including an
        /// unexpected spelling, falls back to amber.
        /// </summary>
        public Brush Fill => (Role switch
        {
            "Yönetici" => Tone.Violet,
            "Hekim" => Tone.Teal,
            "Sekreter" => Tone.Indigo,
            _ => Tone.Amber,
        }).Fill;
    }

    /// <summary>
    /// Starts in Email mode, but nothing is made visible until LoadCardsAsync calls Show.
    /// </summary>
    private Mode _mode = Mode.Email;
    /// <summary>
    /// Kept after a card is clicked so the password login and the forgot-password flow know which
    /// account is meant.
    /// </summary>
    private Card? _picked;
    /// <summary>
    /// Decides the first mode and whether the back-to-cards link appears on the email screen.
    /// </summary>
    private bool _hasCards;
    /// <summary>
    /// Guards the async handlers against a second click starting another login before the first
    /// finishes.
    /// </summary>
    private bool _busy;

    /// <summary><paramref name="notice"/>: giriş ekranında gösterilecek not.
    /// <paramref name="good"/>: not bilgi niteliğinde, emerald (başarı) tonunda
    /// gösterilir.</summary>
    public LoginWindow(string? notice = null, bool good = false)
    {
        InitializeComponent();
        Title = License.Title + " | Giriş";

        ServerText.Text = Api.IsClient ? $"Ana bilgisayar: {Api.BaseAddress}" : "";
        if (notice is not null)
        {
            // Fail always sets its error colours, so a success notice has to override them after
            // the call, not before.
            Fail(notice);
            if (good)
            {
                ErrorBox.Background = Tone.Emerald.Soft;
                ErrorText.Foreground = Tone.Emerald.Ink;
            }
        }

        // Cards are fetched only after the window is on screen and its entrance animation has
        // started, so the first paint does not wait on the network.
        Loaded += async (_, _) =>
        {
            Motion.RiseAll(Showcase, FormPanel);
            await LoadCardsAsync();
        };
    }

    private void Fail(string message)
    {
        // Each call restores the error colours, undoing any emerald tone left by an earlier
        // success notice.
        ErrorBox.Background = (Brush)new BrushConverter().ConvertFromString("#FDE8E6")!;
        ErrorText.Foreground = (Brush)new BrushConverter().ConvertFromString("#B23C35")!;
        ErrorText.Text = message;
        ErrorBox.Visibility = Visibility.Visible;
    }

    /// <summary>Giriş hesaplarını getirir ve ekranın kipini duruma göre kurar: hesap
    /// varsa kartlar, yoksa e-posta ekranı.</summary>
    private async Task LoadCardsAsync()
    {
        // Starts empty so any failure below still leads to a valid, card-less Email mode instead
        // of leaving the list unset.
        IReadOnlyList<LoginCard> users = Array.Empty<LoginCard>();
        try
        {
            users = await Api.LoginCardsAsync();
        }
        catch (ApiException ex) when (ex.Status == 403)
        {
            // A 403 message is shown to the user, but the method still continues with no cards and
            // opens the email screen.
            Fail(ex.Message);
        }
        catch (ApiException)
        {
            // Kartlar alınamazsa e-posta ekranı açılır.
        }
        // The user ids with stored device sessions for this server are compared
        // case-insensitively. For example, if the server returns two users and only one id has a
        // stored session, that card alone gets Remembered set to true.
        var remembered = DeviceSession.For(Api.BaseAddress)
                                      .Select(r => r.UserId)
                                      .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var cards = users
            .Select(u => new Card(u.Id, u.Name, u.Initials, u.Role, remembered.Contains(u.Id)))
            .ToList();
        // Must be set before Show, which reads it to decide whether the back link is visible.
        _hasCards = cards.Count > 0;

        Cards.ItemsSource = cards;
        Show(_hasCards ? Mode.Cards : Mode.Email);
    }

    private void Show(Mode mode)
    {
        _mode = mode;

        CardsPanel.Visibility = mode == Mode.Cards ? Visibility.Visible : Visibility.Collapsed;
        PasswordPanel.Visibility = mode == Mode.Password ? Visibility.Visible : Visibility.Collapsed;
        EmailPanel.Visibility = mode == Mode.Email ? Visibility.Visible : Visibility.Collapsed;
        // In card mode the login button is hidden because clicking a card is itself the action.
        LoginButton.Visibility = mode == Mode.Cards ? Visibility.Collapsed : Visibility.Visible;
        ForgotButton.Visibility = mode == Mode.Password ? Visibility.Visible : Visibility.Collapsed;
        BackFromEmail.Visibility = _hasCards ? Visibility.Visible : Visibility.Collapsed;

        SubHeading.Text = mode switch
        {
            Mode.Cards => "Kim giriş yapıyor? Adınızın yazdığı karta tıklayın.",
            Mode.Password => "Şifrenizi yazın.",
            _ => "Devam etmek için e-posta adresiniz ve şifrenizle giriş yapın.",
        };

        if (mode == Mode.Password)
        {
            UserPasswordBox.Focus();
        }
        else if (mode == Mode.Email)
        {
            EmailBox.Focus();
        }
    }

    private void Enter()
    {
        var main = new MainWindow();
        Application.Current.MainWindow = main;
        main.Show();
        Close();
    }

    private async void OnPickUser(object sender, RoutedEventArgs e)
    {
        // Ignores clicks while busy and any sender whose DataContext is not a Card.
        if (_busy || sender is not FrameworkElement { DataContext: Card card })
        {
            return;
        }
        ErrorBox.Visibility = Visibility.Collapsed;
        _picked = card;

        // A card can be marked Remembered while its token lookup returns nothing; in that case the
        // code falls through to the password prompt.
        if (card.Remembered && DeviceSession.Token(Api.BaseAddress, card.Id) is { } token)
        {
            _busy = true;
            Cards.IsEnabled = false;
            try
            {
                // Şifresiz: sunucu aygıt sırrını hesabın kendi oturumuna açar.
                await Api.DeviceLoginAsync(card.Id, token);
                // Returning inside try still runs the finally block, so the busy flag and card
                // list are reset even after the window closes.
                Enter();
                return;
            }
            catch (ApiException ex)
            {
                // Aygıt unutuldu ya da hesap devre dışı: şifre sorulur.
                Fail(ex.Message);
            }
            finally
            {
                _busy = false;
                Cards.IsEnabled = true;
            }
        }

        PickedName.Text = card.Name;
        PickedRole.Text = card.Role;
        PickedInitials.Text = card.Initials;
        PickedAvatar.Background = card.Fill;
        UserPasswordBox.Clear();
        Show(Mode.Password);
    }

    private void OnUseEmail(object sender, RoutedEventArgs e)
    {
        ErrorBox.Visibility = Visibility.Collapsed;
        Show(Mode.Email);
    }

    private async void OnBackToCards(object sender, RoutedEventArgs e)
    {
        // Kartlar yeniden çekilir: az önce sessiz olarak açılamamış hatırlanan
        // aygıt varsa doğru rozetle ("şifresiz" ↔ "şifrenizle giriş yapın") gösterilir.
        ErrorBox.Visibility = Visibility.Collapsed;
        // Reloads from the server and calls Show, which returns to card mode when accounts exist,
        // otherwise to email.
        await LoadCardsAsync();
    }

    private async void OnLogin(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        // Şifre ekranındaysa hesap kartı seçilidir (kart kipinde buton gizliydi);
        // değilse e-posta ekranı.
        var byCard = _mode == Mode.Password && _picked is not null;
        var email = EmailBox.Text.Trim();
        var password = byCard ? UserPasswordBox.Password : PasswordBox.Password;
        // The ternary binds more loosely than ||, so card login needs only a password, while email
        // login needs both email and password. For example, a blank email with a password typed
        // fails only in email mode.
        if (byCard ? password.Length == 0 : email.Length == 0 || password.Length == 0)
        {
            Fail(byCard ? "Şifrenizi yazın." : "E-posta ve şifrenizi yazın.");
            return;
        }

        ErrorBox.Visibility = Visibility.Collapsed;
        _busy = true;
        LoginButton.IsEnabled = false;
        LoginLabel.Text = "Giriş yapılıyor…";

        try
        {
            if (byCard)
            {
                // The Remember me checkbox is passed on, so the server can register this device
                // for later passwordless logins.
                await Api.LoginUserAsync(_picked!.Id, password, RememberBox.IsChecked == true);
            }
            else
            {
                await Api.LoginAsync(email, password);
            }
            // Şifre kutularda kalmasın.
            UserPasswordBox.Clear();
            PasswordBox.Clear();
            Enter();
        }
        catch (ApiException ex)
        {
            // Only the password box that was in use is cleared and refocused, so the typed email
            // or the picked card stays in place for a retry.
            Fail(ex.Message);
            if (byCard)
            {
                UserPasswordBox.Clear();
                UserPasswordBox.Focus();
            }
            else
            {
                PasswordBox.Clear();
                PasswordBox.Focus();
            }
        }
        finally
        {
            // Runs on success too, although by then Enter has already closed the window.
            _busy = false;
            LoginButton.IsEnabled = true;
            LoginLabel.Text = "Giriş Yap";
        }
    }

    private void OnForgot(object sender, RoutedEventArgs e)
    {
        // Needs a picked card, because the reset rules depend on that account's role.
        if (_picked is not { } card)
        {
            return;
        }

        // Şifresi unutulan hekim/sekreter yönetici tarafından kurtarılır
        // (Ayarlar > Kullanıcılar). Yönetici ise lisans anahtarıyla sıfırlanır;
        // anahtar yalnızca ana bilgisayardan girilir.
        if (card.Role != "Yönetici")
        {
            Fail("Şifrenizi klinik yöneticisi sıfırlar: Ayarlar > Kullanıcılar > adınızın yanındaki düzenle düğmesi.");
            return;
        }
        // In client mode the reset is refused here and the user is sent to the host computer.
        if (Api.IsClient)
        {
            Fail("Yönetici şifresi yalnızca ana bilgisayardan (verilerin durduğu bilgisayar) sıfırlanır. Ana bilgisayarda programı açıp “Şifremi unuttum”a basın.");
            return;
        }

        if (!FormDialog.Show(
                "Yönetici Şifresini Sıfırla",
                "Kliniğinize verilen lisans anahtarını yazın ve yeni bir şifre belirleyin. İlk yönetici hesabının şifresi değişir; hatırlanan bilgisayarlarda şifre yeniden sorulur.",
                new[]
                {
                    new FormField("key", "Lisans anahtarı", FieldKind.Text)
                    {
                        Required = true,
                        Hint = "NESTA-XXXX-XXXX-XXXX",
                    },
                    new FormField("password", "Yeni şifre", FieldKind.Password) { Required = true, Hint = "En az 8 karakter.", Half = true },
                    new FormField("repeat", "Yeni şifre (yeniden)", FieldKind.Password) { Required = true, Half = true },
                },
                async values =>
                {
                    // These checks run before the server call and throw the same exception type
                    // the server call throws. For example, a seven-character password is rejected
                    // before the key is sent.
                    if (values["password"].Length < 8)
                    {
                        throw new ApiException("Yeni şifre en az 8 karakter olmalı.", 400);
                    }
                    if (values["password"] != values["repeat"])
                    {
                        throw new ApiException("Şifreler aynı değil.", 400);
                    }
                    await Api.RecoverAsync(values["key"], values["password"]);
                },
                "Şifreyi Sıfırla"))
        {
            return;
        }

        // Fail is reused to show the message box, and its red tone is then replaced with emerald;
        // the screen stays in password mode for the new password.
        Fail("Yönetici şifresi değişti. Yeni şifrenizle giriş yapın.");
        ErrorBox.Background = Tone.Emerald.Soft;
        ErrorText.Foreground = Tone.Emerald.Ink;
        UserPasswordBox.Clear();
        UserPasswordBox.Focus();
    }
}
