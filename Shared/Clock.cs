/*
 * Returns the current UTC time through one static method.
 */
using System;

namespace Oblatix.ManicTime.Shared
{
    public static class Clock
    {
        public static DateTime DateTimeUtcNow()
        {
            return DateTime.UtcNow;
        }
    }
}
