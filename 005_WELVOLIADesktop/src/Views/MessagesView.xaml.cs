using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace WELVOLIA.Desktop.Views;

/// <summary>
/// İleti Merkezi — WhatsApp hatırlatmaları. Veri (banner/totals/satırlar/filtreler)
/// <see cref="MessagesData"/>'dan; aksiyonlar (çalıştır, manuel ileti, tekrar dene,
/// şablon düzenle, WhatsApp'tan gönder) burada.
/// </summary>
public partial class MessagesView : UserControl
{
    /// <summary>
    /// Shared data source; filtering reads its All list in memory rather than fetching again.
    /// </summary>
    private readonly MessagesData _data;
    /// <summary>
    /// Callback from the host that rebuilds the view; each successful action calls it before
    /// showing its notification.
    /// </summary>
    private readonly Action _reload;

    public MessagesView(MessagesData data, Action reload)
    {
        _data = data;
        _reload = reload;
        InitializeComponent();
        DataContext = data;
        // Selects the first filter entry so a filter is active when the view opens.
        FilterList.SelectedIndex = 0;
        Loaded += (_, _) => Motion.RiseAll(Header, TotalsRow, Board);
    }

    private void OnFilterChanged(object sender, SelectionChangedEventArgs e)
    {
        // With nothing selected it falls back to "Tümü", which matches every row; otherwise a row
        // is kept only when its Status equals the filter's Label exactly.
        string filter = (FilterList.SelectedItem as MessageFilter)?.Label ?? "Tümü";
        var rows = _data.All.Where(m => filter == "Tümü" || m.Status == filter).ToList();
        List.ItemsSource = rows;
        EmptyState.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Tells an empty dataset apart from a filter that hides everything; for example, 3 rows
        // with none in the chosen status gives the second title and hint.
        EmptyTitle.Text = _data.All.Count == 0 ? "Henüz ileti yok" : "Bu durumda ileti yok";
        EmptyHint.Text = _data.All.Count == 0
            ? "“Hatırlatmaları Şimdi Çalıştır” yaklaşan randevu ve aşılar için iletileri hazırlar."
            : "Başka bir durum seçin.";
    }

    private async void OnRun(object sender, RoutedEventArgs e)
    {
        // On success the button stays disabled and the label unchanged; only an ApiException
        // restores them.
        RunButton.IsEnabled = false;
        RunLabel.Text = "Çalışıyor…";
        try
        {
            string msg = await MessagesData.RunAsync();
            _reload();
            Shell.Notify(msg);
        }
        catch (ApiException ex)
        {
            Shell.Notify(ex.Message);
            RunButton.IsEnabled = true;
            RunLabel.Text = "Hatırlatmaları Şimdi Çalıştır";
        }
    }

    private async void OnCompose(object sender, RoutedEventArgs e)
    {
        try
        {
            string? msg = await MessagesData.ComposeDialogAsync();
            // Null means the dialog closed without sending, so there is no reload or notification.
            if (msg is null) return;
            _reload();
            Shell.Notify(msg);
        }
        catch (ApiException ex) { Shell.Notify(ex.Message); }
    }

    private async void OnRetry(object sender, RoutedEventArgs e)
    {
        // Row buttons take their MessageRow from the item's DataContext; any other sender is
        // ignored.
        if ((sender as FrameworkElement)?.DataContext is not MessageRow m) return;
        try
        {
            string msg = await MessagesData.RetryAsync(m);
            _reload();
            Shell.Notify(msg);
        }
        catch (ApiException ex) { Shell.Notify(ex.Message); }
    }

    private void OnWhatsApp(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is MessageRow m)
            MessagesData.OpenWhatsApp(m);
    }

    private void OnEditTemplate(object sender, RoutedEventArgs e)
    {
        // Unlike the static calls above, editing a template goes through the instance data.
        if ((sender as FrameworkElement)?.DataContext is not MessageTemplate t) return;
        if (!_data.EditTemplateDialog(t)) return;                  // iptal → değişiklik yok
        _reload();
        Shell.Notify("Şablon kaydedildi.");
    }
}
