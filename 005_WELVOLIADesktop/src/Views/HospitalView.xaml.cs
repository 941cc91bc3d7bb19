/*
 * Shows hospital stays in a WPF control: a list of active stays, and a detail panel for the stay
 * being viewed. A HospitalData snapshot feeds both through Apply. Each action (admit, note, task,
 * done, cancel task, discharge) runs a dialog or API call and then reloads a snapshot through
 * RefreshAsync, which keeps the shown stay selected, posts a notice and refreshes shell alerts.
 * Code sets the list selection while _applying is true so that OnStaySelected ignores those
 * changes. ApiException messages are shown to the user through Shell.Notify.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace WELVOLIA.Desktop.Views;

public partial class HospitalView : UserControl
{
    private readonly Action<string> _openFile;
    private HospitalData _data;
    /// <summary>
    /// True only while code itself changes StayList.SelectedItem, so OnStaySelected skips changes
    /// the user did not make.
    /// </summary>
    private bool _applying;
    /// <summary>
    /// Stays null until the grid's Loaded event runs, so FitInfo does nothing before then.
    /// </summary>
    private UniformGrid? _infoGrid;

    public HospitalView(HospitalData data, Action<string> openFile)
    {
        _data = data;
        _openFile = openFile;
        InitializeComponent();
        // Runs after InitializeComponent because Apply writes to named controls such as StayList.
        Apply(data);

        DetailPanel.SizeChanged += (_, _) => FitInfo();
        Loaded += (_, _) => Motion.RiseAll(Header, TotalsRow, Board);
    }

    private void OnInfoGridLoaded(object sender, RoutedEventArgs e)
    {
        _infoGrid = (UniformGrid)sender;
        FitInfo();
    }

    // Four columns on a wide panel, two on a narrow one
    private void FitInfo()
    {
        if (_infoGrid != null)
        {
            // For example, a width of 599 gives 2 columns and 600 gives 4.
            _infoGrid.Columns = DetailPanel.ActualWidth < 600 ? 2 : 4;
        }
    }

    /// <summary>
    /// Follows the detail panel, not the list selection, so a past stay opened through OnOpenPast
    /// is still Current even though no list row is selected.
    /// </summary>
    private HospitalDetail? Current => DetailPanel.DataContext as HospitalDetail;

    // Load a fresh snapshot and repaint the view
    private void Apply(HospitalData data)
    {
        _data = data;
        _applying = true;
        DataContext = data;
        StayList.ItemsSource = data.Active;
        // The list shows only active stays, so an inactive Selected leaves no row highlighted
        // while data.Detail still fills the panel.
        StayList.SelectedItem = data.Selected is { Active: true } sel ? sel : (object?)null;
        _applying = false;
        ShowDetail(data.Detail);
    }

    private void ShowDetail(HospitalDetail? detail)
    {
        DetailPanel.Visibility = detail == null ? Visibility.Collapsed : Visibility.Visible;
        NoSelection.Visibility = detail == null ? Visibility.Visible : Visibility.Collapsed;
        DetailPanel.DataContext = detail;
    }

    private async Task RefreshAsync(string? select, string? note = null, string? result = null)
    {
        // With no explicit id, the reload keeps the stay now shown; if nothing is shown, null is
        // passed.
        var data = await HospitalData.LoadAsync(select ?? Current?.Stay.Id);
        // A discharge result is copied onto the fresh detail only when that detail is marked
        // Discharged.
        if (result != null && data.Detail is { Discharged: true } d)
        {
            d.Result = result;
        }

        Apply(data);
        if (note != null)
        {
            Shell.Notify(note);
        }

        Shell.RefreshAlerts();
    }

    private async void OnStaySelected(object sender, SelectionChangedEventArgs e)
    {
        if (_applying || StayList.SelectedItem is not StayRow row)
        {
            return;
        }

        try
        {
            var d = await HospitalDetail.LoadAsync(row.Id);
            // If the user picked another row while this load was running, the stale detail is
            // dropped.
            if (StayList.SelectedItem == row)
            {
                ShowDetail(d);
            }
        }
        catch (ApiException ex)
        {
            Shell.Notify(ex.Message);
        }
    }

    private async void OnOpenPast(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement el || el.DataContext is not StayRow row)
        {
            return;
        }

        try
        {
            var d = await HospitalDetail.LoadAsync(row.Id);
            // Clears the list selection so no active row appears to own the past stay's detail;
            // the flag keeps OnStaySelected out of this change.
            _applying = true;
            StayList.SelectedItem = null;
            _applying = false;
            ShowDetail(d);
        }
        catch (ApiException ex)
        {
            Shell.Notify(ex.Message);
        }
    }

    private async void OnAdmit(object sender, RoutedEventArgs e)
    {
        try
        {
            // A null id means no stay was admitted, so nothing is reloaded.
            var id = await HospitalData.AdmitDialogAsync(null, null);
            if (id == null)
            {
                return;
            }

            await RefreshAsync(id);
            var d = Current;
            // Reads Current after the refresh, so the notice names the new stay; the generic text
            // covers a snapshot with no detail.
            Shell.Notify(d != null ? d.Stay.Name + " yatırıldı · " + d.Stay.Place : "Hasta yatırıldı.");
        }
        catch (ApiException ex)
        {
            Shell.Notify(ex.Message);
        }
    }

    private async void OnAddNote(object sender, RoutedEventArgs e)
    {
        var d = Current;
        if (d == null)
        {
            return;
        }

        try
        {
            if (d.NoteDialog(_data.Appetites))
            {
                await RefreshAsync(d.Stay.Id, "Gözlem kaydedildi.");
            }
        }
        catch (ApiException ex)
        {
            Shell.Notify(ex.Message);
        }
    }

    private async void OnAddTask(object sender, RoutedEventArgs e)
    {
        var d = Current;
        if (d == null)
        {
            return;
        }

        try
        {
            // The count of created tasks picks the notice: 3 gives "3 uygulama planlandı.", while
            // 1 gives the plain text.
            if (await d.TaskDialogAsync() is { } created)
            {
                await RefreshAsync(d.Stay.Id,
                    created > 1 ? created + " uygulama planlandı." : "Uygulama planlandı.");
            }
        }
        catch (ApiException ex)
        {
            Shell.Notify(ex.Message);
        }
    }

    private async void OnDone(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.DataContext is not StayTask task)
        {
            return;
        }

        // Disabled to block a second click during the call; it is re-enabled only on failure or a
        // declined prompt, while a successful refresh rebuilds the rows.
        button.IsEnabled = false;
        try
        {
            await HospitalDetail.MarkDoneAsync(task, false);
            await RefreshAsync(null, task.HasProduct
                ? task.Title + ": yapıldı · " + task.Product + " stoktan düşüldü."
                : task.Title + ": yapıldı olarak işaretlendi.");
        }
        catch (ApiException ex) when (task.HasProduct && ex.Message.Contains("stok yetersiz"))
        {
            // Reached only for a task with a product whose error mentions "stok yetersiz"; the
            // prompt defaults to No, and Yes repeats the call with the flag set to true, after
            // which the notice says stock was not deducted.
            try
            {
                if (MessageBox.Show(Window.GetWindow(this),
                        ex.Message + "\n\nUygulama stoktan düşülmeden “Yapıldı” olarak işaretlensin mi?",
                        "Stok yetersiz", MessageBoxButton.YesNo, MessageBoxImage.Warning,
                        MessageBoxResult.No) != MessageBoxResult.Yes)
                {
                    button.IsEnabled = true;
                    return;
                }

                await HospitalDetail.MarkDoneAsync(task, true);
                await RefreshAsync(null, task.Title + ": yapıldı · stoktan düşülmedi.");
            }
            catch (ApiException inner)
            {
                Shell.Notify(inner.Message);
                button.IsEnabled = true;
            }
        }
        catch (ApiException ex)
        {
            // Any other API failure, including one without a product, only notifies and restores
            // the button.
            Shell.Notify(ex.Message);
            button.IsEnabled = true;
        }
    }

    private async void OnCancelTask(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement el || el.DataContext is not StayTask task)
        {
            return;
        }

        try
        {
            // A true result leads to a reload that keeps the current stay, since null is passed.
            if (HospitalDetail.CancelTaskDialog(task))
            {
                await RefreshAsync(null, "Planlı uygulama iptal edildi.");
            }
        }
        catch (ApiException ex)
        {
            Shell.Notify(ex.Message);
        }
    }

    private async void OnDischarge(object sender, RoutedEventArgs e)
    {
        var d = Current;
        if (d == null)
        {
            return;
        }

        try
        {
            if (d.DischargeDialog() is { } result)
            {
                // The result goes into the notice and also onto the reloaded detail through
                // RefreshAsync's third argument.
                await RefreshAsync(d.Stay.Id, d.Stay.Name + " taburcu edildi · " + result, result);
            }
        }
        catch (ApiException ex)
        {
            Shell.Notify(ex.Message);
        }
    }

    private void OnOpenFile(object sender, RoutedEventArgs e)
    {
        if (Current is { } d)
        {
            // Hands the stay's animal id to the callback given to the constructor.
            _openFile(d.Stay.AnimalId);
        }
    }

    private async void OnPrint(object sender, RoutedEventArgs e)
    {
        var d = Current;
        if (d == null)
        {
            return;
        }

        try
        {
            // StayAsync returns the document together with its title for the preview window.
            var (doc, title) = await PrintDocs.StayAsync(d.Stay.Id);
            PrintPreview.Show(doc, title);
        }
        catch (ApiException ex)
        {
            Shell.Notify(ex.Message);
        }
    }
}
