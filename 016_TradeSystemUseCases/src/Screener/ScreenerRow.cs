using TradeSystem.Core.Common;
using TradeSystem.Core.Screener;

namespace TradeSystem.UseCases.Screener;

/// <summary>
/// ьКдэБмыжмыДИ эЦЙ ыН░ьЭ┤эД░ (ъ▒░ыЮШьЖМ + эЛ░ь╗д ьб░эХй).
/// Screener Row Data (Exchange + Ticker combination).
/// </summary>
/// <param name="ExchangeId">Exchange ID (ьШИ: "binance"). ъ▒░ыЮШьЖМ ID</param>
/// <param name="MarketType">Market type. ызИь╝У эГАьЮЕ (Spot/Futures)</param>
/// <param name="Ticker">Ticker 24h data. 24ьЛЬъ░Д эЛ░ь╗д ыН░ьЭ┤эД░</param>
public sealed record ScreenerRow(
    string ExchangeId,
    MarketType MarketType,
    TickerData Ticker);
