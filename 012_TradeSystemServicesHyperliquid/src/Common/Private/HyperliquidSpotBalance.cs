namespace TradeSystem.Services.Hyperliquid.Common.Private;

/// <summary>A spot token balance.</summary>
public sealed record HyperliquidSpotBalance(string Coin, int? Token, decimal Total, decimal Hold);
