namespace TradeSystem.Services.Hyperliquid.Common.Private;

/// <summary>Per-asset information: margin mode, leverage and mark price.</summary>
public sealed record HyperliquidActiveAssetData(string Coin, bool IsCross, int Leverage, decimal MarkPx);
