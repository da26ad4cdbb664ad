/*
 * Adds a Replace overload that replaces at most count occurrences, from left to right, using the
 * given string comparison.
 */
using System;

namespace DotNetAgent.Util
{
    public static class StringExtensionUtility
    {
        public static string Replace(this string originalString, string oldStringValue, string newStringValue, StringComparison comparisonType, int count)
        {
            int startIndex = 0;
            int counter = 0;
            while (counter < count)
            {
                startIndex = originalString.IndexOf(oldStringValue, startIndex, comparisonType);
                if (startIndex == -1) break;
                originalString = originalString.Substring(0, startIndex) + newStringValue + originalString.Substring(startIndex + oldStringValue.Length);
                counter++;
                // The search resumes after the inserted text, so that text is never matched again:
                // "a-a-a" with "a" to "b" and count 2 gives "b-b-a".
                startIndex += newStringValue.Length;
            }
            return originalString;
        }
    }
}
