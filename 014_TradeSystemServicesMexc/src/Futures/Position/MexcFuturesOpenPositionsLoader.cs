/*
 * Loads the account's open futures positions through a signed GET request. Credentials come from
 * credential storage, and an empty list is returned when they are absent or invalid. Each returned
 * entry is mapped to a position: entries with no symbol, closed entries and empty entries are
 * dropped. Contract volume is converted into a size using the contract size from the metadata
 * cache, and the sign of that size follows the position side.
 */
using System.Net.Http;
using Microsoft.Extensions.Logging;
using App.Strings;
using TradeSystem.Core.Common;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Services.Mexc.Common;
using TradeSystem.Services.Mexc.Futures.Position.Dto;
using TradeSystem.Services.Mexc.Futures.Trading;
using TradeSystem.Services.Mexc.Futures.UserData;
using TradeSystem.Abstractions.PositionStream;

namespace TradeSystem.Services.Mexc.Futures.Position;

public sealed class MexcFuturesOpenPositionsLoader : BaseMexcFuturesSignedHttpService
{
    private readonly ICredentialStorage _credentialStorage;
    private readonly MexcFuturesContractMetadataCache _metadataCache;

    protected override string MarketTypeLabel => StringTable.GetString510();

    public MexcFuturesOpenPositionsLoader(
        HttpClient httpClient,
        ICredentialStorage credentialStorage,
        MexcFuturesContractMetadataCache metadataCache,
        ILogger<MexcFuturesOpenPositionsLoader> logger,
        Abstractions.Exchange.IServerTimeSynchronizer? timeSynchronizer)
        : base(httpClient, logger, timeSynchronizer)
    {
        _credentialStorage = credentialStorage;
        _metadataCache = metadataCache;
    }

    public async Task<IReadOnlyList<MexcFuturesPosition>> LoadAsync(
        CancellationToken cancellationToken = default)
    {
        Logger.LogInformation(StringTable.CachedString790());

        try
        {
            // 认证没下文,直接拿回空,不然没签名请求 = 固定失败
            var credentials = await _credentialStorage
                .Get(StringTable.GetString1())
                .ConfigureAwait(false);

            // The property pattern covers both a null result and credentials that are not valid.
            if (credentials is not { IsValid: true })
            {
                Logger.LogWarning(StringTable.CachedString791());
                return Array.Empty<MexcFuturesPosition>();
            }

            // Sent with an empty parameter string, and the response body is read as a list of
            // position entries.
            var dto = await GetSigned<List<MexcFuturesOpenPositionDto>>(
                StringTable.CachedString792(),
                string.Empty,
                credentials,
                cancellationToken).ConfigureAwait(false);

            // The capacity is sized for the case where no entry is filtered out.
            var positions = new List<MexcFuturesPosition>(dto.Count);

            foreach (var x in dto)
            {
                var position = MapPosition(x);
                if (position != null)
                {
                    positions.Add(position);
                }
            }

            Logger.LogInformation(StringTable.CachedString793(), positions.Count);
            return positions;
        }
        catch (Exception ex)
        {
            // 加载失败记录后向上抛
            Logger.LogError(ex, StringTable.CachedString794());
            // Any failure, including cancellation, is logged and then passed on to the caller.
            throw;
        }
    }

    private MexcFuturesPosition? MapPosition(MexcFuturesOpenPositionDto x)
    {
        // A position without a symbol cannot be looked up in the metadata cache, so it is skipped.
        if (string.IsNullOrEmpty(x.Symbol))
        {
            return null;
        }

        // 0 持、已平仓本来就不用送
        if (x.State == 3 || x.HoldVolume <= decimal.Zero)
        {
            return null;
        }

        var metadata = _metadataCache.GetOrDefault(x.Symbol);
        // For example, 5 contracts with a contract size of 0.01 give 0.05.
        var sizeCoins = x.HoldVolume * metadata.ContractSize;
        // Only type 2 turns the size negative, so the 5-contract short above becomes -0.05. Type 1
        // and any unrecognized type stay positive.
        var signedSize = x.PositionType == 2 ? -sizeCoins : sizeCoins;

        // Type 1 and type 2 each get their own side string, and any other value falls through to a
        // third one.
        string side;
        switch (x.PositionType)
        {
            case 1:
                side = StringTable.GetString288();
                break;
            case 2:
                side = StringTable.GetString289();
                break;
            default:
                side = StringTable.GetString290();
                break;
        }

        // Only open type 1 counts as isolated, so type 2 and any unknown value are reported as not
        // isolated.
        var isIsolated = x.OpenType == 1;

        // HoldAvgPrice fills both the second and the tenth arguments, and the fourth argument is
        // fixed at zero.
        return new MexcFuturesPosition(
            x.Symbol,
            x.HoldAvgPrice,
            signedSize,
            decimal.Zero,
            x.Leverage,
            side,
            isIsolated,
            x.PositionId,
            x.InitialMargin,
            x.HoldAvgPrice,
            x.UpdateTime);
    }
}
