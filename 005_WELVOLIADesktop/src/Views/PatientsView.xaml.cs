/*
 * Patient list screen that filters the in-memory PatientsData.All by the selected filter label and
 * the search text, and shows the matches in List. Filter options and their counts are built once
 * in the constructor; Refresh is the one method that recomputes the list, keeps the selection when
 * it can and updates the empty state and count text. Row clicks, double-clicks, Enter and the
 * toolbar buttons all pass a patient id to the open or start-exam delegates, and export writes the
 * rows currently shown to a CSV file.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;

namespace WELVOLIA.Desktop.Views;

public partial class PatientsView : UserControl
{
    private readonly PatientsData _data;
    private readonly Action<string> _open;
    private readonly Action<string> _startExam;
    private readonly Action _openAppointments;

    public PatientsView(PatientsData data, Action<string> open, Action<string> startExam, Action openAppointments, Action reload, string? query = null)
    {
        _data = data;
        _open = open;
        _startExam = startExam;
        _openAppointments = openAppointments;

        InitializeComponent();
        DataContext = data;
        NewButton.Visibility = Shell.Can("records.write") ? Visibility.Visible : Visibility.Collapsed;
        // Each count is taken over the full list, ignoring the search, so counts stay fixed while
        // typing.
        FilterList.ItemsSource = data.Filters
            .Select(f => new FilterOption(f, data.All.Count(p => PatientsData.Matches(p, f))))
            .ToList();
        // The query is set before a filter is selected. OnSearchChanged therefore skips Refresh,
        // and the selection below runs the single Refresh with both applied.
        if (query is not null)
        {
            SearchBox.Text = query;
        }

        FilterList.SelectedIndex = 0;

        Loaded += (_, _) => Motion.RiseAll(Header, TotalsRow, Browser);
    }

    private void OnOwners(object sender, RoutedEventArgs e) => Shell.ShowOwners();

    private void OnExport(object sender, RoutedEventArgs e)
    {
        // Exports only what the last Refresh put in List, not all patients; a null ItemsSource
        // becomes an empty list.
        var visible = (List.ItemsSource as IEnumerable<PatientRecord>)?.ToList() ?? new List<PatientRecord>();
        if (visible.Count == 0)
        {
            Shell.Notify("Dışa aktarılacak hasta yok.");
            return;
        }

        var dialog = new SaveFileDialog
        {
            FileName = $"welvolia-hastalar-{Fmt.Now:yyyyMMdd}.csv",
            Filter = "CSV dosyası (*.csv)|*.csv",
            Title = "Hasta listesini kaydet"
        };
        // ShowDialog returns bool?, so both false and null count as cancel.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            File.WriteAllText(
                dialog.FileName,
                PatientsData.ToCsv(visible),
                // BOM'lu UTF-8: TR Excel'de "Türkçe" harfleri bozmadan açar.
                new UTF8Encoding(true));
            Shell.Notify($"{visible.Count} hasta kaydedildi: {dialog.FileName}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Shell.Notify("Dosya kaydedilemedi: " + ex.Message);
        }
    }

    private void Refresh()
    {
        // With no selected filter option, Refresh falls back to the label "Tümü".
        var filter = (FilterList.SelectedItem as FilterOption)?.Label ?? "Tümü";
        // The query is trimmed and lowercased with Fmt.Tr, then matched with Contains against
        // SearchText; "  Max " becomes "max".
        var query = SearchBox.Text.Trim().ToLower(Fmt.Tr);
        var keep = List.SelectedItem as PatientRecord;
        var result = _data.All
            .Where(p => PatientsData.Matches(p, filter) && (query.Length == 0 || p.SearchText.Contains(query)))
            .ToList();

        List.ItemsSource = result;
        // The previous selection stays when it is still in the result; otherwise the first match
        // is selected, or null when nothing matches.
        List.SelectedItem = keep is not null && result.Contains(keep) ? keep : result.FirstOrDefault();
        EmptyState.Visibility = result.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Hidden rather than Collapsed keeps the summary's space in the layout.
        Summary.Visibility = result.Count == 0 ? Visibility.Hidden : Visibility.Visible;
        // With 120 patients and 8 matches the text reports 120 and 8.
        CountText.Text = $"{_data.All.Count} hastadan {result.Count} tanesi gösteriliyor";
    }

    private void OnFilterChanged(object sender, SelectionChangedEventArgs e) => Refresh();

    private void OnSearchChanged(object sender, TextChangedEventArgs e)
    {
        SearchHint.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Skipped while the control is initializing or before a filter is selected; the selection
        // change then runs Refresh.
        if (IsInitialized && FilterList.SelectedItem is not null)
        {
            Refresh();
        }
    }

    private void OnNew(object sender, RoutedEventArgs e)
    {
        // CreateDialog returns the new patient's id, or null when cancelled.
        var savedId = PatientFile.CreateDialog();
        if (savedId is null)
        {
            return;
        }

        Shell.Notify("Hasta kaydedildi.");
        _open(savedId);
    }

    private void OnOpenRow(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: PatientRecord patient })
        {
            _open(patient.Id);
        }
    }

    private void OnRowDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is ListBoxItem { DataContext: PatientRecord patient })
        {
            _open(patient.Id);
        }
    }

    private void OnOpenSelected(object sender, RoutedEventArgs e)
    {
        if (List.SelectedItem is PatientRecord patient)
        {
            _open(patient.Id);
        }
    }

    private void OnStartExam(object sender, RoutedEventArgs e)
    {
        if (List.SelectedItem is PatientRecord patient)
        {
            _startExam(patient.Id);
        }
    }

    private void OnOpenAppointments(object sender, RoutedEventArgs e) => _openAppointments();

    private void OnListKeyDown(object sender, KeyEventArgs e)
    {
        // Enter opens the selected patient, matching a double-click.
        if (e.Key == Key.Enter && List.SelectedItem is PatientRecord patient)
        {
            _open(patient.Id);
        }
    }

    /// <summary>
    /// A filter label with its precomputed count; Refresh passes Label to PatientsData.Matches.
    /// </summary>
    public sealed record FilterOption(string Label, int Count);
}
