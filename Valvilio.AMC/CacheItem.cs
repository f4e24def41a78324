/*
 * Cache entry holding a typed value with its key, CAS value and lifetime; the non-generic
 * interface view casts assigned values to T.
 */
using System;

namespace Valvilio.AMC
{
    public class CacheItem<T> : ICacheItem<T>
    {
        public UInt64 CASValue { get; set; }
        public String CacheKey { get; set; }

        #region ICacheItem<T> Members
        public T Value { get; set; }
        object ICacheItem.Value
        {
            get { return this.Value; }
            set { this.Value = (T)value; }
        }

        public TimeSpan LifeTime { get; set; }
        #endregion
    }
}
