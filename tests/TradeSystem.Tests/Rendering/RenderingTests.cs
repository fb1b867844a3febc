/*
 * Draws the order book, trades, cluster and PnL render sessions from the composition onto
 * offscreen SkiaSharp bitmaps, then checks geometry and colours by sampling pixels. DrawLadder
 * draws a fixed 0.1-step ladder and returns the sync state the session reports. The trades and
 * cluster tests feed that sync state to their own sessions, so their rows line up with the
 * ladder's price rows. Colour checks count pixels along a row that match a scheme colour, with an
 * optional tolerance on RGB for blended fills. The last two tests cover hex colour parsing and
 * theme export and import through storage.
 */
using System.Text.Json;
using Render.Abstractions.Cluster.Models;
using Render.Abstractions.Common.Models;
using Render.Abstractions.OrderBook.Models;
using Render.Abstractions.Pnl.Models;
using Render.Abstractions.Theme;
using Render.Abstractions.Trades.Models;
using Render.Wpf.Cluster;
using Render.Wpf.OrderBook;
using Render.Wpf.Pnl;
using Render.Wpf.Trades;
using SkiaSharp;
using TradeSystem.Core.Account;
using TradeSystem.Core.Cluster;
using TradeSystem.Core.Common;
using TradeSystem.Core.Market;
using TradeSystem.Core.OrderBook;
using TradeSystem.Services.Settings;
using TradeSystem.UseCases.Rendering;
using CoreTradeSide = TradeSystem.Core.Market.TradeSide;
using RenderClusterDirection = Render.Abstractions.Cluster.Models.ClusterDirection;

namespace TradeSystem.Tests;

/// <summary>
/// The 016 render use cases, resolved from the composition, drawing through 017 on an offscreen
/// SkiaSharp canvas, as the absent UI would. A ladder of 0.1 steps: bids 100.0 down, asks 100.1 up.
/// </summary>
public class RenderingTests
{
    /// <summary>
    /// Size of the ladder and cluster bitmaps; the trades and PnL tests use their own widths.
    /// </summary>
    private const int Width = 300;
    private const int Height = 400;

    [Fact]
    public async Task Order_book_ladder_colours_the_best_rows_reports_its_rows_and_hit_tests_a_click()
    {
        await using var host = TestHost.Create();
        using var session = host.Get<RenderOrderBookUseCase>().CreateRenderSession();
        var scheme = OrderBookColorScheme.Dark;
        OrderBookClickEventArgs? clicked = null;
        session.Renderer.LevelClicked += (_, e) => clicked = e;

        // The caller owns the returned bitmap, so it is disposed at the end of the test.
        var (sync, bitmap) = DrawLadder(session, scheme);
        using var _ = bitmap;

        // The update lists asks worst first, best last; the ladder takes the lowest ask, 100.1, as the best ask.
        Assert.Equal(100.0m, sync.BestBid);
        Assert.Equal(100.1m, sync.BestAsk);
        Assert.Equal(0.1m, sync.EffectiveTickSize);
        int bidY = sync.GetYForPrice(100.0m)!.Value, askY = sync.GetYForPrice(100.1m)!.Value, lowerY = sync.GetYForPrice(99.8m)!.Value;
        // The best bid row lies one row height below the best ask row, so no empty row sits
        // between 100.1 and 100.0.
        Assert.Equal(askY + sync.RowHeight, bidY);
        Assert.Equal(100.0m, sync.GetPriceForY(bidY + 3));
        // GetYForPrice gives a row's centre, so each best row's top is reported half a row higher;
        // with no gap both use the same row height.
        Assert.Equal(((int?)bidY - sync.RowHeight / 2, (int?)askY - sync.RowHeight / 2, sync.RowHeight), session.Renderer.GetBestPriceRowPositions());

        // The thresholds ask for a visible stretch of the best-row colour while allowing for text
        // drawn over it.
        Assert.True(CountPixels(bitmap, bidY, scheme.BidBestBackground) > 20);
        Assert.True(CountPixels(bitmap, askY, scheme.AskBestBackground) > 20);
        Assert.Equal(0, CountPixels(bitmap, askY, scheme.BidBestBackground));
        Assert.True(CountPixels(bitmap, lowerY, scheme.BidBackground) > 10);
        Assert.Equal(0, CountPixels(bitmap, lowerY, scheme.BidBestBackground));

        // Thirty pixels from the right edge on the 99.8 row lands in the price cell of a bid
        // level.
        var click = session.Renderer.OnMouseClick(Width - 30, lowerY + 4);
        Assert.NotNull(click);
        Assert.Same(click, clicked);
        Assert.Equal(99.8m, click.Price);
        Assert.True(click.IsBidSide);
        Assert.Equal(OrderBookClickArea.Price, click.ClickArea);
        // Left of the volume cell counts as the whole level.
        Assert.Equal(OrderBookClickArea.VolumeIndicator, session.Renderer.OnMouseClick(5, askY)!.ClickArea);
        // The second click also raised LevelClicked, replacing the captured args with the ask at
        // 100.1.
        Assert.Equal((100.1m, false), (clicked!.Price, clicked.IsBidSide));
    }

