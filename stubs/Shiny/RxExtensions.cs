// Stand-in for Shiny's Rx helpers (namespace Shiny).
using System;

namespace Shiny
{
    public static class RxExtensions
    {
        /// <summary>
        /// Sends one value, then completes.
        /// </summary>
        public static void Respond<T>(this IObserver<T> ob, T value)
        {
            ob.OnNext(value);
            ob.OnCompleted();
        }
    }
}
