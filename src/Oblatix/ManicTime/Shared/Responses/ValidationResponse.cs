namespace Oblatix.ManicTime.Shared.Responses;

public record ValidationResponse(bool IsValid, string? Error = null)
{
    /// <summary>
    /// One shared success value; records compare by value, so new(true) equals it too.
    /// </summary>
    public static readonly ValidationResponse Valid = new(true);
}
