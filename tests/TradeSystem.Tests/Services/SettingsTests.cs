using Render.Abstractions.Theme;
using TradeSystem.Abstractions.Levels;
using TradeSystem.Abstractions.Navigation;
using TradeSystem.Abstractions.Settings;
using TradeSystem.Core.Chart;
using TradeSystem.Core.Common;
using TradeSystem.Core.Market;
using TradeSystem.Core.Screener;
using TradeSystem.Core.Trading;
using TradeSystem.Services.Levels;
using TradeSystem.Services.Settings;
using TradeSystem.UseCases.Favorites;
using TradeSystem.UseCases.Settings;
using TradeSystem.UseCases.Workspace;
using static TradeSystem.Tests.ServiceTestSupport;

namespace TradeSystem.Tests;

/// <summary>
/// Favorites, price-step multiplier, workspace layout, settings files, hotkeys, themes, levels and drawings,
/// and price alerts. Each setting is saved by one composition and read back by a fresh one over the same files.
/// </summary>
public class SettingsTests
{
    /// <summary>
    /// Favorites and multipliers are both kept in the trading data, so the restart checks that
    /// writing one does not lose the other.
    /// </summary>
    [Fact]
    public async Task Favorites_and_price_step_multipliers_persist_side_by_side_in_the_trading_data()
    {
        // A fresh symbol keeps an earlier run's favorite from turning the first toggle into a
        // removal.
        var favorite = new Instrument("Aster", UniqueSymbol("FAV") + "USDT", MarketType.Futures, 1, 3);
        await using (var host = TestHost.Create())
        {
            await LoadSettings(host);
            var favorites = host.Get<FavoriteInstrumentsUseCase>();
            var toggled = new List<bool>();
            favorites.FavoriteToggled += (_, added) => toggled.Add(added);
            // ToggleFavorite returns true when it adds the instrument.
            Assert.True(await favorites.ToggleFavorite(favorite));

            var multiplier = host.Get<PriceStepMultiplierUseCase>();
            // An instrument with no saved multiplier loads as 1.
            Assert.Equal(1, await multiplier.Load(favorite));
            // The second argument is the current value, not a step: Decrement(1) would give 0 and
            // comes back as 1, the lower bound.
            Assert.Equal(1, await multiplier.Decrement(favorite, 1));
            // Increment(1000) would give 1001 and comes back as 1000, the upper bound, which Load
            // then reads.
            Assert.Equal(1000, await multiplier.Increment(favorite, 1000));
            Assert.Equal(1000, await multiplier.Load(favorite));
            await multiplier.Save(favorite, 5000);
            // After saving 5000, Load still reads 1000, so a value above the limit never comes
            // back.
            Assert.Equal(1000, await multiplier.Load(favorite));
            Assert.Equal(7, await multiplier.Increment(favorite, 6));
            Assert.Equal(new[] { true }, toggled);
        }

        // A second composition over the same files, standing in for the next start.
        await using (var restarted = TestHost.Create())
        {
            await LoadSettings(restarted);
            // Only exchange, symbol and market identify a favorite: precision does not matter.
            var sameInstrument = new Instrument("Aster", favorite.Symbol.Value, MarketType.Futures);
            var favorites = restarted.Get<FavoriteInstrumentsUseCase>();
            Assert.True(await favorites.IsFavorite(sameInstrument));
            // The same symbol on the spot market is a different favorite.
            Assert.False(await favorites.IsFavorite(new Instrument("Aster", favorite.Symbol.Value, MarketType.Spot)));
            Assert.Equal(7, await restarted.Get<PriceStepMultiplierUseCase>().Load(sameInstrument));
            // Multipliers are keyed by exchange as well: the same symbol on BingX still has the
            // default 1.
            Assert.Equal(1, await restarted.Get<PriceStepMultiplierUseCase>().Load(new Instrument("BingX", favorite.Symbol.Value, MarketType.Futures)));
            // Toggling an existing favorite removes it and returns false, which also leaves the
            // shared file without it.
            Assert.False(await favorites.ToggleFavorite(sameInstrument));
        }
    }

