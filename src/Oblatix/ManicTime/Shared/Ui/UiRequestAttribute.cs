namespace Oblatix.ManicTime.Shared.Ui;

public enum UiRequestAccess
{
    None,
    Authenticated
}

/// <summary>
/// Marks a UI request with who may send it.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public class UiRequestAttribute(UiRequestAccess access) : Attribute
{
    public UiRequestAccess Access { get; } = access;
}
