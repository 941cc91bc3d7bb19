using System.Security.Claims;
using WELVOLIA.Infrastructure;

namespace WELVOLIA.Api;

/// <summary>
/// The signed-in user of the request, read from the JWT claims. Workers and public routes have no
/// user: they set <see cref="Override"/> to the clinic they work for.
/// </summary>
public sealed class CurrentUser(IHttpContextAccessor http) : ICurrentUser
{
    /// <summary>When set, TenantId returns it instead of the token's clinic.</summary>
    public Guid? Override { get; set; }

    private ClaimsPrincipal? User => http.HttpContext?.User;

    private Guid? Id(string type) => Guid.TryParse(User?.FindFirst(type)?.Value, out var id) ? id : null;

    public Guid? TenantId => Override ?? Id(TokenService.TenantClaim);
    public Guid? UserId => Id(ClaimTypes.NameIdentifier);
    public Guid? BranchId => Id(TokenService.BranchClaim);
    // Kullanıcısız işler (iş parçacıkları, açık uçlar) kayıtlara "Sistem" olarak düşer.
    public string? UserName => User?.FindFirst(ClaimTypes.Name)?.Value ?? "Sistem";
    public string? Role => User?.FindFirst(ClaimTypes.Role)?.Value ?? "";
}
