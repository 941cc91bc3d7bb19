/*
 * Builds printable WPF FlowDocuments for a clinic: examination summary, hospitalization summary,
 * vaccination card, lab result, daily appointment list, receipt, consent form, account statement
 * and period report. Most public builders start their JSON requests and the clinic request
 * together through Api.GetAsync and wait for all of them with Task.WhenAll; ReportAsync is given
 * its summary and fetches only the clinic. Each builder then takes a page from NewDocument, puts
 * Letterhead first and appends headings, tables and footer text in print order. The private
 * helpers share the frozen static brushes and a fixed set of font sizes. Every table is made by
 * Grid before Row or HeaderRow adds rows to it. Each builder returns the document together with a
 * title string.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Text.Json;

namespace WELVOLIA.Desktop;

/// <summary>Yazdırılacak belgeleri (FlowDocument) kliniğin üstbilgisiyle üretir.</summary>
public static class PrintDocs
{
    /// <summary>
    /// Brushes are built once and frozen by Hex, so every document reuses the same instances. Teal
    /// marks headings, titles and the letterhead rule, Line draws row separators and Soft fills
    /// header rows.
    /// </summary>
    static readonly Brush Teal = Hex("#167C80");
    static readonly Brush Ink = Hex("#1B2A3A");
    static readonly Brush Slate = Hex("#536273");
    static readonly Brush Mute = Hex("#7B8A9A");
    static readonly Brush Line = Hex("#E0E6ED");
    static readonly Brush Soft = Hex("#F4F7FA");

    /// <summary>
    /// Parses a hex colour string with ColorConverter and freezes the brush; a frozen Freezable
    /// cannot be changed and can be shared across threads. The cast throws if ColorConverter does
    /// not accept the string. Call sites that pass a literal hex here create a new brush on each
    /// call.
    /// </summary>
    static Brush Hex(string hex) { var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); b.Freeze(); return b; }

    /// <summary>
    /// Base page for every builder. It uses 48/40 unit page padding, and ColumnWidth is set to
    /// infinity so the FlowDocument lays text out as one column across the page instead of
    /// splitting it into several columns when paginated.
    /// </summary>
    static FlowDocument NewDocument() => new()
    {
        FontFamily = new FontFamily("Segoe UI"), FontSize = 12.5, Foreground = Ink,
        PagePadding = new Thickness(48, 40, 48, 40), ColumnWidth = double.PositiveInfinity, TextAlignment = TextAlignment.Left
    };

    /// <summary>
    /// Paragraph factory for all plain text. A null optional falls back to normal weight, Ink and a
    /// 2-unit top and bottom margin, so callers pass new Thickness(0) when blocks must sit flush,
    /// as Box and Field do.
    /// </summary>
    static Paragraph Text(string text, double size = 12.5, FontWeight? weight = null, Brush color = null, Thickness? margin = null, TextAlignment align = TextAlignment.Left) =>
        new(new Run(text)) { FontSize = size, FontWeight = weight ?? FontWeights.Normal, Foreground = color ?? Ink, Margin = margin ?? new Thickness(0, 2, 0, 2), TextAlignment = align };

    /// <summary>
    /// Section title: uppercased with Fmt.Tr, with 18 units of space above and a 1-unit bottom
    /// border in Line that underlines it across the page width.
    /// </summary>
    static Paragraph Heading(string text) => new(new Run(text.ToUpper(Fmt.Tr)))
    { FontSize = 11, FontWeight = FontWeights.Bold, Foreground = Teal, Margin = new Thickness(0, 18, 0, 5), BorderBrush = Line, BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(0, 0, 0, 4) };

    /// <summary>
    /// Table cell holding one paragraph. The paragraph margin is zeroed so the 6/5 cell padding
    /// alone sets the spacing. With border = false the bottom separator is dropped, which totals
    /// rows and filler cells use so they do not look like data rows.
    /// </summary>
    static TableCell Cell(string text, FontWeight? weight = null, Brush color = null, TextAlignment align = TextAlignment.Left, double size = 12.5, bool border = true) => new(new Paragraph(new Run(text))
    { FontSize = size, FontWeight = weight ?? FontWeights.Normal, Foreground = color ?? Ink, TextAlignment = align, Margin = new Thickness(0) })
    { Padding = new Thickness(6, 5, 6, 5), BorderBrush = Line, BorderThickness = new Thickness(0, 0, 0, border ? 1 : 0) };

    /// <summary>
    /// Each argument becomes one star-sized column, so widths are proportional: Grid(1.5, 1, 1)
    /// gives the first column 1.5/3.5 of the width. Exactly one TableRowGroup is created, and Row
    /// writes into RowGroups[0], so every table passed to Row must come from this method.
    /// </summary>
    static Table Grid(params double[] stars)
    {
        var table = new Table { CellSpacing = 0, Margin = new Thickness(0, 2, 0, 2) };
        foreach (var s in stars) table.Columns.Add(new TableColumn { Width = new GridLength(s, GridUnitType.Star) });
        table.RowGroups.Add(new TableRowGroup());
        return table;
    }

    /// <summary>
    /// Appends one row without checking the cell count against the column count, so callers pad
    /// short rows with empty cells themselves, as in the vitals chunks and the vaccination owner
    /// row.
    /// </summary>
    static void Row(Table table, params TableCell[] cells)
    {
        var row = new TableRow();
        foreach (var c in cells) row.Cells.Add(c);
        table.RowGroups[0].Rows.Add(row);
    }

    /// <summary>
    /// Overload with every column left-aligned. In the other overload a title at index i is
    /// right-aligned when i &gt;= titles.Length - right; with seven titles and right = 3, indexes
    /// 4, 5 and 6 are right-aligned.
    /// </summary>
    static void HeaderRow(Table table, params string[] titles) => HeaderRow(table, 0, titles);

    /// <summary>İlk sütunlar sola, son <paramref name="right"/> sütun sağa hizalanır (sayı sütunları).</summary>
    static void HeaderRow(Table table, int right, params string[] titles) => Row(table, titles.Select((t, i) =>
        new TableCell(new Paragraph(new Run(t)) { FontSize = 10.5, FontWeight = FontWeights.SemiBold, Foreground = Mute, Margin = new Thickness(0), TextAlignment = i >= titles.Length - right ? TextAlignment.Right : TextAlignment.Left })
        { Padding = new Thickness(6, 4, 6, 4), Background = Soft, BorderBrush = Line, BorderThickness = new Thickness(0, 0, 0, 1) }).ToArray());

    /// <summary>Etiket, kalın değer ve isteğe bağlı alt satırdan oluşan bilgi hücresi.</summary>
    static TableCell Box(string label, string value, string sub = null, Brush color = null)
    {
        // The value goes through Text, so a null color falls back to Ink. The third line is added
        // only when sub is not null; an empty string still adds an empty line. The 12-unit top
        // padding keeps rows of boxes stacked in one Grid apart.
        var cell = new TableCell { Padding = new Thickness(0, 12, 8, 4) };
        cell.Blocks.Add(Text(label.ToUpper(Fmt.Tr), 9.5, FontWeights.SemiBold, Mute, new Thickness(0)));
        cell.Blocks.Add(Text(value, 14, FontWeights.Bold, color, new Thickness(0, 1, 0, 0)));
        if (sub != null) cell.Blocks.Add(Text(sub, 11, null, Slate, new Thickness(0)));
        return cell;
    }

    /// <summary>
    /// Like Box, but with no sub-line, a slightly smaller value and always Ink. It is used for the
    /// second row of stay details and for the consent form owner fields.
    /// </summary>
    static TableCell Field(string label, string value)
    {
        var cell = new TableCell { Padding = new Thickness(0, 12, 8, 4) };
        cell.Blocks.Add(Text(label.ToUpper(Fmt.Tr), 9.5, FontWeights.SemiBold, Mute, new Thickness(0)));
        cell.Blocks.Add(Text(value, 13.5, FontWeights.Bold, null, new Thickness(0, 1, 0, 0)));
        return cell;
    }

    /// <summary>
    /// Signature slot: the paragraph's 1-unit top border is the line to sign on, and the caller's
    /// top padding (46 or 56) sets the blank space above it.
    /// </summary>
    static TableCell SignCell(string label, Thickness padding)
    {
        var cell = new TableCell { Padding = padding };
        cell.Blocks.Add(new Paragraph(new Run(label)) { FontSize = 11, Foreground = Slate, BorderBrush = Hex("#9AA6B2"), BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(0, 4, 0, 0), Margin = new Thickness(0) });
        return cell;
    }

    /// <summary>
    /// Report figure cell: a larger 16-point value and less top padding than Box, because KPI rows
    /// are stacked three high.
    /// </summary>
    static TableCell Kpi(string label, string value)
    {
        var cell = new TableCell { Padding = new Thickness(0, 6, 8, 8) };
        cell.Blocks.Add(Text(label.ToUpper(Fmt.Tr), 9.5, FontWeights.SemiBold, Mute, new Thickness(0)));
        cell.Blocks.Add(Text(value, 16, FontWeights.Bold, null, new Thickness(0, 1, 0, 0)));
        return cell;
    }

    /// <summary>
    /// Signed balance as text. 150 gives Fmt.Lira(150) + " borç"; -40 gives Fmt.Lira(40) + "
    /// alacak" with the sign dropped; zero gives Fmt.Lira(0) alone.
    /// </summary>
    static string Balance(decimal n) =>
        n > 0 ? Fmt.Lira(n) + " borç" : n < 0 ? Fmt.Lira(-n) + " alacak" : Fmt.Lira(0m);

    /// <summary>
    /// Empty, borderless, 11-point filler cell.
    /// </summary>
    static TableCell BlankCell() => Cell("", null, null, TextAlignment.Left, 11, false);

    /// <summary>
    /// Timestamp as day.month.year hours:minutes, or an em dash when there is no value.
    /// </summary>
    static string Stamp(DateTime? t) => t?.ToString("dd.MM.yyyy HH:mm") ?? "—";

    /// <summary>Üstbilgi: solda kliniğin adı, adresi ve iletişim bilgileri; sağda belge başlığı,
    /// tarih satırı ve isteğe bağlı uyarı.</summary>
    static void Letterhead(FlowDocument doc, JsonElement clinic, string title, string dateLine, string badge = null)
    {
        // Two-column table at 1.6:1. Both cells get the same 2-unit Teal bottom border, so
        // together they draw one rule under the header.
        var row = Grid(1.6, 1);
        var left = new TableCell { Padding = new Thickness(0, 0, 0, 10), BorderBrush = Teal, BorderThickness = new Thickness(0, 0, 0, 2) };
        left.Blocks.Add(Text(clinic.Str("name", "Klinik"), 16, FontWeights.Bold, null, new Thickness(0)));
        var address = clinic.Str("address", "");
        // The address line is added only when the text is non-empty.
        if (address.Length > 0) left.Blocks.Add(Text(address, 11, null, Slate, new Thickness(0, 2, 0, 0)));
        // Phone and email are joined by " · " after empty ones are dropped. Both present give
        // "phone · email", only an email gives the email alone, and neither gives an empty string,
        // so the next line adds nothing.
        var contact = string.Join(" · ", new[] { clinic.Str("phone", ""), clinic.Str("email", "") }.Where(v => v.Length > 0));
        if (contact.Length > 0) left.Blocks.Add(Text(contact, 11, null, Slate, new Thickness(0)));
        var right = new TableCell { Padding = new Thickness(0, 0, 0, 10), BorderBrush = Teal, BorderThickness = new Thickness(0, 0, 0, 2) };
        right.Blocks.Add(Text(title, 16, FontWeights.Bold, Teal, new Thickness(0), TextAlignment.Right));
        right.Blocks.Add(Text(dateLine, 11, null, Slate, new Thickness(0, 2, 0, 0), TextAlignment.Right));
        // The badge line is added only when the caller passes one. Callers use it for the draft
        // notice, the still-admitted notice, the count of abnormal values and the invoice status.
        if (badge != null) right.Blocks.Add(Text(badge, 10.5, FontWeights.Bold, Hex("#8A5A0B"), new Thickness(0, 2, 0, 0), TextAlignment.Right));
        Row(row, left, right);
        doc.Blocks.Add(row);
    }

    /// <summary>
    /// Examination summary built from the examination record and the clinic record. Sections that
    /// would be empty are skipped, or they print a dash or a fixed sentence.
    /// </summary>
    public static async Task<(FlowDocument doc, string title)> ExamAsync(string examId)
    {
        // Both requests start before either is awaited, so they run at the same time. After
        // Task.WhenAll completes, .Result reads tasks that have already finished and does not
        // block. If a request fails, the await rethrows and no document is built.
        var detailTask = Api.GetAsync($"/examinations/{examId}");
        var clinicTask = Api.GetAsync("/clinic");
        await Task.WhenAll(detailTask, clinicTask);
        var detail = detailTask.Result;
        var clinic = clinicTask.Result;
        // When Obj returns null, ?? default substitutes a default JsonElement, and all later
        // animal reads use that value.
        var animal = detail.Obj("animal") ?? default;
        // The date line uses the completion time and falls back to the start time; with neither,
        // the date line is an empty string.
        var stamp = detail.Time("completedAt") ?? detail.Time("startedAt");
        var done = detail.Bool("isCompleted");

        var doc = NewDocument();
        // An exam that is not completed gets the draft badge; a completed one passes null, so no
        // badge line is added.
        Letterhead(doc, clinic, "Muayene Özeti", stamp.HasValue ? $"{stamp.Value.ToString("d MMMM yyyy", Fmt.Tr)} · {stamp.Value:HH:mm}" : "", done ? null : "TASLAK — muayene tamamlanmadı");

        var box = Grid(1.5, 1, 1);
        var breed = animal.Str("breed", "");
        // The sub-line reads "species · breed · sex · age". " · breed" is left out when breed is
        // empty; the age comes from Fmt.Age of the birth date.
        Row(box, Box("Hasta", animal.Str("name", "—"), $"{animal.Str("species", "")}{(breed.Length > 0 ? " · " + breed : "")} · {animal.Str("sex", "")} · {Fmt.Age(animal.Date("birthDate"))}"),
            Box("Sahibi", animal.Str("owner", "—")), Box("Hekim", detail.Str("vetName", "—")));
        doc.Blocks.Add(box);

        var alert = animal.StrOrNull("alert");
        // The pattern { Length: > 0 } rejects both null and "", so the warning banner appears only
        // for real alert text.
        if (alert is { Length: > 0 })
        {
            var p = new Paragraph(new Run($"Uyarı: {alert}")) { FontWeight = FontWeights.SemiBold, Foreground = Hex("#B23C35"), Background = Hex("#FDE8E6"), Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(0, 6, 0, 0) };
            doc.Blocks.Add(p);
        }

        doc.Blocks.Add(Heading("Şikâyet ve Anamnez"));
        doc.Blocks.Add(Text(detail.Str("complaint", "") is { Length: > 0 } c ? c : "—"));
        // Symptom elements are read as strings; null elements become "" and are then dropped. The
        // duration is lowercased with Fmt.Tr and added in parentheses, for example "cough, fever
        // (duration)".
        var symptoms = detail.List("symptoms").Select(s => s.GetString() ?? "").Where(s => s.Length > 0).ToList();
        if (symptoms.Count > 0)
        {
            var duration = detail.Str("symptomDuration", "");
            var p = new Paragraph { Margin = new Thickness(0, 2, 0, 2) };
            p.Inlines.Add(new Run("Belirtiler: ") { FontWeight = FontWeights.SemiBold });
            p.Inlines.Add(new Run(string.Join(", ", symptoms) + (duration.Length > 0 ? " (" + duration.ToLower(Fmt.Tr) + ")" : "")));
            doc.Blocks.Add(p);
        }

        (string k, string v)[] v =
        {
            ("Vücut ısısı", detail.NumOrNull("temperatureC") is { } t ? Fmt.Number(t, "0.#") + " °C" : null),
            ("Nabız", detail.IntOrNull("pulsePerMin") is { } pulse ? $"{pulse} /dk" : null),
            ("Solunum", detail.IntOrNull("respirationPerMin") is { } r ? $"{r} /dk" : null),
            ("Kapiller dolum", detail.NumOrNull("capillaryRefillSec") is { } cr ? Fmt.Number(cr, "0.#") + " sn" : null),
            ("Kilo", detail.NumOrNull("weightKg") is { } w ? Fmt.Number(w, "0.##") + " kg" : null),
            ("Kondisyon skoru", detail.IntOrNull("bodyConditionScore") is { } b ? $"{b}/9" : null)
        };
        // Each tuple's text is null when its measurement is missing, so only measured vitals are
        // kept and the section is skipped when none remain.
        var vitals = v.Where(x => x.v != null).ToList();
        if (vitals.Count > 0)
        {
            doc.Blocks.Add(Heading("Yaşamsal Bulgular"));
            var tv = Grid(1, 1, 1);
            // Vitals go three to a row. Five values give chunks of 3 and 2, and the second row is
            // padded with one empty borderless cell so every row has three cells.
            foreach (var chunk in vitals.Chunk(3))
                Row(tv, Enumerable.Range(0, 3).Select(i => i < chunk.Length
                    ? Cell(chunk[i].k + ":  " + chunk[i].v)
                    : Cell("", null, null, TextAlignment.Left, 12.5, false)).ToArray());
            doc.Blocks.Add(tv);
        }

        doc.Blocks.Add(Heading("Sistem Muayenesi"));
        // Only findings with status "anormal" are printed. When there are none, one sentence says
        // no abnormal finding was recorded.
        var findings = detail.List("findings").Where(f => f.Str("status", "") == "anormal").ToList();
        if (findings.Count == 0) doc.Blocks.Add(Text("Değerlendirilen sistemlerde anormal bulgu kaydedilmedi."));
        else foreach (var f in findings)
        {
            var note = f.Str("note", "");
            var p = new Paragraph { Margin = new Thickness(0, 2, 0, 2) };
            p.Inlines.Add(new Run($"• {f.Str("system", "")}: ") { FontWeight = FontWeights.SemiBold });
            // A finding without a note prints "Anormal" after its system name.
            p.Inlines.Add(new Run(note is { Length: > 0 } ? note : "Anormal"));
            doc.Blocks.Add(p);
        }

        var dx = detail.List("diagnoses").Select(d => d.GetString() ?? "").Where(d => d.Length > 0).ToList();
        // The heading carries the certainty text, with "Ön tanı" passed as the fallback.
        doc.Blocks.Add(Heading($"Tanı ({detail.Str("diagnosisCertainty", "Ön tanı")})"));
        doc.Blocks.Add(Text(dx.Count > 0 ? string.Join(", ", dx) : "—"));
        // Extra notes are printed in Slate below the diagnoses, only when non-empty.
        if (detail.StrOrNull("notes") is { Length: > 0 } notes) doc.Blocks.Add(Text(notes, 12.5, null, Slate));

        doc.Blocks.Add(Heading("Reçete"));
        var prescription = detail.List("prescription").ToList();
        if (prescription.Count == 0) doc.Blocks.Add(Text("İlaç yazılmadı."));
        else
        {
            // Prescription table. Dose and duration show a dash when empty; the drug name is
            // semibold.
            var tp = Grid(1.4, 1.6, 0.8);
            HeaderRow(tp, "İlaç", "Doz ve uygulama", "Süre");
            foreach (var m in prescription)
                Row(tp, Cell(m.Str("name", ""), FontWeights.SemiBold), Cell(m.Str("dose", "") is { Length: > 0 } d ? d : "—"),
                    Cell(m.Str("duration", "") is { Length: > 0 } du ? du : "—"));
            doc.Blocks.Add(tp);
        }

        // The services section appears only when there is at least one service. Its total row sums
        // the same prices that are listed, so 200 and 350 give a total of 550, in a borderless
        // bold row.
        var services = detail.List("services").ToList();
        if (services.Count > 0)
        {
            doc.Blocks.Add(Heading("Yapılan İşlemler"));
            var ts = Grid(3, 1);
            foreach (var s in services) Row(ts, Cell(s.Str("name", "")), Cell(Fmt.Lira(s.Dec("price")), null, null, TextAlignment.Right));
            Row(ts, Cell("Toplam", FontWeights.Bold, null, TextAlignment.Left, 12.5, false), Cell(Fmt.Lira(services.Sum(s => s.Dec("price"))), FontWeights.Bold, null, TextAlignment.Right, 12.5, false));
            doc.Blocks.Add(ts);
        }

        // The follow-up line is printed only when a follow-up date exists.
        if (detail.Date("followUpOn") is { } fu)
        {
            var p = new Paragraph { Margin = new Thickness(0, 14, 0, 0) };
            p.Inlines.Add(new Run("Kontrol tarihi: ") { FontWeight = FontWeights.SemiBold });
            p.Inlines.Add(new Run(fu.ToString("d MMMM yyyy", Fmt.Tr)));
            doc.Blocks.Add(p);
        }

        // Signature block at 1:1.3. The clinician line is on the left with 46 units of space above
        // it, and the right-aligned disclaimer is on the right.
        var sign = Grid(1, 1.3);
        var vetCell = new TableCell { Padding = new Thickness(0, 46, 20, 0) };
        vetCell.Blocks.Add(new Paragraph(new Run("Hekim imzası / kaşe")) { FontSize = 11, Foreground = Slate, BorderBrush = Hex("#9AA6B2"), BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(0, 4, 0, 0), Margin = new Thickness(0) });
        var notice = new TableCell { Padding = new Thickness(20, 46, 0, 0) };
        notice.Blocks.Add(Text("Bu belge bilgilendirme amaçlı muayene özetidir; resmi reçete ya da fatura yerine geçmez.", 10, null, Mute, new Thickness(0, 4, 0, 0), TextAlignment.Right));
        Row(sign, vetCell, notice);
        doc.Blocks.Add(sign);
        // The returned title includes the animal name, or an empty string after the separator.
        return (doc, $"Muayene Özeti · {animal.Str("name", "")}");
    }

    /// <summary>Yatış özeti: hasta, yatış bilgileri, gözlemler, uygulamalar, kullanılan ürünler
    /// ve taburcu notu.</summary>
    public static async Task<(FlowDocument doc, string title)> StayAsync(string stayId)
    {
        // Both requests run at the same time; the stay fields sit under "summary", and the animal
        // is nested inside it.
        var detailTask = Api.GetAsync($"/hospitalizations/{stayId}");
        var clinicTask = Api.GetAsync("/clinic");
        await Task.WhenAll(detailTask, clinicTask);
        var detail = detailTask.Result;
        var stay = detail.Obj("summary") ?? default;
        var animal = stay.Obj("animal") ?? default;
        // The discharge time decides both the date line and the badge. When it is absent, only the
        // admission time is printed and the still-admitted badge is shown.
        var discharged = stay.Time("dischargedAtUtc");

        var doc = NewDocument();
        Letterhead(doc, clinicTask.Result, "Yatış Özeti",
            $"Yatış: {Stamp(stay.Time("admittedAtUtc"))}" + (discharged.HasValue ? $" · Taburcu: {Stamp(discharged)}" : ""),
            discharged.HasValue ? null : "Hasta hâlâ yatıyor");

        var box = Grid(1.5, 1, 1);
        // Trim removes the stray space when species or breed is empty. The owner box's sub-line is
        // the phone, and it is left out when StrOrNull gives null.
        Row(box, Box("Hasta", animal.Str("name", "—"), $"{animal.Str("species", "")} {animal.Str("breed", "")}".Trim()),
            Box("Sahibi", animal.Str("owner", "—"), animal.StrOrNull("ownerPhone")), Box("Hekim", stay.Str("vetName", "—")));
        // Second row of the same grid uses Field cells: reason, cage with a dash when empty, and
        // the day count.
        Row(box, Field("Yatış nedeni", stay.Str("reason", "—")), Field("Kafes", stay.Str("cage", "") is { Length: > 0 } cage ? cage : "—"),
            Field("Süre", $"{stay.Int("days")} gün"));
        doc.Blocks.Add(box);

        var notes = detail.List("notes").ToList();
        doc.Blocks.Add(Heading("Gözlemler"));
        if (notes.Count == 0) doc.Blocks.Add(Text("Gözlem kaydedilmedi."));
        else
        {
            // Seven columns with the note column widest. A missing temperature, pulse or
            // respiration prints a dash, and weight is formatted by Fmt.Kg.
            var tn = Grid(1.2, 0.8, 0.8, 0.8, 0.8, 0.9, 2);
            HeaderRow(tn, "Zaman", "Ateş", "Nabız", "Solunum", "Kilo", "İştah", "Not");
            foreach (var n in notes)
                Row(tn, Cell(Stamp(n.Time("atUtc"))), Cell(n.NumOrNull("temperatureC") is { } t ? Fmt.Number(t, "0.0") + " °C" : "—"),
                    Cell(n.IntOrNull("pulsePerMin") is { } p ? $"{p} /dk" : "—"), Cell(n.IntOrNull("respirationPerMin") is { } r ? $"{r} /dk" : "—"),
                    Cell(Fmt.Kg(n.NumOrNull("weightKg"))), Cell(n.Str("appetite", "—")), Cell(n.Str("note", "")));
            doc.Blocks.Add(tn);
        }

        var tasks = detail.List("tasks").ToList();
        doc.Blocks.Add(Heading("Uygulamalar"));
        if (tasks.Count == 0) doc.Blocks.Add(Text("Uygulama planlanmadı."));
        else
        {
            var tt = Grid(1.2, 2, 1, 1.4);
            HeaderRow(tt, "Plan", "Uygulama", "Durum", "Yapan");
            // Each task row shows the due time, the title with " · product" added when a product
            // name exists, the state, and the performer with the done time only when doneByName is
            // non-empty.
            foreach (var t in tasks)
                Row(tt, Cell(Stamp(t.Time("dueAtUtc"))), Cell(t.Str("title", "") + (t.StrOrNull("productName") is { } product ? " · " + product : "")),
                    Cell(t.Str("state", "")), Cell(t.Str("doneByName", "") is { Length: > 0 } by ? by + " · " + Stamp(t.Time("doneAtUtc")) : "—"));
            doc.Blocks.Add(tt);
        }

        // The discharge note section appears only when there is note text.
        if (detail.StrOrNull("dischargeNote") is { Length: > 0 } note)
        {
            doc.Blocks.Add(Heading("Taburcu Notu"));
            doc.Blocks.Add(Text(note));
        }

        var sign = Grid(1, 1);
        // Two equal signature lines, one for the clinician and one for the animal's owner.
        Row(sign, SignCell("Hekim imzası / kaşe", new Thickness(0, 46, 20, 0)), SignCell("Hasta sahibi", new Thickness(20, 46, 0, 0)));
        doc.Blocks.Add(sign);
        return (doc, $"Yatış Özeti · {animal.Str("name", "")}");
    }

    /// <summary>Aşı karnesi: uygulanan aşılar (tarih · aşı · parti · uygulayan · imza) ve
    /// planlanan aşılar tablosu, hastanın bilgileriyle.</summary>
    public static async Task<(FlowDocument doc, string title)> VaccineCardAsync(string animalId)
    {
        // The animal record carries owner, identity and vaccination data, so only two requests are
        // needed.
        var detailTask = Api.GetAsync($"/animals/{animalId}");
        var clinicTask = Api.GetAsync("/clinic");
        await Task.WhenAll(detailTask, clinicTask);
        var detail = detailTask.Result;
        // owner may be null; each later use checks HasValue first.
        var owner = detail.Obj("owner");

        var doc = NewDocument();
        // The date line is the issue date from Fmt.Now, not a date from the record.
        Letterhead(doc, clinicTask.Result, "Aşı Karnesi",
            $"Düzenlenme: {Fmt.Now.ToString("d MMMM yyyy", Fmt.Tr)}");

        var breed = detail.Str("breed", "");
        var color = detail.Str("color", "");
        var birth = detail.Date("birthDate");
        var box = Grid(1.3, 1, 1.2);
        // The sub-line adds " · breed" and " · color" only when they are non-empty. Neutered adds
        // " · kısır" to the sex value. Without a birth date, the box shows a fixed "not recorded"
        // sentence.
        Row(box, Box("Hasta", detail.Str("name", "—"),
                $"{detail.Str("species", "")}{(breed.Length > 0 ? " · " + breed : "")}{(color.Length > 0 ? " · " + color : "")}"),
            Box("Cinsiyet / doğum", detail.Str("sex", "—") + (detail.Bool("neutered") ? " · kısır" : ""),
                birth is { } b ? $"{b.ToString("d MMMM yyyy", Fmt.Tr)} · {Fmt.Age(birth)}" : "Doğum tarihi kayıtlı değil"),
            Box(detail.Str("identifierType", "Kimlik"), detail.Str("identifierNo", "") is { Length: > 0 } id ? id : "—"));
        // This row holds only the owner box; two empty TableCells fill the other two columns of
        // the three-column grid.
        Row(box, Box("Sahibi", owner.HasValue ? owner.Value.Str("name", "") : "—",
                owner.HasValue ? owner.Value.StrOrNull("phone") : null),
            new TableCell(), new TableCell());
        doc.Blocks.Add(box);

        var alert = detail.StrOrNull("alert");
        if (alert is { Length: > 0 })
        {
            var p = new Paragraph(new Run($"Uyarı: {alert}")) { FontWeight = FontWeights.SemiBold, Foreground = Hex("#B23C35"), Background = Hex("#FDE8E6"), Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(0, 6, 0, 0) };
            doc.Blocks.Add(p);
        }

        var vaccinations = detail.List("vaccinations").ToList();
        // A vaccination counts as applied when it has an applied date, even if it keeps the due
        // date it was planned for; it is planned only while it has a due date and no applied date.
        var applied = vaccinations.Where(x => x.Date("applied") != null).OrderBy(x => x.Date("applied")).ToList();
        // Planned entries are sorted by due date, earliest first, just as applied entries are
        // sorted by applied date.
        var planned = vaccinations.Where(x => x.Date("applied") == null && x.Date("due") != null).OrderBy(x => x.Date("due")).ToList();

        doc.Blocks.Add(Heading("Uygulanan Aşılar"));
        if (applied.Count == 0) doc.Blocks.Add(Text("Bu hasta için kayıtlı aşı uygulaması yok.", 12.5, null, Slate));
        else
        {
            // Five columns. The last one is left blank for a handwritten signature: an empty
            // paragraph with a 14-unit bottom margin gives it height above the row line.
            var t = Grid(0.9, 1.5, 1.1, 1.3, 1.2);
            HeaderRow(t, "Tarih", "Aşı", "Parti / seri no", "Uygulayan", "İmza / kaşe");
            // The ! on Date("applied") is backed by the filter above: every entry in applied has
            // an applied date.
            foreach (var v in applied)
                Row(t, Cell(v.Date("applied")!.Value.ToString("dd.MM.yyyy")),
                    Cell(v.Str("name", ""), FontWeights.SemiBold),
                    Cell(v.Str("lot", "") is { Length: > 0 } lot ? lot : "—"),
                    Cell(v.Str("byName", "") is { Length: > 0 } by ? by : "—"),
                    new TableCell(new Paragraph
                    { Margin = new Thickness(0, 0, 0, 14) }) { BorderBrush = Line, BorderThickness = new Thickness(0, 0, 0, 1) });
            doc.Blocks.Add(t);
        }

        doc.Blocks.Add(Heading("Planlanan Aşılar"));
        if (planned.Count == 0) doc.Blocks.Add(Text("Planlanmış aşı yok.", 12.5, null, Slate));
        else
        {
            var t = Grid(1.5, 1, 1.2);
            HeaderRow(t, "Aşı", "Planlanan tarih", "Durum");
            foreach (var v in planned)
            {
                // Status text: days -3 gives "3 gün gecikti" in semibold with the alert hex, 0
                // gives "Bugün", and 5 gives "5 gün kaldı" in Ink.
                var days = v.Int("days", 0);
                Row(t, Cell(v.Str("name", ""), FontWeights.SemiBold),
                    Cell(v.Date("due")!.Value.ToString("d MMMM yyyy", Fmt.Tr)),
                    Cell(days < 0 ? $"{-days} gün gecikti" : days == 0 ? "Bugün" : $"{days} gün kaldı",
                        days < 0 ? FontWeights.SemiBold : null, days < 0 ? Hex("#B23C35") : Ink));
            }
            doc.Blocks.Add(t);
        }

        // Fixed disclaimer printed small and muted at the foot of the card.
        var note = "Bu karne kliniğin kayıtlarından üretilmiştir; resmi aşı sertifikası, hayvan pasaportu ya da seyahat belgesi yerine geçmez.";
        doc.Blocks.Add(Text(note, 10, null, Mute, new Thickness(0, 24, 0, 0)));
        return (doc, $"Aşı Karnesi · {detail.Str("name", "")}");
    }

    public static async Task<(FlowDocument doc, string title)> LabAsync(string animalId, string resultId)
    {
        // The animal, its full lab result list and the clinic are fetched at the same time; the
        // selected result is then found in the list.
        var animalTask = Api.GetAsync($"/animals/{animalId}");
        var listTask = Api.GetAsync($"/animals/{animalId}/lab-results");
        var clinicTask = Api.GetAsync("/clinic");
        await Task.WhenAll(animalTask, listTask, clinicTask);
        var animal = animalTask.Result;
        var all = listTask.Result.Items().ToList();
        // When nothing matches, FirstOrDefault on a list of JsonElement returns
        // default(JsonElement), whose ValueKind is Undefined. The check then throws ApiException
        // with 404 instead of printing an empty result.
        var result = all.FirstOrDefault(x => x.Str("id", "") == resultId);
        if (result.ValueKind != JsonValueKind.Object) throw new ApiException("Sonuç bulunamadı.", 404);
        var panel = result.Str("panel", "");
        // History is the entries after the selected one, in list order, that share its panel. With
        // list [A, B, C, D], resultId B and C and D in the same panel, history is [C, D]; A is
        // never used.
        var history = all.SkipWhile(x => x.Str("id", "") != resultId).Skip(1).Where(x => x.Str("panel", "") == panel).ToList();

        var doc = NewDocument();
        // The date line shows the panel and the sample date. The badge counts the abnormal values
        // and is shown only when that count is above zero.
        Letterhead(doc, clinicTask.Result, "Laboratuvar Sonucu", $"{result.Str("panel", "")} · numune {result.Date("takenOn")?.ToString("d MMMM yyyy", Fmt.Tr)}",
            result.Int("abnormalCount", 0) > 0 ? $"{result.Int("abnormalCount", 0)} değer referans dışı" : null);
        var box = Grid(1.4, 1, 1);
        var breed = animal.Str("breed", "");
        Row(box, Box("Hasta", animal.Str("name", "—"), $"{animal.Str("species", "")}{(breed.Length > 0 ? " · " + breed : "")} · {animal.Str("sex", "")} · {Fmt.Age(animal.Date("birthDate"))}"),
            Box("Sahibi", animal.Obj("owner")?.Str("name", "") ?? "—"), Box("Kaydeden", result.Str("enteredByName", "—")));
        doc.Blocks.Add(box);

        doc.Blocks.Add(Heading("Değerler"));
        var table = Grid(2, 1, 1, 1.2, 1, 0.9);
        HeaderRow(table, "Tahlil", "Sonuç", "Birim", "Referans", "Önceki", "Durum");
        foreach (var v in result.List("values"))
        {
            var flag = v.Str("flag", "");
            // Only the flags "Yüksek" and "Düşük" count as abnormal; they colour both the value
            // and the flag with the alert hex.
            var abn = flag == "Yüksek" || flag == "Düşük";
            // The reference is shown as "low – high" with "…" for a missing side, so a refHigh of
            // 5 alone gives "… – 5". When both sides are missing, a dash is shown.
            var reference = v.NumOrNull("refLow") != null || v.NumOrNull("refHigh") != null
                ? $"{(v.NumOrNull("refLow") is { } rl ? Fmt.Number(rl, "0.###") : "…")} – {(v.NumOrNull("refHigh") is { } rh ? Fmt.Number(rh, "0.###") : "…")}" : "—";
            // The previous value is the first non-null numeric value with the same test name,
            // searched through history in order.
            var before = history.SelectMany(x => x.List("values")).Where(x => x.Str("name", "") == v.Str("name", "")).Select(x => x.NumOrNull("value")).FirstOrDefault(x => x != null);
            // The arrow compares the current value with the previous one: 5.2 after 4.8 prints
            // "4.8 ↑". Equal values or a text-only current result print no arrow, and no previous
            // value prints a dash.
            var prev = before != null ? Fmt.Number(before.Value, "0.###") + (v.NumOrNull("value") is { } cur && cur != before ? (cur > before ? " ↑" : " ↓") : "") : "—";
            // The result column prints the numeric value, or the "text" field when there is no
            // number. A "Normal" flag uses its own hex brush; any other flag uses Ink.
            Row(table, Cell(v.Str("name", "")), Cell(v.NumOrNull("value") is { } n ? Fmt.Number(n, "0.###") : v.Str("text", "—"), FontWeights.Bold, abn ? Hex("#B23C35") : Ink, TextAlignment.Left),
                Cell(v.Str("unit", "")), Cell(reference), Cell(prev, null, Slate),
                Cell(flag, abn ? FontWeights.SemiBold : FontWeights.Normal, abn ? Hex("#B23C35") : flag == "Normal" ? Hex("#12754D") : Ink));
        }
        doc.Blocks.Add(table);
        // The note is printed with a "Not: " prefix and extra top spacing, only when non-empty.
        if (result.StrOrNull("notes") is { Length: > 0 } notes) doc.Blocks.Add(Text("Not: " + notes, 12.5, null, Slate, new Thickness(0, 10, 0, 0)));
        doc.Blocks.Add(Text("Referans aralıkları kayıt sırasında girilen değerlerdir; laboratuvara ve cihaza göre değişir. Bu belge tanı yerine geçmez, hekim değerlendirmesiyle birlikte yorumlanmalıdır.", 10, null, Mute, new Thickness(0, 22, 0, 0)));
        return (doc, $"Laboratuvar Sonucu · {animal.Str("name", "")} · {result.Str("panel", "")}");
    }

    public static async Task<(FlowDocument doc, string title)> AppointmentsAsync(DateOnly date)
    {
        // The date goes into the query through Fmt.Iso; the meta record provides the room names.
        var listTask = Api.GetAsync($"/appointments?date={Fmt.Iso(date)}");
        var metaTask = Api.GetAsync("/meta");
        var clinicTask = Api.GetAsync("/clinic");
        await Task.WhenAll(listTask, metaTask, clinicTask);
        // Room names are indexed by each appointment's integer "resource" value.
        var resources = metaTask.Result.List("resources").Select(r => r.GetString() ?? "").ToList();
        // Cancelled appointments are removed before counting, so both the summary line and the
        // table leave them out. The rest are sorted by start text, then by room number.
        var items = listTask.Result.List("items").Where(i => i.Str("status", "") != "İptal")
            .OrderBy(i => i.Str("start", "")).ThenBy(i => i.Int("resource", 0)).ToList();
        var day = date.ToString("d MMMM yyyy, dddd", Fmt.Tr);

        var doc = NewDocument();
        Letterhead(doc, clinicTask.Result, "Randevu Listesi", day);
        var done = items.Count(i => i.Str("status", "") == "Tamamlandı");
        var missed = items.Count(i => i.Str("status", "") == "Gelmedi");
        var pending = items.Count(i => i.Str("status", "") == "Onay bekliyor");
        // The "no-show" part of the summary appears only when the count is above zero.
        doc.Blocks.Add(Text($"{items.Count} randevu · {done} tamamlandı · {pending} onay bekliyor{(missed > 0 ? $" · {missed} gelmedi" : "")}",
            12, null, Slate, new Thickness(0, 12, 0, 0)));

        if (items.Count == 0)
            doc.Blocks.Add(Text("Bu gün için randevu yok.", 12.5, null, null, new Thickness(0, 14, 0, 0)));
        else
        {
            var table = Grid(1.05, 1.45, 1.3, 1.9, 1.1, 1.05);
            // The margin is set after Grid, overriding its default 2-unit margin to add space
            // below the summary line.
            table.Margin = new Thickness(0, 10, 0, 0);
            HeaderRow(table, "Saat", "Hasta", "Sahibi", "Tür · neden", "Oda", "Durum");
            foreach (var i in items)
            {
                var start = i.Str("start", "");
                // End time is start plus durationMinutes: "09:30" and 20 give "09:50", printed as
                // "09:30–09:50". TimeOnly wraps past midnight, so "23:50" plus 20 shows "00:10".
                // If start does not parse, only the start text is printed.
                var end = TimeOnly.TryParse(start, out var s) ? s.AddMinutes(i.Int("durationMinutes", 0)).ToString("HH:mm") : "";
                var res = i.Int("resource", 0);
                var reason = i.Str("reason", "");
                var status = i.Str("status", "");
                // A name without an animalId gets " *", which the footnote after the table
                // explains. A room index outside the names list prints a dash.
                Row(table, Cell(end.Length > 0 ? start + "–" + end : start, FontWeights.SemiBold, null, TextAlignment.Left, 11.5),
                    Cell(i.Str("displayName", "—") + (i.StrOrNull("animalId") == null ? " *" : ""), FontWeights.SemiBold, null, TextAlignment.Left, 11.5),
                    Cell(i.Str("ownerName", "—"), null, null, TextAlignment.Left, 11.5), Cell(i.Str("type", "") + (reason.Length > 0 ? " · " + reason : ""), null, null, TextAlignment.Left, 11.5),
                    Cell(res >= 0 && res < resources.Count ? resources[res] : "—", null, null, TextAlignment.Left, 11.5),
                    Cell(status, status == "Gelmedi" ? FontWeights.SemiBold : null, status == "Gelmedi" ? Hex("#B23C35") : status == "Tamamlandı" ? Hex("#12754D") : Ink, TextAlignment.Left, 11.5));
            }
            doc.Blocks.Add(table);
            // The footnote is added only when at least one listed appointment has no animal
            // record.
            if (items.Any(i => i.StrOrNull("animalId") == null))
                doc.Blocks.Add(Text("* Hasta kaydı açılmamış randevu.", 10, null, Mute, new Thickness(0, 8, 0, 0)));
        }
        // With no current user, Api.User?.Name is null, and interpolation prints it as an empty
        // string.
        doc.Blocks.Add(Text($"Hazırlayan: {Api.User?.Name} · {Fmt.Now.ToString("d MMMM yyyy HH:mm", Fmt.Tr)} · İptal edilen randevular listede yer almaz.", 10, null, Mute, new Thickness(0, 22, 0, 0)));
        return (doc, $"Randevu Listesi · {date.ToString("d MMMM yyyy", Fmt.Tr)}");
    }

    public static async Task<(FlowDocument doc, string title)> ReceiptAsync(string invoiceId)
    {
        // Invoice and clinic are fetched together; total, paid and balance are read once and
        // reused in the item totals.
        var invoiceTask = Api.GetAsync($"/finance/invoices/{invoiceId}");
        var clinicTask = Api.GetAsync("/clinic");
        await Task.WhenAll(invoiceTask, clinicTask);
        var invoice = invoiceTask.Result;
        var o = invoice.Obj("owner");
        var total = invoice.Dec("total");
        var paid = invoice.Dec("paid");
        var balance = invoice.Dec("balance");
        // Any payment above zero makes the document a collection receipt; otherwise it is a sales
        // summary. The same text is used in the returned title.
        var kind = paid > 0 ? "Tahsilat Makbuzu" : "Satış Özeti";
        var issued = invoice.Time("issuedAtUtc");

        var doc = NewDocument();
        // The invoice status is passed as the badge, and Letterhead prints it because it is never
        // null here.
        Letterhead(doc, clinicTask.Result, kind, $"No: {invoice.Str("number", "")}{(issued is { } t ? $" · {t.ToString("d MMMM yyyy", Fmt.Tr)} {t:HH:mm}" : "")}",
            invoice.Str("status", ""));

        var box = Grid(1.4, 1, 1);
        // The customer's phone line appears only when the invoice has an owner object.
        Row(box, Box("Müşteri", invoice.Str("customerName", "—"), o.HasValue ? o.Value.StrOrNull("phone") : null),
            Box("Hasta", invoice.StrOrNull("patientName") ?? "—"), Box("Açıklama", invoice.Str("description", "—")));
        doc.Blocks.Add(box);

        doc.Blocks.Add(Heading("Kalemler"));
        var items = Grid(2.6, 0.7, 1, 1);
        // With right = 2, the unit price and amount headers are right-aligned, matching their
        // cells.
        HeaderRow(items, 2, "Ürün / hizmet", "Miktar", "Birim fiyat", "Tutar");
        foreach (var line in invoice.List("lines"))
            Row(items, Cell(line.Str("name", "")), Cell(Fmt.Number(line.Num("quantity", 0), "0.##")),
                Cell(Fmt.Lira(line.Dec("unitPrice")), null, null, TextAlignment.Right), Cell(Fmt.Lira(line.Dec("total")), null, null, TextAlignment.Right));
        // The three summary rows put two empty borderless cells under name and quantity, then the
        // label and amount under the last two columns.
        Row(items, Cell("", null, null, TextAlignment.Left, 12.5, false), Cell("", null, null, TextAlignment.Left, 12.5, false), Cell("Toplam", FontWeights.Bold, null, TextAlignment.Right, 12.5, false), Cell(Fmt.Lira(total), FontWeights.Bold, null, TextAlignment.Right, 12.5, false));
        Row(items, Cell("", null, null, TextAlignment.Left, 12.5, false), Cell("", null, null, TextAlignment.Left, 12.5, false), Cell("Tahsil edilen", null, Slate, TextAlignment.Right, 12.5, false), Cell(Fmt.Lira(paid), null, null, TextAlignment.Right, 12.5, false));
        // The remaining balance is drawn in the alert hex when it is above zero, and in the other
        // hex when it is zero or negative.
        Row(items, Cell("", null, null, TextAlignment.Left, 12.5, false), Cell("", null, null, TextAlignment.Left, 12.5, false), Cell("Kalan", FontWeights.Bold, balance > 0 ? Hex("#B23C35") : Hex("#12754D"), TextAlignment.Right, 12.5, false),
            Cell(Fmt.Lira(balance), FontWeights.Bold, balance > 0 ? Hex("#B23C35") : Hex("#12754D"), TextAlignment.Right, 12.5, false));
        doc.Blocks.Add(items);

        var payments = invoice.List("payments").ToList();
        doc.Blocks.Add(Heading("Tahsilat Hareketleri"));
        // With no payments, a sentence says the amount is still on open account.
        if (payments.Count == 0) doc.Blocks.Add(Text("Bu satış için henüz tahsilat kaydı yok; tutar açık hesapta.", 12.5, null, Slate));
        else
        {
            var pay = Grid(1.4, 1, 1.4, 1);
            // With right = 1, only the amount column is right-aligned.
            HeaderRow(pay, 1, "Tarih", "Yöntem", "Alan", "Tutar");
            // Payment time prints as day.month.year hours:minutes, or a dash when missing.
            foreach (var p in payments)
                Row(pay, Cell(p.Time("atUtc") is { } at ? at.ToString("dd.MM.yyyy HH:mm") : "—"), Cell(p.Str("method", "")), Cell(p.Str("userName", "—")), Cell(Fmt.Lira(p.Dec("amount")), null, null, TextAlignment.Right));
            doc.Blocks.Add(pay);
        }

        // Signature block: a receiver line on the left and a right-aligned disclaimer on the
        // right.
        var sign = Grid(1, 1.3);
        var left = new TableCell { Padding = new Thickness(0, 46, 20, 0) };
        left.Blocks.Add(new Paragraph(new Run("Teslim alan / kaşe")) { FontSize = 11, Foreground = Slate, BorderBrush = Hex("#9AA6B2"), BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(0, 4, 0, 0), Margin = new Thickness(0) });
        var right = new TableCell { Padding = new Thickness(20, 46, 0, 0) };
        right.Blocks.Add(Text("Bu belge bilgilendirme amaçlıdır; fatura, e-Arşiv ya da serbest meslek makbuzu yerine geçmez.", 10, null, Mute, new Thickness(0, 4, 0, 0), TextAlignment.Right));
        Row(sign, left, right);
        doc.Blocks.Add(sign);
        return (doc, $"{kind} · {invoice.Str("number", "")}");
    }

    /// <summary>KVKK aydınlatma ve açık rıza formu: sahibin bilgileri, kliniğin aydınlatma metni,
    /// boş onay kutuları ve imza alanları.</summary>
    public static async Task<(FlowDocument doc, string title)> ConsentFormAsync(string ownerId)
    {
        // Owner, consent text and clinic are fetched together.
        var ownerTask = Api.GetAsync($"/owners/{ownerId}");
        var textTask = Api.GetAsync("/consent/text");
        var clinicTask = Api.GetAsync("/clinic");
        await Task.WhenAll(ownerTask, textTask, clinicTask);
        var owner = ownerTask.Result;
        var text = textTask.Result;
        // A version above zero prints "Metin sürümü N" in the date line; zero or a missing version
        // prints "Örnek metin".
        var version = text.Int("version", 0);

        var doc = NewDocument();
        Letterhead(doc, clinicTask.Result, "KVKK Aydınlatma ve Açık Rıza Formu",
            $"{(version > 0 ? $"Metin sürümü {version}" : "Örnek metin")} · {Fmt.Now.ToString("d MMMM yyyy", Fmt.Tr)}");

        var t1 = Grid(1.3, 1, 1.3);
        var address = owner.StrOrNull("address");
        Row(t1, Field("Ad Soyad", owner.Str("fullName", "—")), Field("Telefon", owner.Str("phone", "—")),
            Field("Adres", address is { Length: > 0 } ? address : "—"));
        doc.Blocks.Add(t1);

        doc.Blocks.Add(Heading("Aydınlatma Metni"));
        // The rendered text is split into paragraphs on blank lines, each trimmed, with empty ones
        // dropped. Single newlines inside a paragraph become spaces, so "a\nb\n\nc" gives
        // justified paragraphs "a b" and "c".
        foreach (var b in (text.Str("rendered", "")).Split("\n\n", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            doc.Blocks.Add(Text(b.Replace("\n", " "), 11.5, null, null, new Thickness(0, 0, 0, 7), TextAlignment.Justify));

        doc.Blocks.Add(Heading("Beyan"));
        // The two statements start with empty check boxes to be marked by hand on paper.
        doc.Blocks.Add(Text("☐  Yukarıdaki aydınlatma metnini okudum; kişisel verilerimin belirtilen amaçlarla işlenmesine açık rıza veriyorum.", 12, null, null, new Thickness(0, 4, 0, 6)));
        doc.Blocks.Add(Text("☐  Randevu, aşı ve bilgilendirme amaçlı SMS / WhatsApp / e-posta iletisi gönderilmesine izin veriyorum. (İsteğe bağlıdır; dilediğim zaman geri alabilirim.)", 12, null, null, new Thickness(0, 4, 0, 6)));

        var sign = Grid(1.4, 1);
        // Two signature lines with 56 units of space above: name and signature on the wider left,
        // date on the right.
        Row(sign, SignCell("Ad Soyad / İmza", new Thickness(0, 56, 30, 0)), SignCell("Tarih", new Thickness(30, 56, 0, 0)));
        doc.Blocks.Add(sign);
        // The sample-text notice is printed only when the text record has its "default" flag set.
        if (text.Bool("default")) doc.Blocks.Add(Text("Bu formdaki metin örnek metindir; klinik kendi metnini web arayüzündeki Ayarlar bölümünden kaydetmelidir.", 10, null, Mute, new Thickness(0, 14, 0, 0)));
        return (doc, $"KVKK Formu · {owner.Str("fullName", "")}");
    }

    public static async Task<(FlowDocument doc, string title)> StatementAsync(string ownerId, string from = null, string to = null)
    {
        // Without an owner, the debtor list is requested; otherwise the owner's statement is
        // requested.
        var url = ownerId is null ? "/finance/debtors" : $"/owners/{ownerId}/statement";
        // The first query parameter gets '?' and a later one gets '&'. With no owner and both
        // bounds, the url is "/finance/debtors?from=F&to=T".
        if (!string.IsNullOrEmpty(from)) url += $"{(url.Contains('?') ? '&' : '?')}from={from}";
        if (!string.IsNullOrEmpty(to)) url += $"{(url.Contains('?') ? '&' : '?')}to={to}";
        // The document is created before the requests, but nothing is added to it until
        // Letterhead, so the header is still its first block.
        var doc = NewDocument();

        var statementTask = Api.GetAsync(url);
        var clinicTask = Api.GetAsync("/clinic");
        await Task.WhenAll(statementTask, clinicTask);
        var s = statementTask.Result;
        // Local helper: a formatted date for the key, or the fallback text.
        string DateOf(string key, string fallback) => s.Date(key) is { } date ? date.ToString("d MMMM yyyy", Fmt.Tr) : fallback;
        // The debtor list title shows the from–to range returned by the server; an owner statement
        // title shows the owner's full name.
        var title = ownerId is null
            ? $"Hasta borcu dökümü · {Fmt.Day(s.Date("from"))} – {Fmt.Day(s.Date("to"))}"
            : $"Cari hesap özeti · {s.Obj("owner")?.Str("fullName", "") ?? ""}";
        Letterhead(doc, clinicTask.Result, title,
            $"Hazırlanma: {Fmt.Now.ToString("d MMMM yyyy HH:mm", Fmt.Tr)}" + (ownerId is null ? $" · {Fmt.Day(s.Date("from"))} – {Fmt.Day(s.Date("to"))}" : ""));

        // Only numeric "balance" values are summed. Debtors with a missing or non-numeric balance
        // count as zero; an owner's statement carries its own balance.
        var totalDebt = ownerId is null ? s.List("rows").Sum(line => line.TryGetProperty("balance", out var d) && d.ValueKind == JsonValueKind.Number ? d.GetDecimal() : 0m) : s.Dec("balance");
        doc.Blocks.Add(Heading("Özet"));
        // The first box shows totalDebt for the debtor list, or totals.closing for an owner. The
        // second box always shows totalDebt, in the alert hex when positive. The third counts the
        // "rows" entries.
        var summary = Grid(1, 1, 1);
        Row(summary, Box("Döknüm tarihi itibarıyla Ödenmemiş", Fmt.Lira(ownerId is null ? totalDebt : (s.Obj("totals") ?? default).Dec("closing"))),
            Box("Toplam alacak", Fmt.Lira(totalDebt), null, totalDebt > 0 ? Hex("#B23C35") : null), Box("Hasta Sayısı", s.List("rows").Count().ToString("N0", Fmt.Tr)));
        doc.Blocks.Add(summary);

        var movements = s.List("entries").ToList();
        doc.Blocks.Add(Heading("Hareketler"));
        var grid = Grid(0.95, 1.2, 0.65, 2.05, 1.05, 1.1, 1.1);
        // With seven titles and right = 3, the debit, credit and balance headers are
        // right-aligned.
        HeaderRow(grid, 3, "Tarih", "Hesap", "Tür", "Açıklama", "Borç (TL)", "Alacak (TL)", "Bakiye (TL)");
        // Movements without an invoice number are labelled as patient debt.
        foreach (var line in movements)
            Row(grid, Cell(line.Time("at")?.ToString("dd.MM.yyyy HH:mm") ?? "—"), Cell(line.StrOrNull("number") ?? "Hasta borcu"),
                Cell(line.Str("kind", "")), Cell(line.StrOrNull("description") ?? "—"), Cell(Fmt.Lira(line.Dec("debit")), null, null, TextAlignment.Left), Cell(Fmt.Lira(line.Dec("credit")), null, null, TextAlignment.Left),
                Cell(Fmt.Lira(line.Dec("balance")), null, null, TextAlignment.Left));
        doc.Blocks.Add(grid);

        // The footer disclaimer is printed small and muted with space above and below.
        doc.Blocks.Add(Text("Bu belge bilgilendirme amaçlıdır; fatura, e-Arşiv ya da serbest meslek makbuzu yerine geçmez. " +
            "Tutarlar programdaki satış ve tahsilat kayıtlarından hesaplanmıştır; kayıtlarda yapılacak düzenlemeler bu çıktıya yansır.", 10, null, Mute, new Thickness(0, 14, 0, 10)));
        return (doc, title);
    }

    public static async Task<(FlowDocument doc, string title)> ReportAsync(JsonElement summary, string periodLabel)
    {
        // Only the clinic is fetched; all figures come from the summary passed in.
        var clinic = await Api.GetAsync("/clinic");
        var doc = NewDocument();
        var range = $"{Fmt.Day(summary.Date("start"))} – {Fmt.Day(summary.Date("end"))}";
        Letterhead(doc, clinic, "Dönem Raporu", $"{periodLabel} · {range}");

        var revenue = summary.Dec("revenue");
        var collected = summary.Dec("collected");
        doc.Blocks.Add(Heading("Özet"));
        // Three rows of three KPI cells in one grid: money totals, then rate and counts, then
        // sales, expenses and the registered count.
        var kpi = Grid(1, 1, 1);
        Row(kpi, Kpi("Ciro", Fmt.Lira(revenue)), Kpi("Tahsil edilen", Fmt.Lira(collected)), Kpi("Bekleyen", Fmt.Lira(summary.Dec("due"))));
        // The collection rate is printed with a leading "%" and at most one decimal.
        Row(kpi, Kpi("Tahsilat oranı", "%" + Fmt.Number(summary.Num("collectionRate", 0), "0.#")),
            Kpi("Tamamlanan muayene", summary.Int("examCount", 0).ToString("N0", Fmt.Tr)),
            Kpi("Yeni hasta", summary.Int("newAnimals", 0).ToString("N0", Fmt.Tr)));
        Row(kpi, Kpi("Satış sayısı", summary.Int("invoiceCount", 0).ToString("N0", Fmt.Tr)),
            Kpi("Gider", Fmt.Lira(summary.Dec("expenses"))),
            Kpi("Kayıtlı hasta", summary.Int("totalSpecies", 0).ToString("N0", Fmt.Tr)));
        doc.Blocks.Add(kpi);

        var categories = summary.List("byService").ToList();
        doc.Blocks.Add(Heading("Gelir Dağılımı"));
        // With no categories, a sentence replaces the table; each category shows its percentage
        // share and a right-aligned amount.
        if (categories.Count == 0) doc.Blocks.Add(Text("Bu dönemde satış kaydı yok.", 12.5, null, Slate));
        else
        {
            var table = Grid(2, 1, 1);
            HeaderRow(table, 1, "Kategori", "Pay", "Tutar");
            foreach (var c in categories)
                Row(table, Cell(c.Str("label", "")), Cell("%" + Fmt.Number(c.Num("pct", 0), "0.#")), Cell(Fmt.Lira(c.Dec("amount")), null, null, TextAlignment.Right));
            doc.Blocks.Add(table);
        }

        var vets = summary.List("vets").ToList();
        doc.Blocks.Add(Heading("Hekim Bazında Muayene"));
        // With no clinician rows, a sentence replaces the table; average time is shown in minutes.
        if (vets.Count == 0) doc.Blocks.Add(Text("Bu dönemde tamamlanan muayene yok.", 12.5, null, Slate));
        else
        {
            var table = Grid(2, 1, 1);
            HeaderRow(table, 1, "Hekim", "Muayene", "Ortalama süre");
            foreach (var v in vets)
                Row(table, Cell(v.Str("name", "")), Cell(v.Int("exams", 0).ToString("N0", Fmt.Tr)), Cell($"{v.Int("avgMinutes", 0)} dk", null, null, TextAlignment.Right));
            doc.Blocks.Add(table);
        }

        var species = summary.List("species").ToList();
        // The species section is left out entirely when there is no data.
        if (species.Count > 0)
        {
            doc.Blocks.Add(Heading("Hasta Dağılımı"));
            var table = Grid(2, 1);
            HeaderRow(table, 1, "Tür", "Hasta");
            foreach (var p in species)
                Row(table, Cell(p.Str("species", "")), Cell(p.Int("count", 0).ToString("N0", Fmt.Tr), null, null, TextAlignment.Right));
            doc.Blocks.Add(table);
        }

        // Buckets with zero or negative amounts are dropped before layout; the heading uses the
        // monthly flag to choose between month and day wording.
        var series = summary.List("buckets").Where(p => p.Dec("amount") > 0).ToList();
        doc.Blocks.Add(Heading(summary.Bool("monthly") ? "Aylık Ciro" : "Günlük Ciro"));
        if (series.Count == 0) doc.Blocks.Add(Text("Bu dönemde ciro kaydı yok.", 12.5, null, Slate));
        else
        {
            // Two label/amount pairs per row with a narrow 0.3 spacer column between them.
            var table = Grid(1, 1.2, .3, 1, 1.2);
            HeaderRow(table, summary.Bool("monthly") ? "Ay" : "Gün", "Ciro", "", summary.Bool("monthly") ? "Ay" : "Gün", "Ciro");
            // Half rounds up: 5 buckets give half = 3, so rows pair 0 with 3 and 1 with 4, and
            // bucket 2 stands alone.
            var half = (series.Count + 1) / 2;
            for (var i = 0; i < half; i++)
            {
                var left = series[i];
                // Casting to JsonElement? lets a missing right-hand partner be null. Its cells are
                // then empty, and right.HasValue turns their borders off.
                var right = i + half < series.Count ? (JsonElement?)series[i + half] : null;
                Row(table, Cell(left.Str("label", "")), Cell(Fmt.Lira(left.Dec("amount")), null, null, TextAlignment.Right), Cell("", null, null, TextAlignment.Left, 12.5, false),
                    Cell(right is { } r ? r.Str("label", "") : "", null, null, TextAlignment.Left, 12.5, right.HasValue),
                    Cell(right is { } r2 ? Fmt.Lira(r2.Dec("amount")) : "", null, null, TextAlignment.Right, 12.5, right.HasValue));
            }
            doc.Blocks.Add(table);
        }

        // The preparer name and time come from Api.User and Fmt.Now when the report is built.
        doc.Blocks.Add(Text($"Hazırlayan: {Api.User?.Name} · {Fmt.Now.ToString("d MMMM yyyy HH:mm", Fmt.Tr)} · Tutarlar programdaki satış ve tahsilat kayıtlarından hesaplanmıştır; resmi mali rapor değildir.", 10, null, Mute, new Thickness(0, 22, 0, 0)));
        return (doc, $"Dönem Raporu · {periodLabel}");
    }
}
