using System.IO;

namespace WELVOLIA.Desktop;

/// <summary>
/// Hayvan fotoğraflarının yerel (çevrimdışı) kopyası. Öneki "file:" olan fotoğraf anahtarları
/// sunucudaki /files/{id} adresinden indirilip yerel önbellekte saklanır.
/// </summary>
public static class PhotoCache
{
    public const string Prefix = "file:";

    static readonly string Folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WELVOLIA", "cache", "photos");
    static DateTime _syncedAt = DateTime.MinValue;

    static string PathOf(string id) => Path.Combine(Folder, id + ".img");

    /// <summary>"file:&lt;guid&gt;" anahtarının kimliği geçerli bir GUID ise ve dosya önbellekte
    /// bulunuyorsa yerel yolunu, aksi hâlde null döndürür.</summary>
    public static string? Local(string key)
    {
        // The caller must pass a key that already starts with Prefix; the GUID check keeps
        // arbitrary text from becoming a file path.
        var id = key[Prefix.Length..];
        return Guid.TryParse(id, out _) && File.Exists(PathOf(id)) ? PathOf(id) : null;
    }

    /// <summary>Bir sonraki SyncAsync çağrısının bekleme aralığını atlamasını sağlar.</summary>
    public static void Invalidate() => _syncedAt = DateTime.MinValue;

    /// <summary>Tüm hayvanların fotoğraf anahtarlarına bakar ve yerel kopyası olmayan "file:…"
    /// dosyalarını indirir. Hatalar sessizce atlanır.</summary>
    public static async Task SyncAsync()
    {
        // Throttles full rescans to one per two minutes unless Invalidate has reset the timestamp.
        if (DateTime.UtcNow - _syncedAt < TimeSpan.FromMinutes(2)) return;
        try
        {
            var needed = (await Api.GetAsync("/animals")).List("items")
                .Select(a => a.StrOrNull("photoKey")).Where(k => k is not null && k.StartsWith(Prefix, StringComparison.Ordinal))
                .Select(k => k![Prefix.Length..]).Distinct()
                .Where(id => Guid.TryParse(id, out _) && !File.Exists(PathOf(id)))   // yalnızca eksik olanlar
                .ToList();
            Directory.CreateDirectory(Folder);
            foreach (var id in needed)
            {
                var bytes = await Api.GetBytesAsync("/files/" + id);
                // Writing to a .tmp file and then moving it means a partial download never appears
                // under the final name, which would make Local report it as cached.
                var temp = PathOf(id) + ".tmp"; await File.WriteAllBytesAsync(temp, bytes);
                File.Move(temp, PathOf(id), overwrite: true);
            }
            // Set only after every download succeeds, so any failure leaves the throttle open and
            // the next call retries the missing files.
            _syncedAt = DateTime.UtcNow;   // yalnızca tamamen tamamlanırsa; hata olursa bir sonraki denemede yeniden dene
        }
        catch (ApiException) { }   // çevrimdışı / oturumsuz
        catch (IOException) { }    // dosya yazılamadı: bir sonraki denemede tekrar dener
    }
}
