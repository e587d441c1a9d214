/*
 * Invokes event handlers only when one is subscribed, so callers need not test the delegate for
 * null themselves.
 */
using System;

namespace Dravora.Core.Util
{
    public static class EventHelper
    {
        /// <summary>
        /// Invokes the handler when there is one.
        /// </summary>
        public static void Raise<T>(EventHandler<T> handler, object sender, T e)
        {
            // A null delegate means there are no subscribers, and invoking it would throw
            // NullReferenceException.
            if (handler != null)
            {
                handler(sender, e);
            }
        }

        public static void Raise(EventHandler handler, object sender, EventArgs e)
        {
            if (handler != null)
            {
                handler(sender, e);
            }
        }
    }
}
