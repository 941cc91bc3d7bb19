/*
 * Builds the detail view of one hospital stay from the JSON that LoadAsync fetches: observations,
 * scheduled tasks, products used, summary rows and discharge. The private constructor parses
 * everything once, so the lists and captions are read-only snapshots. Result is the one settable
 * value, and DischargeLine prefers it once set. The dialog methods post to the API and report
 * whether the form was submitted. Nothing here updates the loaded lists afterwards, so seeing a
 * change needs a new LoadAsync call.
 */
using System.Text.Json;

namespace WELVOLIA.Desktop;

/// <summary>Yatış detayı: gözlemler, uygulama ve ilaç görevleri, stok dökümü ve taburcu.</summary>
public sealed class HospitalDetail
{
   private HospitalDetail(JsonElement d)
   {
      
      
         // Liste satırı yatış ve ücret alanlarının tek giriş noktası.
         Stay = StayRow.From(d.Obj("summary") ?? default);
         // Needs both an active stay and the permission, so a discharged stay is read-only
         // whatever the user's rights.
         CanWrite = Stay.Active && Shell.Can("clinical.write");
         DischargeNote = d.Str("dischargeNote").Trim();
         // Only a non-empty invoiceId counts; null and "" both mean no invoice.
         HasInvoice = ! string.IsNullOrEmpty(d.StrOrNull("invoiceId"));

         List<StayTask> tasks = [.. d.List("tasks").Select(HospitalData.AsTask)];
         Tasks = tasks;
         // Open and done always add up to the task count, because done is derived as the
         // remainder.
         int open = Tasks.Count(t => ! t.Done);
         int done = Tasks.Count - open;
         // The wording depends on the stay's state. With 5 tasks, 2 of them done, an active stay
         // reads "3 bekliyor · 2 yapıldı". After discharge it reads "2 yapıldı · 3 yapılmadı",
         // since open tasks can no longer be done.
         TaskNote = Tasks.Count == 0 ? "Saatli uygulamalar ve ilaçlar"
            : Stay.Active ? $"{open} bekliyor · {done} yapıldı" : $"{done} yapıldı · {open} yapılmadı";

         List<StayNote> notes = [.. d.List("notes").Select(n =>
         {
            // Every missing reading, including the time, falls back to "—" rather than leaving the
            // row empty.
            DateTime? at = n.Time("atUtc");
            string appetite = n.Str("appetite", "—");
            return new StayNote(
               Clock: at?.ToString("HH:mm") ?? "—",
               Day: HospitalData.DayName(at),
               Temperature: n.NumOrNull("temperatureC") is { } t ? Fmt.Number(t, "0.0") + " °C" : "—",
               Pulse: n.IntOrNull("pulsePerMin") is { } p ? $"{p} /dk" : "—",
               Respiration: n.IntOrNull("respirationPerMin") is { } r ? $"{r} /dk" : "—",
               Weight: n.NumOrNull("weightKg") is { } k ? Fmt.Kg(k) : "—",
               Appetite: appetite,
               AppetiteTone: appetite switch { "İyi" => Tone.Emerald, "Azalmış" => Tone.Amber, "Yemiyor" => Tone.Coral, _ => Tone.Slate },
               Note: n.Str("note").Trim(),
               By: n.Str("byName"));
         })];
         Notes = notes;
         // Notes keep the payload's order; nothing here sorts them.
         NoteNote = Notes.Count == 0 ? "Ateş, nabız, solunum, kilo ve iştah" : $"{Notes.Count} kayıt · en yenisi üstte";

         // Yatış süresince tüketilen ürünler.
         List<UsedProduct> used = [.. d.List("usedProducts").Select(u => new UsedProduct(
            Name: u.Str("name"),
            Detail: $"{Fmt.Number(u.Num("quantity"), "0.##")} {u.Str("unit")} × {Fmt.Lira(u.Dec("unitPrice"))}",
            Total: u.Dec("total")))];
         Used = used;
         // Sums the totals sent by the server rather than recomputing quantity × unit price.
         UsedTotal = used.Sum(u => u.Total);

         // For example, an estimate of 1500 plus 250 of products gives 1750. The row label says
         // products are included whenever UsedTotal > 0; otherwise it depends on whether the stay
         // is still active. A zero total shows "—".
         decimal charges = Stay.Estimate + UsedTotal;
         Info =
         [
            new InfoRow("Yatış zamanı", HospitalData.When(Stay.AdmittedAt, includeWeekday: true)),
            new InfoRow("Hekim", Stay.Vet.Length > 0 ? Stay.Vet : "—"),
            new InfoRow("Günlük ücret", Stay.DailyFee > 0 ? Fmt.Lira(Stay.DailyFee) : "Ücretsiz"),
            new InfoRow(UsedTotal > 0 ? "Tutar · ürün dahil" : Stay.Active ? "Tahmini tutar" : "Yatış tutarı",
               charges > 0 ? $"{Fmt.Lira(charges)} · {Stay.Days} gün" : "—"),
         ];
         // This is built even for an active stay; it is only meant to be shown when Discharged is
         // true.
         DischargeTitle = "Taburcu edildi · " + HospitalData.When(Stay.DischargedAt, includeWeekday: true);
   }

