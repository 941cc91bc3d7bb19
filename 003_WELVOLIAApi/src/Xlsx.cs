/*
 * Converts between in-memory tables and spreadsheet bytes. Xlsx.Build writes each Sheet as a
 * worksheet with a bold header row taken from its Columns and typed data cells below it.
 * TableReader.Read turns an uploaded .xlsx/.xlsm or .csv/.txt file into rows of trimmed cell
 * strings. The reader never infers types: every value, dates included, comes back as text.
 */
using System.Text;
using ClosedXML.Excel;

namespace WELVOLIA.Api;

/// <summary>Sayfaları .xlsx dosyasına yazar (ClosedXML).</summary>
public static class Xlsx
{
    public static byte[] Build(IEnumerable<Sheet> sheets)
    {
        using var book = new XLWorkbook();
        foreach (var sheet in sheets)
        {
            // Excel sayfa adı en çok 31 karakter olur.
            var ws = book.Worksheets.Add(sheet.Name.Length > 31 ? sheet.Name[..31] : sheet.Name);
            // Column names fill row 1, and data row r lands on spreadsheet row r + 2 because
            // ClosedXML cells are 1-based; values beyond the column list are dropped, and a short
            // row leaves its remaining cells empty.
            for (var c = 0; c < sheet.Columns.Length; c++)
                ws.Cell(1, c + 1).Value = sheet.Columns[c].Name;
            ws.Row(1).Style.Font.Bold = true;
            for (var r = 0; r < sheet.Rows.Count; r++)
            {
                var row = sheet.Rows[r];
                for (var c = 0; c < sheet.Columns.Length && c < row.Length; c++)
                {
                    var cell = ws.Cell(r + 2, c + 1);
                    switch (row[c])
                    {
                        case null: break;
                        // Booleans are written as the text Evet/Hayır, not as Excel booleans, and
                        // a DateOnly becomes a midnight DateTime so that the date format below
                        // applies to it.
                        case bool b: cell.Value = b ? "Evet" : "Hayır"; break;
                        case DateOnly d: cell.Value = d.ToDateTime(TimeOnly.MinValue); break;
                        case DateTime t: cell.Value = t; break;
                        case decimal m: cell.Value = m; break;
                        case double x: cell.Value = x; break;
                        case float x: cell.Value = x; break;
                        case int i: cell.Value = i; break;
                        case long l: cell.Value = l; break;
                        case var other: cell.Value = Convert.ToString(other) ?? ""; break;
                    }
                    // Only Money, Date and DateTime columns get a format; every other Col type
                    // keeps the cell's existing format.
                    cell.Style.NumberFormat.Format = sheet.Columns[c].Type switch
                    {
                        Col.Money => "#,##0.00",
                        Col.Date => "dd.mm.yyyy",
                        Col.DateTime => "dd.mm.yyyy hh:mm",
                        _ => cell.Style.NumberFormat.Format,
                    };
                }
            }
            // Widths are measured over the header plus at most 199 data rows: with 50 rows the
            // range is rows 1 to 51, and with 1000 rows it stops at 200.
            if (sheet.Columns.Length > 0) ws.Columns(1, sheet.Columns.Length).AdjustToContents(1, Math.Min(sheet.Rows.Count + 1, 200));
        }
        using var stream = new MemoryStream();
        book.SaveAs(stream);
        return stream.ToArray();
    }
}

/// <summary>Yüklenen .xlsx ya da .csv dosyasını satır/hücre metinlerine çevirir.</summary>
public static class TableReader
{
    public static List<string[]> Read(byte[] bytes, string fileName)
    {
        var ext = Path.GetExtension(fileName ?? "").ToLowerInvariant();
        if (ext == ".csv" || ext == ".txt") return Csv(bytes);
        // The extension alone chooses the parser, compared case-insensitively; a null file name
        // gives an empty extension and is rejected here.
        if (ext != ".xlsx" && ext != ".xlsm") throw new InvalidDataException("Yalnızca Excel (.xlsx) ya da CSV dosyası yüklenebilir.");
        using var book = new XLWorkbook(new MemoryStream(bytes));
        var ws = book.Worksheets.FirstOrDefault() ?? throw new InvalidDataException("Dosya boş.");
        var used = ws.RangeUsed();
        if (used is null) return [];
        var last = used.LastColumn().ColumnNumber();
        var rows = new List<string[]>();
        // Rows start at 1 rather than at the used range's first row, and every row is padded out
        // to the last used column, so leading blank rows and blank cells come back as empty
        // strings.
        for (var r = 1; r <= used.LastRow().RowNumber(); r++)
        {
            var cells = new string[last];
            for (var c = 1; c <= last; c++)
            {
                var cell = ws.Cell(r, c);
                cells[c - 1] = (cell.DataType == XLDataType.DateTime ? cell.GetDateTime().ToString("dd.MM.yyyy") : cell.GetFormattedString()).Trim();
            }
            rows.Add(cells);
        }
        return rows;
    }

    /// <summary>Ayraç ilk satırdan seçilir (; , ya da sekme); tırnaklı alanlar desteklenir.</summary>
    static List<string[]> Csv(byte[] bytes)
    {
        string text;
        // The decoder throws on invalid bytes instead of substituting characters, so a file saved
        // in another encoding is reported rather than read as garbled text; a leading BOM is
        // stripped.
        try { text = new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF'); }
        catch (DecoderFallbackException) { throw new InvalidDataException("CSV dosyası UTF-8 olarak kaydedilmeli."); }
        var firstLine = text.Split('\n')[0];
        // The candidate that appears most often in the first line wins. Ties keep the listed order
        // because OrderByDescending is stable, so 'a;b,c' picks ';'.
        var sep = new[] { ';', ',', '\t' }.OrderByDescending(c => firstLine.Count(x => x == c)).First();
        return [.. text.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0)
            .Select(l => Endpoints.LabInboxEndpoints.SplitLine(l, sep).ToArray())];
    }
}
