/*
 * Reads the account of one Hyperliquid wallet for the market type fixed at construction. For
 * futures it maps the clearinghouse state to a single USDC balance plus the positions that are
 * open. For spot it maps token balances and reports no positions. Wallet takes the address from
 * HyperliquidCredentials and throws for any other credentials. ValidateCredentials checks that the
 * wallet exists, then accepts the secret key if its address is the wallet itself or a listed agent
 * that has not expired.
 */
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Account;
using TradeSystem.Core.Account;
using TradeSystem.Core.Common;
using TradeSystem.Core.Credentials;

namespace TradeSystem.Services.Hyperliquid.Common.Private;

/// <summary>
/// <see cref="IAccountInfoService"/> Hyperliquid для одного рынка: perp — <c>clearinghouseState</c>
/// (баланс USDC и открытые позиции), spot — <c>spotClearinghouseState</c> (балансы токенов).
/// Счёт определяется адресом кошелька из <see cref="HyperliquidCredentials"/>.
/// </summary>
public sealed class HyperliquidAccountInfoService : IAccountInfoService
{
    private readonly HyperliquidUserInfoClient _info;
    private readonly MarketType _marketType;
    private readonly ILogger<HyperliquidAccountInfoService> _logger;

    public HyperliquidAccountInfoService(
        HyperliquidUserInfoClient info,
        MarketType marketType,
        ILogger<HyperliquidAccountInfoService> logger)
    {
        _info = info;
        _marketType = marketType;
        _logger = logger;
    }

    /// <summary>
    /// Log prefix that carries the market label, so perp and spot lines can be told apart.
    /// </summary>
    private string Tag => "[Service] [Hyperliquid] [" + HyperliquidCatalog.Label(_marketType) + "] [Account]";

    /// <inheritdoc />
    public async Task<IAccountInfo> GetAccountInfo(
        ExchangeCredentials credentials,
        bool omitZeroBalances = true,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(credentials);
        // Credentials that are not valid HyperliquidCredentials throw ArgumentException here,
        // before any request is made.
        var user = Wallet(credentials);

        IAccountInfo info;
        if (_marketType == MarketType.Futures)
        {
            // omitZeroBalances is not consulted on this path, so the USDC balance is present even
            // at zero. The time falls back to now when the state has no positive time.
            var state = await _info.ClearinghouseStateAsync(user, cancellationToken).ConfigureAwait(false);
            // Perp-счёт — один баланс USDC: свободно = withdrawable, в марже = totalMarginUsed,
            // всего = accountValue (как в потоке clearinghouseState).
            info = new HyperliquidAccountInfo(
                new IBalance[] { new HyperliquidBalance("USDC", state.Withdrawable, state.TotalMarginUsed, state.AccountValue) },
                state.Positions.Where(p => p.HasPosition).ToList<IPosition>(),
                state.AccountValue,
                state.UnrealizedPnl,
                state.Withdrawable,
                state.AccountValue,
                state.Time > 0 ? state.Time : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        }
        else
        {
            var balances = await _info.SpotBalancesAsync(user, cancellationToken).ConfigureAwait(false);
            // Free is derived as Total minus Hold. For example, total 10 with hold 3 gives free 7
            // and locked 3. Zero totals are dropped only when omitZeroBalances is set.
            info = new HyperliquidAccountInfo(
                balances
                    .Where(b => !omitZeroBalances || b.Total != 0m)
                    .Select(b => (IBalance)new HyperliquidBalance(b.Coin, b.Total - b.Hold, b.Hold, b.Total))
                    .ToList(),
                Array.Empty<IPosition>(),
                null,
                null,
                null,
                null,
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        }

        _logger.LogInformation(Tag + " Аккаунт получен: балансов={Balances}, позиций={Positions}",
            info.Balances.Count, info.Positions.Count);
        return info;
    }

    /// <inheritdoc />
    /// <summary>
    /// Ключи верны, если кошелёк существует на бирже, а адрес приватного ключа — сам кошелёк
    /// или его действующий API-агент (<c>extraAgents</c>).
    /// </summary>
    public async Task<bool> ValidateCredentials(ExchangeCredentials credentials, CancellationToken cancellationToken = default)
    {
        // Any failure other than cancellation, including the ArgumentException from Wallet or a
        // failed request, is logged and turned into false. Cancellation propagates.
        try
        {
            var user = Wallet(credentials);
            var role = await _info.UserRoleAsync(user, cancellationToken).ConfigureAwait(false);
            if (role == "missing")
            {
                _logger.LogWarning(Tag + " Кошелёк не найден на бирже");
                return false;
            }

            // The signer address is derived from the secret key and compared case-insensitively
            // with the trimmed wallet address.
            var signer = HyperliquidSigner.AddressFromPrivateKey(credentials.SecretKey);
            if (string.Equals(signer, user.Trim(), StringComparison.OrdinalIgnoreCase))
                return true;

            var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var agents = await _info.ExtraAgentsAsync(user, cancellationToken).ConfigureAwait(false);
            // A ValidUntil of zero or less counts as no expiry. Otherwise the agent must still be
            // valid at nowMs.
            var valid = agents.Any(a => a.Address == signer && (a.ValidUntil <= 0 || a.ValidUntil > nowMs));
            if (!valid)
                _logger.LogWarning(Tag + " Ключ не принадлежит кошельку и не является его API-агентом");
            return valid;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, Tag + " Ошибка при проверке учётных данных");
            return false;
        }
    }

    /// <summary>
    /// Requires HyperliquidCredentials whose IsValid is true, and returns its wallet address.
    /// </summary>
    private static string Wallet(ExchangeCredentials credentials)
        => credentials is HyperliquidCredentials { IsValid: true } hl
            ? hl.WalletAddress
            : throw new ArgumentException("Hyperliquid: нужны учётные данные с адресом кошелька", nameof(credentials));
}
