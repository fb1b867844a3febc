/*
 * Declares asynchronous load and save of favorites as a string-to-integer map, where Load returns
 * a mutable Dictionary.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TradeSystem.Abstractions.Settings;

public interface IScreenerFavoritesStorage
{
    Task<Dictionary<string, int>> Load();

    Task Save(IReadOnlyDictionary<string, int> favorites);
}
