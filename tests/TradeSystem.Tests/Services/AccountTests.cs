/*
 * Most tests build a TestHost, register HTTP routes or WebSocket rules on its server, resolve
 * services with Get, drive them, and then check both the results and the requests the server
 * logged. Some tests open a second host to show that state written by the first is read back after
 * a restart, such as encrypted connections or a saved login. Where real socket timing is not
 * needed, notices are pushed straight into IConnectionStatusNotifier. Lists filled from other
 * threads are locked and polled with Eventually.
 */
using TradeSystem.Abstractions.Account;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.Lk;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Abstractions.Notifications;
using TradeSystem.Abstractions.Security;
using TradeSystem.Abstractions.Settings;
using TradeSystem.Core.Chart;
using TradeSystem.Core.Common;
using TradeSystem.Core.Credentials;
using TradeSystem.Services.Exchange;
using TradeSystem.Services.Security;
using TradeSystem.UseCases.Account;
using TradeSystem.UseCases.Notifications;
using static TradeSystem.Tests.ServiceTestSupport;

namespace TradeSystem.Tests;

/// <summary>
/// Named connections, connection status and resync, PnL text, login and trader diary (the
/// personal-account server is the stand-in, endpoint "lk.rest").
/// </summary>
public class AccountTests
{
    /// <summary>
    /// Each host in the first test initializes the PIN service with this value. The last block uses
    /// a different PIN to show that the saved keys cannot be read without it.
    /// </summary>
    private const string Pin = "2468";

