/*
 * Exception for Aster credentials that are absent or invalid.
 */
namespace TradeSystem.Services.Aster.Common;

public sealed class AsterCredentialsMissingException() : InvalidOperationException("Aster credentials not found or invalid");
