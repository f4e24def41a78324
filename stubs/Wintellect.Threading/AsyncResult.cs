// Stand-in for the Power Threading library's AsyncResult, which NuGet does not serve.
// It holds only the members that Valvilio.AMC calls, written from those callers.
using System;
using System.Threading;

namespace Wintellect.Threading.AsyncProgModel
{
    public class AsyncResult : IAsyncResult
    {
        private readonly AsyncCallback callback;
        private readonly ManualResetEvent completedEvent = new ManualResetEvent(false);
        private Exception exception;

        public AsyncResult(AsyncCallback callback, object state, object initiatingObject)
        {
            this.callback = callback;
            this.AsyncState = state;
            this.InitiatingObject = initiatingObject;
        }

        public object AsyncState { get; private set; }

        public WaitHandle AsyncWaitHandle
        {
            get { return this.completedEvent; }
        }

        public bool CompletedSynchronously { get; private set; }

        public bool IsCompleted { get; private set; }

        internal object InitiatingObject { get; private set; }

        public void SetAsCompleted(Exception exception, bool completedSynchronously)
        {
            this.exception = exception;
            this.CompletedSynchronously = completedSynchronously;
            this.IsCompleted = true;
            this.completedEvent.Set();

            if (this.callback != null)
            {
                this.callback(this);
            }
        }

        /// <summary>
        /// Waits for the operation to complete and throws the exception it completed with.
        /// </summary>
        internal void EndInvoke()
        {
            this.completedEvent.WaitOne();
            if (this.exception != null)
            {
                throw this.exception;
            }
        }
    }
}
