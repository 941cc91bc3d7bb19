/*
 * Binds a WPF exam screen to an ExamSession: the session is the data context, button and key
 * events are forwarded to session methods, and outcomes are reported through Shell.Notify. While
 * the control is loaded, a one-second dispatcher timer calls the session's Tick. The hosting
 * window's Closing event is hooked so that pending changes are saved before the window goes away.
 * Navigation handlers await a save and then call the delegates supplied by the caller. Unloading
 * stops the timer, unhooks the window and calls Leave on the session.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace WELVOLIA.Desktop.Views;

public partial class ExamView : UserControl
{
    private readonly ExamSession _session;
    private readonly Action<string> _openFile;
    private readonly Action _back;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private Window? _window;
    /// <summary>
    /// Set once a save-on-close has started, so that the second Close call, issued after the save,
    /// goes through instead of being cancelled again.
    /// </summary>
    private bool _closing;

    public ExamView(ExamSession session, Action<string> openFile, Action back)
    {
        _session = session;
        _openFile = openFile;
        _back = back;
        InitializeComponent();
        DataContext = session;

        _timer.Tick += (_, _) => _session.Tick();
        Loaded += (_, _) =>
        {
            _session.Activate();
            _timer.Start();
            // Loaded can fire again when the control is re-added, and this null check keeps the
            // Closing handler from being attached twice to the same window.
            if (_window is null)
            {
                var window = Window.GetWindow(this);
                if (window is not null)
                {
                    _window = window;
                    window.Closing += OnWindowClosing;
                }
            }

            Motion.RiseAll(Bar, StepsCard, Work);
        };
        Unloaded += (_, _) =>
        {
            _timer.Stop();
            // Removing the handler and clearing _window lets a later Loaded attach to whichever
            // window then hosts the control.
            if (_window is not null)
                _window.Closing -= OnWindowClosing;
            _window = null;
            _session.Leave();
        };
    }

    private async void OnWindowClosing(object? sender, CancelEventArgs e)
    {
        // If nothing is pending, the close goes ahead untouched.
        if (_closing || !_session.HasPending || sender is not Window window) return;

        // Cancel is set before the first await, while the window still reads the event args. After
        // SaveNowAsync finishes or throws, the finally block calls Close again, and _closing makes
        // that second pass return at once.
        e.Cancel = true;
        _closing = true;
        try
        {
            await _session.SaveNowAsync();
        }
        finally
        {
            window.Close();
        }
    }

    private async void OnOpenFile(object sender, RoutedEventArgs e)
    {
        // The delegate runs only after the save completes; if the save throws, the navigation does
        // not happen.
        await _session.SaveNowAsync();
        _openFile(_session.Patient.Id);
    }

    private async void OnBack(object sender, RoutedEventArgs e)
    {
        await _session.SaveNowAsync();
        _back();
    }

    private async void OnFinish(object sender, RoutedEventArgs e)
    {
        try
        {
            await _session.FinishAsync();
            // FinishAsync can return without the session being completed, and then no message is
            // shown; API failures are shown as a notice instead.
            if (_session.Completed)
                Shell.Notify(_session.HasInvoice
                    ? $"Muayene tamamlandı. Fatura {_session.InvoiceNumber}: {_session.InvoiceTotal}"
                    : "Muayene tamamlandı ve kaydedildi.");
        }
        catch (ApiException exception) { Shell.Notify(exception.Message); }
    }

    private async void OnReload(object sender, RoutedEventArgs e)
    {
        try
        {
            await _session.ReloadAsync();
            Shell.Notify("Kaydın son hâli yüklendi.");
        }
        catch (ApiException exception) { Shell.Notify(exception.Message); }
    }

    private async void OnPrint(object sender, RoutedEventArgs e)
    {
        try
        {
            var (doc, title) = await PrintDocs.ExamAsync(_session.Id);
            PrintPreview.Show(doc, title);
        }
        catch (ApiException exception) { Shell.Notify(exception.Message); }
    }

    private void OnMarkRest(object sender, RoutedEventArgs e) => _session.MarkRestNormal();

    private void OnAddRx(object sender, RoutedEventArgs e)
    {
        // Row buttons carry their row item as DataContext, and a click whose context is not a
        // DrugOption is ignored.
        if (sender is FrameworkElement { DataContext: DrugOption option })
            _session.AddRx(option);
    }

    private void OnRemoveRx(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: RxItem item })
            _session.RemoveRx(item);
    }

    private void OnPickDiagnosis(object sender, RoutedEventArgs e)
    {
        var found = CatalogPicker.PickDisease(_session.PatientSpecies, _session.SelectedSymptoms, _session.PatientKg);
        // A null result ends the handler with nothing changed.
        if (found is null) return;

        if (!_session.AddDiagnosis(found.Name))
        {
            Shell.Notify("Tanı eklenemedi.");
            return;
        }

        // Drugs and plan steps are added only after the diagnosis itself was accepted. For
        // example, with 2 drugs and 1 plan step the notice gives both counts and asks for the
        // doses to be checked; with none of either it only names the diagnosis.
        foreach (var drug in found.Drugs)
            _session.AddRx(drug.ProductId, drug.Name, drug.Dose, drug.Days, drug.Group);
        _session.AddPlan(found.Name, found.Plan);

        Shell.Notify(found.Drugs.Count + found.Plan.Count == 0
            ? $"“{found.Name}” tanısı eklendi."
            : $"“{found.Name}” tanısı ve {found.Drugs.Count} ilaç, {found.Plan.Count} tedavi adımı eklendi. Dozları denetleyin.");
    }

    private void OnPickDrug(object sender, RoutedEventArgs e)
    {
        var found = CatalogPicker.PickDrug(_session.PatientSpecies, _session.PatientKg);
        if (found is not null)
            _session.AddRx(found.ProductId, found.Name, found.Dose, found.Days, found.Group);
    }

    private void OnAddSymptom(object sender, RoutedEventArgs e) => AddFrom(SymptomBox);
    private void OnAddDiagnosis(object sender, RoutedEventArgs e) => AddFrom(DiagnosisBox);
    private void OnAddFreeRx(object sender, RoutedEventArgs e) => AddFrom(RxBox);

    private void OnAddBoxKey(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != Key.Enter || sender is not TextBox box) return;
        // Enter is marked handled so it travels no further, and it then acts like the box's add
        // button.
        e.Handled = true;
        AddFrom(box);
    }

    private void AddFrom(TextBox box)
    {
        // The box's Tag selects the list: "symptom" and "diagnosis" go to their own session
        // methods, and any other tag, including none, adds a free-text prescription.
        var added = (box.Tag as string) switch
        {
            "symptom" => _session.AddSymptom(box.Text),
            "diagnosis" => _session.AddDiagnosis(box.Text),
            _ => _session.AddRx(box.Text),
        };

        // Rejected text stays in the box. A '|' in it gets its own notice, while other rejections
        // pass silently.
        if (added)
            box.Clear();
        else if (box.Text.Contains('|'))
            Shell.Notify("Bu alanda “|” işareti kullanılamaz.");
    }
}
