using Microsoft.Extensions.Logging;

namespace TradeSystem.Services.Hyperliquid.Common.MarketData;

internal sealed partial class HyperliquidOrderBookAssembler {
    /// <summary>Сколько ошибок разбора логируется на один стакан; дальше только счёт.</summary>
    private const int MaxLoggedParseErrors = 3;

    /// <summary>
    /// Ошибка разбора l2Book/bbo: текущая книга не меняется; в лог попадают только первые ошибки
    /// с началом сообщения, чтобы битый поток не заполнил лог.
    /// </summary>
    private void LogParseError(Exception ex, string channel, string json) {
        var count = Interlocked.Increment(ref _parseErrors);
        if (count > MaxLoggedParseErrors) {
            return;
        }

        _logger.LogWarning(ex,
            "[Service] [Hyperliquid] [{MarketType}] [{Symbol}] Ошибка разбора {Channel} (#{Count}): {Json}",
            _marketLabel, _symbol.Value, channel, count, json.Length > 300 ? json[..300] + "..." : json);
    }
}
