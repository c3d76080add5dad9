using Oblatix.ManicTime.Shared.Responses;

namespace Oblatix.ManicTime.Shared.Helpers;

public static class Verify
{
    /// <summary>
    /// A user name is not blank, has no control characters and is at most 256 characters long.
    /// </summary>
    public static ValidationResponse IsUserNameValid(string? username) =>
        string.IsNullOrWhiteSpace(username) ? new(false, "The user name is empty.")
        : username.Length > 256 || username.Any(char.IsControl) ? new(false, $"The user name {username} is not valid.")
        : ValidationResponse.Valid;
}

public static class Compare
{
    /// <summary>
    /// True when the two texts differ only in case.
    /// </summary>
    public static bool DiffersOnlyInCase(string? first, string? second) =>
        first != second && string.Equals(first, second, StringComparison.OrdinalIgnoreCase);
}
