using System;

/// <summary>
/// Holds looked-up license values; Deconstruct yields all four properties in declaration order for
/// tuple-style unpacking.
/// </summary>
internal record LicenseDetails(bool IsEnabled, DateOnly? ExpiryDate, int? SeatCount, string LicenseKey) 
{
    public void Deconstruct(out bool isEnabled, out DateOnly? expiryDate, out int? seatCount, out string licenseKey)
    {
        isEnabled = IsEnabled;
        expiryDate = ExpiryDate;
        seatCount = SeatCount;
        licenseKey = LicenseKey;
    }
}
