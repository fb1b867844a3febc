using StandInServer;
using TradeSystem.Core.Common;
using TradeSystem.Core.Listings;
using TradeSystem.UseCases.Listings;
using static TradeSystem.Tests.ServiceTestSupport;

namespace TradeSystem.Tests;

/// <summary>Listings: the started coordinator seeds from the announcement sources and relays their changes.</summary>
public class ListingsTests
{
    [Fact]
    public async Task An_upcoming_listing_is_seeded_at_start_and_its_launch_is_relayed_and_stored()
    {
        await using var host = TestHost.Create();
        var upcoming = UniqueSymbol("NEW") + "USDT";
        var old = UniqueSymbol("OLD") + "USDT";
        // The three listing times, 10 s ahead, 40 days back and 3 s ahead, set up the upcoming,
        // past and non-USDT cases that the assertions below tell apart.
        var now = DateTimeOffset.UtcNow;
        host.Server.AddHttpRoute("GET", "/api/v3/exchangeInfo", $$$"""
            {"symbols":[
              {"symbol":"{{{upcoming}}}","status":"TRADING","baseAsset":"NEW","quoteAsset":"USDT","listingTime":{{{now.AddSeconds(10).ToUnixTimeMilliseconds()}}}},
              {"symbol":"{{{old}}}","status":"TRADING","baseAsset":"OLD","quoteAsset":"USDT","listingTime":{{{now.AddDays(-40).ToUnixTimeMilliseconds()}}}},
              {"symbol":"NEWBTC","status":"TRADING","baseAsset":"NEW","quoteAsset":"BTC","listingTime":{{{now.AddSeconds(3).ToUnixTimeMilliseconds()}}}}
            ]}
            """);
        var changes = new List<ListingChange>();
        // The subscription is made before StartAsync so that changes raised during start are
        // captured too; the lock guards the list, which the callback fills while the test thread
        // reads it.
        using var subscription = host.Get<SubscribeToListingsUseCase>().Execute().Subscribe(c => { lock (changes) changes.Add(c); });

        await host.Composition.StartAsync();

        var getListings = host.Get<GetListingsUseCase>();
        var filter = new ListingFilter { Exchanges = ["Aster"], MarketType = MarketType.Spot, SymbolContains = upcoming };
        // Seeded at start, still upcoming: the launch is 10 s away, longer than a slow start takes.
        Assert.Single(await getListings.Execute(filter, CancellationToken.None));
        // The 40-day-old pair must not be stored at all, not merely shown as live.
        Assert.Empty(await getListings.Execute(filter with { SymbolContains = old }, CancellationToken.None));
        Assert.Empty(await getListings.Execute(filter with { SymbolContains = "NEWBTC" }, CancellationToken.None));

        // Waits up to 30 s for the relayed change; the launch is due about 10 s after the route
        // was built.
        await Eventually(() => { lock (changes) return changes.Any(c => c.Listing.Symbol.Value == upcoming); }, "the launch to be relayed", seconds: 30);
        lock (changes)
        {
            var launch = changes.Single(c => c.Listing.Symbol.Value == upcoming);
            // One tuple comparison checks the change kind, the new status and the previous status
            // together.
            Assert.Equal((ListingChangeKind.StatusChanged, ListingStatus.Live, ListingStatus.Upcoming),
                (launch.Kind, launch.Listing.Status, launch.PreviousStatus));
        }
        // The store must agree with the relayed change and now hold the same single listing as
        // Live.
        Assert.Equal(ListingStatus.Live, Assert.Single(await getListings.Execute(filter, CancellationToken.None)).Status);
    }

    // The source polls once a minute; an upcoming pair gone from the next poll is removed from the store too.
    [Fact]
    public async Task An_upcoming_listing_gone_from_the_source_is_removed_from_the_store()
    {
        await using var host = TestHost.Create();
        var (gone, kept) = (UniqueSymbol("GONE") + "USDT", UniqueSymbol("KEPT") + "USDT");
        var launch = DateTimeOffset.UtcNow.AddDays(1).ToUnixTimeMilliseconds();
        // A launch one day ahead keeps both pairs upcoming for the whole test.
        string Pair(string symbol) => $$"""{"symbol":"{{symbol}}","status":"TRADING","baseAsset":"X","quoteAsset":"USDT","listingTime":{{launch}}}""";
        var route = new HttpRoute { Method = "GET", Path = "/api/v3/exchangeInfo", Body = $$"""{"symbols":[{{Pair(gone)}},{{Pair(kept)}}]}""" };
        host.Server.AddHttpRoute(route);
        await host.Composition.StartAsync();
        var getListings = host.Get<GetListingsUseCase>();
        var filter = new ListingFilter { Exchanges = ["Aster"], MarketType = MarketType.Spot, SymbolContains = gone };
        Assert.Single(await getListings.Execute(filter, CancellationToken.None));

        // The route object is the one the server holds, so changing its Body changes what the next
        // poll returns.
        route.Body = $$"""{"symbols":[{{Pair(kept)}}]}""";
        // 90 s leaves room for at least one full one-minute poll after the body changes.
        await Eventually(async () => (await getListings.Execute(filter, CancellationToken.None)).Count == 0, "the removal to reach the store", seconds: 90);
    }

    [Fact]
    public async Task A_gateio_contract_whose_launch_time_has_passed_is_stored_live_at_start()
    {
        await using var host = TestHost.Create();
        var symbol = UniqueSymbol("PRE") + "_USDT";
        // Gate.io's launch_time is in Unix seconds, not the milliseconds used by the exchangeInfo
        // route; here it lies 5 minutes in the past while the status still says prelaunch.
        host.Server.AddHttpRoute("GET", "/api/v4/futures/usdt/contracts",
            $$"""[{"name":"{{symbol}}","status":"prelaunch","launch_time":{{DateTimeOffset.UtcNow.AddMinutes(-5).ToUnixTimeSeconds()}}}]""");

        await host.Composition.StartAsync();

        var filter = new ListingFilter { Exchanges = ["GateIo"], MarketType = MarketType.Futures, SymbolContains = symbol };
        // The passed launch time wins over the prelaunch status, so the listing is stored as Live
        // right at start.
        Assert.Equal(ListingStatus.Live, Assert.Single(await host.Get<GetListingsUseCase>().Execute(filter, CancellationToken.None)).Status);
    }
}
