/*
 * Keeps one process-wide set of exception-type patterns and tests exception type names against it.
 * Initialize (or ReInitialize) lowercases a comma- or space-separated list, splits it and replaces
 * the whole set. IsIgnoreException lowercases a type name and reports whether any stored pattern
 * matches it. Matching turns each pattern into an anchored, case-insensitive regex in which "*" is
 * a wildcard.
 */
using System;
using Wintellect.PowerCollections;
using System.Text.RegularExpressions;
using WelreRel.DotNetAgent.Logging;

namespace DotNetAgent.Trackers.Exceptions
{
    public class ExceptionFilter
    {
        /// <summary>
        /// Static and shared by every caller, so a call to Initialize changes filtering for all
        /// trackers at once.
        /// </summary>
        private static readonly Set<string> exceptionTypes = new Set<string>();
        static string PATTERN_A = @"\A";
        static string PATTERN_Z = @"\z";
        static Regex regexSpecialChars = new Regex(@"\.|\$|\^|\{|\[|\(|\||\)|\*|\+|\?|\\");
        static RegexOptions options = RegexOptions.IgnoreCase;

       
        /// <summary>
        /// A null list is treated as empty, which clears all filters and leaves nothing ignored.
        /// </summary>
        public static void Initialize(string filters)
        {
            try
            {
                if (filters == null) filters = string.Empty;
                filters = filters.ToLower();
                // split on every comma and space, dropping empty entries

                string[] ignoredExceptionTypes = filters.Split(new char[] {','," "[0]}, StringSplitOptions.RemoveEmptyEntries);

                // Clearing before adding makes each call a full replacement rather than a merge
                // with the earlier filters.
                exceptionTypes.Clear();
                if (ignoredExceptionTypes.Length > 0)
                {
                    exceptionTypes.AddMany(ignoredExceptionTypes);
                }

                AgentLogger.Instance.Log.InfoFormat("Exception Filter initialized with values: {0}", exceptionTypes);

            }
            catch (Exception exception)
            {   
                // On failure the set may already be cleared, so a bad call can leave no filters
                // active.
                AgentLogger.Instance.Log.ErrorFormat("Exception : {0}", exception.ToString());
            }                                                      
        }

        public static void ReInitialize(string filters)
        {
             Initialize(filters);
        }

        /// <summary>
        /// Checks every pattern and does not stop at the first match. A null exceptionType throws
        /// on ToLower, and the empty catch then turns that into false.
        /// </summary>
        public static bool IsIgnoreException(string exceptionType)
        {
            bool isIgnorable = false;
            try
            {
                foreach (var excepTypePattern in exceptionTypes)
                {
                    if (IsMatch(exceptionType.ToLower(), excepTypePattern))
                    {
                        isIgnorable = true;
                    }
                }
            }
            catch
            {}
            return isIgnorable;
        }

        /// <summary>
        /// The pattern "system.io.*" becomes "system.io.~" and is escaped to "system\.io\.~". It
        /// then becomes "\Asystem\.io\..*\z". That matches "system.io.ioexception" but not
        /// "mysystem.io.x", because \A and \z force a match of the whole name.
        /// </summary>
        private static bool IsMatch(string exceptionType, string excepTypePattern)
        {
            // The wildcard is swapped to "~" first so the escaping step below leaves it alone; it
            // becomes ".*" only after the other special characters are escaped.
            excepTypePattern = excepTypePattern.Replace("*", "~");
            string excepTypePatternRegexStr = PATTERN_A +
                                              regexSpecialChars.Replace(excepTypePattern, ch => @"\" + ch).
                                                                Replace("~", ".*") +
                                              PATTERN_Z;
            return Regex.IsMatch(exceptionType, excepTypePatternRegexStr, options);
        }
    }
}
