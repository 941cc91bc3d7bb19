/*
 * An immutable row for one stored document, with display text derived from its fields.
 */
namespace WELVOLIA.Desktop;

/// <summary>Bir belge satırı; boyutu ve tür/boyut/tarih/ekleyen özetini metin olarak sunar.</summary>
public sealed record DocumentRow(string Id, string Kind, string FileName, string ContentType, long Size,
                                 string Note, string By, string When, bool IsImage, bool IsProfilePhoto)
{
    /// <summary>
    /// Below 1 MiB the size shows as whole kilobytes with a floor of 1, so 300 bytes shows 1 KB;
    /// above that it shows megabytes to one decimal.
    /// </summary>
    public string SizeText => Size < 1024 * 1024
        ? $"{Math.Max(1L, Size / 1024)} KB"
        : (Size / 1024.0 / 1024.0).ToString("0.#", Fmt.Tr) + " MB";
    public string Meta => $"{Kind} · {SizeText} · {When}" + (By.Length > 0 ? " · " + By : "");
}
