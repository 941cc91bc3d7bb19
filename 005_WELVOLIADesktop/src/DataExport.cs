/*
 * Builds an Excel export of server data. It first asks the server which sheets exist and builds a
 * form with one check per sheet plus optional from/to dates. On submit, it downloads the workbook
 * bytes for the chosen sheets, then asks where to save them. It returns the saved path, or null if
 * either dialog is cancelled.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Win32;

namespace WELVOLIA.Desktop;

/// <summary>Ayarlar → Veri Dışa Aktarma: tüm kayıt türlerini tek tek .xlsx sayfalarına, başlık satırı biçimlendirmeli, otomatik filtre + açınca otomatik genişlik, tarihler gerçek tarih, tutarlar sayı; her seferinde denetim.</summary>
public static class DataExport
{
    public static async Task<string?> RunAsync()
    {
        // Failures of this first request are not caught here and reach the caller.
        var meta = await Api.GetAsync("/export");
        var sheets = meta.List("sheets").Select(s => (Key: s.Str("key", ""), Title: s.Str("title", ""), Ranged: s.Bool("dated"))).ToList();
        var fields = new List<FormField>
        {
            new("info", "Aktarılacak sayfaları seçin. Tarih aralığı yalnızca “dönem” yazan sayfalara uygulanır; boş bırakılırsa tüm kayıtlar aktarılır.", FieldKind.Note),
        };
        // Every check starts with value "1". `Half` is false only for the last sheet when the
        // count is odd; with five sheets, the first four are half and the fifth is not.
        fields.AddRange(sheets.Select((s, i) => new FormField("sheet:" + s.Key, s.Ranged ? s.Title + " (dönem)" : s.Title, FieldKind.Check) { Value = "1", Half = !(i == sheets.Count - 1 && sheets.Count % 2 == 1) }));
        fields.Add(new("from", "Başlangıç tarihi", FieldKind.Date) { Half = true });
        fields.Add(new("to", "Bitiş tarihi", FieldKind.Date) { Half = true });
        fields.Add(new("warn", "Dosya hasta sahiplerinin kişisel verilerini içerir; güvenli saklayın. Her dışa aktarma denetim kaydına yazılır.", FieldKind.Note));

        byte[]? bytes = null;
        // The callback runs on submit and stores the download in the captured `bytes`. Throwing
        // `ApiException` with no sheet chosen reports the error through the form.
        var ok = FormDialog.Show("Verileri Excel'e Aktar", "Her kayıt türü aynı dosyada ayrı bir sayfa olur. Tarih ve tutarlar Excel'de gerçek tarih / sayı olarak açılır.", fields, async f =>
        {
            var chosen = sheets.Where(s => f.Checked("sheet:" + s.Key)).Select(s => s.Key).ToList();
            if (chosen.Count == 0) throw new ApiException("En az bir sayfa seçin.", 400);
            // Empty dates are left out. For example, keys a and b with only a start date give
            // `sheets=a,b&from=<date>`.
            var q = "sheets=" + string.Join(",", chosen) + (f["from"].Length > 0 ? "&from=" + f["from"] : "") + (f["to"].Length > 0 ? "&to=" + f["to"] : "");
            bytes = await Api.GetBytesAsync("/export/xlsx?" + q);
        }, "Dosyayı Hazırla");
        // A cancelled form, or a submit that produced no bytes, ends here without showing the save
        // dialog.
        if (!ok || bytes == null) return null;

        var dialog = new SaveFileDialog
        {
            FileName = $"welvolia-veriler-{Fmt.Now:yyyyMMdd-HHmm}.xlsx",
            Filter = "Excel dosyası (*.xlsx)|*.xlsx",
            Title = "Excel dosyasını kaydet",
        };
        if (dialog.ShowDialog() != true) return null;
        await File.WriteAllBytesAsync(dialog.FileName, bytes);
        return dialog.FileName;
    }
}
