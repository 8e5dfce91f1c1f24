using System;

namespace CardSetup.Utils
{
    public static class EventHandlerExtensions
    {
        public static void FireSafe(this EventHandler eventHandler, object sender, EventArgs e)
        {
            // Copies the delegate first, so a handler removed on another thread cannot make it
            // null between the check and the call.
            EventHandler handler = eventHandler;
            if (handler != null)
            {
                handler(sender, e);
            }
        }

        public static void FireSafe<T>(this EventHandler<T> eventHandler, object sender, T e) where T : EventArgs
        {
            EventHandler<T> handler = eventHandler;
            if (handler != null)
            {
                handler(sender, e);
            }
        }
    }
}
