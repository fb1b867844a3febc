/*
 * Kinds of change to a listing: added, status change, schedule change or removed.
 */
namespace TradeSystem.Core.Listings;

public enum ListingChangeKind
{
    Added,
    StatusChanged,
    ScheduleChanged,
    Removed
}
