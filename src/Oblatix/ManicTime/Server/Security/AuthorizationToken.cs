using Oblatix.ManicTime.Server.Security.ServerRoles;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// What the server lets a user do.
/// </summary>
public enum Operation
{
    ViewUsers,
    CreateSetup
}

/// <summary>
/// The operations that a user's server roles grant; the Administrator role grants every operation.
/// </summary>
public class AuthorizationToken(IReadOnlySet<Operation> operations)
{
    public static readonly AuthorizationToken NotSet = new(new HashSet<Operation>());

    public static AuthorizationToken Create(IEnumerable<ServerRole> roles) =>
        new(roles.SelectMany(role => role.ServerRoleId == (int)BuildInServerRole.Administrator ? Enum.GetValues<Operation>() : role.Operations).ToHashSet());

    public bool IsAuthorized(Operation operation) => operations.Contains(operation);

    /// <exception cref="UnauthorizedAccessException">The operation is not granted.</exception>
    public void AssertAuthorized(Operation operation)
    {
        if (!IsAuthorized(operation))
        {
            throw new UnauthorizedAccessException($"The operation {operation} is not allowed.");
        }
    }
}

public interface IAuthorizationTokenAccessor
{
    AuthorizationToken Token { get; }
}