    [Fact]
    public async Task Trade_bubbles_sit_on_the_ladder_rows_of_their_prices_in_their_side_colours()
    {
        await using var host = TestHost.Create();
        using var ladder = host.Get<RenderOrderBookUseCase>().CreateRenderSession();
        // Only the sync state is kept; the ladder bitmap is not inspected, so it is disposed at
        // once.
        var (sync, ladderBitmap) = DrawLadder(ladder, OrderBookColorScheme.Dark);
        ladderBitmap.Dispose();

        var trades = host.Get<RenderTradesUseCase>();
        using var session = trades.CreateRenderSession();
        var scheme = TradesColorScheme.Dark;
        session.Initialize(new RenderArea(0, 0, 260, Height), new TradesRenderSettings());
        session.UpdateColorScheme(scheme);
        // Gives the trades session the ladder's price-to-y mapping, so each bubble is drawn on the
        // row of its price.
        session.SetSyncState(sync);
        var now = DateTimeOffset.UtcNow;
        var symbol = new Symbol("BTCUSDT");
        // A sell of 3 at 100.0 and a buy of 5 at 100.1, 10 ms apart, converted by the use case
        // from the core trade type.
        session.AddTickWithoutRender(trades.ToRenderTick(new Trade(symbol, new Price(100.0m), new Quantity(3m), now, CoreTradeSide.Sell, 1)));
        session.AddTickWithoutRender(trades.ToRenderTick(new Trade(symbol, new Price(100.1m), new Quantity(5m), now.AddMilliseconds(10), CoreTradeSide.Buy, 2)));

        using var bitmap = new SKBitmap(260, Height);
        using var canvas = new SKCanvas(bitmap);
        ((TradesSkiaRenderContext)session.Context).SetCanvas(canvas);
        session.Render();

        int buyY = sync.GetYForPrice(100.1m)!.Value, sellY = sync.GetYForPrice(100.0m)!.Value;
        Assert.True(CountPixels(bitmap, buyY, scheme.BuyFill) > 3);
        Assert.Equal(0, CountPixels(bitmap, buyY, scheme.SellFill));
        Assert.True(CountPixels(bitmap, sellY, scheme.SellFill) > 3);
        Assert.Equal(0, CountPixels(bitmap, sellY, scheme.BuyFill));
        // The 99.5 row has no trade, so no sell fill may appear on it.
        Assert.Equal(0, CountPixels(bitmap, sync.GetYForPrice(99.5m)!.Value, scheme.SellFill));
    }

