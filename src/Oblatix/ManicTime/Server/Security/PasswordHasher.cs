using Microsoft.AspNetCore.Identity;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// Hashes passwords with ASP.NET Core Identity's salted hash.
/// </summary>
public class PasswordHasher
{
    private readonly PasswordHasher<ServerUser> _hasher = new();

    public string HashPassword(string password) => _hasher.HashPassword(ServerUser.Empty, password);
}
