/*
 * Where listing data came from: an official exchange API, an aggregator or a scraper.
 */
namespace TradeSystem.Core.Listings;

public enum ListingSource
{
    OfficialExchangeApi,
    Aggregator,
    Scraper
}
