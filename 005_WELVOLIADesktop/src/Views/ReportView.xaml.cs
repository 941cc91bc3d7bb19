/*
 * Code-behind for a reports screen bound to a ReportsData instance: it focuses a service slice
 * when one is clicked, builds and previews a printable report for the selected period, and saves
 * CSV exports through a save dialog. All export entry points go through ExportAsync, which uses
 * each ReportExport's Busy flag as a shared lock, so only one export can run at a time across the
 * whole Exports list.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace WELVOLIA.Desktop.Views;

public partial class ReportView : UserControl
{
    /// <summary>
    /// The same ReportsData is also the DataContext; handlers use this field to reach it without
    /// casting.
    /// </summary>
    private readonly ReportsData _data;

    public ReportView(ReportsData data)
    {
        _data = data;
        InitializeComponent();
        DataContext = data;
        // Fill-only: stagger the header, the per-service totals row, then the
        // two bar-card rows — each row starts after the one above it has risen.
        Loaded += (_, _) => Motion.RiseAll(Header, TotalsRow, TopRow, BottomRow);
    }

    private void OnFocusSlice(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: ServiceSlice slice })
        {
            // Which slice is focused depends on the clicked element's own DataContext, not on any
            // selection state in this view.
            _data.Focus(slice);
        }
    }

    private async void OnExport(object sender, RoutedEventArgs e)
    {
        // One export at a time: ExportAsync skips while another one is busy.
        if (sender is FrameworkElement { DataContext: ReportExport export })
        {
            await ExportAsync(export);
        }
    }

    private void OnAdvanced(object sender, RoutedEventArgs e) => Shell.ShowAdvancedReports();

    private async void OnPrint(object sender, RoutedEventArgs e)
    {
        try
        {
            // The report reflects the current summary and the selected period's label at the
            // moment Print is pressed.
            var (document, title) = await PrintDocs.ReportAsync(_data.Summary, _data.SelectedPeriod.Label);
            PrintPreview.Show(document, title);
        }
        catch (ApiException ex) { Shell.Notify(ex.Message); }
    }

    /// <summary>
    /// Always exports the first entry of Exports, through the same busy guard as the other export
    /// buttons.
    /// </summary>
    private async void OnExportRevenue(object sender, RoutedEventArgs e) =>
        await ExportAsync(_data.Exports[0]);

    private async Task ExportAsync(ReportExport export)
    {
        // The check spans every export, not only this one. Busy is set before the first await, and
        // handlers run on the UI thread, so a second click on any export button during a run
        // returns here.
        if (_data.Exports.Any(x => x.Busy))
        {
            return;
        }

        export.Busy = true;
        try
        {
            var csv = await ReportCsv.PrepareAsync(export.Key, _data.Summary);
            var dialog = new SaveFileDialog
            {
                Title = $"{export.Name} · dışa aktar",
                FileName = csv.FileName,
                DefaultExt = ".csv",
                Filter = "CSV dosyası (*.csv)|*.csv",
                AddExtension = true,
                OverwritePrompt = true
            };
            // ShowDialog returns null or false on cancel. Both end the export with no file written
            // and no message, and Busy is still cleared by the finally block.
            if (dialog.ShowDialog(Window.GetWindow(this)) != true)
            {
                return; // The dialog confirms the replacement itself.
            }

            ReportCsv.Write(dialog.FileName, csv.Content);
            Shell.Notify($"{export.Name} kaydedildi: {Path.GetFileName(dialog.FileName)} ({csv.Rows} satır)");
        }
        catch (ApiException ex) { Shell.Notify(ex.Message); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Shell.Notify("Dosya yazılamadı: " + ex.Message);
        }
        finally
        {
            // Runs on success, cancel and handled errors alike, so a failed export never leaves
            // all export buttons blocked.
            export.Busy = false;
        }
    }
}
