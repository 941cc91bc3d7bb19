/*
 * A user record whose Can check needs an exact, case-sensitive match in Permissions.
 */
namespace WELVOLIA.Desktop;

public sealed record SessionUser(string Id, string Name, string Initials, string Role, string Email, string Branch, string[] Permissions)
{
    public bool Can(string permission) => Permissions.Contains(permission);
}
