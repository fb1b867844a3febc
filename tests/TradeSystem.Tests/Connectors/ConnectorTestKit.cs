/*
 * Shared waits and signatures for connector tests. First and Collector.WaitFor turn asynchronous
 * output into one awaited item, and both give up with a TimeoutException once Timeout has passed.
 * The hash helpers recompute what a signed request should carry, so a test can compare it with the
 * headers a server recorded.
 */
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Security.Cryptography;
using System.Text;

namespace TradeSystem.Tests;

/// <summary>Small waits and signatures shared by the Gate.io, KuCoin and Bybit connector tests.</summary>
internal static class ConnectorTestKit
{
    /// <summary>
    /// Thirty seconds bounds every wait in this class, and tests also hand it to server-side waits.
    /// </summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    /// <summary>Subscribes now and completes with the first item that matches (a few seconds at most).</summary>
    public static Task<T> First<T>(IObservable<T> source, Func<T, bool>? match = null) =>
        source.Where(match ?? (_ => true)).FirstAsync().ToTask().WaitAsync(Timeout);

    /// <summary>A callback-fed list and a wait for an item in it.</summary>
    public sealed class Collector<T>
    {
        private readonly List<T> _items = new();

        public void Add(T item) { lock (_items) _items.Add(item); }

        /// <summary>
        /// Returns a copy made under the lock, so the caller can search it while callbacks keep
        /// adding from other threads.
        /// </summary>
        public IReadOnlyList<T> Items { get { lock (_items) return _items.ToList(); } }

        public async Task<T> WaitFor(Func<T, bool> match)
        {
            var deadline = DateTime.UtcNow + Timeout;
            while (true)
            {
                var items = Items;
                var index = items.ToList().FindIndex(item => match(item));
                if (index >= 0) return items[index];
                // The deadline is checked only after a scan, so one last look is taken even when
                // it has already passed.
                if (DateTime.UtcNow > deadline) throw new TimeoutException($"No matching item among {Items.Count}.");
                await Task.Delay(20);
            }
        }
    }

    public static string HmacHex(HMAC hmac, string text) =>
        Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    public static string HmacSha512Hex(string secret, string text) => HmacHex(new HMACSHA512(Encoding.UTF8.GetBytes(secret)), text);

    public static string HmacSha256Hex(string secret, string text) => HmacHex(new HMACSHA256(Encoding.UTF8.GetBytes(secret)), text);

    /// <summary>
    /// Same key and text as HmacSha256Hex but encoded as base64, the form the KuCoin tests compare
    /// their KC-API-SIGN and KC-API-PASSPHRASE headers against.
    /// </summary>
    public static string HmacSha256Base64(string secret, string text) =>
        Convert.ToBase64String(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(text)));

    public static string Sha512Hex(string text) => Convert.ToHexString(SHA512.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
}
