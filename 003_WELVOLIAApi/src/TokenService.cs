/*
 * Issues HMAC-SHA256 signed sign-in tokens and the cookie options that carry them, both valid for
 * Lifetime (12 hours). The constructor loads or creates the symmetric key before any token can be
 * made, and Key is exposed so that tokens can be validated against the same key instance.
 */
using System.Security.Claims;
using System.Security.Cryptography;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using WELVOLIA.Domain.Entities;
using WELVOLIA.Infrastructure;

namespace WELVOLIA.Api;

/// <summary>
/// Issues the sign-in JWT (issuer and audience "welvolia"). The signing key lives in the data
/// folder (keys/jwt.key), so a restart does not sign everyone out.
/// </summary>
public sealed class TokenService
{
    public const string TenantClaim = "tenant";
    public const string BranchClaim = "branch";
    public static readonly TimeSpan Lifetime = TimeSpan.FromHours(12);

    public SecurityKey Key { get; }

    public TokenService(IConfiguration configuration)
    {
        var folder = Path.Combine(DependencyInjection.DataFolder(configuration), "keys");
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, "jwt.key");
        byte[] bytes;
        // A missing file (FileNotFoundException is an IOException) or non-base64 text leaves bytes
        // empty, and the length check below then turns that into a fresh key.
        try { bytes = Convert.FromBase64String(File.ReadAllText(path).Trim()); }
        catch (Exception ex) when (ex is IOException or FormatException) { bytes = []; }
        // A key shorter than 32 bytes (256 bits) is replaced by 64 random bytes and saved, which
        // invalidates every token signed with the old key.
        if (bytes.Length < 32)
        {
            bytes = RandomNumberGenerator.GetBytes(64);
            File.WriteAllText(path, Convert.ToBase64String(bytes));
        }
        Key = new SymmetricSecurityKey(bytes);
    }

    public string Create(AppUser user)
    {
        var claims = new[]
        {
            new Claim(ClaimTypes.NameIdentifier, user.Id.ToString()),
            new Claim(ClaimTypes.Name, user.DisplayName),
            new Claim(ClaimTypes.Role, user.Role),
            new Claim(TenantClaim, user.TenantId.ToString()),
            new Claim(BranchClaim, user.BranchId.ToString()),
        };
        return new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
        {
            Issuer = "welvolia", Audience = "welvolia", Subject = new ClaimsIdentity(claims),
            Expires = DateTime.UtcNow.Add(Lifetime),
            SigningCredentials = new SigningCredentials(Key, SecurityAlgorithms.HmacSha256),
        });
    }

    /// <summary>
    /// The cookie expiry matches the token lifetime, and Secure is set only when the current
    /// request came over HTTPS, so plain-HTTP requests still receive the cookie.
    /// </summary>
    public CookieOptions Cookie(HttpRequest request) => new()
    {
        HttpOnly = true, Path = "/", Secure = request.IsHttps, SameSite = SameSiteMode.Strict,
        Expires = DateTimeOffset.UtcNow.Add(Lifetime),
    };
}
