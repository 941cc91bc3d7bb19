/*
 * Code-behind for a one-day appointment board: it shows the selected appointment's details and
 * actions, dims appointments by type filter and keeps a current-time line updated. Every change of
 * day or month, and every successful create, status change, cancel or move, passes a date to the
 * caller-supplied reload callback. Before some reloads, the selected appointment's id and the
 * scroll offset are written to static fields. The next constructed instance reads them once and
 * clears them. The _busy flag makes a second create or status click return early while the first
 * one's await is still running.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace WELVOLIA.Desktop.Views
{
    /// <summary>
    /// Tek günün randevu ızgarası: üstte günlük toplamlar, solda tür filtresi,
    /// şimdiki saat çizgisi, seçili randevunun ayrıntısı, ay takvimi ve bekleme listesi.
    /// Başka güne geçince (ok, "Bugün", takvim günü) aynı görünüm o güne yeniden yüklenir.
    /// </summary>
    public partial class AppointmentsView : UserControl
    {
        // Sayfa baştan çizilince seçili randevuyu ve kaydırıyı yeniden kurmak için.
        private static string _keepSelected;
        /// <summary>
        /// Static, so values written by one instance reach the next one. The offset is only used
        /// when an id was also kept.
        /// </summary>
        private static double _keepScroll;

        private readonly AppointmentsData _data;
        private readonly System.Action<string> _openPatientFile;
        private readonly System.Action<string, string> _startExam;
        private readonly System.Action<System.DateOnly> _reload;
        /// <summary>
        /// Refreshes the current-time line every 30 seconds; it starts on Loaded and stops on
        /// Unloaded.
        /// </summary>
        private readonly DispatcherTimer _clock = new() { Interval = System.TimeSpan.FromSeconds(30) };
        private Appointment _selected;
        private bool _busy;
        /// <summary>
        /// Permissions are read once at construction, so the visible actions match the rights at
        /// the moment the view was built.
        /// </summary>
        private readonly bool _canWrite = Shell.Can("appointments.write");
        private readonly bool _canExamine = Shell.Can("clinical.write");

        public AppointmentsView(AppointmentsData data, System.Action<string> openPatientFile,
            System.Action<string, string> startExam, System.Action<System.DateOnly> reload)
        {
            _data = data;
            _openPatientFile = openPatientFile;
            _startExam = startExam;
            _reload = reload;
            InitializeComponent();
            DataContext = data;
            NewButton.Visibility = _canWrite ? Visibility.Visible : Visibility.Collapsed;
            if (!_canWrite)
            {
                EmptyHint.Text = "Başka bir güne geçmek için ay ızgarasını kullanabilirsiniz.";
            }

            TypeList.SelectedIndex = 0; // Tümü
            // The scroll value is copied into a local for the Loaded handler, and the static id is
            // cleared so a restore happens only once. With nothing kept, scroll is 0.
            var keep = _keepSelected; var scroll = keep == null ? 0 : _keepScroll;
            _keepSelected = null;
            // Selection falls back from the kept id, to a live appointment, to the first one not
            // closed, to the first overall. An empty day yields null and shows the empty card.
            var first = data.All.FirstOrDefault(a => a.Id == keep)
                ?? data.All.FirstOrDefault(a => a.IsLive)
                ?? data.All.FirstOrDefault(a => !a.IsClosed)
                ?? data.All.FirstOrDefault();
            Select(first);

            _clock.Tick += (_, _) => ShowNow();
            Loaded += (_, _) =>
            {
                if (TypeList.SelectedIndex < 0)
                {
                    TypeList.SelectedIndex = 0; // geri dönünce filtre sıfırlanmış olabilir
                }
                ShowNow();
                _clock.Start();
                // A positive offset means a same-day restore and skips the entry animation. After
                // a move to another day, Keep stores 0, so that view animates instead.
                if (scroll > 0)
                {
                    Scroller.ScrollToVerticalOffset(scroll);
                }
                else
                {
                    Motion.RiseAll(Header, TotalsRow, Board);
                }
            };
            Unloaded += (_, _) => _clock.Stop();
        }

        private void ShowNow()
        {
            // NowLine returns an optional top/label pair; when it has no value the line is hidden.
            if (_data.NowLine() is (var top, var label))
            {
                NowLine.Margin = new Thickness(0, top, 0, 0);
                NowText.Text = label;
                NowLine.Visibility = Visibility.Visible;
            }
            else
            {
                NowLine.Visibility = Visibility.Collapsed;
            }
        }

        private static Visibility Show(bool visible) => visible ? Visibility.Visible : Visibility.Collapsed;

        private void Select(Appointment appointment)
        {
            // The previous appointment's Selected flag is cleared first, so at most one
            // appointment carries the flag.
            if (_selected != null)
            {
                _selected.Selected = false;
            }
            _selected = appointment;
            SelectedCard.Visibility = Show(appointment != null);
            EmptyCard.Visibility = Show(appointment == null);
            if (appointment == null)
            {
                return;
            }

            appointment.Selected = true;
            SelectedCard.DataContext = appointment;
            // The location text is looked up in Resources using the appointment's Column as the
            // index.
            PlaceText.Text = _data.Resources[appointment.Column];

            var status = appointment.Status;
            bool done = status == "Tamamlandı";
            ExamButton.Visibility = Show(_canExamine);
            // The exam button stays visible for anyone with clinical rights, but it is disabled
            // and dimmed to 0.5 opacity when there is no patient file or the visit is already
            // "Tamamlandı".
            ExamButton.IsEnabled = appointment.HasFile && !done;
            ExamButton.Opacity = ExamButton.IsEnabled ? 1 : 0.5;
            ExamLabel.Text = status == "Muayenede" ? "Muayeneye Dön" : "Muayeneye Başla";
            ExamButton.ToolTip = !appointment.HasFile ? "Kayıtlı hasta değil; önce hasta kaydı açın"
                : done ? "Bu randevunun muayenesi tamamlandı" : "Muayeneyi aç";
            UnregisteredNote.Visibility = Show(!appointment.HasFile);

            // Status and move actions need write rights and a visit that is not yet completed.
            bool editable = _canWrite && !done;
            StatusRow.Visibility = Show(editable);
            ApproveButton.Visibility = Show(status == "Onay bekliyor");
            // "Arrived" applies only before arrival, i.e. while the status is "Planlandı" or "Onay
            // bekliyor"; the no-show button disappears once the status is already "Gelmedi".
            ArrivedButton.Visibility = Show(status is "Planlandı" or "Onay bekliyor");
            NoShowButton.Visibility = Show(status != "Gelmedi");
            FileButton.Visibility = Show(appointment.HasFile);
            MoveButton.Visibility = Show(editable);
            // The row is hidden only when neither the file button nor the move button would appear
            // in it.
            FileRow.Visibility = Show(appointment.HasFile || editable);
        }

        private void OnSelect(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.DataContext is Appointment a)
            {
                Select(a);
            }
        }

        private void OnSelectQueue(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.DataContext is QueueEntry q)
            {
                // A queue entry selects the appointment it wraps.
                Select(q.Source);
            }
        }

        /// <summary>"Tümü" dışında seçilen tipin dışındakiler soluklaşır.</summary>
        private void OnTypeChanged(object sender, SelectionChangedEventArgs e)
        {
            string type = (TypeList.SelectedItem as TypeFilter)?.Label ?? "Tümü";
            foreach (var a in _data.All)
            {
                // With no selection the label falls back to "Tümü", so nothing is dimmed. Choosing
                // a type dims every appointment whose Type differs from it.
                a.Dimmed = type != "Tümü" && a.Type != type;
            }
        }

        // Gezinti seçili gün üzerinden yürür; aynı sayfa başka güne çekilir.
        private void OnPreviousDay(object sender, RoutedEventArgs e) => _reload(_data.Date.AddDays(-1));
        private void OnNextDay(object sender, RoutedEventArgs e) => _reload(_data.Date.AddDays(1));
        private void OnToday(object sender, RoutedEventArgs e) => _reload(Fmt.Today);

        private async void OnPrintList(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only ApiException is caught here and turned into a notification.
                var (doc, title) = await PrintDocs.AppointmentsAsync(_data.Date);
                PrintPreview.Show(doc, title);
            }
            catch (ApiException ex)
            {
                Shell.Notify(ex.Message);
            }
        }

        private void OnPreviousMonth(object sender, RoutedEventArgs e) => _reload(_data.PreviousMonth);
        private void OnNextMonth(object sender, RoutedEventArgs e) => _reload(_data.NextMonth);

        /// <summary>Takvimde başka bir güne geçer.</summary>
        private void OnDayClick(object sender, RoutedEventArgs e)
        {
            // Clicking the day already shown does not reload.
            if (sender is FrameworkElement fe && fe.DataContext is DayCell day && day.Date != _data.Date)
            {
                _reload(day.Date);
            }
        }

        private async void OnNew(object sender, RoutedEventArgs e)
        {
            if (_busy)
            {
                return;
            }
            _busy = true;
            try
            {
                // A null result means the dialog was dismissed; the finally block still clears
                // _busy.
                if (await _data.CreateDialogAsync() is not System.DateOnly to)
                {
                    return;
                }
                // When the new appointment lands on another day, that day is appended to the
                // message before the view reloads to it.
                Shell.Notify(to == _data.Date ? "Randevu oluşturuldu." : "Randevu oluşturuldu · " + Fmt.Day(to));
                _reload(to);
            }
            catch (ApiException ex)
            {
                Shell.Notify(ex.Message);
            }
            finally
            {
                _busy = false;
            }
        }

        private async void OnSetStatus(object sender, RoutedEventArgs e)
        {
            // The target status comes from the clicked element's string Tag; a missing Tag or no
            // selection returns before _busy is set.
            if (_busy || _selected is not { } appointment
                || sender is not FrameworkElement { Tag: string status })
            {
                return;
            }
            _busy = true;
            try
            {
                var notice = await AppointmentsData.SetStatusAsync(appointment, status);
                Shell.Notify(notice == null
                    ? appointment.Pet + ": " + status
                    : $"{appointment.Pet}: {status}. {notice}");
                // Keep must run before the reload so the next instance can restore the selection
                // and scroll position.
                Keep(appointment);
                _reload(_data.Date);
            }
            catch (ApiException ex)
            {
                Shell.Notify(ex.Message);
            }
            finally
            {
                _busy = false;
            }
        }

        /// <summary>Aynı gün içinde seçili randevu ve zaman çizelgesi kaydırması geri gelir.</summary>
        private void Keep(Appointment appointment, bool sameDay = true)
        {
            _keepSelected = appointment.Id;
            // On a different day the old offset is meaningless, so 0 is stored and the Loaded
            // handler skips scrolling.
            _keepScroll = sameDay ? Scroller.VerticalOffset : 0;
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            // CancelDialog returns false when nothing was cancelled; LastNotice is read only after
            // a successful cancel.
            if (_selected is not { } appointment || !AppointmentsData.CancelDialog(appointment))
            {
                return;
            }
            var notice = AppointmentsData.LastNotice;
            Shell.Notify(notice != null
                ? appointment.Pet + ": randevu iptal edildi. " + notice
                : appointment.Pet + ": randevu iptal edildi.");
            // No Keep call here, so after the reload the selection falls back through the
            // constructor's chain.
            _reload(_data.Date);
        }

        private void OnMove(object sender, RoutedEventArgs e)
        {
            if (_selected is not { } appointment
                || _data.MoveDialog(appointment) is not System.DateOnly to)
            {
                return;
            }
            Shell.Notify(appointment.Pet + ": randevu güncellendi.");
            // The selection is kept even across days; the scroll offset is kept only when the new
            // date equals the current one.
            Keep(appointment, to == _data.Date);
            _reload(to);
        }

        private void OnStartExam(object sender, RoutedEventArgs e)
        {
            // Unregistered appointments have no PatientId, so the handler does nothing for them.
            if (_selected?.PatientId is { } patientId)
            {
                _startExam(patientId, _selected.Id);
            }
        }

        private void OnOpenFile(object sender, RoutedEventArgs e)
        {
            if (_selected?.PatientId is { } patientId)
            {
                _openPatientFile(patientId);
            }
        }
    }
}
