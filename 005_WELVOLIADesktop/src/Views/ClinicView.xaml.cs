/*
 * Code-behind for the clinic page: it binds a ClinicData to the view and turns clicks on list rows
 * into calls to the callbacks given to the constructor, so the page itself never opens an exam or
 * a file. Each handler reads the clicked row from the sender's DataContext and ignores clicks
 * whose row is of another type.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace WELVOLIA.Desktop.Views;

/// <summary>
/// Klinik sayfası: açık muayeneler, bekleyenler ve takip listesi. Sayfa yalnızca
/// gösteriyor; muayeneye ya da hasta dosyasına yönlendiriyor.
/// </summary>
public partial class ClinicView : UserControl
{
    private readonly Action<string, string?> _startExam;
    private readonly Action<string> _openPatientFile;
    private readonly Action _openAppointments;

    public ClinicView(ClinicData data, Action<string, string?> startExam,
                      Action<string> openPatientFile, Action openAppointments)
    {
        _startExam = startExam;
        _openPatientFile = openPatientFile;
        _openAppointments = openAppointments;
        InitializeComponent();
        DataContext = data;
        // Header, TotalsRow and Board rise in at 0, 80 and 160 ms.
        Loaded += (_, _) => Motion.RiseAll(Header, TotalsRow, Board);
    }

    private void OnAppointments(object sender, RoutedEventArgs e) => _openAppointments();

    private void OnLabInbox(object sender, RoutedEventArgs e) => Shell.ShowLabInbox();

    private void OnContinue(object sender, RoutedEventArgs e)
    {
        // Open exams pass null as the second argument; only OnStart passes a waiting-row id.
        if (sender is FrameworkElement { DataContext: OpenExamRow row })
            _startExam(row.AnimalId, null);
    }

    private void OnStart(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: WaitingRow row } && row.AnimalId is { } animalId)
            _startExam(animalId, row.Id);
    }

    private void OnOpenFile(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: DueRow row })
            _openPatientFile(row.AnimalId);
    }
}
