/// <summary>
/// The crypto data that licence keys are checked against.
/// </summary>
internal class LicenseCryptoState
{
    public string CryptoData { get; private set; }

    /// <summary>
    /// The secret that keys are derived from. Load reads none out of the crypto data, so it stays null.
    /// </summary>
    public string Secret { get; private set; }

    public int KeyLength { get; set; } = 7;

    /// <summary>
    /// The format of each byte when key and IV are written as text.
    /// </summary>
    public string Format { get; set; } = "X2";

    public string KeyText { get; set; }

    public string IvText { get; set; }

    public string ProductName { get; set; }

    public void Load(string cryptoData)
    {
        CryptoData = cryptoData;
    }
}
