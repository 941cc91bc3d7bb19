/*
 * Patient detail screen that binds one PatientFile as its DataContext and turns each button into a
 * dialog, a print preview or a call to a navigation delegate supplied by the host. Actions that
 * change data end in Reload, which shows a notice and calls the open delegate again with the same
 * patient id, so fresh data comes from the host rather than from editing _file in place. Print
 * actions get a FlowDocument and title from PrintDocs and pass them to PrintPreview.Show. Async
 * handlers catch ApiException and show its message through Shell.Notify. Owner-based actions first
 * check that OwnerId is non-empty.
 */
using System.Net.Http.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Microsoft.Win32;

namespace WELVOLIA.Desktop.Views;

public partial class PatientDetailView : UserControl
{
    /// <summary>
    /// The patient shown here; its Patient.Id and OwnerId drive every lookup below, and it is also
    /// the binding source for the XAML.
    /// </summary>
    private readonly PatientFile _file;
    private readonly Action _back;
    /// <summary>
    /// Opens a patient file by id; used both to reload this patient and to jump to another pet.
    /// </summary>
    private readonly Action<string> _open;
    private readonly Action<string> _startExam;
    private readonly Action _openAppointments;
    private readonly Action<string> _openHospital;

    /// <summary>
    /// Navigation arrives as delegates, so the view only calls them with ids and never swaps
    /// screens itself.
    /// </summary>
    public PatientDetailView(
        PatientFile file,
        Action back,
        Action<string> open,
        Action<string> startExam,
        Action openAppointments,
        Action<string> openHospital)
    {
        _openHospital = openHospital;
        _file = file;
        _back = back;
        _open = open;
        _startExam = startExam;
        _openAppointments = openAppointments;

        // InitializeComponent must run before the visibility lines, because the named elements are
        // not assigned until the XAML is loaded.
        InitializeComponent();
        // Statement and wizard buttons are Collapsed when the permission check fails, so they
        // leave no gap, while MessageButton below stays visible but disabled.
        StatementButton.Visibility = Shell.Can("finance.view") ? Visibility.Visible : Visibility.Collapsed;
        WizardButton.Visibility = Shell.Can("clinical.write") ? Visibility.Visible : Visibility.Collapsed;
        DataContext = file;
        MessageButton.IsEnabled = Shell.Can("messages.send");
        // Runs on Loaded, once the three panels are in the visual tree.
        Loaded += (_, _) => Motion.RiseAll(Profile, VitalsRow, Details);
    }

    /// <summary>
    /// Shows the notice first, then rebuilds this patient's view through the open delegate with the
    /// current id.
    /// </summary>
    private void Reload(string note)
    {
        Shell.Notify(note);
        _open(_file.Patient.Id);
    }

    private void OnBack(object sender, RoutedEventArgs e) => _back();
    private void OnOpenAppointments(object sender, RoutedEventArgs e) => _openAppointments();
    private void OnStartExam(object sender, RoutedEventArgs e) => _startExam(_file.Patient.Id);

    /// <summary>
    /// An open stay sends the user to the hospital view instead of admitting twice; otherwise a
    /// null result from the admit dialog means nothing was admitted and no reload happens.
    /// </summary>
    private async void OnStay(object sender, RoutedEventArgs e)
    {
        if (_file.OpenStayId is not null)
        {
            _openHospital(_file.Patient.Id);
            return;
        }

        try
        {
            var stay = await HospitalData.AdmitDialogAsync(_file.Patient.Id, _file.Patient.Name);
            if (stay is not null)
            {
                Reload($"{_file.Patient.Name} yatırıldı.");
            }
        }
        catch (ApiException ex)
        {
            Shell.Notify(ex.Message);
        }
    }

    private void OnEdit(object sender, RoutedEventArgs e)
    {
        if (_file.EditDialog())
        {
            Reload("Hasta bilgileri güncellendi.");
        }
    }

    private void OnAddWeight(object sender, RoutedEventArgs e)
    {
        if (_file.WeightDialog())
        {
            Reload("Kilo ölçümü kaydedildi.");
        }
    }

    private async void OnVaccineWizard(object sender, RoutedEventArgs e)
    {
        try
        {
            // The wizard's non-null result is itself the notice text handed to Reload.
            var result = await VaccineWizard.RunAsync(_file.Patient.Id);
            if (result is not null)
            {
                Reload(result);
            }
        }
        catch (ApiException ex)
        {
            Shell.Notify(ex.Message);
        }
    }

    private async void OnApplyVaccine(object sender, RoutedEventArgs e)
    {
        try
        {
            if (await _file.VaccineDialogAsync())
            {
                Reload("Aşı uygulaması kaydedildi.");
            }
        }
        catch (ApiException ex)
        {
            Shell.Notify(ex.Message);
        }
    }

    private void OnMessage(object sender, RoutedEventArgs e)
    {
        // MessageDialog returns the notice to show, or null when nothing was sent, which skips the
        // reload.
        var note = _file.MessageDialog();
        if (note is not null)
        {
            Reload(note);
        }
    }

