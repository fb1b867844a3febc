/*
 * Turns external screener requests into ExternalScreenerOpenRequest values and writes the small
 * JSON bodies sent back. A request comes either as a route path, split into exchange, market and
 * symbol segments, or as a JSON object body read with case-insensitive keys. Both forms share
 * TryParseMarket, and each reports failure through an ExternalScreenerProtocolErrors code in error
 * while request stays null. Response bodies are dictionaries serialized as objects with an ok flag
 * plus an error or version field.
 */
using System.Text.Json;
using TradeSystem.Abstractions.ExternalScreener;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.ExternalScreener
{
    /// <summary>
    /// 외부 스크리너 요청의 해석과 JSON 응답 본문 작성.
    /// </summary>
    public static class JsonCodec
    {
        /// <summary>경로 형식 안내: 거래소 ID, 시장 구분, 종목코드를 경로에 담는다.</summary>
        public const string OpenRouteExchangeList = ExternalScreenerConfig.RoutePrefix + "{exchangeId}/{spot|futures}/{symbol}";

        public static string Error(string message)
            => JsonSerializer.Serialize(new Dictionary<string, object> { ["ok"] = false, ["error"] = message });

        public static string Handshake(string version)
            => JsonSerializer.Serialize(new Dictionary<string, object> { ["ok"] = true, ["version"] = version });

        public static string Success()
            => JsonSerializer.Serialize(new Dictionary<string, object> { ["ok"] = true });

        /// <summary>
        /// /open/{exchangeId}/{market}/{symbol} 경로를 해석한다.
        /// </summary>
        public static bool TryParseOpenRouteRequest(string path, out ExternalScreenerOpenRequest request, out string error)
        {
            request = null;
            // Drops as many leading characters as the route prefix has, without comparing them, so
            // the caller must pass a path that starts with the prefix; a path no longer than the
            // prefix leaves nothing to split.
            string rest = path.Length > ExternalScreenerConfig.RoutePrefix.Length
                ? path.Substring(ExternalScreenerConfig.RoutePrefix.Length)
                : string.Empty;
            // Empty segments are dropped, so doubled or trailing slashes do not shift positions;
            // for prefix + "ex/spot/BTCUSDT" the parts are ex, spot and BTCUSDT, and any fourth
            // segment is ignored.
            string[] parts = rest.Split('/', StringSplitOptions.RemoveEmptyEntries);

            if (parts.Length == 0)
            {
                error = ExternalScreenerProtocolErrors.NoExchangeRoute;
                return false;
            }
            // Checks follow segment order, so a path with only an exchange reports NoMarket, and a
            // bad market is reported even when the symbol is also missing.
            if (parts.Length < 2 || !TryParseMarket(Uri.UnescapeDataString(parts[1]), out MarketType market))
            {
                error = ExternalScreenerProtocolErrors.NoMarket;
                return false;
            }
            if (parts.Length < 3)
            {
                error = ExternalScreenerProtocolErrors.NoSymbol;
                return false;
            }

            // Unlike the body form, segments are unescaped but not trimmed, and the exchange is
            // always set.
            request = new ExternalScreenerOpenRequest
            {
                ExchangeId = Uri.UnescapeDataString(parts[0]),
                MarketType = market,
                Symbol = Uri.UnescapeDataString(parts[2]),
            };
            error = null;
            return true;
        }

        /// <summary>
        /// {"exchangeId": "...", "market": "spot|futures", "symbol": "..."} body를 해석한다.
        /// 거래소는 생략할 수 있고, 시장 구분이 없으면 futures로 보고 notice에 남긴다.
        /// </summary>
        public static bool TryParseOpenRequest(string body, out ExternalScreenerOpenRequest request, out string error, out string notice)
        {
            request = null;
            notice = null;

            JsonElement root;
            try
            {
                using var document = JsonDocument.Parse(body);
                root = document.RootElement.Clone();
            }
            catch (JsonException)
            {
                error = ExternalScreenerProtocolErrors.InvalidJson;
                return false;
            }

            if (root.ValueKind != JsonValueKind.Object)
            {
                error = ExternalScreenerProtocolErrors.InvalidJson;
                return false;
            }

            string symbol = ReadString(root, "symbol");
            if (string.IsNullOrWhiteSpace(symbol))
            {
                error = ExternalScreenerProtocolErrors.NoSymbol;
                return false;
            }

            string marketText = ReadString(root, "market");
            MarketType market;
            if (string.IsNullOrWhiteSpace(marketText))
            {
                market = MarketType.Futures;
                // A missing or blank market is not an error: the request goes on as futures and
                // the caller learns this only through notice.
                notice = "market 미지정: futures";
            }
            else if (!TryParseMarket(marketText, out market))
            {
                error = ExternalScreenerProtocolErrors.NoMarket;
                return false;
            }

            string exchangeId = ReadString(root, "exchangeId");
            request = new ExternalScreenerOpenRequest
            {
                ExchangeId = string.IsNullOrWhiteSpace(exchangeId) ? null : exchangeId.Trim(),
                MarketType = market,
                Symbol = symbol.Trim(),
            };
            error = null;
            return true;
        }

        /// <summary>
        /// Accepts member names in any case and with surrounding spaces; Enum.TryParse also takes
        /// numeric text, and IsDefined then rejects numbers that match no member.
        /// </summary>
        private static bool TryParseMarket(string text, out MarketType market)
            => Enum.TryParse(text.Trim(), ignoreCase: true, out market) && Enum.IsDefined(market);

        /// <summary>
        /// Returns the first property whose name matches case-insensitively, or null when none
        /// does; non-string values come back as their JSON text, so a number 42 reads as "42".
        /// </summary>
        private static string ReadString(JsonElement root, string name)
        {
            foreach (JsonProperty property in root.EnumerateObject())
            {
                if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString() : property.Value.ToString();
                }
            }
            return null;
        }
    }
}
