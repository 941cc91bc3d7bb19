namespace WELVOLIA.Desktop;

/// <summary>Giriş ekranındaki hesap kartı (GET /auth/users → users[]).</summary>
public sealed record LoginCard(string Id, string Name, string Initials, string Role);