    [Fact]
    public async Task Workspace_layout_saved_from_the_tabs_is_restored_into_a_fresh_tab_service()
    {
        // The ids are captured in the first composition so the restore can be checked to keep
        // them, not just the names.
        string groupId, chartTabId, screenerTabId;
        var instrument = new Instrument("Aster", "BTCUSDT", MarketType.Futures, 1, 3, "BTC", "USDT");
        await using (var host = TestHost.Create())
        {
            var tabs = host.Get<ITabService>();
            groupId = tabs.CreateTabGroup("Scalping");
            // Switching makes the new group active, so the tabs created next land in it, as the
            // restored panel list shows.
            tabs.SwitchToTabGroup(groupId);
            chartTabId = tabs.CreateEmptyTab();
            tabs.AssignChart(chartTabId, instrument);
            var chart = tabs.FindTabByContentId(chartTabId)!;
            // These fields are set on the tab object directly; the save use case reads them from
            // the tabs.
            chart.PriceStepMultiplier = 5;
            chart.ChartTimeFrame = ChartTimeFrame.FiveMinutes;
            screenerTabId = tabs.CreateEmptyTab();
            var screener = tabs.FindTabByContentId(screenerTabId)!;
            screener.ContentType = TabContentType.Screener;
            screener.LinkChannel = ScreenerChannel.Green;
            screener.ScreenerSettingsJson = """{"minVolume":1000000}""";
            tabs.CreateEmptyTab(); // a market-data tab without an instrument is not kept
            tabs.SelectTab(screenerTabId);

            // This test calls no LoadSettings; save and restore go through the workspace use cases
            // alone.
            await host.Get<SaveWorkspaceLayoutUseCase>().Execute();
        }

        await using (var restarted = TestHost.Create())
        {
            var result = await restarted.Get<RestoreWorkspaceLayoutUseCase>().ExecuteWithWindows();

            Assert.True(result.MainWindowRestored);
            var tabs = restarted.Get<ITabService>();
            // The restored service holds only the saved group.
            var group = Assert.Single(tabs.TabGroups);
            Assert.Equal((groupId, "Scalping"), (group.Id, group.Name));
            Assert.Equal(new[] { chartTabId, screenerTabId }, group.Panels.Select(p => p.Id));
            var chart = tabs.FindTabByContentId(chartTabId)!;
            Assert.Equal(TabContentType.Chart, chart.ContentType);
            Assert.Equal(instrument, chart.Instrument);
            // Unlike favorites, the restored chart instrument keeps its price and quantity
            // precision.
            Assert.Equal(1, chart.Instrument!.Value.PricePrecision);
            Assert.Equal(3, chart.Instrument!.Value.QuantityPrecision);
            Assert.Equal(5, chart.PriceStepMultiplier);
            Assert.Equal(ChartTimeFrame.FiveMinutes, chart.ChartTimeFrame);
            // PreferredMarketType was never set in the first composition; it comes back as
            // Futures, the instrument's market.
            Assert.Equal(MarketType.Futures, chart.PreferredMarketType);
            var screener = tabs.FindTabByContentId(screenerTabId)!;
            Assert.Equal(TabContentType.Screener, screener.ContentType);
            Assert.Equal(ScreenerChannel.Green, screener.LinkChannel);
            Assert.Equal("""{"minVolume":1000000}""", screener.ScreenerSettingsJson);
            Assert.Same(screener, tabs.ActiveTab);
        }
    }

    [Fact]
    public async Task Settings_files_are_read_back_by_the_next_start()
    {
        // Instrument settings are keyed as exchange, symbol and market joined by colons.
        var instrumentKey = "Aster:" + UniqueSymbol("SET") + ":Futures";
        await using (var host = TestHost.Create())
        {
            await LoadSettings(host);
            // Get hands back a settings object; the change is only saved when it is passed to
            // Update.
            var panel = host.Get<IGlobalPanelSettingsService>().Get();
            panel.OrderBookDepthMode = "Levels50";
            await host.Get<IGlobalPanelSettingsService>().Update(panel);
            var trading = host.Get<IGlobalTradingSettingsService>().Get();
            trading.AutoTakeProfitEnabled = true;
            trading.AutoTakeProfitValue = 1.5m;
            await host.Get<IGlobalTradingSettingsService>().Update(trading);
            var instrumentSettings = host.Get<IInstrumentSettingsStorage>();
            // This storage is not covered by LoadSettings and needs its own Load before it is
            // written or read.
            await instrumentSettings.Load();
            await instrumentSettings.SaveExecutionMode(instrumentKey, StopTakeExecutionMode.Local);
            // These storages are written and read without a prior Load call.
            await host.Get<IScreenerSettingsStorage>().Save(new ScreenerSettings { ActiveTabIndex = 2, ColumnOrder = ["symbol", "volume"] });
            await host.Get<IScreenerFavoritesStorage>().Save(new Dictionary<string, int> { ["Aster:BTCUSDT"] = 3 });
            await host.Get<ITradeHistorySettingsStorage>().Save(new TradeHistorySettings { PageSize = 75, ShowCompletedTrades = true });
        }

        await using (var restarted = TestHost.Create())
        {
            await LoadSettings(restarted);
            Assert.Equal("Levels50", restarted.Get<IGlobalPanelSettingsService>().Get().OrderBookDepthMode);
            var trading = restarted.Get<IGlobalTradingSettingsService>().Get();
            Assert.True(trading.AutoTakeProfitEnabled);
            Assert.Equal(1.5m, trading.AutoTakeProfitValue);
            var instrumentSettings = restarted.Get<IInstrumentSettingsStorage>();
            // Load first, since GetExecutionMode is synchronous and reads what was loaded.
            await instrumentSettings.Load();
            Assert.Equal(StopTakeExecutionMode.Local, instrumentSettings.GetExecutionMode(instrumentKey));
            var screener = await restarted.Get<IScreenerSettingsStorage>().Load();
            Assert.Equal(2, screener.ActiveTabIndex);
            Assert.Equal(new[] { "symbol", "volume" }, screener.ColumnOrder);
            Assert.Equal(3, (await restarted.Get<IScreenerFavoritesStorage>().Load())["Aster:BTCUSDT"]);
            var history = await restarted.Get<ITradeHistorySettingsStorage>().Load();
            Assert.Equal(75, history.PageSize);
            Assert.True(history.ShowCompletedTrades);
        }
    }

