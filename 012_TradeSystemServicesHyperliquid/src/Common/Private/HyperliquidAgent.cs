namespace TradeSystem.Services.Hyperliquid.Common.Private;

/// <summary>An API agent (wallet).</summary>
public sealed record HyperliquidAgent(string Name, string Address, long ValidUntil);
