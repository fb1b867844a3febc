/*
 * Screener settings holding an on/off flag, on by default, and an open mode.
 */
namespace TradeSystem.Core.ExternalScreener;

public sealed class ExternalScreenerSettings
{
    public bool Enabled { get; set; } = true;
    public int OpenMode { get; set; } = 0;
}
