/*
 * Defines the value types that describe a tradable instrument and its numbers. Instrument pairs an
 * exchange id, Symbol and market type with precision, asset and contract-size data, but its
 * identity, hash, Key and DisplayName use only those first three. Price wraps a decimal with
 * ordering, Quantity is a plain mutable wrapper, and Symbol wraps a string and can strip it down
 * to a cross-exchange token.
 */
using System;

namespace TradeSystem.Core.Common
{
    /// <summary>
    /// The members are readonly but the struct is not. Equality ignores precision, assets, contract
    /// size and the pre-launch flag, so two instruments that differ only there are equal and hash
    /// the same.
    /// </summary>
    public struct Instrument : IEquatable<Instrument>
    {
        public readonly string ExchangeId { get; }
        public readonly Symbol Symbol { get; }
        public readonly MarketType MarketType { get; }
        public readonly int PricePrecision { get; }
        public readonly int QuantityPrecision { get; }
        public readonly string BaseAsset { get; }
        public readonly string QuoteAsset { get; }
        public readonly bool IsPreLaunch { get; }
        public readonly decimal ContractSize { get; }
        public readonly int? QuotePrecision { get; }
        public Instrument(
            string exchangeId,
            Symbol symbol,
            MarketType marketType,
            int pricePrecision = 2,
            int quantityPrecision = 2,
            string baseAsset = "",
            string quoteAsset = "",
            bool isPreLaunch = false,
            decimal contractSize = 1,
            int? quotePrecision = null)
        {
            ExchangeId = exchangeId;
            Symbol = symbol;
            MarketType = marketType;
            PricePrecision = pricePrecision;
            QuantityPrecision = quantityPrecision;
            BaseAsset = baseAsset;
            QuoteAsset = quoteAsset;
            IsPreLaunch = isPreLaunch;
            ContractSize = contractSize;
            QuotePrecision = quotePrecision;
        }

        /// <summary>
        /// Works like the Symbol overload, wrapping the text in a Symbol without normalizing it.
        /// </summary>
        public Instrument(
            string exchangeId,
            string symbol,
            MarketType marketType,
            int pricePrecision = 2,
            int quantityPrecision = 2,
            string baseAsset = "",
            string quoteAsset = "",
            bool isPreLaunch = false,
            decimal contractSize = 1,
            int? quotePrecision = null)
        {
            ExchangeId = exchangeId;
            Symbol = new Symbol(symbol);
            MarketType = marketType;
            PricePrecision = pricePrecision;
            QuantityPrecision = quantityPrecision;
            BaseAsset = baseAsset;
            QuoteAsset = quoteAsset;
            IsPreLaunch = isPreLaunch;
            ContractSize = contractSize;
            QuotePrecision = quotePrecision;
        }

        /// <summary>
        /// CTVal 反映到数量精度：contractSize = 0.1 → 每张合约代表 0.1 个 base currency，
        /// 所以 base 数量精度要比张数精度再多 1 位小数。CTVal=1（或 0）时返回 QuantityPrecision（无迁移）。
        /// </summary>
        public int BaseQuantityPrecision
        {
            get
            {
                // 1.0m equals 1m in decimal comparison, so it also takes this early return.
                if (ContractSize == 1m || ContractSize == 0m)
                    return QuantityPrecision;
                // Bits 16–23 of the decimal's flags word hold its scale. 0.1m has scale 1, so a
                // QuantityPrecision of 2 becomes 3. Trailing zeros count, so 0.10m yields 4, while
                // 10m leaves the value at 2.
                int scale = (decimal.GetBits(ContractSize)[3] >> 16) & 0x7F;
                return QuantityPrecision + scale;
            }
        }

        /// <summary>
        /// Key and DisplayName use the same three fields as equality and differ only in their
        /// separator.
        /// </summary>
        public string Key => $"{ExchangeId}_{Symbol.Value}_{MarketType}";
        public string DisplayName => $"{ExchangeId}-{Symbol.Value}-{MarketType}";

        public override string ToString() => DisplayName;

        public override int GetHashCode() => HashCode.Combine(ExchangeId, Symbol.Value, MarketType);

        public override bool Equals(object? obj) => obj is Instrument other && Equals(other);

        public bool Equals(Instrument other) =>
            ExchangeId == other.ExchangeId &&
            Symbol.Value == other.Symbol.Value &&
            MarketType == other.MarketType;

        public static bool operator ==(Instrument left, Instrument right) => left.Equals(right);
        public static bool operator !=(Instrument left, Instrument right) => !left.Equals(right);
    }

    /// <summary>
    /// Decimal equality ignores trailing zeros, so 1.0 and 1.00 are equal and share a hash.
    /// ToString uses the current culture.
    /// </summary>
    public readonly struct Price : IComparable<Price>, IEquatable<Price>
    {
        public decimal Value { get; }

        public Price(decimal value) => Value = value;

        public int CompareTo(Price other) => Value.CompareTo(other.Value);
        public bool Equals(Price other) => Value == other.Value;
        public override bool Equals(object? obj) => obj is Price other && Equals(other);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString();

        public static bool operator ==(Price left, Price right) => left.Equals(right);
        public static bool operator !=(Price left, Price right) => !left.Equals(right);
        public static bool operator <(Price left, Price right) => left.CompareTo(right) < 0;
        public static bool operator >(Price left, Price right) => left.CompareTo(right) > 0;
        public static bool operator <=(Price left, Price right) => left.CompareTo(right) <= 0;
        public static bool operator >=(Price left, Price right) => left.CompareTo(right) >= 0;
    }

    /// <summary>
    /// The Value field is public and writable, and no equality or comparison is defined here.
    /// </summary>
    public struct Quantity
    {
        public decimal Value;

        public Quantity(decimal value) => Value = value;

        public override string ToString() => Value.ToString();
    }

    public struct Symbol
    {
        public readonly string Value { get; }

        /// <summary>
        /// The string is stored as given, with no case folding or trimming until
        /// NormalizeForCrossExchangeMatch.
        /// </summary>
        public Symbol(string value) => Value = value;

        public override string ToString() => Value;

        /// <summary>
        /// 把 symbol 规范化为"跨交易所拉到同一张 K 线就显示出来"的 token：
        /// 把常见分隔符（-/_）去掉，统一大写；然后剥掉 USDT/USDC 结尾（合约张数单位）。
        /// </summary>
        public static string NormalizeForCrossExchangeMatch(string symbol)
        {
            // For example, "btc-usdt" becomes "BTCUSDT" and then "BTC", and "ETH_USDC" becomes
            // "ETH".
            var s = symbol.Replace("-", "", StringComparison.Ordinal)
                          .Replace("_", "", StringComparison.Ordinal)
                          .ToUpperInvariant();
            // USDT is checked before USDC, so "ABCUSDCUSDT" loses both suffixes while
            // "ABCUSDTUSDC" loses only USDC.
            if (s.EndsWith("USDT", StringComparison.Ordinal)) s = s[..^4];
            if (s.EndsWith("USDC", StringComparison.Ordinal)) s = s[..^4];
            return s;
        }
    }
}