   public static async Task<HospitalDetail> LoadAsync(string stayId) =>
      new(await Api.GetAsync($"/hospitalizations/{stayId}"));

   /* ---------- yatış ---------- */
   public StayRow Stay { get; }
   public bool CanWrite { get; }
   public bool Discharged => ! Stay.Active;
   public string DischargeTitle { get; }
   public string DischargeNote { get; }
   public bool HasDischargeNote => DischargeNote.Length > 0;
   public bool HasInvoice { get; }

   // Taburcu işleminden sonra gösterilen sonuç.
   public string? Result { get; set; }
   /// <summary>
   /// Once Result is set after a discharge, it replaces this computed line entirely.
   /// </summary>
   public string DischargeLine =>
      Result ?? $"{Stay.Days} gün yattı{(HasInvoice ? " · yatış ücreti satış kaydına çevrildi" : "")}";

   /* ---------- tüketilen ürünler ---------- */
   public IReadOnlyList<UsedProduct> Used { get; }
   public decimal UsedTotal { get; }

   /* ---------- bilgi ---------- */
   public IReadOnlyList<InfoRow> Info { get; }

   /* ---------- uygulamalar ve ilaçlar ---------- */
   public IReadOnlyList<StayTask> Tasks { get; }
   public bool NoTasks => Tasks.Count == 0;
   public string TaskNote { get; }

   /* ---------- gözlem notları ---------- */
   public IReadOnlyList<StayNote> Notes { get; }
   public bool NoNotes => Notes.Count == 0;
   public bool HasNotes => Notes.Count > 0;
   public string NoteNote { get; }

   /* ---------- işlemler ---------- */
   public string FileName => $"{Stay.Name}: Hasta Dosyası";
   public string PrintName => $"{Stay.Name}: yatış özetini yazdır";
   public string DischargeName => $"{Stay.Name}: Taburcu Et";

   /// <summary>
   /// Returns whether the form was submitted; the new note only appears after a reload.
   /// </summary>
   public bool NoteDialog(IReadOnlyList<string> appetites)
   {
      return FormDialog.Show(
         title: $"{Stay.Name} · Gözlem Ekle",
         description: "En az bir bulgu ya da not girin. Gözlem kayıtları sonradan değiştirilmez; yanlış kayıt yeni bir gözlemle düzeltilir.",
         fields:
         [
            new FormField("temperatureC", "Ateş (°C)", FieldKind.Number) { Half = true },
            new FormField("pulsePerMin", "Nabız (/dk)", FieldKind.Number) { Half = true },
            new FormField("respirationPerMin", "Solunum (/dk)", FieldKind.Number) { Half = true },
            new FormField("weightKg", "Kilo (kg)", FieldKind.Number) { Half = true, Hint = "Girilirse hastanın güncel kilosu olur." },
            new FormField("appetite", "İştah", FieldKind.Choice) { Options = ["Belirtilmedi", .. appetites] },
            new FormField("note", "Not", FieldKind.Multiline) { Hint = "ör. Kusma yok, su içiyor, genel durum iyi." },
         ],
         submit: f => Api.PostAsync($"/hospitalizations/{Stay.Id}/notes", new
         {
            temperatureC = f.Number("temperatureC"),
            pulsePerMin = f.Whole("pulsePerMin"),
            respirationPerMin = f.Whole("respirationPerMin"),
            weightKg = f.Number("weightKg"),
            appetite = f["appetite"] == "Belirtilmedi" ? null : f["appetite"],
            note = f.Text("note"),
         }),
         submitLabel: "Gözlemi Kaydet");
   }

