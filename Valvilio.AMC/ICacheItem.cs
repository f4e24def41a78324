/*
 * Describes one cache entry: its key, untyped value, lifetime and compare-and-swap token.
 */
using System;

namespace Valvilio.AMC
{
    public interface ICacheItem
    {
        ulong CASValue { get; set; }
        string CacheKey { get; set; }
        object Value { get; set; }
        TimeSpan LifeTime { get; set; }
    }
}
