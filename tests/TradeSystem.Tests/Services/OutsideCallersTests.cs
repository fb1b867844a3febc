/*
 * These tests cover entry points driven from outside the app. The external-screener HTTP listener
 * on a fixed loopback port is checked through the handler the desktop UI registers. The
 * diagnostics collector is checked by capturing the composition's logs while a stream loses its
 * server. The changelog link and release notes are chosen from version info by language. The
 * diagnostics test builds a Composition by hand so it can add a logger provider that keeps every
 * line in a locked list.
 */
using System.Net;
using System.Text;
using DesktopUi;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using StandInServer;
using TradeSystem.Abstractions.ExternalScreener;
using TradeSystem.Abstractions.Localization;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Core.Chart;
using TradeSystem.Core.Common;
using TradeSystem.Services.Diagnostics;
using TradeSystem.Services.ExternalScreener;
using TradeSystem.Services.Updates;
using static TradeSystem.Tests.ServiceTestSupport;

namespace TradeSystem.Tests;

/// <summary>External-screener listener, diagnostics and release-notes link.</summary>
public class OutsideCallersTests
{
    [Fact]
    public async Task An_open_request_on_the_listener_port_reaches_the_desktop_ui_handler()
    {
        await using var host = TestHost.Create();
        await host.Composition.StartAsync();
        var listener = host.Get<ExternalScreenerListener>();
        // The listener binds in the background, so the test polls its status before calling it.
        await Eventually(() => listener.Status == ExternalScreenerListenerStatus.Listening, "the listener to bind 127.0.0.1:18075");
        var handler = (LoggingExternalScreenerHandler)host.Get<IExternalScreenerHandler>();
        using var http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:18075") };

        // A GET on the root is the handshake and answers with ok true.
        var handshake = await http.GetAsync("/");
        Assert.Equal(HttpStatusCode.OK, handshake.StatusCode);
        Assert.Contains("\"ok\":true", await handshake.Content.ReadAsStringAsync());

        // The route form carries the exchange, market and symbol in the path.
        var byRoute = await http.PostAsync("/open/Aster/futures/BTCUSDT", null);
        Assert.Equal(HttpStatusCode.OK, byRoute.StatusCode);
        // The body form gives only a symbol, which is trimmed; the exchange stays null and the
        // market comes out as futures.
        var byBody = await http.PostAsync("/open", new StringContent("""{"symbol":" ETHUSDT "}""", Encoding.UTF8, "application/json"));
        Assert.Equal(HttpStatusCode.OK, byBody.StatusCode);
        // An unknown market in the path and a body that is not JSON both get 400 and do not reach
        // the handler.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsync("/open/Aster/forex/BTCUSDT", null)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsync("/open", new StringContent("not json"))).StatusCode);

        Assert.Equal(new[] { ("Aster", MarketType.Futures, "BTCUSDT"), (null, MarketType.Futures, "ETHUSDT") },
            handler.Requests.Select(r => (r.ExchangeId, r.MarketType, r.Symbol)));

        // Stopping the composition stops the listener.
        await host.Composition.StopAsync();
        Assert.Equal(ExternalScreenerListenerStatus.Stopped, listener.Status);
    }

