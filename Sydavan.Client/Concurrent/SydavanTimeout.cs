using System;

namespace Sydavan.Client.Concurrent
{
    internal static class SydavanTimeout
    {
        /// <summary>
        /// No time limit: -1 millisecond, as System.Threading.Timeout.Infinite.
        /// </summary>
        public static readonly TimeSpan InfiniteTimeSpan = new TimeSpan(0, 0, 0, 0, -1);
    }
}