    [Fact]
    public async Task Cluster_heatmap_fills_each_level_row_with_the_colour_of_its_dominant_side()
    {
        await using var host = TestHost.Create();
        using var ladder = host.Get<RenderOrderBookUseCase>().CreateRenderSession();
        var (sync, ladderBitmap) = DrawLadder(ladder, OrderBookColorScheme.Dark);
        ladderBitmap.Dispose();

        using var session = host.Get<RenderClustersUseCase>().CreateRenderSession();
        var scheme = ClusterColorScheme.Dark();
        session.Initialize(new RenderArea(0, 0, Width, Height), new ClusterRenderSettings { ColorScheme = scheme });
        // Matches the ladder's 0.1 tick, so each cluster level maps to one ladder row.
        session.SetBaseTickSize(0.1m);
        var start = new DateTimeOffset(2026, 1, 5, 10, 0, 0, TimeSpan.Zero);
        session.AddCluster(new ClusterData(new Symbol("BTCUSDT"), new ClusterTimeInterval(start, start.AddMinutes(1)),
            [
                new ClusterLevel(new Price(100.1m), new Quantity(10m), new Quantity(1m)),
                new ClusterLevel(new Price(100.0m), new Quantity(1m), new Quantity(7m))
            ],
            start.AddSeconds(30), openPrice: new Price(100.0m), closePrice: new Price(100.1m)));
        // Hands over the ladder's price-to-y function, scroll offset and tick size, so cluster
        // rows share the ladder's y positions.
        session.SyncWithPrices(sync.GetYForPrice, sync.ScrollOffsetPixels, sync.EffectiveTickSize);

        var data = session.ToRenderData();
        var interval = Assert.Single(data.Intervals);
        // Close 100.1 above open 100.0 makes the interval bullish.
        Assert.Equal(RenderClusterDirection.Bullish, interval.Direction);
        // Totals add the levels' volumes by side: buy 10 + 1 = 11 and sell 1 + 7 = 8.
        Assert.Equal((11m, 8m), (interval.TotalBuyVolume, interval.TotalSellVolume));
        Assert.Equal(11m, data.MaxVolume);

        using var bitmap = new SKBitmap(Width, Height);
        using var canvas = new SKCanvas(bitmap);
        ((ClusterSkiaRenderContext)session.Context).SetCanvas(canvas);
        session.Update(data);

        // The fill is the side's colour at alpha 50 over the background.
        var buyFill = Blend(scheme.BuyVolume, 50, scheme.Background);
        // For example, a channel of 200 over 20 gives (200 × 50 + 20 × 205) / 255 = 14100 / 255 =
        // 55 after integer division; the tolerance of 3 absorbs rounding in the renderer.
        var sellFill = Blend(scheme.SellVolume, 50, scheme.Background);
        int buyY = sync.GetYForPrice(100.1m)!.Value, sellY = sync.GetYForPrice(100.0m)!.Value;
        // At 100.1 buy 10 beats sell 1, so the row takes the buy fill; at 100.0 sell 7 beats buy
        // 1, so it takes the sell fill.
        Assert.True(CountPixels(bitmap, buyY, buyFill, tolerance: 3) > 5);
        Assert.Equal(0, CountPixels(bitmap, buyY, sellFill, tolerance: 3));
        Assert.True(CountPixels(bitmap, sellY, sellFill, tolerance: 3) > 5);
        Assert.Equal(0, CountPixels(bitmap, sellY, buyFill, tolerance: 3));
    }

