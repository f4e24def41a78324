/*
 * Defines the asynchronous memcached client as Begin/End method pairs. Each Begin call takes an
 * AsyncCallback and a state object and returns an IAsyncResult. The caller passes that
 * IAsyncResult to the matching End method to get the outcome. Store-style calls end with a bool,
 * reads end with an ICacheItem<T> or a collection of them, and the counter calls end with a ulong.
 * The client is disposable.
 */
using System;
using System.Collections.Generic;

namespace Valvilio.AMC
{
    public interface IMemcachedClient : IDisposable
    {
        IAsyncResult BeginAdd<T>(ICacheItem<T> cacheItem, AsyncCallback callback, object state);

        /// <summary>
        /// The type argument must match the one given to BeginAdd, because End has no other way to
        /// learn it.
        /// </summary>
        bool EndAdd<T>(IAsyncResult asyncResult);

        IAsyncResult BeginReplace<T>(ICacheItem<T> cacheItem, AsyncCallback callback, object state);

        bool EndReplace<T>(IAsyncResult asyncResult);

        IAsyncResult BeginRemove(string cacheKey, AsyncCallback callback, object state);

        bool EndRemove(IAsyncResult asyncResult);

        IAsyncResult BeginGet<T>(string cacheKey, AsyncCallback callback, object state);

        ICacheItem<T> EndGet<T>(IAsyncResult asyncResult);

        IAsyncResult BeginGets<T>(string cacheKey, AsyncCallback callback, object state);

        ICacheItem<T> EndGets<T>(IAsyncResult asyncResult);

        IAsyncResult BeginAppend<T>(ICacheItem<T> cacheItem, AsyncCallback callback, object state);

        bool EndAppend<T>(IAsyncResult asyncResult);

        IAsyncResult BeginPreAppend<T>(ICacheItem<T> cacheItem, AsyncCallback callback, object state);

        bool EndPreAppend<T>(IAsyncResult asyncResult);

        IAsyncResult BeginCheckAndSet<T>(ICacheItem<T> cacheItem, AsyncCallback callback, object state);

        bool EndCheckAndSet<T>(IAsyncResult asyncResult);

        /// <summary>
        /// Asks for many keys in one request. EndGetMultiple returns a collection, which is typed
        /// by T just as a single read is.
        /// </summary>
        IAsyncResult BeginGetMultiple<T>(ICollection<string> cacheKeys, AsyncCallback callback, object state);

        ICollection<ICacheItem<T>> EndGetMultiple<T>(IAsyncResult asyncResult);

        /// <summary>
        /// Seeds a counter key with a starting value. BeginIncrement and BeginDecrement then adjust
        /// that value by the given amount.
        /// </summary>
        IAsyncResult BeginSetValueForIncrement(string cacheKey, ulong initialValue, AsyncCallback callback, object state);

        bool EndSetValueForIncrement(IAsyncResult asyncResult);

        IAsyncResult BeginIncrement(string cacheKey, ulong incrementBy, AsyncCallback callback, object state);

        ulong EndIncrement(IAsyncResult asyncResult);

        IAsyncResult BeginDecrement(string cacheKey, ulong decrementBy, AsyncCallback callback, object state);

        ulong EndDecrement(IAsyncResult asyncResult);

        IAsyncResult BeginSet<T>(ICacheItem<T> cacheItem, AsyncCallback callback, object state);

        bool EndSet<T>(IAsyncResult asyncResult);
    }
}