   /// <summary>Saatli uygulama / ilaç ekler; stoktan düşülecek ürün seçiliyse “Yapıldı” işaretlenince stoktan düşer.</summary>
   public async Task<int?> TaskDialogAsync()
   {
      // Listede her ürünün stoktaki miktarı var; seçenek etiketinden id geri bulunur.
      JsonElement products = await Api.GetAsync("/inventory/products");
      // Each option label embeds the current stock, and the dictionary maps a chosen label back to
      // its product id.
      List<JsonElement> items = [.. products.List("items")];
      Dictionary<string, string> byLabel = [];
      foreach (JsonElement p in items)
      {
         // TryAdd keeps the first product when two produce the same label, so the second is
         // neither offered nor reachable.
         byLabel.TryAdd($"{p.Str("name")} — stokta {Fmt.Number(p.Num("quantity"), "0.##")} {p.Str("unit")}", p.Str("id"));
      }

      DateTime now = Fmt.Now;
      DateTime soon = now.AddMinutes(5);
      // This rounds up to the next half hour that is at least five minutes ahead. At 14:22:40,
      // soon is 14:27:40; 30 − 27 = 3 minutes gives 14:30:40, and dropping the 40 seconds gives
      // 14:30:00. At 14:25:10, soon is 14:30:10 and the result becomes 15:00:00.
      DateTime nextHalfHour = soon.AddMinutes(30 - soon.Minute % 30).AddSeconds(-soon.Second);
      // Stays null unless Submit's post succeeds.
      int? created = null;

      // Aralık ve sayı birlikte verilince uygulama dizi olarak planlanır.
      async Task Submit(FormValues f)
      {
         // The "Stoktan düşülmeyecek" sentinel is not a key, so it yields null and no product is
         // linked.
         string? chosen = byLabel.GetValueOrDefault(f["product"]);
         // A positive quantity is required only when a product is linked.
         if (chosen is not null && (f.Number("quantity") is not { } qty || qty <= 0))
         {
            throw new ApiException("Stoktan düşülecek miktarı girin.");
         }
         // A dot is accepted as the separator, so "14.30" works. "9:05" passes through H:mm, while
         // "9:5" fails both formats.
         if (!TimeOnly.TryParseExact(f["time"].Replace('.', ':'), ["HH:mm", "H:mm"],
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out TimeOnly at))
         {
            throw new ApiException("Saati 14:30 biçiminde yazın.");
         }
         // Aralık ve tekrar sayısı birlikte; sessizce yoksayılmasın (8 saatte bir 6 kez gibi dizilerde).
         if (f.Whole("count") is > 1)
         {
            if (f.Whole("repeatHours") is null or <= 0)
            {
               throw new ApiException("Birden çok uygulama için “Kaç saatte bir” alanını doldurun.");
            }
         }
         // The quantity is sent only together with a product id, so a task without stock use
         // carries no quantity.
         JsonElement r = await Api.PostAsync($"/hospitalizations/{Stay.Id}/tasks", new
         {
            title = f["title"], day = f["date"], clock = at.ToString("HH:mm"),
            repeatHours = f.Whole("repeatHours"), count = f.Whole("count"),
            note = f.Text("note"), productId = chosen, quantity = chosen is null ? null : f.Number("quantity"),
         });
         // When the response has no "created" value, one task is assumed.
         created = r.Int("created", 1);
      }

      bool ok = FormDialog.Show(
         title: $"{Stay.Name} · Uygulama Planla",
         description: "Saat İstanbul saatiyledir. Aralık ve tekrar sayısı girilirse aynı uygulama dizi olarak planlanır (ör. 8 saatte bir, 6 kez).",
         fields:
         [
            new FormField("title", "Uygulama", FieldKind.Text) { Required = true, Hint = "ör. Maropitant 1 mg/kg SC" },
            new FormField("date", "Tarih", FieldKind.Date) { Value = Fmt.Iso(DateOnly.FromDateTime(nextHalfHour)), Required = true, Half = true },
            new FormField("time", "Saat", FieldKind.Text) { Value = nextHalfHour.ToString("HH:mm"), Required = true, Half = true },
            new FormField("repeatHours", "Kaç saatte bir", FieldKind.Number) { Half = true, Hint = "Tek sefer için boş bırakın." },
            new FormField("count", "Kaç kez", FieldKind.Number) { Half = true, Hint = "Aralık girildiyse toplam uygulama sayısı." },
            new FormField("product", "Kullanılacak ürün", FieldKind.Choice)
            {
               Options = ["Stoktan düşülmeyecek", .. byLabel.Keys], Value = "Stoktan düşülmeyecek",
               Hint = "Seçilirse uygulama “Yapıldı” işaretlendiğinde stoktan düşer.",
            },
            new FormField("quantity", "Miktar (her uygulamada)", FieldKind.Number) { Value = "1", Half = true, Hint = "Ürünün stok birimiyle." },
            new FormField("note", "Not", FieldKind.Text) { Hint = "ör. Yavaş verilecek, yemekten sonra." },
         ],
         submit: Submit,
         submitLabel: "Planla");
      // Cancelling returns null even if an earlier submit attempt failed with a validation error.
      return ok ? created : null;
   }

   /// <summary>
   /// Sends a null note every time; skipStock is passed straight through, so the caller decides
   /// whether stock is deducted.
   /// </summary>
   public static Task MarkDoneAsync(StayTask task, bool skipStock = false) =>
      Api.PostAsync($"/hospital-tasks/{task.Id}/done", new { note = (string?)null, skipStock });

   /// <summary>Yapılmamış planı iptal eder; tamamlanmış uygulamalar sunucuda silinemez.</summary>
   public static bool CancelTaskDialog(StayTask task) =>
      FormDialog.Show(
         title: "Planlı Uygulamayı İptal Et",
         description: $"{task.Title} · {task.Day} {task.Clock}",
         fields: [new FormField("info", "Uygulama tedavi planından kaldırılır. Yapılmış uygulamalar silinemez; bu işlem yalnızca yanlış planlanan kayıtlar içindir.", FieldKind.Note)],
         submit: _ => Api.DeleteAsync($"/hospital-tasks/{task.Id}"),
         submitLabel: "Planı İptal Et");

   /// <summary>Taburcu notu ve ücretin satış kaydına çevrilmesi; sonuç özeti döner, null ise iptal.</summary>
   public string? DischargeDialog()
   {
      // Counted from the loaded snapshot for the warning only; the final summary uses the server's
      // skippedTasks instead.
      int open = Tasks.Count(t => ! t.Done);
      string? result = null;

      List<FormField> fields =
      [
         new FormField("note", "Taburcu notu", FieldKind.Multiline)
         {
            Hint = "Evde bakım önerileri, kontrol zamanı. Yatış özetinde (epikriz) yer alır.",
         },
      ];
      // The invoice checkbox appears only when there is a daily fee or used products, and it
      // starts checked ("1").
      if (Stay.DailyFee > 0 || UsedTotal > 0)
      {
         List<string> parts = [];
         if (Stay.DailyFee > 0)
         {
            // For example, 3 days at 500 reads "3 gün × 500 = 1500", using the Estimate that
            // StayRow supplies.
            parts.Add($"Yatış ücreti {Stay.Days} gün × {Fmt.Lira(Stay.DailyFee)} = {Fmt.Lira(Stay.Estimate)}");
         }
         // Each used product gets its own line in the hint, so the full breakdown is visible
         // before confirming.
         parts.AddRange(Used.Select(u => $"{u.Name} {u.Detail} = {Fmt.Lira(u.Total)}"));
         fields.Add(new FormField("createInvoice",
            UsedTotal > 0 ? "Yatış ücretini ve kullanılan ürünleri satış kaydına çevir" : "Yatış ücretini satış kaydına çevir",
            FieldKind.Check)
         {
            Value = "1",
            Hint = $"{string.Join("; ", parts)}. Toplam {Fmt.Lira(Stay.Estimate + UsedTotal)} tutarında satış kaydı açılır; tahsilat Stok & Finans ekranından alınır.",
         });
      }
      else
      {
         // Without a fee or products there is nothing to bill, so only an explanatory note
         // replaces the checkbox.
         fields.Add(new FormField("free", "Günlük ücret girilmediği ve stoktan ürün kullanılmadığı için satış kaydı açılmaz.", FieldKind.Note));
      }
      if (open > 0)
      {
         // This is a warning only; open tasks do not block discharge.
         fields.Add(new FormField("open", $"{open} planlı uygulama henüz yapılmadı; taburcu sonrası “Yapılmadı” olarak kalır.", FieldKind.Note));
      }

      bool ok = FormDialog.Show(
         title: $"{Stay.Name} · Taburcu Et",
         description: $"{Stay.Place} · {Stay.Days}. gün · {Stay.Reason}",
         fields: fields,
         submit: async f =>
         {
            // The days come from the server, with Stay.Days as a fallback when the response lacks
            // them.
            JsonElement d = await Api.PostAsync($"/hospitalizations/{Stay.Id}/discharge", new { note = f.Text("note"), createInvoice = f.Checked("createInvoice") });
            int skipped = d.Int("skippedTasks");
            result = string.Join(" · ",
            [
               $"{d.Int("days", Stay.Days)} gün yattı",
               skipped > 0 ? $"{skipped} planlı uygulama yapılmadı" : "planlı uygulamaların tümü yapıldı",
               d.StrOrNull("invoiceNumber") is { Length: > 0 } inv
                  ? $"satış kaydı {inv} ({Fmt.Lira(d.Dec("total"))})"
                  : "satış kaydı açılmadı",
            ]);
         },
         submitLabel: "Taburcu Et");

      // Null means the dialog was cancelled; a successful submit always leaves a non-null summary
      // in result.
      return ok ? result : null;
   }
}