    [Fact]
    public async Task The_composition_s_diagnostics_collector_logs_a_stream_reconnect()
    {
        var logs = new CapturingLoggerProvider();
        var server = new LoopbackServer().Start();
        server.AddWebSocketRule("/stream");
        // Each endpoint whose name ends in ws points at the server's /stream socket, and every
        // other endpoint points at its HTTP base.
        var overrides = new ExchangeEndpoints().All.Keys.ToDictionary(name => name,
            name => name.EndsWith("ws", StringComparison.OrdinalIgnoreCase) ? server.WsBaseUrl + "/stream" : server.BaseUrl);
        // The provider is added to the composition's logging so that every log line is captured.
        await using var composition = new Composition(new ExchangeEndpoints(overrides), builder => builder.AddProvider(logs));
        try
        {
            // The collector resolved from the container is the same object as the static Instance.
            var collector = composition.Services.GetRequiredService<DiagnosticsCollector>(); // as the start does
            Assert.Same(collector, DiagnosticsCollector.Instance);

            using var klines = composition.Services.GetRequiredService<IMarketDataStreamServiceFactory>().GetService("Aster", MarketType.Futures)
                .SubscribeKlines(new Symbol("BTCUSDT"), ChartTimeFrame.OneMinute).Subscribe(_ => { });
            await server.WaitForClientAsync("/stream", TimeSpan.FromSeconds(30));
            await server.StopAsync(); // drops the socket: the pool starts reconnecting

            // The collector logs the reconnect as a Warning that starts with [DIAG] wsReconnect
            // source=.
            await Eventually(() => logs.Messages.Any(m => m.Level == LogLevel.Warning && m.Text.StartsWith("[DIAG] wsReconnect source=")),
                "the reconnect to be logged by the collector");
        }
        finally
        {
            // The server is disposed whether or not the wait succeeds.
            await server.DisposeAsync();
        }
    }

    /// <summary>
    /// The language's https link is used when present. A non-http link such as ftp gives the
    /// English fallback. The padded Russian link passes because both sides are trimmed at the
    /// assert.
    /// </summary>
    [Theory]
    [InlineData(AppLanguage.English, "https://notes.example/en", "https://notes.example/ru", "https://notes.example/en")]
    [InlineData(AppLanguage.English, "ftp://notes.example/en", "https://notes.example/ru", ChangelogLink.EnglishFallbackUrl)]
    [InlineData(AppLanguage.Russian, "https://notes.example/en", " https://notes.example/ru ", "https://notes.example/ru")]
    public void Changelog_link_takes_the_language_s_http_link_or_its_fallback(AppLanguage language, string en, string ru, string expected)
    {
        Assert.Equal(expected.Trim(), ChangelogLink.ResolveUrl(new VersionInfo { ChangelogEn = en, Changelog = ru }, language).Trim());
    }

    [Fact]
    public void Release_notes_fall_back_to_the_other_language_and_drop_blank_lines()
    {
        // The English notes are all blank, so the Russian ones are used, trimmed and with blank
        // lines removed.
        var info = new VersionInfo { Notes = new ReleaseNotesInfo { Ru = ["  Исправления ", " "], En = [" ", ""] } };
        Assert.Equal(new[] { "Исправления" }, ChangelogLink.ResolveNotes(info, AppLanguage.English));
        // With no version info, the URL is the English fallback and the notes are empty.
        Assert.Equal(ChangelogLink.EnglishFallbackUrl, ChangelogLink.ResolveUrl(null, AppLanguage.English));
        Assert.Empty(ChangelogLink.ResolveNotes(null, AppLanguage.Russian));
    }

    /// <summary>Keeps every log line the composition writes.</summary>
    private sealed class CapturingLoggerProvider : ILoggerProvider
    {
        /// <summary>
        /// Loggers on many threads add to this list, so every read and write locks it.
        /// </summary>
        private readonly List<(LogLevel Level, string Text)> _messages = new();

        public IReadOnlyList<(LogLevel Level, string Text)> Messages
        {
            // Returns a copy so callers can enumerate it while logging goes on.
            get { lock (_messages) return _messages.ToList(); }
        }

        public ILogger CreateLogger(string categoryName) => new Logger(this);

        public void Dispose() { }

        private sealed class Logger(CapturingLoggerProvider owner) : ILogger
        {
            public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
            /// <summary>
            /// Every level is enabled so that warnings and all lower levels are captured.
            /// </summary>
            public bool IsEnabled(LogLevel logLevel) => true;

            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
            {
                // Formats the message at once and stores it with its level under the owner's lock.
                lock (owner._messages) owner._messages.Add((logLevel, formatter(state, exception)));
            }
        }
    }
}
