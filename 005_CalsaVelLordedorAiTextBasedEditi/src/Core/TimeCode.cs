/*
 * A time position or length in the host's time units, kept with the words in the project's custom
 * data. Nanos holds the same units as the host's Timecode, so FromTimecode and Timecode.FromNanos
 * convert both ways without scaling. FrameRate and FrameCount describe the frame grid the time was
 * taken from. ToString writes hours, minutes, seconds and milliseconds with the current culture's
 * decimal separator, e.g. "00:01:02.500".
 */
using System;
using System.Globalization;

namespace CalsaVel.Lordedor.Ai.TextBasedEditing.Core
{
    [Serializable]
    public class TimeCode : IComparable<TimeCode>
    {
        public long Nanos { get; set; }
        public long FrameCount { get; set; }
        public double FrameRate { get; set; }

        public static TimeCode FromTimecode(Timecode timecode)
        {
            return new TimeCode
            {
                Nanos = timecode.Nanos,
                FrameCount = timecode.FrameCount,
                FrameRate = timecode.FrameRate
            };
        }

        /// <summary>
        /// The frame count is the number of whole frames at the given rate that fit in the time.
        /// </summary>
        public static TimeCode FromNanos(long nanos, int frameRate)
        {
            return Create(nanos, frameRate);
        }

        private static TimeCode Create(long nanos, double frameRate)
        {
            double milliseconds = Timecode.FromNanos(nanos).ToMilliseconds();
            return new TimeCode
            {
                Nanos = nanos,
                FrameRate = frameRate,
                FrameCount = (long)Math.Floor(milliseconds * frameRate / 1000.0)
            };
        }

        public bool IsEmpty()
        {
            return Nanos == 0;
        }

        public int CompareTo(TimeCode other)
        {
            if (other == null)
            {
                return 1;
            }

            return Nanos.CompareTo(other.Nanos);
        }

        /// <summary>
        /// Sums and differences keep the left operand's frame rate, or the right one's when the
        /// left has none.
        /// </summary>
        public static TimeCode operator +(TimeCode a, TimeCode b)
        {
            return Create(a.Nanos + b.Nanos, a.FrameRate != 0 ? a.FrameRate : b.FrameRate);
        }

        public static TimeCode operator -(TimeCode a, TimeCode b)
        {
            return Create(a.Nanos - b.Nanos, a.FrameRate != 0 ? a.FrameRate : b.FrameRate);
        }

        public static bool operator <(TimeCode a, TimeCode b)
        {
            return a.Nanos < b.Nanos;
        }

        public static bool operator >(TimeCode a, TimeCode b)
        {
            return a.Nanos > b.Nanos;
        }

        public static bool operator <=(TimeCode a, TimeCode b)
        {
            return a.Nanos <= b.Nanos;
        }

        public static bool operator >=(TimeCode a, TimeCode b)
        {
            return a.Nanos >= b.Nanos;
        }

        public override string ToString()
        {
            TimeSpan span = TimeSpan.FromMilliseconds(Math.Round(Math.Abs(Timecode.FromNanos(Nanos).ToMilliseconds())));
            string sign = Nanos < 0 ? "-" : "";
            return string.Format(CultureInfo.CurrentCulture, "{0}{1:00}:{2:00}:{3:00}{4}{5:000}",
                sign, (int)span.TotalHours, span.Minutes, span.Seconds,
                CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator, span.Milliseconds);
        }
    }
}