    [Fact]
    public async Task Pnl_panel_shows_the_position_side_and_the_sign_of_its_profit()
    {
        await using var host = TestHost.Create();
        var useCase = host.Get<RenderPnlUseCase>();
        using var session = useCase.CreateRenderSession();
        var scheme = PnlColorScheme.Dark;
        var settings = PnlRenderSettings.Default;
        // Records each value raised by VisibilityChanged, so the order of show and hide can be
        // checked.
        var shown = new List<bool>();
        session.VisibilityChanged += shown.Add;
        session.Initialize(new RenderArea(0, 0, 420, settings.PanelHeight), settings);
        session.UpdateColorScheme(scheme);
        using var bitmap = new SKBitmap(420, settings.PanelHeight);
        using var canvas = new SKCanvas(bitmap);
        var context = (PnlSkiaRenderContext)session.Context;
        // The sampled pixel is the centre row, 3 pixels inside the padding, where the
        // side-coloured block is drawn.
        int centreY = settings.PanelHeight / 2, blockX = settings.Padding + 3;

        // Long 2 from 100 at 101: +2 in profit.
        var profit = useCase.ToRenderData(new TestPosition(100m, 2m), currentPrice: 101m, tickSize: 0.1m);
        // The profit is worked out by the use case as (101 − 100) × 2 = 2, since TestPosition's
        // own UnrealizedProfit is always 0.
        Assert.Equal((2m, true), (profit.UnrealizedProfit, profit.IsLong));
        // The canvas is set again before each Update, and every update draws over the same bitmap.
        context.SetCanvas(canvas);
        session.Update(profit);
        Assert.True(session.IsVisible);
        Assert.Equal(ToSk(scheme.LongBackground), bitmap.GetPixel(blockX, centreY));
        // Text pixels are anti-aliased, so a wide tolerance is used; any pixel near the profit
        // colour is enough.
        Assert.True(CountPixels(bitmap, scheme.ProfitText, tolerance: 40) > 0);
        Assert.Equal(0, CountPixels(bitmap, scheme.LossText, tolerance: 40));

        // Short 2 from 100 at 101: -2, a loss.
        var loss = useCase.ToRenderData(new TestPosition(100m, -2m), currentPrice: 101m, tickSize: 0.1m);
        // (101 − 100) × −2 = −2, and the negative amount makes the position short.
        Assert.Equal((-2m, false), (loss.UnrealizedProfit, loss.IsLong));
        context.SetCanvas(canvas);
        session.Update(loss);
        Assert.Equal(ToSk(scheme.ShortBackground), bitmap.GetPixel(blockX, centreY));
        Assert.True(CountPixels(bitmap, scheme.LossText, tolerance: 40) > 0);
        Assert.Equal(0, CountPixels(bitmap, scheme.ProfitText, tolerance: 40));

        // No position: the panel hides and draws nothing but its background.
        context.SetCanvas(canvas);
        session.Update(useCase.ToRenderData(new TestPosition(0m, 0m), currentPrice: 101m, tickSize: 0.1m));
        Assert.False(session.IsVisible);
        // When hidden the panel reports zero height, and the two visibility events are raised once
        // each, shown first and then hidden.
        Assert.Equal(0, session.CurrentHeight);
        Assert.Equal(new[] { true, false }, shown);
        Assert.Equal(ToSk(scheme.Background), bitmap.GetPixel(blockX, centreY));
    }

    [Fact]
    public void Render_colour_parses_rgb_and_rgba_hex_and_refuses_anything_else()
    {
        // Six hex digits give an opaque colour with alpha 255.
        Assert.Equal(new RenderColor(0x1B, 0x23, 0x27, 255), RenderColor.FromHex("#1B2327"));
        // The eighth and ninth characters are the alpha, 0x50 = 80.
        Assert.Equal(new RenderColor(255, 215, 0, 80), RenderColor.FromHex("#FFD70050"));
        // Input is refused when the '#' is missing, when there are 5 or 7 digits, when a character
        // is not hex, and when the string is empty; ThrowsAny also accepts subclasses of
        // FormatException.
        foreach (var bad in new[] { "FFD700", "#FFD70", "#FFD7005", "#GGD700", "" })
            Assert.ThrowsAny<FormatException>(() => RenderColor.FromHex(bad));
        Assert.Throws<ArgumentNullException>(() => RenderColor.FromHex(null!));
    }

    [Fact]
    public async Task An_exported_theme_imports_with_every_colour_it_had()
    {
        await using var host = TestHost.Create();
        var sharing = host.Get<ThemeSharingService>();
        // A random name and folder keep this theme apart from others in the shared custom-theme
        // storage.
        var name = "Day " + Guid.NewGuid().ToString("N")[..6];
        var folder = Path.Combine(TestHost.DataFolder, "themes-" + Guid.NewGuid().ToString("N"));
        var light = RenderThemeDefinition.Light(name);

        // Export returns how many themes it wrote, and the folder then holds exactly one file.
        Assert.Equal(1, await sharing.ExportThemes([light], folder));
        Assert.True((await sharing.ImportThemeFromFile(Directory.GetFiles(folder).Single())).Success);

        var stored = (await host.Get<ICustomThemeStorage>().Load()).Single(t => t.Name == name);
        // Comparing the serialised order-book section checks every colour in it at once.
        Assert.Equal(JsonSerializer.Serialize(light.OrderBook), JsonSerializer.Serialize(stored.OrderBook));
        Assert.Equal(RenderColor.FromHex("#F8F9FA"), stored.OrderBook.Background);
        // A fully transparent colour keeps its zero alpha through export and import.
        Assert.Equal(0, stored.OrderBook.BidQuantityBackground.A);
    }

