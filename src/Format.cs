/*
 * Turns the modules' values into the short texts the bar shows. Each result stays within the
 * width template that the module's Measure reserves.
 */
using System;

namespace StatBar
{
    internal static class Format
    {
        private static readonly string[] Units = { "B", "KB", "MB", "GB", "TB" };

        public static string Percent(double value)
        {
            return String.Format("{0:0} %", value);
        }

        /// <summary>
        /// Steps of 1024 and at most three digits, with one decimal below 10: "512 B", "1.5 GB",
        /// "238 GB". Whole bytes never get a decimal.
        /// </summary>
        public static string Bytes(double value)
        {
            int unit = 0;
            // 999.5 would round to four digits, so it moves up a unit as well.
            while (value >= 999.5 && unit < Units.Length - 1)
            {
                value /= 1024;
                unit++;
            }
            string number = unit > 0 && value < 9.95 ? String.Format("{0:0.0}", value) : String.Format("{0:0}", value);
            return number + " " + Units[unit];
        }

        public static string Rate(double bytesPerSecond)
        {
            return Bytes(bytesPerSecond) + "/s";
        }

        /// <summary>
        /// Hours and minutes: "1 h 25 min", or "40 min" under an hour.
        /// </summary>
        public static string Duration(TimeSpan time)
        {
            int hours = (int)time.TotalHours;
            return hours > 0
                ? String.Format("{0} h {1} min", hours, time.Minutes)
                : String.Format("{0} min", time.Minutes);
        }

        /// <summary>
        /// Days, hours and minutes, shaped like "99 d 00:00".
        /// </summary>
        public static string Uptime(TimeSpan time)
        {
            return String.Format("{0} d {1:00}:{2:00}", (int)time.TotalDays, time.Hours, time.Minutes);
        }

        /// <summary>
        /// ISO 8601 week number: the week belongs to the year that holds its Thursday.
        /// </summary>
        public static int IsoWeek(DateTime date)
        {
            DateTime thursday = date.Date.AddDays(3 - ((int)date.DayOfWeek + 6) % 7);
            return (thursday.DayOfYear - 1) / 7 + 1;
        }
    }
}
