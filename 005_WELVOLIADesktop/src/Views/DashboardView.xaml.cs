/*
 * Code-behind for the first screen: it binds DashboardData and routes clicks on metrics, recent
 * patients and buttons to the navigation callbacks given to the constructor. On load, the sections
 * rise in one after another, and every metric counts up from Show(0) to Show(1) over 1100 ms,
 * driven once per rendered frame by a Stopwatch. The frame handler is subscribed in OnLoaded and
 * removed either when the count ends or when the view unloads. Motion holds the shared rise
 * animation that ClinicView also uses.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace WELVOLIA.Desktop.Views;

/// <summary>
/// İlk ekran. Sayfa girdi değildir: her bilgi başka bir ekrana iniyor.
/// </summary>
public partial class DashboardView : UserControl
{
    private readonly DashboardData _data;
    private readonly Action _openPatients;
    private readonly Action _openAppointments;
    private readonly Action _openStock;
    private readonly Action _openFarm;
    private readonly Action<string> _openPatientFile;
    /// <summary>
    /// Measures time since the count-up started and is restarted on each load.
    /// </summary>
    private readonly Stopwatch _clock = new();

    public DashboardView(DashboardData data, Action openPatients, Action openAppointments,
                         Action openStock, Action openFarm, Action<string> openPatientFile)
    {
        _data = data;
        _openPatients = openPatients;
        _openAppointments = openAppointments;
        _openStock = openStock;
        _openFarm = openFarm;
        _openPatientFile = openPatientFile;
        InitializeComponent();
        DataContext = _data;
        // Hidden unless Shell.Can grants records.write.
        NewPatientButton.Visibility = Shell.Can("records.write") ? Visibility.Visible : Visibility.Collapsed;
        Loaded += OnLoaded;
        // Sayfa kapanınca sayaç boşuna sayarak CPU harcamasın.
        Unloaded += (_, _) => CompositionTarget.Rendering -= OnCountFrame;
    }

    private void OnOpenPatients(object sender, RoutedEventArgs e) => _openPatients();

    private void OnOpenStock(object sender, RoutedEventArgs e) => _openStock();

    private void OnOpenFarm(object sender, RoutedEventArgs e) => _openFarm();

    private void OnOpenAppointments(object sender, RoutedEventArgs e) => _openAppointments();

    private void OnNewPatient(object sender, RoutedEventArgs e)
    {
        var id = PatientFile.CreateDialog();
        // Null means the dialog returned no patient, so nothing is opened.
        if (id is null) return;
        Shell.Notify("Hasta kaydedildi.");
        _openPatientFile(id);
    }

    private void OnOpenRecent(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: RecentPatient row }
            && row.Id is { Length: > 0 } id)
            _openPatientFile(id);
    }

    private void OnMetricClick(object sender, MouseButtonEventArgs e)
    {
        // Metrics without a Target, or with a Target not listed below, do nothing on click.
        if (sender is not FrameworkElement { DataContext: Metric { Target: { } target } }) return;
        switch (target)
        {
            case "appointments": _openAppointments(); break;
            case "patients": _openPatients(); break;
            case "stock": _openStock(); break;
        }
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // With client-area animation turned off, the method returns here, so neither the rise nor
        // the metric count-up runs.
        if (!SystemParameters.ClientAreaAnimation) return;

        // Başlık hemen, kartlar art arda.
        Motion.Rise(Hero, TimeSpan.Zero);
        Motion.Rise(MetricsRow, TimeSpan.FromMilliseconds(90));
        Motion.Rise(MiddleRow, TimeSpan.FromMilliseconds(180));
        Motion.Rise(BottomRow, TimeSpan.FromMilliseconds(270));

        // Every metric is reset to Show(0) before the first frame, so the count starts from zero
        // progress.
        foreach (var m in _data.Metrics) m.Show(0);
        _clock.Restart();
        CompositionTarget.Rendering += OnCountFrame;
    }

    private static readonly TimeSpan CountDuration = TimeSpan.FromMilliseconds(1100);

    private void OnCountFrame(object? sender, EventArgs e)
    {
        var t = Math.Min(1.0, _clock.Elapsed.TotalMilliseconds / CountDuration.TotalMilliseconds);
        // Cubic ease-out: at 550 ms, t is 0.5 and eased is 1 - 0.5^3 = 0.875, so most of the count
        // happens early.
        var eased = 1 - Math.Pow(1 - t, 3);
        foreach (var m in _data.Metrics) m.Show(eased);
        // The last frame has already shown eased = 1 before the handler unsubscribes.
        if (t >= 1)
        {
            CompositionTarget.Rendering -= OnCountFrame;
            _clock.Stop();
        }
    }
}

internal static class Motion
{
    public static void Rise(FrameworkElement element, TimeSpan delay)
    {
        // Each element starts 18 px lower and transparent, and this shift replaces its existing
        // RenderTransform.
        var shift = new TranslateTransform(0, 18);
        element.RenderTransform = shift;
        element.Opacity = 0;
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        // Opacity fades linearly over 600 ms while the shift eases out over the same span, and
        // both start after the delay.
        element.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(600)) { BeginTime = delay });
        shift.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(18, 0, TimeSpan.FromMilliseconds(600)) { BeginTime = delay, EasingFunction = ease });
    }

    public static void RiseAll(params FrameworkElement[] sections)
    {
        if (!SystemParameters.ClientAreaAnimation) return;
        for (var i = 0; i < sections.Length; i++) Rise(sections[i], TimeSpan.FromMilliseconds(80 * i));
    }
}
