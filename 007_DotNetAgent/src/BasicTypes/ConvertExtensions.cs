/*
 * Turns day names into DayOfWeek values without regard to case. It accepts the full name, a
 * three-letter form or a two-letter form. The object overload turns its argument into a string
 * first and then uses the same rules.
 */
using System;

namespace DotNetAgent.BasicTypes
{
    public static class ConvertExtensions
    {
        /// <summary>
        /// Converts string to corresponding DayOfWeek enums
        /// </summary>
        /// <param name="dayOfWeek"></param>
        /// <returns></returns>
        public static DayOfWeek ToDayOfWeek(this string dayOfWeek)
        {
            // Null or empty input gives Sunday instead of throwing.
            if(String.IsNullOrEmpty(dayOfWeek))
                return DayOfWeek.Sunday;

            // Lower-casing makes "WED", "Wed" and "wed" all reach the Wednesday case.
            switch (dayOfWeek.ToLower())
            {
                case "sunday":
                case "sun":
                case "su":
                    return DayOfWeek.Sunday;
                case "monday":
                case "mon":
                case "mo":
                    return DayOfWeek.Monday;
                case "tuesday":
                case "tue":
                case "tu":
                    return DayOfWeek.Tuesday;
                case "wednesday":
                case "wed":
                case "we":
                    return DayOfWeek.Wednesday;
                case "thursday":
                case "thu":
                case "th":
                    return DayOfWeek.Thursday;
                case "friday":
                case "fri":
                case "fr":
                    return DayOfWeek.Friday;
                case "saturday":
                case "sat":
                case "sa":
                    return DayOfWeek.Saturday;
                // Any other text throws, including forms with spaces such as " mon" or longer
                // abbreviations like "tues".
                default:
                    throw new InvalidCastException("The input string is not of the required format");
            }
        }


        public static DayOfWeek ToDayOfWeek(this object dayOfWeek)
        {
            // A null object becomes an empty string, which gives Sunday. The integer 3 becomes "3"
            // and throws, while DayOfWeek.Monday becomes "Monday" and maps back.
            string str = Convert.ToString(dayOfWeek);
            return ToDayOfWeek(str);
        }
    }
}