    [Fact]
    public async Task Changed_hotkeys_are_saved_and_loaded_by_the_next_start()
    {
        await using (var host = TestHost.Create())
        {
            var storage = host.Get<IHotkeyStorage>();
            var settings = await storage.Load();
            // A binding is a key plus an optional list of modifiers.
            settings.Trading.BuyMarket = new HotkeyBinding("B", ["Ctrl"]);
            settings.Chart.DrawLine = new HotkeyBinding("L");
            await storage.Save(settings);
        }

        await using (var restarted = TestHost.Create())
        {
            var settings = await restarted.Get<IHotkeyStorage>().Load();
            Assert.Equal("B", settings.Trading.BuyMarket.Key);
            Assert.Equal(new[] { "Ctrl" }, settings.Trading.BuyMarket.Modifiers);
            Assert.Equal("L", settings.Chart.DrawLine.Key);
            // SellMarket was not changed here and reads back as W, so saving two edits kept the
            // other bindings.
            Assert.Equal("W", settings.Trading.SellMarket.Key);
        }
    }

    [Fact]
    public async Task Exported_themes_import_as_user_themes_with_fresh_ids_and_unique_names()
    {
        await using var host = TestHost.Create();
        var sharing = host.Get<ThemeSharingService>();
        var name = "Night " + Guid.NewGuid().ToString("N")[..6];
        // A fresh folder holds only this test's exports, so the directory listing has exactly two
        // files.
        var folder = Path.Combine(TestHost.DataFolder, "themes-" + Guid.NewGuid().ToString("N"));
        var night = RenderThemeDefinition.Dark(name);

        // Exporting the same theme twice writes two files; the second gets the _2 suffix so it
        // does not overwrite the first.
        Assert.Equal(2, await sharing.ExportThemes([night, night], folder));
        // Ordinal order puts name.tstheme before name_2.tstheme because '.' (0x2E) sorts before
        // '_' (0x5F).
        var files = Directory.GetFiles(folder).Select(Path.GetFileName).Order(StringComparer.Ordinal).ToList();
        Assert.Equal(new[] { name + ".tstheme", name + "_2.tstheme" }, files);

        var first = await sharing.ImportThemeFromFile(Path.Combine(folder, files[0]!));
        var second = await sharing.ImportThemeFromFile(Path.Combine(folder, files[1]!));
        Assert.True(first.Success && second.Success);
        Assert.Equal(name, first.ThemeName);
        // The two imports come back as name and name_2, so the stored themes never share a name.
        Assert.Equal(name + "_2", second.ThemeName);
        var stored = (await host.Get<ICustomThemeStorage>().Load()).Where(t => t.Name.StartsWith(name)).ToList();
        Assert.Equal(2, stored.Count);
        // Imported themes are user themes and do not keep the built-in Dark id they were made
        // from.
        Assert.All(stored, t => Assert.False(t.IsBuiltIn || t.Id == RenderThemeDefinition.DarkId));
        Assert.NotEqual(stored[0].Id, stored[1].Id);

        var broken = Path.Combine(folder, "broken.tstheme");
        await File.WriteAllTextAsync(broken, """{"name":"  "}""");
        // A name of only spaces makes the import report failure rather than store the theme.
        Assert.False((await sharing.ImportThemeFromFile(broken)).Success);
    }