    [Fact]
    public async Task Named_connections_are_pin_encrypted_and_activation_moves_the_keys_into_the_credential_store()
    {
        var exchangeId = UniqueSymbol("PinEx");
        string mainId, spareId;
        await using (var host = TestHost.Create())
        {
            ((PinEncryptionService)host.Get<IPinEncryptionService>()).Initialize(Pin);
            var connections = host.Get<ManageNamedConnectionsUseCase>();
            Assert.Equal(CredentialValidationResult.Success,
                await connections.AddConnection("Main", new ExchangeCredentials(exchangeId, "MAINKEY-123", "main-secret-xyz"), isDemo: true));
            Assert.Equal(CredentialValidationResult.Success,
                await connections.AddConnection("Spare", new ExchangeCredentials(exchangeId, "SPAREKEY-456", "spare-secret-xyz"), isDemo: true));
            // Filtering on the generated exchange id leaves only the two connections added here,
            // so Single finds exactly one per name.
            var saved = (await connections.GetAll()).Where(c => c.ExchangeId == exchangeId).ToList();
            mainId = saved.Single(c => c.Name == "Main").Id;
            spareId = saved.Single(c => c.Name == "Spare").Id;
            // The preview keeps the first four characters of the API key and replaces the rest
            // with asterisks, so MAINKEY-123 shows as MAIN****.
            Assert.Equal("MAIN****", saved.Single(c => c.Id == mainId).ApiKeyPreview);
            // Adding a connection does not activate it; only ActivateConnection does.
            Assert.All(saved, c => Assert.False(c.IsActive));

            // Nothing secret is written in plain text.
            var file = await File.ReadAllTextAsync(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TradeSystem", "connections.json"));
            Assert.DoesNotContain("main-secret-xyz", file);
            Assert.DoesNotContain("MAINKEY-123", file);

            // Activation writes the decrypted keys into the credential store under the exchange
            // id. Activating the second connection replaces them there and makes it the active
            // connection.
            Assert.True(await connections.ActivateConnection(mainId));
            Assert.Equal("main-secret-xyz", (await host.Get<ICredentialStorage>().Get(exchangeId))!.SecretKey);
            Assert.True(await connections.ActivateConnection(spareId));
            Assert.Equal(spareId, (await connections.GetActiveConnection(exchangeId))!.Id);
            Assert.Equal("SPAREKEY-456", (await host.Get<ICredentialStorage>().Get(exchangeId))!.ApiKey);
        }

        // After a restart the same PIN decrypts the keys; another PIN does not.
        await using (var restarted = TestHost.Create())
        {
            ((PinEncryptionService)restarted.Get<IPinEncryptionService>()).Initialize(Pin);
            var connections = restarted.Get<ManageNamedConnectionsUseCase>();
            // The new host reads the same file, so with a matching PIN the keys survive the
            // restart.
            Assert.Equal("main-secret-xyz", (await connections.GetConnectionCredentials(mainId))!.SecretKey);

            // Deleting the active connection also removes the keys from the credential store.
            await connections.DeleteConnection(spareId);
            // Deleting the active connection leaves no store entry for the exchange.
            Assert.Null(await restarted.Get<ICredentialStorage>().Get(exchangeId));
            Assert.DoesNotContain(await connections.GetAll(), c => c.Id == spareId);
        }

        await using (var wrongPin = TestHost.Create())
        {
            ((PinEncryptionService)wrongPin.Get<IPinEncryptionService>()).Initialize("1111");
            // The connection still exists, but with a different PIN its keys cannot be decrypted,
            // so the credentials come back null instead of the call throwing.
            Assert.Null(await wrongPin.Get<ManageNamedConnectionsUseCase>().GetConnectionCredentials(mainId));
        }
    }

    [Fact]
    public async Task A_stream_connecting_reaches_the_status_observers_and_readies_the_tracked_exchange()
    {
        // The endpoint override sends the futures stream to the server's /stream path, and the
        // WebSocket rule on the next line lets that connection open.
        await using var host = TestHost.Create("aster.futures.ws=/stream");
        host.Server.AddWebSocketRule("/stream");
        var check = host.Get<CompositePrivateConnectionCheck>();
        // Only a tracked exchange waits for its stream. It is not ready yet, while an exchange
        // that was never tracked counts as ready.
        check.TrackService("Aster", "Aster Futures");
        Assert.False(check.IsPrivateConnectionReady("Aster"));
        Assert.True(check.IsPrivateConnectionReady("Bybit"));
        var seen = new List<ConnectionStatusInfo>();
        // The list is locked because status notices arrive on the stream's threads while
        // Eventually reads the list from the test.
        using var observing = host.Get<ObserveConnectionStatusUseCase>().Execute(info => { lock (seen) seen.Add(info); });

        // Subscribing to klines is what opens the stream. The empty handler keeps the subscription
        // alive until the test ends.
        using var klines = host.Get<IMarketDataStreamServiceFactory>().GetService("Aster", MarketType.Futures)
            .SubscribeKlines(new Symbol("BTCUSDT"), ChartTimeFrame.OneMinute).Subscribe(_ => { });

        await Eventually(() => { lock (seen) return seen.Any(s => s.ServiceName == "Aster Futures" && s.State == ConnectionState.Connected); },
            "the Aster futures stream to report Connected");
        // A Connected notice for the tracked service name is what marks its exchange ready.
        Assert.True(check.IsPrivateConnectionReady("Aster"));
    }

    [Fact]
    public void Repeated_reconnecting_notices_reach_observers_once_per_outage()
    {
        using var hostScope = new SyncHost();
        var notifier = hostScope.Host.Get<IConnectionStatusNotifier>();
        var seen = new List<(ConnectionState, int)>();
        // Each notice is recorded as a (state, attempt) pair so the sequence can be compared
        // directly with the expected one.
        using var observing = hostScope.Host.Get<ObserveConnectionStatusUseCase>().Execute(info => seen.Add((info.State, info.ReconnectAttempt)));

        // The six notices are three attempts, a Connected, then two more attempts. The observer
        // sees only the first attempt of each outage and the Connected between them, three entries
        // in all.
        foreach (var (state, attempt) in new[] { (ConnectionState.Reconnecting, 1), (ConnectionState.Reconnecting, 2), (ConnectionState.Reconnecting, 3),
                     (ConnectionState.Connected, 0), (ConnectionState.Reconnecting, 1), (ConnectionState.Reconnecting, 2) })
            notifier.Notify(new ConnectionStatusInfo(state, "Svc", attempt));

        Assert.Equal(new[] { (ConnectionState.Reconnecting, 1), (ConnectionState.Connected, 0), (ConnectionState.Reconnecting, 1) }, seen);
    }

    [Fact]
    public async Task A_private_stream_reconnect_is_debounced_into_one_resync_of_its_exchange()
    {
        await using var host = TestHost.Create();
        // Resolving the coordinator creates it so that it is listening before any notice is sent.
        _ = host.Get<PrivateStreamResyncCoordinator>(); // as the composition's start does
        var resynced = new List<string>();
        host.Get<IActiveConnectionLifecycle>().Resynced += (exchange, _) => { lock (resynced) resynced.Add(exchange); return Task.CompletedTask; };
        var notifier = host.Get<IConnectionStatusNotifier>();

        // The first Connected of a service is its initial connect: no resync. A drop and a reconnect: one.
        notifier.Notify(new ConnectionStatusInfo(ConnectionState.Connected, "Mexc Position Stream"));
        // Connected, Disconnected, then Connected on the same private socket is one drop and one
        // reconnect. It yields the single resync, reported for the exchange named at the start of
        // the service name.
        notifier.Notify(new ConnectionStatusInfo(ConnectionState.Connected, "Bybit Private WebSocket connected"));
        notifier.Notify(new ConnectionStatusInfo(ConnectionState.Disconnected, "Bybit Private WebSocket connected"));
        notifier.Notify(new ConnectionStatusInfo(ConnectionState.Connected, "Bybit Private WebSocket connected"));
        // A disconnect that is never followed by a reconnect adds no resync.
        notifier.Notify(new ConnectionStatusInfo(ConnectionState.Disconnected, "Some Other Stream"));

        // The long timeout allows for the debounce delay before the resync fires.
        await Eventually(() => { lock (resynced) return resynced.Count > 0; }, "a resync", seconds: 30);
        // The extra wait gives a second, unwanted resync time to appear before the list is
        // checked.
        await Task.Delay(300);
        lock (resynced) Assert.Equal(new[] { "Bybit" }, resynced);
    }

    /// <summary>
    /// Currency text cuts toward zero: 12.345 shows +12.34 and -1.239 shows -1.23. Percent is
    /// profit over entry times amount, 10 / (100 x 2) = 5%, and a loss of 10 on an amount of -2
    /// still reads -5.00%. In points, -3.3 over an amount of 2 is -1.65 per unit, or -3.3 ticks of
    /// 0.5, shown as -3 ticks. A tick of 0 falls back to currency text, and a zero amount gives a
    /// dash.
    /// </summary>
    [Theory]
    [InlineData(12.345, 100, 2, 0.5, PnlDisplayMode.Currency, "+12.34$")]
    [InlineData(-1.239, 100, 2, 0.5, PnlDisplayMode.Currency, "-1.23$")]
    [InlineData(10, 100, 2, 0.5, PnlDisplayMode.Percent, "+5.00%")]
    [InlineData(-10, 100, -2, 0.5, PnlDisplayMode.Percent, "-5.00%")]
    [InlineData(-3.3, 100, 2, 0.5, PnlDisplayMode.Points, "-3 ticks")]
    [InlineData(4, 100, 2, 0, PnlDisplayMode.Points, "+4.00$")]
    [InlineData(4, 100, 0, 0.5, PnlDisplayMode.Percent, "—")]
    public void Pnl_text_follows_the_display_mode_and_the_position_side(
        double profit, double entry, double amount, double tick, PnlDisplayMode mode, string expected)
    {
        // The attribute values are doubles cast to decimal, because C# attributes cannot take
        // decimal arguments.
        Assert.Equal(expected, PositionsPnlFormatter.FormatPnl((decimal)profit, (decimal)entry, (decimal)amount, (decimal)tick, mode));
    }

    [Fact]
    public void Volume_text_is_unsigned_in_base_or_quote()
    {
        // The sign of the amount is dropped. Base shows the amount itself, and quote shows amount
        // times price: 2 x 100.5 = 201.00$.
        Assert.Equal("0.0015", PositionsPnlFormatter.FormatVolume(-0.0015m, 100m, PositionsVolumeDisplayMode.Base));
        Assert.Equal("201.00$", PositionsPnlFormatter.FormatVolume(-2m, 100.5m, PositionsVolumeDisplayMode.Quote));
        // For an amount of -1, a price move of -2.5 is a profit of 2.5, and 2.5 / 0.5 tick = 5
        // ticks.
        Assert.Equal((2.5m, 5m), PnlValuesCalculator.FromPriceDiff(-2.5m, 100m, -1m, 0.5m));
    }

    [Fact]
    public async Task Login_against_the_account_server_authorizes_the_session_and_is_kept_for_the_next_start()
    {
        await using (var host = TestHost.Create())
        {
            // The route answers the login POST with a token and a user object.
            host.Server.AddHttpRoute("POST", "/api/auth/local", """{"jwt":"jwt-token-1","user":{"email":"trader@example.test"}}""");
            var login = await host.Get<ILkAuthClient>().LoginAsync("trader@example.test", "pw-1");

            Assert.True(login.Success);
            Assert.Equal("jwt-token-1", login.Token);
            // The request body must carry the login under identifier and the password under
            // password.
            var sent = host.Server.Requests.Single(r => r.Path == "/api/auth/local");
            Assert.Contains("\"identifier\":\"trader@example.test\"", sent.Body);
            Assert.Contains("\"password\":\"pw-1\"", sent.Body);
            // The test sets the session and saves the token itself, so the next host can load them
            // from the store.
            host.Get<ILkSession>().SetAuthorized("trader@example.test", login.Token!);
            host.Get<ILkCredentialsStore>().Save("trader@example.test", login.Token!);
        }

        await using (var restarted = TestHost.Create())
        {
            // The new host loads the saved login unchanged.
            Assert.Equal(new LkStoredCredentials("trader@example.test", "jwt-token-1"), restarted.Get<ILkCredentialsStore>().Load());
            restarted.Server.AddHttpRoute("POST", "/api/auth/local",
                """{"data":null,"error":{"status":400,"name":"ValidationError","message":"Invalid identifier or password"}}""", status: 400);
            // A 400 answer with an error object fails the login, and its name and message become
            // ErrorCode and ErrorMessage.
            var refused = await restarted.Get<ILkAuthClient>().LoginAsync("trader@example.test", "wrong");
            Assert.False(refused.Success);
            Assert.Equal("ValidationError", refused.ErrorCode);
            Assert.Equal("Invalid identifier or password", refused.ErrorMessage);
            // Clearing the store keeps this saved login from reaching later hosts.
            restarted.Get<ILkCredentialsStore>().Clear();
        }
    }

    [Fact]
    public async Task Trader_diary_reads_trades_with_the_session_token_and_reports_an_expired_session()
    {
        await using var host = TestHost.Create();
        var diary = host.Get<ITraderDiaryClient>();
        // Without an authorized session the call throws before any request goes out, which the
        // empty request log confirms.
        await Assert.ThrowsAsync<InvalidOperationException>(() => diary.GetTradesAsync("crypto", new DiaryTradeFilter()));
        Assert.Empty(host.Server.Requests);

        host.Get<ILkSession>().SetAuthorized("trader@example.test", "jwt-token-2");
        host.Server.AddHttpRoute("GET", "/api/trader-diary/crypto/trades",
            """{"ok":true,"data":{"list":[{"id":7,"symbol":"BTCUSDT","side":"long","openPrice":"100.5"}],"total":1,"page":1,"pageSize":20}}""");
        // Market and symbol are padded here to show that they are trimmed, and the market
        // lower-cased, before the path and query are built.
        var page = await diary.GetTradesAsync(" Crypto ", new DiaryTradeFilter { Symbol = " BTCUSDT ", PageSize = 20 });

        var trade = Assert.Single(page.List);
        Assert.Equal(7, trade.Id);
        // openPrice arrives as a JSON string and is read as a decimal.
        Assert.Equal(100.5m, trade.OpenPrice);
        Assert.Equal(1, page.Total);
        var sent = host.Server.Requests.Single(r => r.Path == "/api/trader-diary/crypto/trades");
        // The session token is sent as a Bearer Authorization header.
        Assert.Equal("Bearer jwt-token-2", sent.Headers["Authorization"]);
        Assert.Contains("symbol=BTCUSDT", sent.Query);
        Assert.Contains("pageSize=20", sent.Query);

        // A 401 from the server surfaces as LkUnauthorizedException.
        host.Server.AddHttpRoute("GET", "/api/trader-diary/reasons", "{}", status: 401);
        await Assert.ThrowsAsync<LkUnauthorizedException>(() => diary.GetReasonsAsync());
        // The market forex is rejected with ArgumentException. Blocking on the task surfaces the
        // exception whether it is thrown at once or from the task.
        Assert.Throws<ArgumentException>(() => diary.SyncAsync("forex", null, null).GetAwaiter().GetResult());
    }
}
