/*
 * Fetches the list of exportable sheets from the server and builds a form with one checkbox per
 * sheet plus an optional date range. The workbook is downloaded inside the form's submit callback.
 * Only after that download succeeds does it ask for a save path and write the bytes there. It
 * returns that path, or null when either dialog is cancelled.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Win32;

namespace WELVOLIA.Desktop;

/// <summary>Seçilen kayıt sayfalarını (isteğe bağlı tarih aralığıyla) tek bir Excel dosyasına aktarır.</summary>
public static class DataExport
{
    public static async Task<string?> RunAsync()
    {
        var sheets = (await Api.GetAsync("/export")).List("sheets")
            .Select(s => (key: s.Str("key"), title: s.Str("title"), ranged: s.Bool("ranged"))).ToList();
        var fields = new List<FormField>
        {
            new("info", "Aktarılacak sayfaları seçin. Tarih aralığı yalnızca “dönem” yazan sayfalara uygulanır; boş bırakılırsa tüm kayıtlar aktarılır.", FieldKind.Note),
        };
        // Checkboxes pair up two per row, and only an odd count gives the last one a full row:
        // five sheets give two pairs and one wide box.
        fields.AddRange(sheets.Select((s, i) => new FormField("sheet:" + s.key, s.ranged ? s.title + " (dönem)" : s.title, FieldKind.Check)
            { Value = "1", Half = !(sheets.Count % 2 == 1 && i == sheets.Count - 1) }));
        fields.Add(new("from", "Başlangıç tarihi", FieldKind.Date) { Half = true });
        fields.Add(new("to", "Bitiş tarihi", FieldKind.Date) { Half = true });
        fields.Add(new("warn", "Dosya hasta sahiplerinin kişisel verilerini içerir; güvenli saklayın. Her dışa aktarma denetim kaydına yazılır.", FieldKind.Note));

        // Set by the submit callback, so it stays null if the form closes before a download
        // completes.
        byte[]? bytes = null;
        if (!FormDialog.Show("Verileri Excel'e Aktar",
                "Her kayıt türü aynı dosyada ayrı bir sayfa olur. Tarih ve tutarlar Excel'de gerçek tarih / sayı olarak açılır.",
                fields, async f =>
                {
                    var keys = sheets.Where(s => f.Checked("sheet:" + s.key)).Select(s => s.key).ToList();
                    if (keys.Count == 0) throw new ApiException("En az bir sayfa seçin.", 400);
                    // Empty dates are left out, so keys a and b with only a start date give
                    // sheets=a,b&from=<date>.
                    var q = "sheets=" + string.Join(",", keys)
                          + (f["from"].Length > 0 ? "&from=" + f["from"] : "")
                          + (f["to"].Length > 0 ? "&to=" + f["to"] : "");
                    bytes = await Api.GetBytesAsync("/export/xlsx?" + q);
                }, button: "Dosyayı Hazırla") || bytes is null) return null;

        var dialog = new SaveFileDialog
        {
            FileName = $"welvolia-veriler-{Fmt.Now:yyyyMMdd-HHmm}.xlsx",
            Filter = "Excel dosyası (*.xlsx)|*.xlsx",
            Title = "Excel dosyasını kaydet"
        };
        if (dialog.ShowDialog() != true) return null;

        await File.WriteAllBytesAsync(dialog.FileName, bytes);
        return dialog.FileName;
    }
}
