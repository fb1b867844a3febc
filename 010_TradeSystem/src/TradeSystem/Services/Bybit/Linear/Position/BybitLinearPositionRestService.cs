/*
 * Fetches the position for one linear symbol through the base class's signed GET, using
 * credentials looked up under a fixed key on every call. It returns the raw position item, the
 * type BybitLinearPosition wraps, or null, logging each failure path.
 */
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using App.Text;
using Bybit.Payloads;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Core.Credentials;
using TradeSystem.Services.Bybit.Common;
using TradeSystem.Services.Bybit.Common.Dto;

namespace TradeSystem.Services.Bybit.Linear.Position;

/// <summary>
/// Подписанный REST-запрос позиции по символу.
/// </summary>
public sealed class BybitLinearPositionRestService : BaseBybitSignedHttpService
{
    private readonly ICredentialStorage _credentialStorage;

    protected override string MarketTypeLabel => StringTable.GetString174();

    public BybitLinearPositionRestService(
        HttpClient httpClient,
        ICredentialStorage credentialStorage,
        ILogger<BybitLinearPositionRestService> logger,
        IServerTimeSynchronizer timeSynchronizer)
        : base(httpClient, logger, timeSynchronizer)
    {
        _credentialStorage = credentialStorage;
    }

    /// <summary>
    /// Первая запись по символу; <c>null</c> — нет учётных данных, пустой <c>list</c>, ошибка API или исключение.
    /// </summary>
    public async Task<BybitPositionItemDto?> GetPosition(
        string symbol,
        CancellationToken cancellationToken = default)
    {
        Logger.LogInformation(StringTable.CachedString417(), symbol);
        try
        {
            // Credentials are read on each call, so a change in storage takes effect on the next
            // request.
            var creds = await _credentialStorage.Get(StringTable.GetString31());
            if (creds is null)
            {
                Logger.LogWarning(StringTable.CachedString418());
                return null;
            }

            // The symbol is appended to the fixed query prefix unchanged.
            var query = string.Concat(StringTable.CachedString402(), symbol);
            var wrapped = await GetSigned<BybitPositionResponse>(
                StringTable.CachedString403(),
                query,
                creds,
                cancellationToken);

            // A non-zero retCode means the API answered but refused the request; the message is
            // logged with the code.
            if (wrapped.RetCode != 0)
            {
                Logger.LogWarning(StringTable.CachedString419(), wrapped.RetCode, wrapped.RetMsg);
                return null;
            }

            // The list is filtered again by symbol, ignoring case; FirstOrDefault yields null when
            // nothing matches or the list is missing.
            return wrapped.Result?.List?.FirstOrDefault(p =>
                string.Equals(p.Symbol, symbol, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex)
        {
            // Cancellation of the token ends here as well, so callers see null rather than an
            // OperationCanceledException.
            Logger.LogError(ex, StringTable.CachedString420(), symbol);
            return null;
        }
    }
}
