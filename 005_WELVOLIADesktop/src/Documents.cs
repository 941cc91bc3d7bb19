/*
 * Provides a `DocumentRow` record with display text for size and a metadata line, and a disk cache
 * for photos. Photo keys of the form `file:{id}` map to `.img` files under local app data.
 * `SyncAsync` reads the animal list, downloads photos missing from disk, and runs at most once per
 * two minutes via `_syncedAt`. `Invalidate` resets that time, and `Local` returns a cached path or
 * null.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace WELVOLIA.Desktop;

/// <summary>"Belgeler" ekranındaki bir belge satırı.</summary>
public sealed record DocumentRow(string Id, string Kind, string FileName, string ContentType, long Size, string Note, string By, string When, bool IsImage, bool IsProfilePhoto)
{
    /// <summary>
    /// Below 1 MiB the size is shown in whole KB with a minimum of 1, so 300 bytes shows "1 KB".
    /// Larger sizes use one decimal, so 1,536,000 bytes shows "1.5 MB" with `Fmt.Tr` formatting.
    /// </summary>
    public string SizeText => Size < 1024 * 1024 ? $"{Math.Max(1, Size / 1024)} KB" : (Size / 1024.0 / 1024.0).ToString("0.#", Fmt.Tr) + " MB";
    /// <summary>
    /// The uploader part is appended only when `By` is non-empty.
    /// </summary>
    public string Meta => $"{Kind} · {SizeText} · {When}{(By.Length > 0 ? " · " + By : "")}";
}

/// <summary>Görsellerin yerel önbelleği: dosya deposundan indirilen fotoğraf baytları diske yazılır (`file:{id}`).</summary>
public static class PhotoCache
{
    public const string Prefix = "file:";
    private static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WELVOLIA", "cache", "photos");
    /// <summary>
    /// `MinValue` makes the next `SyncAsync` run at once.
    /// </summary>
    private static DateTime _syncedAt = DateTime.MinValue;
    private static string PathOf(string id) => Path.Combine(Folder, id + ".img");

    /// <summary>Yerel yol; indirilmemişse null.</summary>
    public static string? Local(string key)
    {
        var id = key[Prefix.Length..];
        // Only GUID-shaped ids are turned into file names; anything else, or a file not yet
        // downloaded, returns null.
        return Guid.TryParse(id, out _) && File.Exists(PathOf(id)) ? PathOf(id) : null;
    }

    /// <summary>Sonraki eşitlemenin beklemeden yapılmasını sağlar.</summary>
    public static void Invalidate() => _syncedAt = DateTime.MinValue;

    /// <summary>Hasta listesindeki fotoğraflardan yerelde olmayanları dosya deposundan indirir (en çok iki dakikada bir).</summary>
    public static async Task SyncAsync()
    {
        // Calls within two minutes of the last successful sync return without doing anything.
        if (DateTime.UtcNow - _syncedAt < TimeSpan.FromMinutes(2)) return;
        try
        {
            var list = await Api.GetAsync("/animals");
            // Keeps distinct GUID ids from `file:` keys that have no cached file yet.
            var ids = list.List("items").Select(a => a.StrOrNull("photoKey")).Where(k => k != null && k.StartsWith(Prefix, StringComparison.Ordinal)).Select(k => k![Prefix.Length..]).Distinct().Where(id => Guid.TryParse(id, out _) && !File.Exists(PathOf(id))).ToList();
            Directory.CreateDirectory(Folder);
            foreach (var id in ids)
            {
                var bytes = await Api.GetBytesAsync("/files/" + id);
                // Writing to a `.tmp` file and then moving it means `Local` never sees a partly
                // written photo under the final name.
                var temp = PathOf(id) + ".tmp";
                await File.WriteAllBytesAsync(temp, bytes);
                File.Move(temp, PathOf(id), overwrite: true);
            }
            // The time is set only when every download finishes, so after an error the next call
            // retries immediately while files already saved stay cached.
            _syncedAt = DateTime.UtcNow;
        }
        catch (ApiException) { /* çevrimdışı: eldeki önbellek kullanılmaya devam eder */ }
        catch (IOException) { /* dosya kilitliyse sonraki eşitleme yeniden dener */ }
    }
}
