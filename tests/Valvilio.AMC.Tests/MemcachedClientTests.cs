/*
 * Exercises the client against a memcached process that the fixture starts on port 21211, with the
 * configuration read from amc.config. The tests cover conditional stores, check-and-set, append
 * and prepend, multi-get, counters, expiry, key checks and a performance counter. One client and
 * one server are shared by every test in the class through the fixture. Each test uses keys that
 * no other test touches. The private Set and Get helpers wrap the Begin/End pairs so a test reads
 * as plain calls.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using Valvilio.AMC.Operations;
using Valvilio.AMC.PerformanceCounters;
using PerformanceCounterInstaller = Valvilio.AMC.PerformanceCounters.PerformanceCounterInstaller;
using Xunit;

namespace Valvilio.AMC.Tests
{
    /// <summary>
    /// A class type, so the first test also round-trips an object besides string, int and DateTime.
    /// </summary>
    [Serializable]
    public class Point
    {
        public int X;
        public int Y;
    }

    /// <summary>
    /// xUnit builds one fixture for the test class and disposes it after the last test, so
    /// memcached is started once and killed once.
    /// </summary>
    public sealed class MemcachedClientFixture : IDisposable
    {
        /// <summary>
        /// Field initializers run in order, so the server is up and its port answers before the
        /// client below is built.
        /// </summary>
        private readonly MemcachedServer server = new MemcachedServer(21211);

        // The client is not disposed: on Mono its performance counters cannot remove their instance.
        public readonly MemcachedClient Client = new MemcachedClient(MemcachedServer.ReadConfiguration("amc.config"));

        public void Dispose()
        {
            this.server.Dispose();
        }
    }

    public class MemcachedClientTests : IClassFixture<MemcachedClientFixture>
    {
        private readonly MemcachedClient client;

        public MemcachedClientTests(MemcachedClientFixture fixture)
        {
            this.client = fixture.Client;
        }

        [Fact]
        public void SetThenGetReturnsTheStoredValueOfEachType()
        {
            // DateTime equality compares ticks, so the stored date must come back to the exact
            // tick, not just to the second.
            var now = DateTime.Now;
            Assert.True(this.Set("set.string", "hello"));
            Assert.True(this.Set("set.int", 42));
            Assert.True(this.Set("set.date", now));
            Assert.True(this.Set("set.object", new Point { X = 3, Y = 4 }));

            Assert.Equal("hello", this.Get<string>("set.string"));
            Assert.Equal(42, this.Get<int>("set.int"));
            Assert.Equal(now, this.Get<DateTime>("set.date"));
            var point = this.Get<Point>("set.object");
            Assert.Equal(3, point.X);
            Assert.Equal(4, point.Y);
        }

        [Fact]
        public void AValueOfManyReadsComesBackWhole()
        {
            // 800000 characters, large enough that the reply comes over many reads, which the
            // client must join before decoding.
            var large = new string('x', 800000);
            Assert.True(this.Set("large", large));
            Assert.Equal(large, this.Get<string>("large"));
        }

        [Fact]
        public void AGetOfAMissingKeyIsNoSuccess()
        {
            // Tests the decoder alone, with no server. A get reply of only END\r\n, which
            // memcached sends for a miss, must not count as success.
            Assert.False(OperationResponseDecoder.IsSuccess(new OperationResponse<string> { OperationName = "get", ServerResponse = Encoding.ASCII.GetBytes("END\r\n") }));
        }

        [Fact]
        public void AddStoresOnlyAnAbsentKey()
        {
            Assert.True(this.client.EndAdd<string>(this.client.BeginAdd(Item("add", "first"), null, null)));
            // The key is now present, so this add returns false and the first value stays.
            Assert.False(this.client.EndAdd<string>(this.client.BeginAdd(Item("add", "second"), null, null)));
            Assert.Equal("first", this.Get<string>("add"));
        }

        [Fact]
        public void ReplaceStoresOnlyAPresentKey()
        {
            // No set has run for this key yet, so replace fails; after the set below it succeeds.
            Assert.False(this.client.EndReplace<string>(this.client.BeginReplace(Item("replace", "first"), null, null)));
            this.Set("replace", "first");
            Assert.True(this.client.EndReplace<string>(this.client.BeginReplace(Item("replace", "second"), null, null)));
            Assert.Equal("second", this.Get<string>("replace"));
        }

        [Fact]
        public void RemoveDeletesAPresentKeyOnce()
        {
            this.Set("remove", "value");
            Assert.True(this.client.EndRemove(this.client.BeginRemove("remove", null, null)));
            // The second remove finds nothing, and a get of the removed key gives a null value.
            Assert.False(this.client.EndRemove(this.client.BeginRemove("remove", null, null)));
            Assert.Null(this.Get<string>("remove"));
        }

        [Fact]
        public void CheckAndSetStoresWithTheCasValueOfGetsAndRefusesItAfterwards()
        {
            this.Set("cas", "first");
            var item = this.client.EndGets<string>(this.client.BeginGets<string>("cas", null, null));
            Assert.Equal("first", item.Value);
            // A non-zero CAS value shows that gets really filled one in.
            Assert.NotEqual(0UL, item.CASValue);

            item.Value = "second";
            // The first check-and-set uses the CAS value from gets and succeeds. That store
            // changes the key's CAS value on the server, while the item keeps the old one, so the
            // second attempt is refused and the value stays "second".
            Assert.True(this.client.EndCheckAndSet<string>(this.client.BeginCheckAndSet(item, null, null)));
            item.Value = "third";
            Assert.False(this.client.EndCheckAndSet<string>(this.client.BeginCheckAndSet(item, null, null)));
            Assert.Equal("second", this.Get<string>("cas"));
        }

        [Fact]
        public void AppendAndPrependJoinStringsAndBytes()
        {
            this.Set("join.string", "b");
            Assert.True(this.client.EndAppend<string>(this.client.BeginAppend(Item("join.string", "c"), null, null)));
            // "b" with "c" appended and then "a" prepended reads back as "abc".
            Assert.True(this.client.EndPreAppend<string>(this.client.BeginPreAppend(Item("join.string", "a"), null, null)));
            Assert.Equal("abc", this.Get<string>("join.string"));

            // Byte arrays are joined too: the plain round trip is checked first, then 9 is
            // appended and 0 prepended to give 0, 1, 2, 3, 9.
            this.Set("join.bytes", new byte[] { 1, 2, 3 });
            Assert.Equal(new byte[] { 1, 2, 3 }, this.Get<byte[]>("join.bytes"));
            Assert.True(this.client.EndAppend<byte[]>(this.client.BeginAppend(Item("join.bytes", new byte[] { 9 }), null, null)));
            Assert.True(this.client.EndPreAppend<byte[]>(this.client.BeginPreAppend(Item("join.bytes", new byte[] { 0 }), null, null)));
            Assert.Equal(new byte[] { 0, 1, 2, 3, 9 }, this.Get<byte[]>("join.bytes"));
        }

        [Fact]
        public void GetMultipleReturnsHitsAndMissesInKeyOrder()
        {
            this.Set("multi.one", "one");
            this.Set("multi.two", "two");

            // The middle key is never set. Its item still carries its key, with a null value, and
            // the list keeps the order of the requested keys.
            var items = this.client.EndGetMultiple<string>(this.client.BeginGetMultiple<string>(new[] { "multi.one", "multi.missing", "multi.two" }, null, null));

            Assert.Equal(new[] { "multi.one", "multi.missing", "multi.two" }, items.Select(i => i.CacheKey));
            Assert.Equal(new[] { "one", null, "two" }, items.Select(i => i.Value));
        }

        [Fact]
        public void IncrementAndDecrementReturnTheNewValue()
        {
            // 10 + 5 = 15, then 15 - 3 = 12; each End call returns the counter after the change as
            // a ulong.
            Assert.True(this.client.EndSetValueForIncrement(this.client.BeginSetValueForIncrement("counter", 10, null, null)));
            Assert.Equal(15UL, this.client.EndIncrement(this.client.BeginIncrement("counter", 5, null, null)));
            Assert.Equal(12UL, this.client.EndDecrement(this.client.BeginDecrement("counter", 3, null, null)));
        }

        [Fact]
        public void AnItemIsGoneAfterItsLifeTime()
        {
            var item = Item("lifetime", "short");
            item.LifeTime = TimeSpan.FromSeconds(1);
            Assert.True(this.client.EndSet<string>(this.client.BeginSet(item, null, null)));

            // The wait is 2.5 seconds for a 1-second lifetime, which leaves margin because
            // memcached counts expiry in whole seconds.
            Thread.Sleep(2500);

            Assert.Null(this.Get<string>("lifetime"));
        }

        [Fact]
        public void AKeyWithASpaceIsRefused()
        {
            Assert.Throws<ArgumentException>(() => this.client.BeginGet<string>("bad key", null, null));
        }

        [Fact]
        public void AnOperationMovesItsPerformanceCounter()
        {
            // The counter is opened read-only. Tests in this assembly run one at a time, so no
            // other Set runs between the two readings and this Set must move RawValue by exactly
            // 1. The category already exists because MemcachedServer's static constructor installs
            // it.
            using (var sets = new PerformanceCounter(PerformanceCounterInstaller.PerformanceCounterCategoryName, "# of Set operations per second", true))
            {
                var before = sets.RawValue;
                this.Set("counted", "value");
                Assert.Equal(before + 1, sets.RawValue);
            }
        }

        private static CacheItem<T> Item<T>(string key, T value)
        {
            return new CacheItem<T> { CacheKey = key, Value = value };
        }

        private bool Set<T>(string key, T value)
        {
            return this.client.EndSet<T>(this.client.BeginSet(Item(key, value), null, null));
        }

        /// <summary>
        /// A miss comes back as the item's default Value, which the tests check as null.
        /// </summary>
        private T Get<T>(string key)
        {
            return this.client.EndGet<T>(this.client.BeginGet<T>(key, null, null)).Value;
        }
    }
}
