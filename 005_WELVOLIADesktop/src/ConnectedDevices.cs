/*
 * Fetches the license's connected-device list from the server and shows it in a modal window: a
 * card for the main computer, then one card per linked device, with the extra devices carrying a
 * remove button. The static `page` and `window` fields hold the open dialog's panel and window.
 * `ShowAsync` must set them before `Paint` runs. `Paint` clears `page` and rebuilds it from a JSON
 * reply. Each remove handler deletes the device on the server, fetches the list again and calls
 * `Paint` on the same panel. `Row` builds the card used for both kinds of entry.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace WELVOLIA.Desktop;

/// <summary>Ayarlar → Bağlı Bilgisayarlar: ana bilgisayar + ek bilgisayarlar; gereksizleri çıkarıp yer açılır.</summary>
public static class ConnectedDevices
{
    /// <summary>
    /// Stays `null!` until `ShowAsync` assigns it, so `Paint` and the remove handlers only work
    /// while a dialog is open.
    /// </summary>
    private static StackPanel page = null!;
    private static Window? window;

    /// <summary>
    /// Looks the key up in the application resources and casts it; a missing key or a mismatched
    /// type throws instead of returning a default.
    /// </summary>
    private static T Res<T>(string key) => (T)Application.Current.FindResource(key);

    public static async Task ShowAsync()
    {
        JsonElement data;
        // If the request fails, the message goes to `Shell.Notify` and no window is created.
        try { data = await Api.GetAsync("/license/devices"); }
        catch (ApiException ex) { Shell.Notify(ex.Message); return; }

        // Sizing to content height with a 640 cap lets short lists shrink the window, while long
        // ones scroll inside the `ScrollViewer` set below.
        window = new Window { Title = "Bağlı Bilgisayarlar", Width = 560, SizeToContent = SizeToContent.Height, MaxHeight = 640, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterScreen, Owner = Application.Current.MainWindow, Background = Res<Brush>("CanvasBrush"), FontFamily = Res<FontFamily>("UiFont"), Foreground = Res<Brush>("NavyBrush"), UseLayoutRounding = true };
        page = new StackPanel { Margin = new Thickness(26, 22, 26, 22) };
        window.Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = page };
        Paint(data);
        // Blocks until the dialog closes, so the returned task completes only after the user is
        // done.
        window.ShowDialog();
    }

    private static void Paint(JsonElement data)
    {
        // Clearing first lets the repaint after a removal replace the content instead of appending
        // to it.
        page.Children.Clear();
        // `seats` stays null when absent or not a number, which selects the "not limited" text.
        // `used` defaults to 1, counting the main computer. With seats 3 and used 2, the line ends
        // "2 / 3".
        var seats = data.TryGetProperty("seats", out var sEl) && sEl.ValueKind == JsonValueKind.Number ? sEl.GetInt32() : (int?)null;
        var used = data.TryGetProperty("used", out var uEl) && uEl.ValueKind == JsonValueKind.Number ? uEl.GetInt32() : 1;

        page.Children.Add(new TextBlock { Text = "Bağlı Bilgisayarlar", FontFamily = Res<FontFamily>("DisplayFont"), FontSize = 22, FontWeight = FontWeights.Bold });
        page.Children.Add(new TextBlock { Text = seats is { } n ? $"Lisansınız {n} bilgisayar içindir (ana bilgisayar dahil). Kullanılan: {used} / {n}." : "Bu kurulumda bilgisayar sayısı sınırlanmıyor.", Style = Res<Style>("Muted"), FontSize = 13.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 16) });

        // The main computer gets no remove callback, so its card has no button. A missing
        // `mainName` gives an empty name, and `Row` then shows the kind as the title.
        page.Children.Add(Row("Ana bilgisayar", data.TryGetProperty("mainName", out var mn) ? mn.GetString() ?? "" : "", "Verilerin durduğu bilgisayar; çıkarılamaz.", null));
        if (data.TryGetProperty("devices", out var devices) && devices.ValueKind == JsonValueKind.Array)
        {
            foreach (var d in devices.EnumerateArray())
            {
                var id = d.GetProperty("deviceId").GetString() ?? "";
                var name = d.GetProperty("name").GetString() ?? "";
                // Only a literal JSON `true` marks the device as this computer; absent or other
                // values count as not current.
                var current = d.TryGetProperty("current", out var cur) && cur.ValueKind == JsonValueKind.True;
                // The UTC timestamp is converted to local time before formatting.
                var last = d.GetProperty("lastSeenUtc").GetDateTime().ToLocalTime();
                // Each lambda captures its own `id`, `name` and `current` from this iteration.
                page.Children.Add(Row(current ? "Bu bilgisayar" : "Ek bilgisayar", name, $"Son bağlantı: {last:d MMMM yyyy HH:mm}", async () =>
                {
                    // Removing the computer currently in use adds an extra warning ahead of the
                    // question.
                    var warn = current ? "Bu bilgisayarı çıkarırsanız, yer doluysa bu bilgisayardan programa giremezsiniz. " : "";
                    // Any answer other than Yes leaves everything unchanged.
                    if (MessageBox.Show(window!, warn + $"“{name}” bağlı bilgisayarlardan çıkarılsın mı? Yeri boşalır; o bilgisayar boş yer varken yeniden bağlanabilir.", "Bağlı Bilgisayarlar", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
                    try
                    {
                        // The list is refetched and repainted only after the delete succeeds; any
                        // failure in either call is shown over the dialog and the old content
                        // stays.
                        await Api.DeleteAsync("/license/devices/" + id);
                        var refreshed = await Api.GetAsync("/license/devices");
                        Paint(refreshed);
                    }
                    catch (ApiException ex) { MessageBox.Show(window!, ex.Message, "Bağlı Bilgisayarlar", MessageBoxButton.OK, MessageBoxImage.Warning); }
                }));
            }
        }
        // The hint appears only when `devices` exists and has zero entries.
        if (data.TryGetProperty("devices", out var dList) && dList.GetArrayLength() == 0)
            page.Children.Add(new TextBlock { Text = "Henüz ek bilgisayar bağlanmadı. Diğer bilgisayarlarda aynı kurulum dosyasını çalıştırıp “Ek bilgisayar”ı seçin.", Style = Res<Style>("Muted"), FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 10, 0, 0) });

        // `IsCancel` and `IsDefault` let both Esc and Enter close the window.
        var close = new Button { Style = Res<Style>("SolidButton"), Content = "Kapat", Height = 42, Margin = new Thickness(0, 18, 0, 0), IsCancel = true, IsDefault = true };
        close.Click += (_, _) => window!.Close();
        page.Children.Add(close);
    }

    /// <summary>
    /// Builds a bordered card; with a null `remove` no button is added.
    /// </summary>
    internal static Border Row(string kind, string name, string note, Func<Task>? remove)
    {
        var grid = new DockPanel();
        if (remove != null)
        {
            var btn = new Button { Style = Res<Style>("ChipButton"), Content = "Çıkar", Height = 34, VerticalAlignment = VerticalAlignment.Center };
            AutomationProperties.SetName(btn, name + " bilgisayarını çıkar");
            btn.Click += async (_, _) => await remove();
            // The button is added first and docked right, so the text panel added last fills the
            // remaining width.
            DockPanel.SetDock(btn, Dock.Right);
            grid.Children.Add(btn);
        }
        var left = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        // An empty `name` falls back to `kind` as the bold title, so the kind can appear twice on
        // the card.
        left.Children.Add(new TextBlock { Text = name.Length > 0 ? name : kind, FontSize = 14, FontWeight = FontWeights.Bold, TextTrimming = TextTrimming.CharacterEllipsis });
        left.Children.Add(new TextBlock { Text = kind + " · " + note, Style = Res<Style>("Muted"), FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis });
        grid.Children.Add(left);
        return new Border { CornerRadius = new CornerRadius(12), Background = Brushes.White, BorderBrush = Res<Brush>("LineBrush"), BorderThickness = new Thickness(1), Padding = new Thickness(14, 10, 10, 10), Margin = new Thickness(0, 0, 0, 8), Child = grid };
    }
}
