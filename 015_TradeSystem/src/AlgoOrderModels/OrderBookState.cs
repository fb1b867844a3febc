/*
 * Keeps a per-symbol order book built from snapshot and delta messages whose levels arrive as
 * price and quantity strings. Each side is held three ways under the same prices: a sorted map of
 * parsed levels, a cache of the original strings, and a sorted key set that orders those strings
 * for checksum checks. Every add or remove touches all three, which keeps them aligned. Trimming
 * caps the book size for shallow channels. Publishing copies the top levels into alternating
 * reusable lists and pushes them to the subject.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reactive.Subjects;
using Microsoft.Extensions.Logging;
using TradeSystem.Core.Common;
using TradeSystem.Core.OrderBook;

namespace AlgoOrderModels;

internal sealed partial class OrderBookState
{
	/// <summary>
	/// Used only as an initial capacity for the string caches and the publish buffers.
	/// </summary>
	private const int ObStringCacheMaxEntries = 400;

	private readonly Symbol _symbol;
	private readonly Subject<OrderBookUpdate> _subject;
	private readonly Action _onChecksumMismatch;
	private readonly ILogger _logger;
	private readonly string _tag;

	/// <summary>
	/// Bids sort highest price first and asks lowest first, so enumerating either map starts at the
	/// best price.
	/// </summary>
	private readonly SortedDictionary<Price, Quantity> _bids = new(Comparer<Price>.Create((a, b) => b.CompareTo(a)));
	private readonly SortedDictionary<Price, Quantity> _asks = new();
	/// <summary>
	/// Key sets ordered the same way as the maps; the byte value is always set to 0 and only the
	/// keys matter.
	/// </summary>
	private readonly SortedDictionary<decimal, byte> _bidsOrder = new(Comparer<decimal>.Create((a, b) => b.CompareTo(a)));
	private readonly SortedDictionary<decimal, byte> _asksOrder = new();

	private readonly Dictionary<decimal, (string Price, string Qty)> _bidStrings = new(ObStringCacheMaxEntries);
	private readonly Dictionary<decimal, (string Price, string Qty)> _askStrings = new(ObStringCacheMaxEntries);

	private long _seqId = 0;
	private long? _prevSeqId = null;
	/// <summary>
	/// The default of 2000 disables trimming, because TrimCacheIfOversized acts only for depths
	/// from 1 to 1999. It also lets publishing send up to 2000 levels per side.
	/// </summary>
	private int _channelDepth = 2000;
	private bool _snapshotPublished;
	private bool _hasTopLevelInconsistency;
	private int _topLevelFixupAttemptCount;
	private int _consecutiveChecksumMismatchCount;

	/// <summary>
	/// Two lists per side are alternated between publishes, so a published list is cleared and
	/// refilled on the publish after next. Subscribers must copy any levels they keep longer than
	/// that.
	/// </summary>
	private readonly List<OrderBookLevel>[] _bidDoubleBuffer = [new(ObStringCacheMaxEntries), new(ObStringCacheMaxEntries)];
	private readonly List<OrderBookLevel>[] _askDoubleBuffer = [new(ObStringCacheMaxEntries), new(ObStringCacheMaxEntries)];
	private int _bufferIndex;

	public OrderBookState(Symbol symbol, Subject<OrderBookUpdate> subject, Action onChecksumMismatch, ILogger logger, string tag)
	{
		_symbol = symbol;
		_subject = subject;
		_onChecksumMismatch = onChecksumMismatch;
		_logger = logger;
		_tag = tag;
	}

	private static void ApplyLevelsAndPopulateCaches(
		List<List<string>>? rawLevels,
		SortedDictionary<Price, Quantity> into,
		Dictionary<decimal, (string Price, string Qty)> strings,
		SortedDictionary<decimal, byte> order)
	{
		// A null list leaves the book unchanged. Levels with fewer than two entries or with
		// unparsable numbers are skipped. Here a zero quantity is stored as a level, unlike in
		// deltas.
		if (rawLevels is null) return;
		foreach (var level in rawLevels)
		{
			if (level is { Count: >= 2 } &&
				decimal.TryParse(level[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var priceDecimal) &&
				decimal.TryParse(level[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var qtyDecimal))
			{
				var price = new Price(priceDecimal);
				into[price] = new Quantity(qtyDecimal);
				// The raw strings are kept rather than the parsed decimals because the checksum
				// hashes the exact text, where 1.50 and 1.5 differ.
				strings[priceDecimal] = (level[0], level[1]);
				order[priceDecimal] = 0;
			}
		}
	}

	private static void ApplyDeltasAndPopulateCaches(
		List<List<string>>? rawLevels,
		SortedDictionary<Price, Quantity> into,
		Dictionary<decimal, (string Price, string Qty)> strings,
		SortedDictionary<decimal, byte> order)
	{
		if (rawLevels is null) return;
		foreach (var level in rawLevels)
		{
			if (level is { Count: >= 2 } &&
				decimal.TryParse(level[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var priceDecimal) &&
				decimal.TryParse(level[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var qtyDecimal))
			{
				var price = new Price(priceDecimal);
				// A zero quantity deletes the price from all three collections; removing a price
				// that is absent does nothing.
				if (qtyDecimal == 0)
				{
					into.Remove(price);
					strings.Remove(priceDecimal);
					order.Remove(priceDecimal);
				}
				else
				{
					into[price] = new Quantity(qtyDecimal);
					strings[priceDecimal] = (level[0], level[1]);
					order[priceDecimal] = 0;
				}
			}
		}
	}

	/// <summary>
	/// Walks the ordered key sets from the best price and takes the cached strings of at most 25
	/// levels per side. Keys without a cached string are skipped and do not count toward the 25.
	/// </summary>
	private bool ChecksumMatches(int expectedChecksum)
	{
		var bidPriceList = new List<string>(25);
		var bidQtyList = new List<string>(25);
		var count = 0;
		foreach (var key in _bidsOrder.Keys)
		{
			if (count >= 25) break;
			if (_bidStrings.TryGetValue(key, out var tuple))
			{
				bidPriceList.Add(tuple.Price);
				bidQtyList.Add(tuple.Qty);
				count++;
			}
		}

		var askPriceList = new List<string>(25);
		var askQtyList = new List<string>(25);
		count = 0;
		foreach (var key in _asksOrder.Keys)
		{
			if (count >= 25) break;
			if (_askStrings.TryGetValue(key, out var tuple))
			{
				askPriceList.Add(tuple.Price);
				askQtyList.Add(tuple.Qty);
				count++;
			}
		}

		return Checksum.MatchesChecksum(
			bidPriceList,
			bidQtyList,
			askPriceList,
			askQtyList,
			expectedChecksum);
	}

	private void TrimCacheIfOversized()
	{
		var max = _channelDepth;
		// Example: a depth of 50 gives a threshold of 150. A side is trimmed only once it exceeds
		// 150 levels, and it then keeps its first 70 levels (depth plus 20).
		if (max <= 0 || max >= 2000) return;

		var threshold = max * 3;
		var removeCount = max + 20;

		if (_bids.Count > threshold)
			TrimSortedDictionary(_bids, _bidStrings, _bidsOrder, removeCount);
		if (_asks.Count > threshold)
			TrimSortedDictionary(_asks, _askStrings, _asksOrder, removeCount);
	}

	private static void TrimSortedDictionary(
		IDictionary<Price, Quantity> dict,
		IDictionary<decimal, (string Price, string Qty)> strings,
		IDictionary<decimal, byte> order,
		int countToKeep)
	{
		// Collects the keys past the first countToKeep in the map's own order, so bids keep the
		// highest prices and asks the lowest. Removal runs after the enumeration because a
		// SortedDictionary cannot be changed while it is being enumerated.
		if (dict.Count <= countToKeep) return;
		var toRemoveKeys = new List<Price>(dict.Count - countToKeep);
		var pos = 0;
		foreach (var k in dict.Keys)
		{
			if (pos >= countToKeep) toRemoveKeys.Add(k);
			pos++;
		}

		foreach (var k in toRemoveKeys)
		{
			dict.Remove(k);
			strings.Remove(k.Value);
			order.Remove(k.Value);
		}
	}

	private void PublishOrderBookUpdate()
	{
		var index = _bufferIndex;
		// Flips the index before filling, so the next call writes to the other list.
		_bufferIndex = 1 - _bufferIndex;

		var bidListBuffer = _bidDoubleBuffer[index];
		var askListBuffer = _askDoubleBuffer[index];
		bidListBuffer.Clear();
		askListBuffer.Clear();

		var count = 0;
		foreach (var kvp in _bids)
		{
			if (count >= _channelDepth) break;
			bidListBuffer.Add(new OrderBookLevel(kvp.Key, kvp.Value));
			count++;
		}

		count = 0;
		foreach (var kvp in _asks)
		{
			if (count >= _channelDepth) break;
			askListBuffer.Add(new OrderBookLevel(kvp.Key, kvp.Value));
			count++;
		}

		// Asks were gathered lowest first. Reversing them puts both sides in descending price
		// order, with the best ask last.
		askListBuffer.Reverse();

		// The current sequence id fills two fields, and the previous id, which may be null, fills
		// the third.
		var updateObj = new OrderBookUpdate(
			_symbol,
			bidListBuffer,
			askListBuffer,
			_seqId,
			_seqId,
			_prevSeqId
		);
		_subject.OnNext(updateObj);
	}
}
