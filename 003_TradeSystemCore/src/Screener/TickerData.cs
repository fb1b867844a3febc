/*
 * Immutable per-market ticker data from one exchange, with two percentage indicators derived from
 * its prices on every read. TimeframeStats carries figures for one timeframe, including a NATR
 * value that is supplied rather than calculated. Funding fields are nullable and stay null when
 * the constructor arguments are omitted.
 */
using System;
using TradeSystem.Core.Common;

namespace TradeSystem.Core.Screener
{
    /// <summary>
    /// 특정 거래소에서 조회된 단일 시장의 필수 정보만을 담은 DTO.
    /// </summary>
    public sealed class TickerData
    {
        public string Symbol { get; }
        public decimal LastPrice { get; }
        public decimal PriceChangePercent { get; }
        public long TradeCount { get; }
        public decimal QuoteVolume { get; }
        public decimal HighPrice { get; }
        public decimal LowPrice { get; }
        public decimal BidPrice { get; }
        public decimal AskPrice { get; }
        public string QuoteAsset { get; }
        public decimal? FundingRate { get; }
        public DateTime? NextFundingTime { get; }
        public int? FundingIntervalHours { get; }

        // 시세 값으로부터 계산된 파생 지표들
        public decimal NatrPercent => LastPrice > 0 ? (HighPrice - LowPrice) / LastPrice * 100m : 0m;
        /// <summary>
        /// Bid-ask gap as a percent of the ask; for example bid 99.9, ask 100 gives 0.1 / 100 * 100
        /// = 0.1. A zero or negative ask returns 0.
        /// </summary>
        public decimal SpreadPercent => AskPrice > 0 ? (AskPrice - BidPrice) / AskPrice * 100m : 0m;

        public TickerData(
            string symbol,
            decimal lastPrice,
            decimal priceChangePercent,
            long tradeCount,
            decimal quoteVolume,
            decimal highPrice,
            decimal lowPrice,
            decimal bidPrice,
            decimal askPrice,
            string quoteAsset = "",
            decimal? fundingRate = null,
            DateTime? nextFundingTime = null,
            int? fundingIntervalHours = null)
        {
            Symbol = symbol;
            LastPrice = lastPrice;
            PriceChangePercent = priceChangePercent;
            TradeCount = tradeCount;
            QuoteVolume = quoteVolume;
            HighPrice = highPrice;
            LowPrice = lowPrice;
            BidPrice = bidPrice;
            AskPrice = askPrice;
            QuoteAsset = quoteAsset;
            FundingRate = fundingRate;
            NextFundingTime = nextFundingTime;
            FundingIntervalHours = fundingIntervalHours;
        }
    }

    /// <summary>
    /// 특정 타임프레임의 통계 데이터
    /// </summary>
    public sealed class TimeframeStats
    {
        public decimal PriceChangePercent { get; }
        public decimal NatrPercent { get; }
        public decimal QuoteVolume { get; }
        /// <summary>
        /// Nullable here, unlike TickerData.TradeCount, so a timeframe can omit its trade count.
        /// </summary>
        public long? TradeCount { get; }
        /// <summary>
        /// Stored as given; the constructor does not check or convert the DateTime Kind.
        /// </summary>
        public DateTime UpdatedUtc { get; }

        public TimeframeStats(
            decimal priceChangePercent,
            decimal natrPercent,
            decimal quoteVolume,
            long? tradeCount,
            DateTime updatedUtc)
        {
            PriceChangePercent = priceChangePercent;
            NatrPercent = natrPercent;
            QuoteVolume = quoteVolume;
            TradeCount = tradeCount;
            UpdatedUtc = updatedUtc;
        }
    }
}
