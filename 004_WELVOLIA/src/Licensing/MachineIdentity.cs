using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace WELVOLIA.Licensing;

/// <summary>
/// Bu bilgisayarın kalıcı kimliği: kurulum ve sunucu aynı bilgisayarda aynı değeri alır (lisans belgesi buna bağlanır).
/// İşletim sisteminin makine kimliğinden türetilir; o okunamazsa veri klasöründe bir kez üretilip saklanır.
/// </summary>
public static class MachineIdentity
{
    public static string Get(string dataFolder)
    {
        var source = OsMachineId() ?? StoredId(dataFolder);
        var hex = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("WELVOLIA·cihaz·" + source.Trim().ToLowerInvariant())));
        return $"{hex[..4]}-{hex[4..8]}-{hex[8..12]}-{hex[12..16]}";
    }

    private static string? OsMachineId()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                // 32 bitlik süreç de 64 bitlik görünümü okusun ki kurulum ve sunucu aynı kimliği görsün.
                using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                return key?.GetValue("MachineGuid") as string is { Length: > 0 } guid ? guid : null;
            }
            foreach (var file in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
                if (File.Exists(file) && File.ReadAllText(file).Trim() is { Length: > 0 } id) return id;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) { }
        return null;
    }

    private static string StoredId(string dataFolder)
    {
        var path = Path.Combine(dataFolder, "cihaz.kimlik");
        try
        {
            if (File.Exists(path) && File.ReadAllText(path).Trim() is { Length: > 0 } id) return id;
            Directory.CreateDirectory(dataFolder);
            var fresh = Guid.NewGuid().ToString("N");
            File.WriteAllText(path, fresh);
            return fresh;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Environment.MachineName;
        }
    }
}
