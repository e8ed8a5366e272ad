/*
 * Supplies the system-clock Unix time used as a fallback, and millisecond intervals measured from
 * Environment.TickCount, which changes to the system clock do not affect.
 */
using System;
using System.Security;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using GoldLimiterShared.Helpers;

namespace Timing
{
    class TickClock
    {
        public decimal GetUnixTime()
        {
            // Uses UtcNow, so the time zone does not matter; results before 1970 are clamped to
            // zero.
            TimeSpan span = DateTime.UtcNow - new DateTime(1970, 1, 1);
            if (span.TotalSeconds < 0)
            {
                return 0;
            }
            else
            {
                return (decimal)span.TotalSeconds;
            }
        }

        [DllImport("Kernel32.dll")]
        private static extern bool QueryPerformanceCounter(out long performanceCount);
        [DllImport("Kernel32.dll")]
        private static extern bool QueryPerformanceFrequency(out long frequency);

        private int startTickCount;

        public int CaptureTickCount()
        {
            // Kept in startTickCount as well as returned, but GetElapsedMs uses only the value
            // passed to it.
            startTickCount = Environment.TickCount;
            return startTickCount;
        }

        public decimal GetElapsedMs(int startTick)
        {
            // TickCount wraps roughly every 24.9 days; with default unchecked arithmetic, this
            // subtraction still gives the right interval across a wrap for spans shorter than
            // that.
            int elapsed = Environment.TickCount - startTick;
            return elapsed;
        }
    }
}
