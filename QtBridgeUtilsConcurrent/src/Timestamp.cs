/*
 * Returns Stopwatch tick values that strictly increase across all threads, because reading the
 * clock, comparing it and storing the result all happen under one lock.
 */
using System.Diagnostics;

namespace Qt.Bridge.Utils.Concurrent
{
    public static class Timestamp
    {
        private static readonly object criticalSection = new object();
        private static long lastTimestamp = 0;

        public static long Next()
        {
            lock (criticalSection)
            {
                var timestamp = Stopwatch.GetTimestamp();

                // If the clock hasn't advanced, step one past the last value: last 100, read 100,
                // returns 101.
                if (timestamp <= lastTimestamp)
                    timestamp = lastTimestamp + 1;
                return lastTimestamp = timestamp;
            }
        }
    }
}
