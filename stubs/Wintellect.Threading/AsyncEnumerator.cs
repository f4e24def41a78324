// Stand-in for the Power Threading library's AsyncEnumerator<TResult>, which NuGet does not serve.
// It holds only the members that Valvilio.AMC calls, written from those callers.
using System;
using System.Collections.Generic;

namespace Wintellect.Threading.AsyncProgModel
{
    /// <summary>
    /// Drives an iterator that yields the number of End() callbacks it waits for before it goes on.
    /// </summary>
    public class AsyncEnumerator<TResult>
    {
        private readonly object gate = new object();
        private readonly Queue<IAsyncResult> completedResults = new Queue<IAsyncResult>();
        private IEnumerator<int> enumerator;
        private AsyncResult asyncResult;

        /// <summary>
        /// Callbacks fired less callbacks waited for: below zero while the iterator waits.
        /// </summary>
        private int callbackBalance;

        public TResult Result { get; set; }

        public static AsyncEnumerator<TResult> FromAsyncResult(IAsyncResult asyncResult)
        {
            return (AsyncEnumerator<TResult>)((AsyncResult)asyncResult).InitiatingObject;
        }

        public IAsyncResult BeginExecute(IEnumerator<int> enumerator, AsyncCallback callback, object state)
        {
            this.enumerator = enumerator;
            this.asyncResult = new AsyncResult(callback, state, this);
            this.Run(true);
            return this.asyncResult;
        }

        public TResult EndExecute(IAsyncResult asyncResult)
        {
            ((AsyncResult)asyncResult).EndInvoke();
            return this.Result;
        }

        public AsyncCallback End()
        {
            return result =>
                {
                    bool resume;
                    lock (this.gate)
                    {
                        this.completedResults.Enqueue(result);
                        resume = ++this.callbackBalance == 0;
                    }

                    if (resume)
                    {
                        this.Run(false);
                    }
                };
        }

        public IAsyncResult DequeueAsyncResult()
        {
            lock (this.gate)
            {
                return this.completedResults.Dequeue();
            }
        }

        private void Run(bool synchronously)
        {
            while (true)
            {
                bool hasMore;
                try
                {
                    hasMore = this.enumerator.MoveNext();
                }
                catch (Exception exception)
                {
                    this.Complete(exception, synchronously);
                    return;
                }

                if (!hasMore)
                {
                    this.Complete(null, synchronously);
                    return;
                }

                lock (this.gate)
                {
                    this.callbackBalance -= this.enumerator.Current;
                    if (this.callbackBalance < 0)
                    {
                        return;
                    }
                }
            }
        }

        private void Complete(Exception exception, bool synchronously)
        {
            this.enumerator.Dispose();
            this.asyncResult.SetAsCompleted(exception, synchronously);
        }
    }
}
