namespace Oblatix.ManicTime.Shared;

/// <summary>
/// What was asked for does not exist.
/// </summary>
public class NotFoundException(string message) : Exception(message);