    /// <summary>
    /// Draws the ladder through the use case's session: 12 bids from 100.0 down and 12 asks from 100.1
    /// up, bids best first and asks worst first, as the publishers list them; returns the sync state it reported.
    /// </summary>
    private static (RenderSyncState Sync, SKBitmap Bitmap) DrawLadder(OrderBookRenderSession session, OrderBookColorScheme scheme)
    {
        RenderSyncState? sync = null;
        session.SyncStateUpdated += s => sync = s;
        session.Initialize(new RenderArea(0, 0, Width, Height), new OrderBookRenderSettings());
        session.UpdateColorScheme(scheme);
        session.SetTickSize(0.1m);
        // Bids run 100.0, 99.9 down to 98.9, best first; the last, 98.9, is given quantity 10 so
        // volumes are not all equal.
        var bids = Enumerable.Range(0, 12).Select(i => new OrderBookLevel(new Price(100.0m - i * 0.1m), new Quantity(i == 11 ? 10m : 1m))).ToList();
        // Asks run 101.2 down to 100.1, worst first, so the best ask comes last.
        var asks = Enumerable.Range(0, 12).Select(i => new OrderBookLevel(new Price(101.2m - i * 0.1m), new Quantity(1m))).ToList();
        var data = session.ToRenderData(new OrderBookUpdate(new Symbol("BTCUSDT"), bids, asks, 1, 1));

        // The canvas is disposed after drawing, while the bitmap keeps its pixels and goes to the
        // caller.
        var bitmap = new SKBitmap(Width, Height);
        using var canvas = new SKCanvas(bitmap);
        ((OrderBookSkiaRenderContext)session.Context).SetCanvas(canvas);
        session.Update(data);
        // The session reports its sync state during Update; null here means no report was made.
        Assert.NotNull(sync);
        return (sync, bitmap);
    }

    /// <summary>
    /// Counts pixels across one row whose RGB channels each lie within the tolerance of the colour
    /// and whose alpha matches exactly.
    /// </summary>
    private static int CountPixels(SKBitmap bitmap, int y, RenderColor colour, int tolerance = 0)
    {
        var count = 0;
        for (var x = 0; x < bitmap.Width; x++)
            if (Near(bitmap.GetPixel(x, y), colour, tolerance))
                count++;
        return count;
    }

    /// <summary>
    /// Sums the row count over every row, for colours whose position is unknown, such as text.
    /// </summary>
    private static int CountPixels(SKBitmap bitmap, RenderColor colour, int tolerance)
    {
        var count = 0;
        for (var y = 0; y < bitmap.Height; y++)
            count += CountPixels(bitmap, y, colour, tolerance);
        return count;
    }

    /// <summary>
    /// Alpha is compared exactly even with a tolerance, because blended fills and scheme colours
    /// used here are opaque.
    /// </summary>
    private static bool Near(SKColor pixel, RenderColor colour, int tolerance) =>
        Math.Abs(pixel.Red - colour.R) <= tolerance && Math.Abs(pixel.Green - colour.G) <= tolerance
        && Math.Abs(pixel.Blue - colour.B) <= tolerance && pixel.Alpha == colour.A;

    /// <summary>
    /// Blends the top colour at the given alpha over an opaque colour, channel by channel, with
    /// integer division; the result is opaque.
    /// </summary>
    private static RenderColor Blend(RenderColor top, byte alpha, RenderColor under) => new(
        (byte)((top.R * alpha + under.R * (255 - alpha)) / 255),
        (byte)((top.G * alpha + under.G * (255 - alpha)) / 255),
        (byte)((top.B * alpha + under.B * (255 - alpha)) / 255),
        255);

    /// <summary>
    /// Converts to SkiaSharp's colour with the same channels, for exact pixel comparison.
    /// </summary>
    private static SKColor ToSk(RenderColor colour) => new(colour.R, colour.G, colour.B, colour.A);

    /// <summary>
    /// A fixed BTCUSDT position; HasPosition follows a non-zero amount, and the sign of the amount
    /// gives the side.
    /// </summary>
    private sealed record TestPosition(decimal EntryPrice, decimal PositionAmt) : IPosition
    {
        public string Symbol => "BTCUSDT";
        public decimal UnrealizedProfit => 0m;
        public bool HasPosition => PositionAmt != 0m;
    }
}
