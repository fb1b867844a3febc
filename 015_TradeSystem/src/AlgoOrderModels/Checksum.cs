/*
 * Checks an order book against an expected checksum by joining up to 25 bid and 25 ask levels into
 * one colon-separated string and hashing its UTF-8 bytes with CRC-32. MatchesChecksum chains
 * BuildChecksumSource and ComputeChecksum. The price and quantity strings are used as given, so
 * their exact text changes the result.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Reactive.Subjects;
using System.Text;
using Microsoft.Extensions.Logging;
using System.IO.Hashing;
using TradeSystem.Core.Common;
using TradeSystem.Core.OrderBook;

namespace AlgoOrderModels;

internal static class Checksum
{
	private const int OrderBookDepthForComparison = 25;

	public static bool MatchesChecksum(
		IReadOnlyList<string> bidPrices, IReadOnlyList<string> bidQuantities,
		IReadOnlyList<string> askPrices, IReadOnlyList<string> askQuantities,
		int expectedChecksum)
	{
		return ComputeChecksum(
			BuildChecksumSource(bidPrices, bidQuantities, askPrices, askQuantities)
		) == expectedChecksum;
	}

	internal static string BuildChecksumSource(
		IReadOnlyList<string> bidPrices, IReadOnlyList<string> bidQuantities,
		IReadOnlyList<string> askPrices, IReadOnlyList<string> askQuantities)
	{
		var bidCount = Math.Min(bidPrices.Count, OrderBookDepthForComparison);
		var askCount = Math.Min(askPrices.Count, OrderBookDepthForComparison);
		// Levels alternate bid then ask at each index. With one bid (1, 2) and asks (3, 4) and (5,
		// 6), the source is 1:2:3:4:5:6. The separator is left out only before the first entry.
		var interleaveCount = Math.Max(bidCount, askCount);

		var sb = new StringBuilder(interleaveCount * 40);
		for (var i = 0; i < interleaveCount; i++)
		{
			if (i < bidCount)
			{
				if (sb.Length > 0)
				{
					sb.Append(':');
				}
				sb.Append(bidPrices[i]);
				sb.Append(':');
				sb.Append(bidQuantities[i]);
			}

			if (i < askCount)
			{
				if (sb.Length > 0)
				{
					sb.Append(':');
				}
				sb.Append(askPrices[i]);
				sb.Append(':');
				sb.Append(askQuantities[i]);
			}
		}

		return sb.ToString();
	}

	private static int ComputeChecksum(string data)
	{
		// The unsigned CRC is cast to int, so in an unchecked context hashes above int.MaxValue
		// compare as negative values.
		return (int)Crc32.HashToUInt32(Encoding.UTF8.GetBytes(data));
	}
}
