/*
 * Reads the USDT futures account endpoint and reports whether positions run in dual mode and
 * whether the futures wallet is absent, reusing the last result while it is fresh and fetched for
 * the same key. GetAsync checks the stored result under the lock, calls the exchange with the lock
 * released, then stores the new result under the lock again. Callers that miss at the same moment
 * may each fetch, and the last one to finish overwrites the stored values. Invalidate forces the
 * next call to refetch.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Core.Credentials;
using TradeSystem.Services.GateIo.Common;
namespace TradeSystem.Services.GateIo.UsdtFutures.Trading;

/// <summary>
/// Режим аккаунта Gate USDT-фьючерсов: дуальный режим (две независимые
/// позиции на контракт) и наличие самого фьючерсного аккаунта
/// (нет кошелька USDT → листинг невозможен до пополнения).
///
/// Кэш process-wide на 30 секунд, привязан к API-ключу. При ошибке чтения
/// режим считается неизвестным (fail-open) и не кэшируется.
/// </summary>
public sealed class GateIoUsdtFuturesAccountModeCache
{
    private static readonly TimeSpan Ttl = TimeSpan.FromSeconds(30);

    private readonly GateIoAuthenticatedHttpService _http;
    private readonly ICredentialStorage _credentialStorage;
    private readonly ILogger<GateIoUsdtFuturesAccountModeCache> _logger;
    /// <summary>
    /// Guards the four fields below, so a reader never pairs the key of one fetch with the values
    /// of another.
    /// </summary>
    private readonly object _sync = new();

    private string _fetchedForApiKey;
    private bool? _isDual;
    private bool _walletMissing;
    /// <summary>
    /// MinValue makes the first call miss, because UtcNow minus MinValue is far above Ttl.
    /// </summary>
    private DateTime _fetchedAtUtc = DateTime.MinValue;

    public GateIoUsdtFuturesAccountModeCache(
        GateIoAuthenticatedHttpService http,
        ICredentialStorage credentialStorage,
        ILogger<GateIoUsdtFuturesAccountModeCache> logger)
    {
        _http = http;
        _credentialStorage = credentialStorage;
        _logger = logger;
    }

    public async Task<AccountMode> GetAsync(ExchangeCredentials credentials, CancellationToken cancellationToken)
    {
        lock (_sync)
        {
            // A different API key misses even inside the window, so switching credentials never
            // returns another account's mode.
            if (DateTime.UtcNow - _fetchedAtUtc < Ttl
                && string.Equals(_fetchedForApiKey, credentials.ApiKey, StringComparison.Ordinal))
            {
                return new AccountMode(_walletMissing, _isDual);
            }
        }

        // Defaults mean the wallet is present and the mode is unknown.
        var walletMissing = false;
        bool? isDual = null;
        try
        {
            using var doc = await _http.GetAsync("/futures/usdt/accounts", null, credentials, cancellationToken);
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                // A non-empty position_mode other than "single" overrides this reading. For
                // example, in_dual_mode false with position_mode "dual" gives true, while "single"
                // or an empty value keeps the in_dual_mode value.
                isDual = GateIoJson.ReadBool(doc.RootElement, "in_dual_mode");
                var positionMode = GateIoJson.ReadString(doc.RootElement, "position_mode");
                if (!string.IsNullOrEmpty(positionMode)
                    && !string.Equals(positionMode, "single", StringComparison.OrdinalIgnoreCase))
                {
                    isDual = true;
                }
            }
        }
        catch (GateIoApiException ex) when (ex.IsFuturesAccountMissing)
        {
            // A missing futures account is a valid answer and is cached, with isDual left null.
            walletMissing = true;
        }
        catch (OperationCanceledException)
        {
            // Rethrown so the general catch below does not turn a cancellation into an unknown
            // mode.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[Service] [GateIo] [Futures] [AccountMode] Не удалось прочитать режим аккаунта — fail-open");
            // Returning here skips the store, so the next call retries the request.
            return new AccountMode(false, null);
        }

        lock (_sync)
        {
            // The timestamp is taken after the response arrives, so the window counts from then.
            _fetchedAtUtc = DateTime.UtcNow;
            _fetchedForApiKey = credentials.ApiKey;
            _isDual = isDual;
            _walletMissing = walletMissing;
        }

        // Logs only the unusual cases, dual mode true or a missing wallet. A null or false mode
        // with a wallet stays silent.
        if (isDual.GetValueOrDefault() | walletMissing)
        {
            _logger.LogWarning(
                "[Service] [GateIo] [Futures] [AccountMode] dual_mode={Dual}, walletMissing={Missing}",
                isDual, walletMissing);
        }

        return new AccountMode(walletMissing, isDual);
    }

    public void Invalidate()
    {
        lock (_sync)
        {
            // Only the timestamp is reset; the old key and values stay but fail the time check.
            _fetchedAtUtc = DateTime.MinValue;
        }
    }

    /// <summary>
    /// IsDualMode null means the mode could not be determined.
    /// </summary>
    public readonly record struct AccountMode(bool WalletMissing, bool? IsDualMode);
}
