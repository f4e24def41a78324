namespace Valvilio.AMC
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using Configuration;
    using Network;
    using Operations;
    using PerformanceCounters;
    using Serialization;
    using Wintellect.Threading.AsyncProgModel;

    /// <summary>
    /// Provides access to all memcached operations.
    /// </summary>
    public class MemcachedClient : IMemcachedClient
    {
        /// <summary>
        /// Provides access to CacheItem serialization
        /// </summary>
        private readonly ItemSerializer itemSerializer = new ItemSerializer();

        /// <summary>
        /// Provides convenient socket operation requests
        /// </summary>
        private readonly ISocketWorker socketWorker;

        /// <summary>
        /// Initializes a new instance of the <see cref="MemcachedClient"/> class using the application default configurationsection
        /// </summary>
        public MemcachedClient()
            : this((MemcachedClientConfiguration)ConfigurationManager.GetSection("valvilio.amc"))
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MemcachedClient"/> class using the supplied configurationsection instance
        /// </summary>
        /// <param name="configuration">The <see cref="MemcachedClientConfiguration"/> configurationsection.</param>
        public MemcachedClient(MemcachedClientConfiguration configuration)
            : this(new SocketWorker(new ServerPool(configuration ?? throw new ArgumentNullException("configuration")), TimeSpan.FromSeconds(configuration.ConnectionTimeout)))
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MemcachedClient"/> class.
        /// Mainly intended for unit testing, but can be used to modify the MemcachedClient instance during runtime.
        /// </summary>
        /// <param name="socketWorker">ISocketWorker instance to use</param>
        public MemcachedClient(ISocketWorker socketWorker)
        {
            // This constructor does not check for null, so a null worker surfaces on the first
            // operation or on Dispose.
            this.socketWorker = socketWorker;
        }

        /// <summary>
        /// Clean up resources
        /// </summary>
        public void Dispose()
        {
            this.socketWorker.Dispose();
        }

        /// <summary>
        /// Begin the Add command
        /// </summary>
        /// <typeparam name="T">The object type was try to add</typeparam>
        /// <param name="cacheItem">The item you want to add</param>
        /// <param name="callback">Callback in case you choose a async style</param>
        /// <param name="state">The state</param>
        /// <returns>A <see cref="IAsyncResult"/> instance</returns>
        public IAsyncResult BeginAdd<T>(ICacheItem<T> cacheItem, AsyncCallback callback, object state)
        {
            // The item's lifetime is passed as the expiry, and serialization fills in the payload
            // on the same operation object before it is sent.
            var operation = new AddOperation { Key = cacheItem.CacheKey, Expiry = cacheItem.LifeTime };
            this.itemSerializer.Serialize(typeof(T), cacheItem.Value, operation);

            return this.socketWorker.BeginSocketOperation<T>(operation, callback, state);
        }

        /// <summary>
        /// End the Add command
        /// </summary>
        /// <typeparam name="T">The object type wa're trying to add</typeparam>
        /// <param name="asyncResult">Result from <see cref="BeginAdd{T}"/> call</param>
        /// <returns>Result from the Add command</returns>
        public bool EndAdd<T>(IAsyncResult asyncResult)
        {
            OperationResponse<T> response = this.socketWorker.EndSocketOperation<T>(asyncResult);
            // This returns only the success flag. Whether the response shows a failed add of an
            // existing key is left to OperationResponseDecoder.
            return OperationResponseDecoder.IsSuccess(response);
        }

        /// <summary>
        /// Begin the Replace command
        /// </summary>
        /// <typeparam name="T">The object type we're replacing</typeparam>
        /// <param name="cacheItem">The item to replace</param>
        /// <param name="callback">Callback in case you choose a asynch style</param>
        /// <param name="state">The state</param>
        /// <returns>A <see cref="IAsyncResult"/> instance</returns>
        public IAsyncResult BeginReplace<T>(ICacheItem<T> cacheItem, AsyncCallback callback, object state)
        {
            var operation = new ReplaceOperation { Key = cacheItem.CacheKey, Expiry = cacheItem.LifeTime };
            this.itemSerializer.Serialize(typeof(T), cacheItem.Value, operation);

            return this.socketWorker.BeginSocketOperation<T>(operation, callback, state);
        }

        /// <summary>
        /// End the Replace command
        /// </summary>
        /// <typeparam name="T">The object type we're trying to replace</typeparam>
        /// <param name="asyncResult">Result from <see cref="BeginReplace{T}"/> call</param>
        /// <returns>Result from the Replace command</returns>
        public bool EndReplace<T>(IAsyncResult asyncResult)
        {
            OperationResponse<T> response = this.socketWorker.EndSocketOperation<T>(asyncResult);
            return OperationResponseDecoder.IsSuccess(response);
        }

        /// <summary>
        /// Begin the remove from the cache command
        /// </summary>
        /// <param name="cacheKey">The cachekey of item you want to remove</param>
        /// <param name="callback">Callback in case you choose a async style</param>
        /// <param name="state">The state</param>
        /// <returns>A <see cref="IAsyncResult"/> instance</returns>
        public IAsyncResult BeginRemove(string cacheKey, AsyncCallback callback, object state)
        {
            // A null key skips key validation and then fails during server lookup.
            var operation = new DeleteOperation { Key = cacheKey };

            return this.socketWorker.BeginSocketOperation<string>(operation, callback, state);
        }

        /// <summary>
        /// End the remove from the cache command
        /// </summary>
        /// <param name="asyncResult">Result from <see cref="BeginRemove"/> call</param>
        /// <returns>Result from the remove command</returns>
        public bool EndRemove(IAsyncResult asyncResult)
        {
            // The response type has to be string to match the BeginSocketOperation<string> call
            // above, so the same enumerator result type is recovered.
            OperationResponse<string> response = this.socketWorker.EndSocketOperation<string>(asyncResult);
            return OperationResponseDecoder.IsSuccess(response);
        }

        /// <summary>
        /// Begin the Get by cachekey command
        /// </summary>
        /// <typeparam name="T">The object type you want to get out of the cache</typeparam>
        /// <param name="cacheKey">The cachekey of the item you want to retreive</param>
        /// <param name="callback">Callback in case you choose a async style</param>
        /// <param name="state">The state</param>
        /// <returns>A <see cref="IAsyncResult"/> instance</returns>
        public IAsyncResult BeginGet<T>(string cacheKey, AsyncCallback callback, object state)
        {
            var operation = new GetOperation { Key = cacheKey };

            return this.socketWorker.BeginSocketOperation<T>(operation, callback, state);
        }

        /// <summary>
        /// End the Get by cachekey command.
        /// </summary>
        /// <typeparam name="T">The object type you want to get out of the cache</typeparam>
        /// <param name="asyncResult">Result from <see cref="BeginGet{T}"/> call</param>
        /// <returns>An ICacheItem containing the item you were looking for if it was found in the system</returns>
        public ICacheItem<T> EndGet<T>(IAsyncResult asyncResult)
        {
            var response = this.socketWorker.EndSocketOperation<T>(asyncResult);

            // The CAS value is copied onto the result so that it can be passed to BeginCheckAndSet
            // later.
            return new CacheItem<T> { CacheKey = response.CacheKey, CASValue = response.CASValue, Value = OperationResponseDecoder.DecodeResponse<T>(response) };
        }

        /// <summary>
        /// Begin the Gets by cachekey command.
        /// </summary>
        /// <typeparam name="T">The object type you want to get</typeparam>
        /// <param name="cacheKey">The cachekey of the item you want to retreive</param>
        /// <param name="callback">Callback in case you choose a async style</param>
        /// <param name="state">The state</param>
        /// <returns>A <see cref="IAsyncResult"/> instance</returns>
        public IAsyncResult BeginGets<T>(string cacheKey, AsyncCallback callback, object state)
        {
            // This uses the "gets" command name, which SocketWorker counts under the same Gets
            // performance counter as a plain get.
            var operation = new GetsOperation { Key = cacheKey };

            return this.socketWorker.BeginSocketOperation<T>(operation, callback, state);
        }

        /// <summary>
        /// End the Gets by cachekey command.
        /// </summary>
        /// <typeparam name="T">The object type you want to retreive</typeparam>
        /// <param name="asyncResult">Result from <see cref="BeginGets{T}"/> call</param>
        /// <returns>An ICacheItem wit hthe object you asked for if the object was found in the cache</returns>
        public ICacheItem<T> EndGets<T>(IAsyncResult asyncResult)
        {
            var response = this.socketWorker.EndSocketOperation<T>(asyncResult);

            T result = OperationResponseDecoder.DecodeResponse<T>(response);

            return new CacheItem<T> { Value = result, CacheKey = response.CacheKey, CASValue = response.CASValue };
        }

        /// <summary>
        /// Begin Append command.
        /// Note that this command doesn't perform as you'd want. You can't add structures this way, due
        /// to the serialization schema chosen for memcached (what can you do, it's a C app)
        /// </summary>
        /// <remarks>
        /// I recommend using the Prepend instead, but it's up to you ofcourse.
        /// </remarks>
        /// <typeparam name="T">The object type available in the cache</typeparam>
        /// <param name="cacheItem">The extension you want to add to an existing item in the cache</param>
        /// <param name="callback">Callback in case you choose a async style</param>
        /// <param name="state">The state</param>
        /// <returns>A <see cref="IAsyncResult"/> instance</returns>
        public IAsyncResult BeginAppend<T>(ICacheItem<T> cacheItem, AsyncCallback callback, object state)
        {
            Operation operation = new AppendOperation { Key = cacheItem.CacheKey, Expiry = cacheItem.LifeTime };
            this.itemSerializer.Serialize(typeof(T), cacheItem.Value, operation);

            return this.socketWorker.BeginSocketOperation<T>(operation, callback, state);
        }

        /// <summary>
        /// End for the Append command call
        /// </summary>
        /// <remarks>
        /// I recommend using the Prepend instead, but it's up to you ofcourse.
        /// </remarks>
        /// <typeparam name="T">The object type available in the cache</typeparam>
        /// <param name="asyncResult">Result from <see cref="BeginAppend{T}"/> call</param>
        /// <returns>Result from the Append command</returns>
        public bool EndAppend<T>(IAsyncResult asyncResult)
        {
            var response = this.socketWorker.EndSocketOperation<T>(asyncResult);
            return OperationResponseDecoder.IsSuccess(response);
        }

        /// <summary>
        /// Begin Prepend command
        /// </summary>
        /// <typeparam name="T">The object type available in the cache</typeparam>
        /// <param name="cacheItem">The extension to an object in cache you want to perform</param>
        /// <param name="callback">Callback in case you choose a async style</param>
        /// <param name="state">The state</param>
        /// <returns>A <see cref="IAsyncResult"/> instance</returns>
        public IAsyncResult BeginPreAppend<T>(ICacheItem<T> cacheItem, AsyncCallback callback, object state)
        {
            Operation operation = new PrependOperation { Key = cacheItem.CacheKey, Expiry = cacheItem.LifeTime };
            this.itemSerializer.Serialize(typeof(T), cacheItem.Value, operation);

            return this.socketWorker.BeginSocketOperation<T>(operation, callback, state);
        }

        /// <summary>
        /// End Prepend command
        /// </summary>
        /// <typeparam name="T">The object type available in the cache</typeparam>
        /// <param name="asyncResult">Result from <see cref="BeginPreAppend{T}"/> call</param>
        /// <returns>Result from the Prepend command</returns>
        public bool EndPreAppend<T>(IAsyncResult asyncResult)
        {
            var response = this.socketWorker.EndSocketOperation<T>(asyncResult);
            return OperationResponseDecoder.IsSuccess(response);
        }

        /// <summary>
        /// Begin CAS command
        /// </summary>
        /// <typeparam name="T">The object type available in the cache</typeparam>
        /// <param name="cacheItem">The object you want to check against the cache and perform the operation with</param>
        /// <param name="callback">Callback in case you choose a async style</param>
        /// <param name="state">The state</param>
        /// <returns>A <see cref="IAsyncResult"/> instance</returns>
        public IAsyncResult BeginCheckAndSet<T>(ICacheItem<T> cacheItem, AsyncCallback callback, object state)
        {
            // The CAS value should come from an earlier EndGets or EndGet result for the same key.
            Operation operation = new CASOperation { Key = cacheItem.CacheKey, Expiry = cacheItem.LifeTime, CasValue = cacheItem.CASValue };
            this.itemSerializer.Serialize(typeof(T), cacheItem.Value, operation);

            return this.socketWorker.BeginSocketOperation<T>(operation, callback, state);
        }

        /// <summary>
        /// End CAS command
        /// </summary>
        /// <typeparam name="T">The object type available in the cache</typeparam>
        /// <param name="asyncResult">Result from <see cref="BeginCheckAndSet{T}"/> call</param>
        /// <returns>Result from the CAS command</returns>
        public bool EndCheckAndSet<T>(IAsyncResult asyncResult)
        {
            var response = this.socketWorker.EndSocketOperation<T>(asyncResult);
            return OperationResponseDecoder.IsSuccess(response);
        }

        /// <summary>
        /// Begin get multiple, or Multi get as it is most often refered to
        /// </summary>
        /// <typeparam name="T">The object type you want to retreive</typeparam>
        /// <param name="cacheKeys">A list with all the cachekeys you want to retreive</param>
        /// <param name="callback">Callback in case you choose a async style</param>
        /// <param name="state">The state</param>
        /// <returns>A <see cref="IAsyncResult"/> instance</returns>
        public IAsyncResult BeginGetMultiple<T>(ICollection<string> cacheKeys, AsyncCallback callback, object state)
        {
            // The whole batch shares one enumerator, so the caller sees a single IAsyncResult that
            // completes only when every key has been fetched.
            AsyncEnumerator<ICollection<ICacheItem<T>>> ae = new AsyncEnumerator<ICollection<ICacheItem<T>>>();

            return ae.BeginExecute(this.DoGetMultiple<T>(ae, cacheKeys), callback, state);
        }

        /// <summary>
        /// End get multiple, or Multi get as it is most often refered to
        /// </summary>
        /// <typeparam name="T">The object type you want to retreive</typeparam>
        /// <param name="asyncResult">Result from <see cref="BeginGetMultiple{T}"/> call</param>
        /// <returns>A collection with all the objects of type T you were looking for and that were found in the cache</returns>
        public ICollection<ICacheItem<T>> EndGetMultiple<T>(IAsyncResult asyncResult)
        {
            // This rethrows the first failure from any single key, and no partial results are
            // returned.
            return AsyncEnumerator<ICollection<ICacheItem<T>>>.FromAsyncResult(asyncResult).EndExecute(asyncResult);
        }

        /// <summary>
        /// Begin Set to initial value command
        /// </summary>
        /// <remarks>
        /// This command sets the memcached value for a given cachekey to a underlying string
        /// representation of the initial value. This is needed for the Increment/Decrement provided by Memcached.
        /// </remarks>
        /// <param name="cacheKey">The key to perform the initial Set against</param>
        /// <param name="initialValue">The initial value to place</param>
        /// <param name="callback">Callback in case you choose a async style</param>
        /// <param name="state">The state</param>
        /// <returns>A <see cref="IAsyncResult"/> instance</returns>
        public IAsyncResult BeginSetValueForIncrement(string cacheKey, ulong initialValue, AsyncCallback callback, object state)
        {
            // No expiry is set here, unlike the other store commands.
            Operation initialOperation = new SetOperation { Key = cacheKey };
            // The number is stored as decimal text. For example, 42 becomes "42", which the incr
            // and decr commands can use.
            this.itemSerializer.Serialize(typeof(string), Convert.ToString(initialValue), initialOperation);

            return this.socketWorker.BeginSocketOperation<string>(initialOperation, callback, state);
        }

        /// <summary>
        /// End Set to initial value command
        /// </summary>
        /// <param name="asyncResult">Result from <see cref="BeginSetValueForIncrement"/> call</param>
        /// <returns>Result from the Set command</returns>
        public bool EndSetValueForIncrement(IAsyncResult asyncResult)
        {
            OperationResponse<string> response = this.socketWorker.EndSocketOperation<string>(asyncResult);
            return OperationResponseDecoder.IsSuccess(response);
        }

        /// <summary>
        /// Begin Increment command
        /// </summary>
        /// <remarks>
        /// Note that you first have to place the initial value using <see cref="BeginSetValueForIncrement"/>.
        /// </remarks>
        /// <param name="cacheKey">The cachekey of the object you want to increment</param>
        /// <param name="incrementBy">The amount to increment by</param>
        /// <param name="callback">Callback in case you choose a async style</param>
        /// <param name="state">The state</param>
        /// <returns>A <see cref="IAsyncResult"/> instance</returns>
        public IAsyncResult BeginIncrement(string cacheKey, ulong incrementBy, AsyncCallback callback, object state)
        {
            // The amount is written into the command line as decimal text by the operation's
            // ToString.
            Operation operation = new IncrementOperation { Key = cacheKey, Data = incrementBy };

            return this.socketWorker.BeginSocketOperation<ulong>(operation, callback, state);
        }

        /// <summary>
        /// End Increment command
        /// </summary>
        /// <param name="asyncResult">Result from <see cref="BeginIncrement"/> call</param>
        /// <returns>New value reported by memcached</returns>
        public ulong EndIncrement(IAsyncResult asyncResult)
        {
            var response = this.socketWorker.EndSocketOperation<ulong>(asyncResult);
            // The reply is decoded as the new counter value. A missing key depends on how
            // DecodeUlongResponse handles it.
            return OperationResponseDecoder.DecodeUlongResponse(response);
        }

        /// <summary>
        /// Being Decrement command
        /// </summary>
        /// <remarks>
        /// Note that you first have to place the initial value using <see cref="BeginSetValueForIncrement"/>.
        /// </remarks>
        /// <param name="cacheKey">The cachekey of the object you want to increment</param>
        /// <param name="decrementBy">The amount to decrement by</param>
        /// <param name="callback">Callback in case you choose a async style</param>
        /// <param name="state">The state</param>
        /// <returns>A <see cref="IAsyncResult"/> instance</returns>
        public IAsyncResult BeginDecrement(string cacheKey, ulong decrementBy, AsyncCallback callback, object state)
        {
            // The Data property is sent as decimal text.
            Operation operation = new DecrementOperation { Key = cacheKey, Data = decrementBy };

            return this.socketWorker.BeginSocketOperation<ulong>(operation, callback, state);
        }

        /// <summary>
        /// End Decrement command
        /// </summary>
        /// <param name="asyncResult">Result from <see cref="BeginDecrement"/> call</param>
        /// <returns>New value reported by memcached</returns>
        public ulong EndDecrement(IAsyncResult asyncResult)
        {
            var response = this.socketWorker.EndSocketOperation<ulong>(asyncResult);
            return OperationResponseDecoder.DecodeUlongResponse(response);
        }

        /// <summary>
        /// Begin Set command
        /// </summary>
        /// <typeparam name="T">The object type available in the cache</typeparam>
        /// <param name="cacheItem">The object containing the object you want to store in the cache</param>
        /// <param name="callback">Callback in case you choose a async style</param>
        /// <param name="state">The state</param>
        /// <returns>A <see cref="IAsyncResult"/> instance</returns>
        public IAsyncResult BeginSet<T>(ICacheItem<T> cacheItem, AsyncCallback callback, object state)
        {
            Operation operation = new SetOperation { Key = cacheItem.CacheKey, Expiry = cacheItem.LifeTime };
            this.itemSerializer.Serialize(typeof(T), cacheItem.Value, operation);

            return this.socketWorker.BeginSocketOperation<T>(operation, callback, state);
        }

        /// <summary>
        /// End Set command
        /// </summary>
        /// <typeparam name="T">The object type available in the cache</typeparam>
        /// <param name="asyncResult">Result from <see cref="BeginSet{T}"/> call</param>
        /// <returns>Result from the Set command</returns>
        public bool EndSet<T>(IAsyncResult asyncResult)
        {
            var response = this.socketWorker.EndSocketOperation<T>(asyncResult);
            return OperationResponseDecoder.IsSuccess(response);
        }

        /// <summary>
        /// Actual work worker, enumerates through a list of cachekeys and performs one get/our of the requests at a time.
        /// </summary>
        /// <typeparam name="T">The cach item type we're expecting to find</typeparam>
        /// <param name="ae">We're using the Wintellect.Threading.Async lib, this provides us the environment we need to make async calls fun</param>
        /// <param name="cacheKeys">All cache keys we need to process</param>
        /// <returns>The number of pending operations to wait for at each step</returns>
        private IEnumerator<int> DoGetMultiple<T>(AsyncEnumerator<ICollection<ICacheItem<T>>> ae, ICollection<string> cacheKeys)
        {
            // The result keeps the order of cacheKeys, because replies are dequeued in completion
            // order and then paired with a fresh loop over the keys.
            var result = new List<ICacheItem<T>>();

            // Each yield waits for the previous get to finish, so the keys are fetched one after
            // another and not in parallel.
            foreach (string cacheKey in cacheKeys)
            {
                // Key validation happens inside BeginSocketOperation, so an invalid key throws
                // while the enumerator is running.
                var operation = new GetOperation { Key = cacheKey };
                this.socketWorker.BeginSocketOperation<T>(operation, ae.End(), null);
                yield return 1;
            }

            // The second pass must enumerate the same number of keys as the first, or
            // DequeueAsyncResult will run out of queued results.
            foreach (string cacheKey in cacheKeys)
            {
                // Because the first loop already waited for each get, all the results are queued
                // by the time this loop runs.
                var response = this.socketWorker.EndSocketOperation<T>(ae.DequeueAsyncResult());

                var cacheItem = new CacheItem<T>
                    {
                        CacheKey = response.CacheKey,
                        CASValue = response.CASValue,
                        Value = OperationResponseDecoder.DecodeResponse<T>(response)
                    };

                result.Add(cacheItem);
            }

            // Keys that were not found still produce an entry here, holding whatever the decoder
            // returns for a miss.
            ae.Result = result;
        }
    }
}
