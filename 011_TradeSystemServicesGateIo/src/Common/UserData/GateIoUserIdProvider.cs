using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Core.Credentials;

namespace TradeSystem.Services.GateIo.Common.UserData
{
    /// <summary>
    /// Получение <c>user_id</c> аккаунта GateIo через приватный REST: сначала
    /// <c>GET /account/detail</c> (поле <c>user_id</c>), при неудаче —
    /// <c>GET /futures/usdt/accounts</c> (поле <c>user</c>). Значение кэшируется, ключ кэша —
    /// текущий API-ключ, чтобы смена учётных данных сбрасывала значение.
    /// </summary>
    public sealed class GateIoUserIdProvider
    {
        private readonly GateIoAuthenticatedHttpService _http;
        private readonly ICredentialStorage _credentialStorage;
        private readonly ILogger<GateIoUserIdProvider> _logger;
        private readonly object _sync = new();
        private string? _cachedApiKey;
        private long? _cachedUserId;

        public GateIoUserIdProvider(
            GateIoAuthenticatedHttpService http,
            ICredentialStorage credentialStorage,
            ILogger<GateIoUserIdProvider> logger)
        {
            _http = http;
            _credentialStorage = credentialStorage;
            _logger = logger;
        }

        /// <summary>Возвращает user_id аккаунта или <c>null</c>, если приватный REST недоступен
        /// (учётные данные не заданы, все эндпоинты вернули ошибку/пустой ответ).</summary>
        public async Task<long?> GetUserIdAsync(CancellationToken cancellationToken = default)
        {
            var credentials = await _credentialStorage.Get("GateIo").ConfigureAwait(false);
            // Missing or invalid credentials return null before the cache is consulted, so a
            // cached id is never returned without valid credentials.
            if (credentials == null || !credentials.IsValid) return null;

            lock (_sync)
            {
                // The cache hit requires the same API key by ordinal comparison; after a key
                // change a fresh REST lookup happens.
                if (_cachedUserId.HasValue && string.Equals(_cachedApiKey, credentials.ApiKey, StringComparison.Ordinal))
                    return _cachedUserId;
            }

            long? fromAccountDetail = await TryReadAsync("/account/detail", "user_id", credentials, cancellationToken).ConfigureAwait(false);

            // The futures endpoint is queried only when account detail yields no positive id.
            long? value = fromAccountDetail ?? await TryReadAsync("/futures/usdt/accounts", "user", credentials, cancellationToken).ConfigureAwait(false);
            if (value != null)
            {
                // Only successful values are cached; a null result retries REST on every call.
                lock (_sync)
                {
                    _cachedApiKey = credentials.ApiKey;
                    _cachedUserId = value;
                }
                _logger.LogInformation("[Service] [GateIo] [UserId] user_id={UserId}", value);
            }
            else
            {
                _logger.LogWarning("[Service] [GateIo] [UserId] Не удалось получить user_id — фьючерсные приватные каналы недоступны");
            }
            return value;
        }

        /// <summary>Сбрасывает кэш. Следующий <see cref="GetUserIdAsync"/> сделает свежий
        /// REST-запрос.</summary>
        public void Invalidate()
        {
            lock (_sync)
            {
                _cachedApiKey = null;
                _cachedUserId = null;
            }
        }

        /// <summary>
        /// Читает положительное целое поле <paramref name="field"/> из ответа GET-запроса;
        /// <c>null</c>, если поля нет, оно не положительно или запрос не удался.
        /// </summary>
        private async Task<long?> TryReadAsync(string path, string field, ExchangeCredentials credentials, CancellationToken cancellationToken)
        {
            try
            {
                using var doc = await _http.GetAsync(path, null, credentials, cancellationToken).ConfigureAwait(false);
                // Zero or negative ids are treated as absent, so they fall through to the next
                // endpoint.
                if (doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object
                    && GateIoJson.ReadInt64(doc.RootElement, field, out var value)
                    && value > 0)
                {
                    return value;
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "[Service] [GateIo] [UserId] Запрос {Path} не удался", path);
            }
            return null;
        }
    }
}
