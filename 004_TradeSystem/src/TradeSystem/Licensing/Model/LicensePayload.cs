namespace TradeSystem.Licensing.Model;

/// <summary>
/// The signed part of a licence file.
/// </summary>
public sealed class LicensePayload
{
}
