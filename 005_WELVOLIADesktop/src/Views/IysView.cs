/*
 * Builds a WPF page that shows and manages the İYS link: a header with action buttons, a fixed
 * note, a hidden result banner, an account card (state pill, summary lines, four counters, sync
 * note) and a list of recent submissions. When the control loads it plays an entrance animation,
 * then LoadAsync fetches "/iys", keeps the JSON in _data, and clears and rebuilds every
 * data-driven part from that response. EditAsync prefills a form from _data and PUTs it to
 * "/iys/config", while TestAsync and SyncAsync POST and report through Say. A successful save, a
 * sync and a successful row retry all end by calling LoadAsync so the page matches the server
 * again. EditAsync does nothing until one LoadAsync has succeeded, because it returns early while
 * _data is not a JSON object.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

using Action = System.Action;

namespace WELVOLIA.Desktop.Views;

public sealed class IysView : UserControl
{
    /// <summary>
    /// _sub is the header subtitle and also shows the error message when LoadAsync fails; _result
    /// is the text inside _resultBox, and _syncNote sits under the counters.
    /// </summary>
    readonly TextBlock _sub = new(), _result = new(), _syncNote = new();
    readonly Border _resultBox;
    readonly Border _stateBox;
    readonly TextBlock _stateText = new() { FontSize = 12, FontWeight = FontWeights.Bold };
    readonly StackPanel _summary = new(), _rows = new();
    readonly UniformGrid _stats = new() { Rows = 1, Margin = new Thickness(-6, 14, -6, 0) };
    readonly Button _test, _sync;
    /// <summary>
    /// Holds the last successful "/iys" response. It stays default (an Undefined kind) until the
    /// first load succeeds, which EditAsync checks before opening its form.
    /// </summary>
    JsonElement _data;

    /// <summary>
    /// Looks up an application resource by key and casts it. FindResource throws when the key is
    /// missing, and the cast throws when the resource has another type.
    /// </summary>
    static T Res<T>(string key) => (T)Application.Current.FindResource(key);

    /// <summary>
    /// Parses a colour string into a new brush on every call, so each caller gets its own instance.
    /// </summary>
    static System.Windows.Media.Brush Hex(string hex) =>
        (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(hex);

    /// <summary>
    /// openSettings is wired directly to the first button; the other three buttons call this
    /// class's own async methods.
    /// </summary>
    public IysView(Action openSettings)
    {
        var title = new StackPanel();
        title.Children.Add(new TextBlock
        {
            Text = "İYS Bağlantısı",
            FontFamily = Res<System.Windows.Media.FontFamily>("DisplayFont"),
            FontSize = 29,
            FontWeight = FontWeights.Bold
        });
        _sub.Foreground = Res<System.Windows.Media.Brush>("MuteBrush");
        _sub.FontSize = 14;
        _sub.Margin = new Thickness(0, 4, 0, 0);
        _sub.Text = "İYS durumu okunuyor…";
        title.Children.Add(_sub);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom
        };
        // Inside this class, Action(...) calls the static button factory below; the using alias
        // only names the System.Action delegate type used for parameters.
        actions.Children.Add(Action("Ayarlar", "\uE72B", "Ayarlar ekranına dön", false, openSettings));
        // _test and _sync are kept in fields because LoadAsync, TestAsync and SyncAsync switch
        // their IsEnabled state.
        _test = Action("Bağlantıyı Sına", "\uE945", "İYS bağlantısını sına", false, async () => await TestAsync());
        _sync = Action("Şimdi Eşitle", "\uE72C", "İYS ile şimdi eşitle", false, async () => await SyncAsync());
        actions.Children.Add(_test);
        actions.Children.Add(_sync);
        actions.Children.Add(Action("Bilgileri Düzenle", "\uE70F", "İYS bilgilerini düzenle", true, async () => await EditAsync()));

        // The grid has no rows or columns, so title and actions share one cell; the right and
        // bottom alignment of actions keeps them beside the title rather than under it.
        var header = new Grid { Margin = new Thickness(0, 16, 0, 0) };
        header.Children.Add(title);
        header.Children.Add(actions);

        var note = new Border
        {
            CornerRadius = new CornerRadius(14),
            Background = Hex("#F1EEFC"),
            Padding = new Thickness(16, 12, 16, 12),
            Margin = new Thickness(0, 16, 0, 0),
            Child = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13.5,
                LineHeight = 20,
                Foreground = Res<System.Windows.Media.Brush>("SlateBrush"),
                Text = "Bir sahibin ileti izni alındığında ya da geri alındığında değişiklik İYS'ye "
                       + "kendiliğinden bildirilir. Vatandaşın İYS üzerinden (web, mobil, 3338) verdiği "
                       + "ret ve onaylar yarım saatte bir çekilir ve sahip kaydına işlenir. Canlıya "
                       + "geçmeden önce İYS test ortamıyla deneyin."
            }
        };

        _result.TextWrapping = TextWrapping.Wrap;
        _result.FontSize = 13;
        _result.FontWeight = FontWeights.SemiBold;
        // The automation id lets UI automation find the result text independent of its content.
        AutomationProperties.SetAutomationId(_result, "IysResult");
        // Starts collapsed; Say makes it visible, and EditAsync collapses it again after a save.
        _resultBox = new Border
        {
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14, 10, 14, 10),
            Margin = new Thickness(0, 12, 0, 0),
            Child = _result,
            Visibility = Visibility.Collapsed
        };

        // The state pill is right-aligned inside the same single-cell grid as the "Hesap" title,
        // so both sit on one line.
        _stateBox = new Border
        {
            CornerRadius = new CornerRadius(11),
            Padding = new Thickness(10, 3, 10, 3),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
            Child = _stateText
        };

        var accountTop = new Grid();
        accountTop.Children.Add(new TextBlock { Style = Res<Style>("PanelTitle"), Text = "Hesap" });
        accountTop.Children.Add(_stateBox);

        var account = new StackPanel();
        account.Children.Add(accountTop);
        account.Children.Add(_summary);
        _syncNote.Style = Res<Style>("Muted");
        _syncNote.FontSize = 12.5;
        _syncNote.Margin = new Thickness(2, 12, 0, 0);
        _syncNote.TextWrapping = TextWrapping.Wrap;
        // Children order sets the visual order: title row, summary lines and any problem box,
        // counters, then the sync note.
        account.Children.Add(_stats);
        account.Children.Add(_syncNote);
        var accountCard = new ContentControl
        {
            Style = Res<Style>("Card"),
            Margin = new Thickness(0, 16, 0, 0),
            Content = account,
            Focusable = false
        };

        var list = new StackPanel();
        list.Children.Add(new TextBlock { Style = Res<Style>("PanelTitle"), Text = "Son Hareketler" });
        list.Children.Add(_rows);
        var listCard = new ContentControl
        {
            Style = Res<Style>("Card"),
            Margin = new Thickness(0, 16, 0, 0),
            Content = list,
            Focusable = false
        };

        var page = new StackPanel { Margin = new Thickness(32, 0, 32, 28) };
        page.Children.Add(header);
        page.Children.Add(note);
        page.Children.Add(_resultBox);
        page.Children.Add(accountCard);
        page.Children.Add(listCard);

        Content = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Focusable = false,
            Content = page
        };
        // WPF can raise Loaded again if the control is re-added to the tree; each time the
        // animation replays and the data reloads.
        Loaded += async (_, _) =>
        {
            Motion.RiseAll(header, note, accountCard, listCard);
            await LoadAsync();
        };
    }

    /// <summary>
    /// Builds an icon-plus-text button. solid picks the style and adds horizontal padding, and name
    /// serves as both tooltip and automation name.
    /// </summary>
    static Button Action(string text, string glyph, string name, bool solid, Action run)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(new TextBlock
        {
            Style = Res<Style>("Icon"),
            Text = glyph,
            FontSize = 13,
            Margin = new Thickness(0, 0, 8, 0)
        });
        content.Children.Add(new TextBlock { Text = text });
        var button = new Button
        {
            Style = Res<Style>(solid ? "SolidButton" : "ChipButton"),
            Height = 42,
            Margin = new Thickness(10, 0, 0, 0),
            Content = content,
            ToolTip = name
        };
        if (solid) { button.Padding = new Thickness(18, 0, 18, 0); }
        AutomationProperties.SetName(button, name);
        // The click just invokes run; repeat clicks are stopped only where the called method
        // disables its own button.
        button.Click += (_, _) => run();
        return button;
    }

    /// <summary>
    /// Shows a message in the result banner: good uses the emerald tone, otherwise a fixed pair of
    /// colours. The banner stays visible until EditAsync saves successfully.
    /// </summary>
    void Say(string text, bool good)
    {
        _result.Text = text;
        _result.Foreground = good ? Tone.Emerald.Ink : Hex("#B23C35");
        _resultBox.Background = good ? Tone.Emerald.Soft : Hex("#FDE8E6");
        _resultBox.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Small rounded badge whose background comes from tone.Soft and text colour from tone.Ink;
    /// used for the state, status and direction pills in each row.
    /// </summary>
    static Border Pill(string text, Tone tone) => new()
    {
        CornerRadius = new CornerRadius(10),
        Padding = new Thickness(9, 2, 9, 2),
        Background = tone.Soft,
        Margin = new Thickness(8, 0, 0, 0),
        VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock
        {
            Text = text,
            FontSize = 12,
            FontWeight = FontWeights.Bold,
            Foreground = tone.Ink
        }
    };

    async Task LoadAsync()
    {
        JsonElement d;
        // _data is assigned only after the request returns. On ApiException the subtitle shows the
        // message and every other part keeps its previous content.
        try { d = _data = await Api.GetAsync("/iys"); }
        catch (ApiException ex) { _sub.Text = ex.Message; return; }

        var enabled = d.Bool("enabled");
        var sandbox = d.Bool("sandbox");
        var saved = d.Bool("configured");
        // A missing "outbox" object falls back to default, and every count read from it below uses
        // 0.
        var counts = d.Obj("outbox") ?? default;
        // Example: enabled true, sandbox false, pending 3 gives "Açık · canlı ortam · 3 izin
        // gönderilmeyi bekliyor".
        _sub.Text = !enabled
            ? "Kapalı · izin değişiklikleri İYS'ye gönderilmiyor"
            : $"Açık · {(sandbox ? "test ortamı" : "canlı ortam")} · "
              + $"{counts.Int("pending", 0)} izin gönderilmeyi bekliyor";
        // Disabled wins over sandbox, so a disabled link shows Slate and "Kapalı" whatever the
        // sandbox flag says.
        var tone = !enabled ? Tone.Slate : sandbox ? Tone.Indigo : Tone.Emerald;
        _stateText.Text = !enabled ? "Kapalı" : sandbox ? "Test ortamı" : "Canlı";
        _stateText.Foreground = tone.Ink;
        _stateBox.Background = tone.Soft;
        // The two flags are independent: a configured but disabled link can be tested but not
        // synced, and an enabled link can be synced even when "configured" is false.
        _test.IsEnabled = saved;
        _sync.IsEnabled = enabled;

        // Hesap özeti
        _summary.Children.Clear();
        Line("İYS numarası", d.IntOrNull("iysCode")?.ToString() ?? "—");
        Line("Marka numarası", d.IntOrNull("brandCode")?.ToString() ?? "—");
        // A null or empty username fails the length pattern and shows a dash.
        Line("API kullanıcı adı", d.Str("username") is { Length: > 0 } u ? u : "—");
        Line("API şifresi", d.Bool("hasPassword") ? "Kayıtlı (gösterilmez)" : "Girilmedi");
        // SMS is always listed; with includeCall true and includeEmail false the value reads "SMS,
        // arama".
        Line("Bildirilen izinler", "SMS" + (d.Bool("includeCall") ? ", arama" : "")
            + (d.Bool("includeEmail") ? ", e-posta" : ""));

        // A server-reported problem is shown only while the link is on; with it off, neither
        // "readyToSend" nor "lastError" is displayed.
        var problem = enabled ? d.StrOrNull("readyToSend") : null;
        // "readyToSend" wins over the last sync error, so at most one red box appears; an empty error
        // string counts as no error.
        if (problem is null && enabled
            && d.StrOrNull("lastError") is { Length: > 0 } serr)
        {
            problem = "Son eşitleme tamamlanamadı: " + serr;
        }
        if (problem is not null)
        {
            _summary.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(10),
                Background = Hex("#FDE8E6"),
                Padding = new Thickness(12, 9, 12, 9),
                Margin = new Thickness(0, 12, 0, 0),
                Child = new TextBlock
                {
                    Text = problem,
                    Foreground = Hex("#B23C35"),
                    FontSize = 13,
                    FontWeight = FontWeights.SemiBold,
                    TextWrapping = TextWrapping.Wrap
                }
            });
        }

        // Durum sayaçları
        _stats.Children.Clear();
        // UniformGrid with one row gives the four counters equal widths. The first three read from
        // outbox, while the last reads inboundDone from the root object.
        foreach (var (label, count, tone2) in new[]
        {
            ("Bekliyor", counts.Int("pending", 0), Tone.Amber),
            ("Gönderildi", counts.Int("done", 0), Tone.Emerald),
            ("Hata", counts.Int("error", 0), Tone.Coral),
            ("İYS'den geldi", d.Int("inboundDone", 0), Tone.Violet)
        })
        {
            var c = new StackPanel();
            c.Children.Add(new TextBlock
            {
                Text = count.ToString(Fmt.Tr),
                FontFamily = Res<System.Windows.Media.FontFamily>("DisplayFont"),
                FontSize = 22,
                FontWeight = FontWeights.Bold,
                Foreground = tone2.Ink
            });
            c.Children.Add(new TextBlock
            {
                Text = label,
                Style = Res<Style>("Muted"),
                FontSize = 12.5
            });
            _stats.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(12),
                Background = Res<System.Windows.Media.Brush>("CanvasBrush"),
                Padding = new Thickness(14, 10, 14, 10),
                Margin = new Thickness(6, 0, 6, 0),
                Child = c
            });
        }

        // The last-sync time is appended only when lastSyncAt yields a time; when the link is off
        // no time is shown at all.
        _syncNote.Text = !enabled
            ? "Bağlantı kapalıyken izin değişiklikleri kuyruğa alınmaz."
            : "Eşitleme yarım saatte bir kendiliğinden çalışır"
              + (d.Time("lastSyncAt") is { } t ? " · son: " + t.ToString("d MMM HH:mm", Fmt.Tr) : "")
              + ".";

        // Son hareketler
        _rows.Children.Clear();
        // Only the first 40 submissions are shown, in the order the server returned them.
        var rows = d.List("submissions").Take(40).ToList();
        if (rows.Count == 0)
        {
            _rows.Children.Add(new TextBlock
            {
                Text = "Henüz hareket yok. Bağlantı açıldıktan sonra alınan ya da geri "
                       + "alınan ileti izinleri burada görünür.",
                Style = Res<Style>("Muted"),
                FontSize = 13.5,
                Margin = new Thickness(2, 12, 0, 4),
                TextWrapping = TextWrapping.Wrap
            });
        }

        // Each row is a DockPanel. Right-docked children stack inward in the order they are added,
        // so retry sits at the far right, then the state pill, then the status pill; direction
        // docks left, and mid, added last, fills the rest.
        foreach (var r in rows)
        {
            // Any direction other than "Gelen", including a missing one, is treated as outgoing.
            var incoming = r.Str("direction") == "Gelen";
            var state = r.Str("state");
            var id = r.Str("id");
            // Falls back to the recipient when the owner name is null or empty.
            var who = r.Str("ownerName") is { Length: > 0 } o ? o : r.Str("recipient");

            var row = new DockPanel { Margin = new Thickness(0, 10, 0, 10) };

            // A retry link appears only for outgoing rows whose state is "Hata".
            if (!incoming && state == "Hata")
            {
                var retry = new Button
                {
                    Style = Res<Style>("LinkButton"),
                    Content = "Yeniden dene",
                    Foreground = Res<System.Windows.Media.Brush>("TealBrush"),
                    FontSize = 12.5,
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(12, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                AutomationProperties.SetName(retry, who + " gönderimini yeniden dene");
                retry.Click += async (_, _) =>
                {
                    try
                    {
                        // id is captured per row. A successful retry reloads the page, which
                        // clears _rows and drops this button; on ApiException only a notification
                        // appears.
                        await Api.PostAsync($"/iys/submissions/{id}/retry", new { });
                        Shell.Notify("Yeniden kuyruğa alındı; sıradaki eşitlemede gönderilecek.");
                        await LoadAsync();
                    }
                    catch (ApiException ex) { Shell.Notify(ex.Message); }
                };
                DockPanel.SetDock(retry, Dock.Right);
                row.Children.Add(retry);
            }

            // Any state not listed, including a missing one, gets the neutral Slate tone.
            var stateTone = state switch
            {
                "İşlendi" => Tone.Emerald,
                "Hata" => Tone.Coral,
                "Bekliyor" => Tone.Amber,
                _ => Tone.Slate
            };
            var pill = Pill(state, stateTone);
            DockPanel.SetDock(pill, Dock.Right);
            row.Children.Add(pill);

            // Every status other than exactly "ONAY", including a missing one, shows as "Ret".
            var status = Pill(r.Str("status") == "ONAY" ? "Onay" : "Ret",
                r.Str("status") == "ONAY" ? Tone.Emerald : Tone.Coral);
            DockPanel.SetDock(status, Dock.Right);
            row.Children.Add(status);

            var dir = Pill(incoming ? "İYS'den" : "İYS'ye",
                incoming ? Tone.Violet : Tone.Slate);
            dir.Margin = new Thickness(0, 0, 12, 0);
            DockPanel.SetDock(dir, Dock.Left);
            row.Children.Add(dir);

            var mid = new StackPanel();
            mid.Children.Add(new TextBlock
            {
                Text = who,
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            // The ?? only feeds the switch. When the type is null, the default arm returns null,
            // and interpolation renders it as empty.
            var line = (r.Str("type") ?? "") switch
            {
                "MESAJ" => "SMS",
                "ARAMA" => "Arama",
                "EPOSTA" => "E-posta",
                _ => r.Str("type")
            };
            var err = r.StrOrNull("error");
            // detail is built with a three-character " · " prefix that the tooltip strips with
            // detail[3..]; for error "timeout" the line ends " · timeout" and the tooltip is
            // "timeout".
            var detail = err is { Length: > 0 } ? " · " + err : "";
            mid.Children.Add(new TextBlock
            {
                Text = $"{r.Str("recipient")} · {line} · "
                       + (r.Time("consentAtUtc") is { } ct
                           ? ct.ToString("d MMM yyyy HH:mm", Fmt.Tr) : null)
                       + detail,
                Style = Res<Style>("Muted"),
                FontSize = 12.5,
                TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = detail.Length > 0 ? detail[3..] : null
            });
            row.Children.Add(mid);

            _rows.Children.Add(new Border
            {
                BorderBrush = Hex("#EEF2F5"),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Child = row
            });
        }
    }

    /// <summary>
    /// Edits the link settings in a form dialog. The save callback runs inside the dialog, and the
    /// page refreshes only after Show reports success.
    /// </summary>
    async Task EditAsync()
    {
        var d = _data;
        if (d.ValueKind != JsonValueKind.Object) { return; }
        // Filled by the save callback and read only after Show returns true.
        JsonElement saved = default;
        var fields = new[]
        {
            new FormField("enabled", "İYS bağlantısını kullan", FieldKind.Check)
            {
                // Check fields carry their state as "1" or "0" strings.
                Value = d.Bool("enabled") ? "1" : "0"
            },
            new FormField("iysCode", "İYS numarası")
            {
                Half = true,
                Value = d.IntOrNull("iysCode")?.ToString(),
                Hint = "Hizmet sağlayıcı numaranız."
            },
            new FormField("brandCode", "Marka numarası")
            {
                Half = true,
                Value = d.IntOrNull("brandCode")?.ToString(),
                Hint = "Tek markada çoğunlukla aynıdır."
            },
            new FormField("username", "API kullanıcı adı")
            {
                Half = true,
                Value = d.Str("username")
            },
            new FormField("password", "API şifresi", FieldKind.Password)
            {
                Half = true,
                Hint = d.Bool("hasPassword")
                    ? "Kayıtlı. Değiştirmek için yazın." : "İYS API şifreniz."
            },
            new FormField("sandbox", "İYS test ortamını kullan (gerçek izin kaydı oluşmaz)", FieldKind.Check)
            {
                Value = d.Bool("sandbox") ? "1" : "0"
            },
            new FormField("includeCall", "Arama izni de aynı durumla bildirilsin", FieldKind.Check)
            {
                Value = d.Bool("includeCall") ? "1" : "0"
            },
            new FormField("includeEmail", "E-postası olan sahipler için e-posta izni de bildirilsin", FieldKind.Check)
            {
                Value = d.Bool("includeEmail") ? "1" : "0"
            }
        };

        // When Show returns false the method returns without notifying, hiding the banner or
        // reloading.
        if (!FormDialog.Show("İYS Bilgileri",
                "Bilgileri İYS'nin web sitesinden (API hesabı) alırsınız. Şifre "
                + "sunucuda şifrelenerek saklanır ve bir daha gösterilmez.",
                fields,
                async f =>
                {
                    // version is taken from the snapshot captured when the dialog opened and sent
                    // back unchanged with the edit.
                    saved = await Api.PutAsync("/iys/config", new
                    {
                        enabled = f.Checked("enabled"),
                        sandbox = f.Checked("sandbox"),
                        iysCode = Digits("iysCode"),
                        brandCode = Digits("brandCode"),
                        username = f["username"],
                        // Boş alan kayıtlı parolaya dokunmaz.
                        password = f["password"].Length > 0 ? f["password"] : null,
                        includeCall = f.Checked("includeCall"),
                        includeEmail = f.Checked("includeEmail"),
                        version = d.IntOrNull("version")
                    });
                    // Keeps only the digits and parses them: "12 345" becomes 12345, while input
                    // with no digits, or too many for a long, gives 0.
                    long Digits(string key) => long.TryParse(
                        new string(f[key].Where(char.IsDigit).ToArray()),
                        out var n) ? n : 0L;
                }, "İYS Ayarını Kaydet")) { return; }

        // The notice reflects the server's saved response, not the form values.
        Shell.Notify(saved.Bool("enabled")
            ? $"İYS bağlantısı açık ({(saved.Bool("sandbox") ? "test ortamı" : "canlı ortam")})."
            : "Kaydedildi. İYS bağlantısı kapalı.");
        // Hides any test or sync result left over from before the save.
        _resultBox.Visibility = Visibility.Collapsed;
        await LoadAsync();
    }

    /// <summary>
    /// Disables the test button during the call and re-enables it in finally, whatever the outcome.
    /// </summary>
    async Task TestAsync()
    {
        _test.IsEnabled = false;
        try
        {
            var r = await Api.PostAsync("/iys/test", new { });
            // A missing message shows as an empty string; the ok flag alone decides the banner
            // colour.
            Say(r.Str("message", ""), r.Bool("ok"));
        }
        catch (ApiException ex) { Say(ex.Message, false); }
        finally { _test.IsEnabled = true; }
    }

    /// <summary>
    /// Runs a sync with no finally block. _sync is enabled again only by the LoadAsync at the end,
    /// which sets it from the "enabled" flag.
    /// </summary>
    async Task SyncAsync()
    {
        _sync.IsEnabled = false;
        try
        {
            var r = await Api.PostAsync("/iys/sync", new { });
            var problem = r.StrOrNull("message");
            var failed = r.Int("failed", 0);
            var skipped = r.Int("skipped", 0);
            var applied = r.Int("prepared", 0);
            // Example: sent 5, skipped 0, failed 2, pulled 3, prepared 1 gives "5 izin İYS'ye
            // gönderildi, 2 hata aldı · İYS'den 3 hareket alındı, 1 sahibin izni güncellendi."
            // Because failed is above 0, the banner is not green; a server message replaces the
            // whole text.
            Say(problem ?? $"{r.Int("sent", 0)} izin İYS'ye gönderildi"
                + (skipped > 0 ? $", {skipped} atlandı" : "")
                + (failed > 0 ? $", {failed} hata aldı" : "")
                + $" · İYS'den {r.Int("pulled", 0)} hareket alındı"
                + (applied > 0 ? $", {applied} sahibin izni güncellendi" : "") + ".",
                problem is null && failed == 0);
        }
        catch (ApiException ex) { Say(ex.Message, false); }
        // Reloads after both success and ApiException, so the counters and rows show whatever the
        // sync changed.
        await LoadAsync();
    }

    /// <summary>
    /// Appends a label-value row to _summary, so callers must clear _summary first and call it in
    /// display order. The label column is a fixed 170 wide, and long values are trimmed with an
    /// ellipsis.
    /// </summary>
    void Line(string label, string value)
    {
        var d = new DockPanel { Margin = new Thickness(2, 9, 0, 0) };
        var l = new TextBlock
        {
            Text = label,
            Style = Res<Style>("Muted"),
            FontSize = 13,
            Width = 170,
            VerticalAlignment = VerticalAlignment.Center
        };
        DockPanel.SetDock(l, Dock.Left);
        d.Children.Add(l);
        d.Children.Add(new TextBlock
        {
            Text = value,
            FontSize = 13.5,
            FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        _summary.Children.Add(d);
    }
}
