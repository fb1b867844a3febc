namespace TradeSystem.Licensing;

/// <summary>
/// Outcome of <see cref="ILicenseValidator.Validate"/>.
/// </summary>
public sealed record LicenseValidationResult(LicenseStatus Status);
