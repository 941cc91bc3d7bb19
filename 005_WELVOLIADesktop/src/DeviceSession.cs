using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace WELVOLIA.Client;

/// <summary>Bu bilgisayarın kimliği: her istekte sunucuya gönderilir (koltuk sayımı).</summary>
public static class DeviceIdentity
{
    private static readonly string File_ = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WELVOLIA", "cihaz-kimlik.txt");

    /// <summary>16–64 harf/rakam; ilk çağrıda üretilir ve saklanır.</summary>
    public static string Id { get; } = Load();

    private static string Load()
    {
        try
        {
            if (File.Exists(File_) && File.ReadAllText(File_).Trim() is { Length: >= 16 } saved) return saved;
            var id = Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Path.GetDirectoryName(File_)!);
            File.WriteAllText(File_, id);
            return id;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Environment.MachineName.Where(char.IsAsciiLetterOrDigit).Aggregate("welvolia", (s, c) => s + c);
        }
    }

    public static void AddTo(HttpClient http)
    {
        http.DefaultRequestHeaders.Add("X-Welvolia-Device", Id);
        http.DefaultRequestHeaders.Add("X-Welvolia-Device-Name", Uri.EscapeDataString(Environment.MachineName));
    }
}

/// <summary>Bu bilgisayarda hatırlanan hesaplar ve aygıt sırları, sunucu adresine göre.</summary>
public static class DeviceSession
{
    public sealed record Entry(string Server, string UserId, string Name, string Token);

    private static readonly string File_ = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WELVOLIA", "hatirlanan.json");

    private static List<Entry> Read()
    {
        try
        {
            return File.Exists(File_) ? JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(File_)) ?? [] : [];
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return []; }
    }

    private static void Write(List<Entry> entries)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(File_)!);
            File.WriteAllText(File_, JsonSerializer.Serialize(entries));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private static bool Same(Entry e, string server, string userId) =>
        string.Equals(e.Server, server, StringComparison.OrdinalIgnoreCase)
        && string.Equals(e.UserId, userId, StringComparison.OrdinalIgnoreCase);

    public static IReadOnlyList<Entry> For(string server) =>
        Read().Where(e => string.Equals(e.Server, server, StringComparison.OrdinalIgnoreCase)).ToList();

    public static string? Token(string server, string userId) =>
        Read().FirstOrDefault(e => Same(e, server, userId))?.Token;

    public static void Remember(string server, string userId, string name, string token)
    {
        var entries = Read();
        entries.RemoveAll(e => Same(e, server, userId));
        entries.Add(new Entry(server, userId, name, token));
        Write(entries);
    }

    public static void Forget(string server, string userId)
    {
        var entries = Read();
        if (entries.RemoveAll(e => Same(e, server, userId)) > 0) Write(entries);
    }
}