    private async void OnAddLab(object sender, RoutedEventArgs e)
    {
        try
        {
            if (await _file.LabDialogAsync())
            {
                Reload("Laboratuvar sonucu kaydedildi.");
            }
        }
        catch (ApiException ex)
        {
            Shell.Notify(ex.Message);
        }
    }

    private async void OnOpenLab(object sender, RoutedEventArgs e)
    {
        // The lab row comes from the clicked element's DataContext, so a click from any element
        // not bound to a LabRow does nothing.
        if (sender is not FrameworkElement { DataContext: LabRow row })
        {
            return;
        }
        try
        {
            var (doc, title) = await PrintDocs.LabAsync(_file.Patient.Id, row.Id);
            PrintPreview.Show(doc, title);
        }
        catch (ApiException ex)
        {
            Shell.Notify(ex.Message);
        }
    }

    private void OnDocuments(object sender, RoutedEventArgs e)
    {
        // The write flag is passed into the window; a true result reopens the patient directly,
        // with no notice.
        if (DocumentsWindow.Show(_file.Patient.Id, _file.Patient.Name, Shell.Can("records.write")))
        {
            _open(_file.Patient.Id);
        }
    }

    private void OnStatement(object sender, RoutedEventArgs e)
    {
        if (_file.Patient.OwnerId.Length == 0)
        {
            Shell.Notify("Bu hastanın sahip kaydı yok.");
            return;
        }

        (FlowDocument Doc, string Title)? ready = null;
        // ready is filled by the form's submit callback; the preview opens only when the dialog
        // reports success and that callback produced a document.
        try
        {
            var ok = FormDialog.Show(
                $"{_file.Patient.Owner} · Hesap Ekstresi",
                "Dönem seçin; boş bırakırsanız tüm satış ve tahsilat hareketleri listelenir. Dönem öncesi hareketler devreden bakiye olarak gösterilir.",
                new[]
                {
                    new FormField("from", "Başlangıç tarihi", FieldKind.Date) { Half = true },
                    new FormField("to", "Bitiş tarihi", FieldKind.Date) { Half = true }
                },
                async f => ready = await PrintDocs.StatementAsync(_file.Patient.OwnerId, f["from"], f["to"]),
                "Ekstreyi Aç");
            // The pattern unwraps the nullable tuple, so a null ready skips the preview even if ok
            // is true.
            if (ok && ready is { } statement)
            {
                PrintPreview.Show(statement.Doc, statement.Title);
            }
        }
        catch (ApiException ex)
        {
            Shell.Notify(ex.Message);
        }
    }

    private void OnCall(object sender, RoutedEventArgs e)
    {
        // Trimming makes a whitespace-only number count as missing.
        var phone = _file.Patient.Phone.Trim();
        if (phone.Length == 0)
        {
            Shell.Notify("Bu sahip için kayıtlı telefon yok.");
            return;
        }
        try
        {
            // Clipboard.SetText can throw COMException when the clipboard cannot be opened; the
            // fallback still shows the number in the notice.
            Clipboard.SetText(phone);
            Shell.Notify($"{_file.Patient.Owner}: {phone} panoya kopyalandı.");
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            Shell.Notify("Pano kullanılamadı. Numara: " + phone);
        }
    }

    private async void OnConsents(object sender, RoutedEventArgs e)
    {
        if (_file.Patient.OwnerId.Length == 0)
        {
            Shell.Notify("Bu hastanın sahip kaydı yok.");
            return;
        }
        try
        {
            // The consent dialog's note is only shown; no reload follows.
            var note = await Consents.DialogAsync(_file.Patient.OwnerId, Shell.Can("records.write"));
            if (note is not null)
            {
                Shell.Notify(note);
            }
        }
        catch (ApiException ex)
        {
            Shell.Notify(ex.Message);
        }
    }

    private async void OnConsentForm(object sender, RoutedEventArgs e)
    {
        if (_file.Patient.OwnerId.Length == 0)
        {
            Shell.Notify("Bu hastanın sahip kaydı yok.");
            return;
        }
        try
        {
            var (doc, title) = await PrintDocs.ConsentFormAsync(_file.Patient.OwnerId);
            PrintPreview.Show(doc, title);
        }
        catch (ApiException ex)
        {
            Shell.Notify(ex.Message);
        }
    }

    private async void OnPrintCard(object sender, RoutedEventArgs e)
    {
        try
        {
            var (doc, title) = await PrintDocs.VaccineCardAsync(_file.Patient.Id);
            PrintPreview.Show(doc, title);
        }
        catch (ApiException ex)
        {
            Shell.Notify(ex.Message);
        }
    }

    private async void OnPrintExam(object sender, RoutedEventArgs e)
    {
        // Only timeline entries with a non-null ExamId can be printed; the pattern binds that id
        // to examId.
        if (sender is not FrameworkElement { DataContext: TimelineEntry { ExamId: { } examId } })
        {
            return;
        }
        try
        {
            var (doc, title) = await PrintDocs.ExamAsync(examId);
            PrintPreview.Show(doc, title);
        }
        catch (ApiException ex)
        {
            Shell.Notify(ex.Message);
        }
    }

    private void OnOpenOther(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: OtherPet pet })
        {
            // Opens the other pet's file through the same delegate used for reloads.
            _open(pet.Id);
        }
    }
}
