using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Brushes = System.Windows.Media.Brushes;
using Clipboard = System.Windows.Clipboard;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MessageBox = System.Windows.MessageBox;
using Panel = System.Windows.Controls.Panel;
using VerticalAlignment = System.Windows.VerticalAlignment;
using FontFamily = System.Windows.Media.FontFamily;

namespace WELVOLIA.Desktop;

/// <summary>
/// Kalan ayar satırlarının uygulaması: aşı protokolleri, KVKK metni, online randevu, veri
/// içe aktarım. CRUD formları <see cref="FormDialog"/>'a bırakıldı; burada yalnızca ekranı
/// çizen kart loader'ları ve dosya/pano gibi masaüstüne özel işler var.
/// </summary>
public static class SettingsExtras
{
    /// <summary>
    /// Throws if the key is missing from the application resources, so every style named in this
    /// file must be defined there before any card is built.
    /// </summary>
    private static T Res<T>(string key) => (T)Application.Current.FindResource(key);

    /// <summary>
    /// Accepts any string BrushConverter understands, such as "#1FA971"; a malformed value throws
    /// instead of falling back to a default brush.
    /// </summary>
    private static System.Windows.Media.Brush Hex(string hex) =>
        (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(hex)!;

    /// <summary>Tüm kartları sırayla yükler; biri düşse geri kalanlar yine de gösterilir.</summary>
    public static async Task BuildAsync(Panel host)
    {
        // Clearing first makes a second call rebuild the screen rather than append a duplicate set
        // of cards.
        host.Children.Clear();
        // Cards are awaited one after another in this order, so the screen order matches the array
        // order and a slow request delays every card after it.
        Func<Task<ContentControl>>[] builders = [ProtocolsAsync, ConsentTextAsync, BookingAsync, ImportAsync];
        foreach (var build in builders)
        {
            // Only ApiException is caught: a failing card is left out and reported, and the
            // remaining builders still run. Any other exception ends the loop and reaches the
            // caller.
            try { host.Children.Add(await build()); }
            catch (ApiException ex) { Shell.Notify(ex.Message); }
        }
    }

    /// <summary>
    /// Protocol card: rows are grouped by species, and each group lists "vaccineName: summary"
    /// lines.
    /// </summary>
    private static async Task<ContentControl> ProtocolsAsync()
    {
        var card = new Card("\uE95E", "#1FA971", "Aşı Protokolleri", "Aşı sihirbazı ve sıradaki aşı tarihi bu değerleri kullanır");
        // Reassigned by ReloadAsync; the edit handler reads it later, so a label index always
        // refers to the list loaded last.
        var items = new List<JsonElement>();
        async Task ReloadAsync()
        {
            items = (await Api.GetAsync("/vaccine-protocols")).List("data").ToList();
            // An empty protocol list is shown in amber as a warning instead of green.
            card.State($"{items.Count} protokol", items.Count > 0 ? Tone.Emerald : Tone.Amber);
            card.Rows(items.GroupBy(p => p.Str("species"))
                .Select(g => (g.Key, string.Join("\n", g.Select(p => $"{p.Str("vaccineName")}: {p.Str("summary")}")))).ToArray());
        }
        await ReloadAsync();
        card.Button("Protokol Ekle", "Aşı protokolü ekle", true, async () =>
        {
            if (VaccineWizard.ProtocolDialog()) { await ReloadAsync(); card.Result("Aşı protokolü eklendi.", Tone.Emerald); }
        });
        card.Button("Düzenle / Kaldır", "Aşı protokolünü düzenle ya da kaldır", false, async () =>
        {
            // Guards the labels[0] default below, which would throw on an empty list.
            if (items.Count == 0) { card.Result("Düzenlenecek protokol yok.", Tone.Amber); return; }
            // Two protocols with the same species and vaccine name give equal labels; IndexOf then
            // returns the first one, so the second cannot be picked from here.
            var labels = items.Select(p => $"{p.Str("species")} · {p.Str("vaccineName")}").ToList();
            string? chosen = null;
            var listed = FormDialog.Show("Protokol Seç", "Düzenlemek ya da kaldırmak istediğiniz protokolü seçin.",
                [new FormField("protocol", "Protokol", FieldKind.Choice) { Options = labels, Value = labels[0] }],
                f => { chosen = f["protocol"]; return Task.CompletedTask; }, submitLabel: "Devam");
            if (!listed) return;
            // A null choice becomes "", which is not in the list, so the method returns without
            // opening the editor.
            var index = labels.IndexOf(chosen ?? "");
            if (index < 0 || !VaccineWizard.ProtocolDialog(items[index])) return;
            await ReloadAsync();
            card.Result("Aşı protokolü güncellendi.", Tone.Emerald);
        });
        card.Note("Hazır gelen protokoller örnek değerlerdir; ilk doz yaşlarını, doz sayılarını ve tekrar sürelerini kliniğinizin uygulamasına göre bir veteriner hekim doğrulamalıdır.");
        return card.Element;
    }

    /// <summary>
    /// Consent card: each save on the server creates a new version, and the card always shows
    /// whatever version the last response returned.
    /// </summary>
    private static async Task<ContentControl> ConsentTextAsync()
    {
        var card = new Card("\uE72E", "#8B5CF6", "KVKK Aydınlatma ve Açık Rıza Metni", "Onay formunda yer alan metin; her kayıt yeni bir sürümdür");
        var text = await Api.GetAsync("/consent/text");
        void Render()
        {
            // isDefault means nothing has been saved yet, so the version number is not shown and
            // the state is amber.
            var isDefault = text.Bool("default");
            card.State(isDefault ? "Örnek metin" : $"Sürüm {text.Int("version")}", isDefault ? Tone.Amber : Tone.Emerald);
            // Line endings are flattened so the preview stays on one row. It is cut at 150
            // characters and an ellipsis is appended.
            var snippet = text.Str("rendered").ReplaceLineEndings(" ");
            card.Rows(
                ("Durum", isDefault ? "Henüz kaydedilmedi; örnek metin gösteriliyor" : $"{text.Time("updatedAtUtc")?.ToString("dd MMM yyyy", Fmt.Tr)} · {text.Str("updatedBy")}"),
                ("Uzunluk", $"{text.Str("body").Length} / {text.Int("maxLength", 8000)} karakter"),
                ("Başlangıcı", snippet.Length > 150 ? snippet[..150] + "…" : snippet));
        }
        Render();
        card.Button("Metni Düzenle", "KVKK metnini düzenle", true, () =>
        {
            // Read before the dialog opens so the note and button label match the state at that
            // moment.
            var isDefault = text.Bool("default");
            var saved = FormDialog.Show("KVKK Aydınlatma ve Açık Rıza Metni",
                "{klinik} yazdığınız yere klinik adınız gelir. Paragraflar arasında boş satır bırakın.",
                [
                    new FormField("body", "Metin", FieldKind.Multiline) { Value = text.Str("body"), Required = true },
                    new FormField("info", isDefault
                            ? "Gösterilen metin örnektir, hukuki danışmanlık değildir. Kliniğinize uygun metni bir hukukçuya onaylatıp kaydedin."
                            : $"Kaydederseniz yeni sürüm ({text.Int("version") + 1}) oluşur. Önceki sürümle alınmış rızalar geçerli kalır ama “eski sürüm” olarak işaretlenir.", FieldKind.Note)
                ],
                async f => { text = await Api.PutAsync("/consent/text", new { body = f["body"] }); },
                submitLabel: isDefault ? "Metni Kaydet" : "Yeni Sürüm Olarak Kaydet");
            // text was already replaced inside the submit callback, so the version shown here is
            // the newly saved one.
            if (saved) { Render(); card.Result($"KVKK metni kaydedildi (sürüm {text.Int("version")}).", Tone.Emerald); }
            return Task.CompletedTask;
        });
        card.Note("Metin, hasta dosyasındaki “KVKK Formu” çıktısında yer alır. Eski sürümler silinmez; her rıza kaydı hangi sürümle alındığını taşır.");
        return card.Element;
    }

    /// <summary>
    /// Booking card: every server call returns the full settings object, which replaces settings,
    /// and Render then redraws from it.
    /// </summary>
    private static async Task<ContentControl> BookingAsync()
    {
        var card = new Card("\uE787", "#5B6CFF", "Online Randevu", "Hasta sahipleri bağlantıdan randevu ister, siz onaylarsınız");
        var settings = await Api.GetAsync("/booking/settings");
        // Düğmeleri durum değiştiğinde güncellemek için referansları tut.
        Button? toggle = null, copy = null, renew = null;
        // The button references are null during the first layout pass, so the null checks let
        // Render run before the buttons exist.
        void Render()
        {
            // The path is shown and can be copied only when booking is enabled and the path is
            // non-empty.
            var enabled = settings.Bool("enabled");
            var path = settings.StrOrNull("path") ?? "";
            card.State(enabled ? "Açık" : "Kapalı", enabled ? Tone.Emerald : Tone.Slate);
            card.Rows(
                ("Bağlantı yolu", enabled && path.Length > 0 ? path : "Kapalıyken randevu sayfası açılmaz"),
                ("Sunulan türler", string.Join(", ", settings.List("types").Select(t => t.GetString()))),
                ("Sayfadaki not", settings.Str("note") is { Length: > 0 } note ? note : "—"),
                ("Kurallar", $"{settings.Int("slotMinutes", 30)} dk'lık randevular · en erken {settings.Int("leadMinutes", 120) / 60} saat, en geç {settings.Int("daysAhead", 30)} gün sonrasına"));
            // Rules row example: leadMinutes 120 shows as 2 hours. Integer division drops any
            // remainder, so 90 shows as 1.
            if (toggle != null) toggle.Content = enabled ? "Kapat" : "Aç";
            if (copy != null) copy.IsEnabled = enabled && path.Length > 0;
            if (renew != null) renew.IsEnabled = enabled;
        }
        async Task ToggleAsync()
        {
            // The requested state is computed from the last response, not read back from the
            // button caption.
            var next = !settings.Bool("enabled");
            settings = await Api.PutAsync("/booking/settings", new { enabled = next });
            Render();
            card.Result(next ? "Online randevu açıldı." : "Online randevu kapatıldı; bağlantı artık çalışmıyor.",
                next ? Tone.Emerald : Tone.Amber);
        }
        toggle = card.Button("Aç", "Online randevuyu aç ya da kapat", true, ToggleAsync);
        card.Button("Düzenle", "Online randevu ayarlarını düzenle", false, () =>
        {
            // Blank type names are dropped so no checkbox is created with an empty key.
            var all = settings.List("allTypes").Select(t => t.GetString() ?? "").Where(t => t.Length > 0).ToList();
            var chosen = settings.List("types").Select(t => t.GetString() ?? "").ToHashSet();
            var fields = new List<FormField>
            {
                new("info", "Hasta sahibinin seçebileceği randevu türlerini işaretleyin; en az biri açık olmalı.", FieldKind.Note)
            };
            // Each checkbox takes half the width. With an odd number of types, the last one takes
            // the full row; for example, with 3 types only index 2 is full width.
            fields.AddRange(all.Select((t, i) => new FormField("type:" + t, t, FieldKind.Check)
            {
                Value = chosen.Contains(t) ? "1" : "0",
                Half = all.Count % 2 == 0 || i != all.Count - 1
            }));
            fields.Add(new FormField("note", "Randevu sayfasında gösterilecek not", FieldKind.Text) { Value = settings.Str("note"), Hint = "ör. Lütfen randevunuzdan 10 dakika önce gelin." });
            var saved = FormDialog.Show("Online Randevu Ayarları",
                "İstekler takvime “Onay bekliyor” olarak düşer; siz onaylarsınız.", fields,
                async f =>
                {
                    // The server is sent only the types from allTypes that were checked. The "at
                    // least one" rule in the note is not checked here.
                    var selected = all.Where(t => f.Checked("type:" + t)).ToArray();
                    settings = await Api.PutAsync("/booking/settings", new { types = selected, note = f["note"] });
                }, submitLabel: "Kaydet");
            if (saved) { Render(); card.Result("Online randevu ayarları kaydedildi.", Tone.Emerald); }
            return Task.CompletedTask;
        });
        // The copy is wrapped because the clipboard can be held by another process. In that case
        // the path is shown in the message so it can be copied by hand.
        copy = card.Button("Yolu Kopyala", "Randevu bağlantı yolunu kopyala", false, () =>
        {
            try { Clipboard.SetText(settings.Str("link")); card.Result("Bağlantı yolu panoya kopyalandı. Tam bağlantı: site adresiniz + bu yol.", Tone.Indigo); }
            catch (System.Runtime.InteropServices.COMException) { card.Result("Pano kullanılamadı. Yol: " + settings.Str("link"), Tone.Amber); }
            return Task.CompletedTask;
        });
        renew = card.Button("Yenile", "Randevu bağlantısını yenile", false, async () =>
        {
            // No is the default answer, so pressing Enter does not invalidate the shared link.
            if (MessageBox.Show(Application.Current.MainWindow,
                    "Bağlantı yenilenirse eski bağlantı çalışmaz; web sitenizde ve paylaştığınız yerlerde yenisini kullanmanız gerekir. Devam edilsin mi?",
                    "Bağlantıyı yenile", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
            settings = await Api.PostAsync("/booking/settings/new-link", new { });
            Render();
            card.Result("Bağlantı yenilendi; eski bağlantı artık çalışmıyor.", Tone.Amber);
        });
        // The first Render runs after the buttons are created so their captions and enabled states
        // are set from the loaded settings.
        Render();
        card.Note("Randevu sayfası web sitenizin adresinde açılır; tam bağlantı web arayüzündeki Ayarlar ekranında kopyalanabilir. Hasta sahibi yalnızca boş saatleri görür.");
        return card.Element;
    }

    /// <summary>
    /// Import card: it needs no server data, so it returns a completed task and cannot throw an
    /// ApiException during the build.
    /// </summary>
    private static Task<ContentControl> ImportAsync()
    {
        var card = new Card("\uE8B5", "#169097", "Veri İçe Aktar", "Eski programdaki sahip ve hasta listesini Excel ya da CSV ile taşıyın");
        card.State("Excel / CSV", Tone.Teal);
        card.Rows(
            ("Dosya", "İlk satır sütun başlıkları; her satır bir hasta, sahibi her satırda yinelenir"),
            ("İnceleme", "Dosya önce incelenir; onaylamadan hiçbir şey kaydedilmez"),
            ("Yinelenen", "Aynı ad ve telefonlu sahip yeniden açılmaz, sahibin aynı adlı hastası atlanır"));
        card.Button("Dosya Seç ve İncele", "Aktarılacak dosyayı seç ve incele", true, async () =>
        {
            var result = await Imports.RunOwnersAsync();
            // A null result means the user cancelled, and nothing is shown.
            if (result != null) card.Result(result + " Yeni kayıtlar Hasta & Sahipler ekranında görünür.", Tone.Emerald);
        });
        card.Button("Şablonu Kaydet", "Boş aktarım şablonunu kaydet", false, async () =>
        {
            var saved = await Imports.SaveTemplateAsync("/import/template", "welvolia-aktarim-sablonu.xlsx");
            if (saved != null) card.Result("Şablon kaydedildi: " + saved, Tone.Indigo);
        });
        card.Note("Aktarılan sahipler için KVKK rızası ve ileti izni verilmiş sayılmaz. Muayene, aşı ve borç geçmişi aktarılmaz. En çok 5.000 satır, 5 MB. Büyük aktarımdan önce yedek almanız önerilir.");
        return Task.FromResult<ContentControl>(card.Element);
    }

    /// <summary>Bir ayar satırının kartı.</summary>
    private sealed class Card
    {
        public ContentControl Element { get; }
        private readonly TextBlock _state = new() { FontSize = 12, FontWeight = FontWeights.Bold };
        private readonly Border _stateBox = new() { CornerRadius = new CornerRadius(11), Padding = new Thickness(10, 3, 10, 3), VerticalAlignment = VerticalAlignment.Center };
        private readonly StackPanel _rows = new();
        /// <summary>
        /// A single-row UniformGrid gives every button on a card an equal width. The negative side
        /// margins cancel the 4-unit button margins at the edges.
        /// </summary>
        private readonly System.Windows.Controls.Primitives.UniformGrid _buttons = new() { Rows = 1, Margin = new Thickness(-4, 14, -4, 0) };
        private readonly TextBlock _result = new() { FontSize = 13, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        private readonly Border _resultBox = new() { CornerRadius = new CornerRadius(10), Padding = new Thickness(12, 9, 12, 9), Margin = new Thickness(0, 10, 0, 0), Visibility = Visibility.Collapsed };
        private readonly TextBlock _note = new() { Style = Res<Style>("Muted"), FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4, 12, 0, 0), Visibility = Visibility.Collapsed };

        public Card(string glyph, string accent, string title, string subtitle)
        {
            var head = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            var mark = new Border
            {
                Width = 36, Height = 36, CornerRadius = new CornerRadius(11), VerticalAlignment = VerticalAlignment.Center,
                Background = Hex(accent),
                Child = new TextBlock { Style = Res<Style>("Icon"), Text = glyph, FontSize = 14, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
            };
            DockPanel.SetDock(mark, Dock.Left);
            _stateBox.Child = _state;
            DockPanel.SetDock(_stateBox, Dock.Right);
            var text = new StackPanel { Margin = new Thickness(12, 0, 12, 0) };
            text.Children.Add(new TextBlock { Text = title, Style = Res<Style>("PanelTitle") });
            text.Children.Add(new TextBlock { Text = subtitle, Style = Res<Style>("Muted"), FontSize = 12.5 });
            head.Children.Add(mark);
            head.Children.Add(_stateBox);
            head.Children.Add(text);
            // Polite live setting lets screen readers announce result messages without
            // interrupting.
            AutomationProperties.SetLiveSetting(_result, AutomationLiveSetting.Polite);
            _resultBox.Child = _result;

            var stack = new StackPanel();
            stack.Children.Add(head);
            stack.Children.Add(_rows);
            stack.Children.Add(_buttons);
            stack.Children.Add(_resultBox);
            stack.Children.Add(_note);
            Element = new ContentControl
            {
                Style = Res<Style>("Card"), Margin = new Thickness(0, 16, 0, 0), Content = stack, Focusable = false
            };
        }

        public void State(string text, Tone tone)
        {
            _state.Text = text;
            _state.Foreground = tone.Ink;
            _stateBox.Background = tone.Soft;
        }

        public void Rows(params (string Label, string Value)[] rows)
        {
            _rows.Children.Clear();
            foreach (var (label, value) in rows)
            {
                var row = new DockPanel();
                var key = new TextBlock { Text = label, Style = Res<Style>("Muted"), FontSize = 13, Width = 118, VerticalAlignment = VerticalAlignment.Top };
                DockPanel.SetDock(key, Dock.Left);
                row.Children.Add(key);
                row.Children.Add(new TextBlock { Text = value, FontSize = 13.5, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
                _rows.Children.Add(new Border { BorderBrush = Hex("#EEF2F5"), BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(4, 9, 4, 9), Child = row });
            }
        }

        /// <summary>
        /// Disables the button while its action runs, so repeated clicks cannot start overlapping
        /// requests. API and file errors appear in the card's result area. Other exceptions escape
        /// the async void handler, but finally still re-enables the button.
        /// </summary>
        public Button Button(string text, string name, bool solid, Func<Task> action)
        {
            var button = new Button { Style = Res<Style>(solid ? "SolidButton" : "SoftButton"), Height = 40, Margin = new Thickness(4, 0, 4, 0), Content = text };
            AutomationProperties.SetName(button, name);
            button.Click += async (_, _) =>
            {
                button.IsEnabled = false;
                try { await action(); }
                catch (ApiException ex) { Result(ex.Message, Tone.Coral); }
                catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
                {
                    Result("Dosya işlemi yapılamadı: " + ex.Message, Tone.Coral);
                }
                finally { button.IsEnabled = true; }
            };
            _buttons.Children.Add(button);
            return button;
        }

        public void Result(string text, Tone tone)
        {
            _result.Text = text;
            _result.Foreground = tone.Ink;
            _resultBox.Background = tone.Soft;
            // An empty text hides the result box instead of showing an empty colored strip.
            _resultBox.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        public void Note(string text)
        {
            _note.Text = text;
            _note.Visibility = Visibility.Visible;
        }
    }
}
