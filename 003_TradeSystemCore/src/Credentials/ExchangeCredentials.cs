/*
 * Holds one exchange's API key and secret together with the set of market types they may be used
 * for, and two subclasses add a passphrase. The market-type set is copied into a new HashSet on
 * construction and replaced as a whole by SetValidMarketTypes, so later changes to the caller's
 * sequence are not seen. IsValidForMarket answers from that current set. IsValid only checks that
 * the strings are not blank and is separate from the market check.
 */
using System.Collections.Generic;
using TradeSystem.Core.Common;

namespace TradeSystem.Core.Credentials
{
    /// <summary>
    /// 거래소 API 인증 정보(API 키 + 시크릿)를 담는 기본 클래스.
    /// </summary>
    public class ExchangeCredentials
    {
        public string ExchangeId { get; }
        public string ApiKey { get; }
        public string SecretKey { get; }
        public IReadOnlySet<MarketType> ValidMarketTypes => _validMarketTypes;

        /// <summary>
        /// Starts empty, so with the three-argument constructor IsValidForMarket returns false for
        /// every market until SetValidMarketTypes is called.
        /// </summary>
        private HashSet<MarketType> _validMarketTypes = new();

        public ExchangeCredentials(string exchangeId, string apiKey, string secretKey)
        {
            ExchangeId = exchangeId;
            ApiKey = apiKey;
            SecretKey = secretKey;
        }

        public ExchangeCredentials(string exchangeId, string apiKey, string secretKey, IEnumerable<MarketType> validMarketTypes)
        {
            ExchangeId = exchangeId;
            ApiKey = apiKey;
            SecretKey = secretKey;
            // Building a HashSet drops duplicate market types; a null sequence makes the HashSet
            // constructor throw ArgumentNullException.
            _validMarketTypes = new HashSet<MarketType>(validMarketTypes);
        }

        /// <summary>
        /// Replaces the whole set rather than adding to it, so any market type not in validTypes
        /// stops being valid.
        /// </summary>
        public void SetValidMarketTypes(IEnumerable<MarketType> validTypes)
        {
            _validMarketTypes = new HashSet<MarketType>(validTypes);
        }

        public bool IsValidForMarket(MarketType marketType) => _validMarketTypes.Contains(marketType);

        /// <summary>
        /// Virtual so the passphrase subclasses can add their own requirement; a key of only
        /// spaces, such as " ", counts as missing and makes this false.
        /// </summary>
        public virtual bool IsValid =>
            !string.IsNullOrWhiteSpace(ExchangeId) &&
            !string.IsNullOrWhiteSpace(ApiKey) &&
            !string.IsNullOrWhiteSpace(SecretKey);
    }

    /// <summary>
    /// Passphrase가 필요한 Bitget 거래소의 인증 정보.
    /// </summary>
    public sealed class BitgetCredentials : ExchangeCredentials
    {
        public string Passphrase { get; }

        public BitgetCredentials(string exchangeId, string apiKey, string secretKey, string passphrase)
            : base(exchangeId, apiKey, secretKey)
        {
            Passphrase = passphrase;
        }

        public BitgetCredentials(string exchangeId, string apiKey, string secretKey, string passphrase, IEnumerable<MarketType> validMarketTypes)
            : base(exchangeId, apiKey, secretKey, validMarketTypes)
        {
            Passphrase = passphrase;
        }

        /// <summary>
        /// Requires all three base fields and a non-blank passphrase.
        /// </summary>
        public override bool IsValid =>
            base.IsValid && !string.IsNullOrWhiteSpace(Passphrase);
    }

    /// <summary>
    /// Passphrase가 필요한 OKX 거래소의 인증 정보.
    /// </summary>
    public sealed class OkxCredentials : ExchangeCredentials
    {
        public string Passphrase { get; }

        public OkxCredentials(string exchangeId, string apiKey, string secretKey, string passphrase)
            : base(exchangeId, apiKey, secretKey)
        {
            Passphrase = passphrase;
        }

        public OkxCredentials(string exchangeId, string apiKey, string secretKey, string passphrase, IEnumerable<MarketType> validMarketTypes)
            : base(exchangeId, apiKey, secretKey, validMarketTypes)
        {
            Passphrase = passphrase;
        }

        public override bool IsValid =>
            base.IsValid && !string.IsNullOrWhiteSpace(Passphrase);
    }
}