    [Fact]
    public async Task Levels_and_drawings_keep_their_types_through_moves_another_symbols_settings_save_and_a_restart()
    {
        var key = "Aster:" + UniqueSymbol("LVL") + ":Futures";
        await using (var host = TestHost.Create())
        {
            await LoadSettings(host);
            var instrumentSettings = host.Get<IInstrumentSettingsStorage>();
            await instrumentSettings.Load();
            var levels = host.Get<ILevelService>();
            await levels.AddLevel(key, 100.5m, "ray");
            await levels.AddLevel(key, 101m);
            await levels.AddLevel(key, 101m, "ray"); // a duplicate price is ignored
            await levels.UpdateLevel(key, 100.5m, 100.75m);
            await levels.UpdateLevel(key, 100.75m, 101m); // cannot move onto another level
            var drawings = host.Get<IChartDrawingService>();
            await drawings.SetDrawings(key, """[{"type":"line"}]""", this);
            // Saving another symbol's leverage rewrites the instrument settings; the restart
            // checks that the levels and drawings for this key survive that.
            await instrumentSettings.SaveLeverage("Aster:" + UniqueSymbol("LEV") + ":Futures", 5);
            // Levels come back in ascending price order.
            Assert.Equal(new[] { 100.75m, 101m }, levels.GetLevels(key));
            Assert.Equal("""[{"type":"line"}]""", drawings.GetDrawings(key));
        }

        await using (var restarted = TestHost.Create())
        {
            await LoadSettings(restarted);
            var levels = restarted.Get<ILevelService>();
            Assert.Equal(new[] { 100.75m, 101m }, levels.GetLevels(key));
            Assert.Equal("ray", levels.GetLevelDrawingType(key, 100.75m));
            Assert.Equal("hline", levels.GetLevelDrawingType(key, 101m));
            var drawings = restarted.Get<IChartDrawingService>();
            Assert.Equal("""[{"type":"line"}]""", drawings.GetDrawings(key));
            // Setting an empty array clears the drawings: GetDrawings then returns null.
            await drawings.SetDrawings(key, "[]", this);
            Assert.Null(drawings.GetDrawings(key));
            // Clearing also keeps the shared files free of this test's levels.
            await levels.ClearAllLevels(key);
            Assert.Empty(levels.GetLevels(key));
        }
    }

    [Fact]
    public async Task A_trade_crossing_a_signal_level_raises_one_alert_and_records_it_in_the_history()
    {
        await using var host = TestHost.Create("aster.futures.ws=/stream");
        host.Server.AddWebSocketRule("/stream");
        var symbol = UniqueSymbol("SIG") + "USDT";
        var key = $"Aster:{symbol}:Futures";
        // Market data only flows once the composition is started.
        await host.Composition.StartAsync();
        var alerts = new List<SignalTriggeredEventArgs>();
        // The handler may run on another thread than the test, hence the lock around the list.
        host.Get<ISignalLevelTriggerNotifier>().Triggered += (_, e) => { lock (alerts) alerts.Add(e); };
        var signalLevels = host.Get<ISignalLevelService>();
        try
        {
            await signalLevels.AddSignalLevel(key, 101m, SignalLevelDirection.Above);

            // The subscription may arrive as a socket message or in the connection's query string,
            // so either one counts.
            await host.Server.WaitForClientAsync("/stream", TimeSpan.FromSeconds(30));
            var stream = symbol.ToLowerInvariant() + "@aggTrade";
            await Eventually(() => host.Server.Messages.Any(m => m.Text.Contains(stream)) || host.Server.Requests.Any(r => r.Query.Contains(stream)),
                "the trade stream subscription");
            // 100.5 stays below the level, 101.2 crosses it and 101.4 stays above, so only one
            // alert is expected.
            foreach (var (id, price) in new[] { (1, "100.5"), (2, "101.2"), (3, "101.4") })
                await host.Server.SendAsync("/stream",
                    $$$"""{"stream":"{{{stream}}}","data":{"e":"aggTrade","E":1,"s":"{{{symbol}}}","a":{{{id}}},"p":"{{{price}}}","q":"1","T":1,"m":false}}""");

            await Eventually(() => { lock (alerts) return alerts.Count > 0; }, "the signal alert");
            var history = host.Get<ISignalLevelHistoryStorage>();
            await Eventually(async () => (await history.GetRecent(key)).Count > 0, "the history entry");
            // A short extra wait gives a second alert a chance to appear before Assert.Single
            // checks there is none.
            await Task.Delay(200);
            lock (alerts)
            {
                var alert = Assert.Single(alerts);
                // The alert's current price is 101.2, the first trade at or above the level.
                Assert.Equal((key, 101m, SignalLevelDirection.Above, 101.2m), (alert.InstrumentKey, alert.Price, alert.Direction, alert.CurrentPrice));
            }
            var entry = Assert.Single(await history.GetRecent(key));
            Assert.Equal((101m, SignalLevelDirection.Above, 101.2m), (entry.Price, entry.Direction, entry.TriggerCurrentPrice));
        }
        finally
        {
            // The level is cleared from the shared files even when an assertion fails.
            await signalLevels.ClearAllSignalLevels(key);
        }
    }
}
