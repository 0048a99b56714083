/*
 * Stand-in for the Halfling engine library's time value: a span of seconds that can be added and
 * compared. MinValue is so far in the past that adding minutes to it neither overflows nor leaves
 * it.
 */
namespace Halfling.Timing
{
    public readonly struct Time
    {
        public static readonly Time MinValue = new Time(double.MinValue);

        readonly double _seconds;

        Time(double seconds)
        {
            _seconds = seconds;
        }

        public static Time FromMinutes(double minutes) => new Time(minutes * 60);
        internal static Time FromSeconds(double seconds) => new Time(seconds);

        public static Time operator +(Time a, Time b) => new Time(a._seconds + b._seconds);
        public static bool operator >(Time a, Time b) => a._seconds > b._seconds;
        public static bool operator <(Time a, Time b) => a._seconds < b._seconds;
    }
}
