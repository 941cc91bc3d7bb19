using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace WELVOLIA.Api;

/// NetGSM SMS: an OAuth token, then /sms/v3/send with one recipient per request,
/// carrying the configured sender, encoding and IYS filter.
public sealed partial class NetGsmSender : IMessageSender
{
    // Üyeler: NetGsmSender.Members.cs.
}

/// NetGSM settings as they come from the configuration.
public sealed record NetGsmOptions(string BaseUrl, string Username, string Password, string Sender, string Encoding, string IysFilter)
{
    /// Reads the settings; a missing login or sender names what is missing.
    public static NetGsmOptions From(IConfiguration configuration)
    {
        // A missing or empty value stops start-up with a message naming the exact key.
        string Need(string key)
        {
            var v = configuration["Messaging:NetGSM:" + key];
            return string.IsNullOrEmpty(v)
                ? throw new InvalidOperationException("Messaging:NetGSM:" + key + " is required when Messaging:Provider is NetGSM.")
                : v;
        }

        // The trailing slash is trimmed because the paths are appended with a leading "/".
        // Otherwise "…/" plus "/sms/v3/send" would double it.
        return new NetGsmOptions(
            BaseUrl: (configuration["Messaging:NetGSM:BaseUrl"] ?? "https://ext-api.netgsm.com.tr").TrimEnd('/'),
            Username: Need("Username"),
            Password: Need("Password"),
            Sender: Need("Sender"),
            Encoding: configuration["Messaging:NetGSM:Encoding"] ?? "TURKISH",
            IysFilter: configuration["Messaging:NetGSM:IysFilter"] ?? "NONE");
    }
}
