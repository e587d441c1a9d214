using System;
using System.Threading;

namespace Dravora.Core.Threading
{
    public static class SyncContextAsyncCallback
    {
        /// <summary>
        /// The returned callback posts the caller's callback to the SynchronizationContext that is
        /// current now; with none, it is the caller's callback itself.
        /// </summary>
        public static AsyncCallback Wrap(AsyncCallback callback)
        {
            SynchronizationContext context = SynchronizationContext.Current;
            if (context == null)
            {
                return callback;
            }

            return ar => context.Post(state => callback((IAsyncResult)state), ar);
        }
    }
}
