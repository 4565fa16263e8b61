/*
 * String extension methods over System.Text.RegularExpressions for replacing, testing and
 * capturing. Each pattern overload builds a new Regex and hands it to the Regex overload; the
 * capture helpers skip group zero so only explicit groups are returned, and the As<T> forms
 * convert the captured text through ChangeTypeIncludingNullable. Query results are lazy, and most
 * lookups return null or default(T) when nothing matches, while FirstCaptureValueAs throws.
 */
namespace Tallavel.Agent.Common
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.ComponentModel;

    public static class RegexExtensions
    {
        public static string Sub(this string self, string pattern, string replacement)
        {
            var r = new Regex(pattern);
            // Only the first match is replaced: "aXbX".Sub("X", "-") gives "a-bX", whereas Gsub
            // gives "a-b-".
            return r.Replace(self, replacement, 1);
        }

        public static string Gsub(this string self, string pattern, string replacement)
        {
            var r = new Regex(pattern);
            return r.Replace(self, replacement);
        }

        public static string Strip(this string self, string pattern)
        {
            // Uses the static Regex.Replace, which caches the pattern, and removes every match.
            return Regex.Replace(self, pattern, string.Empty);
        }

        public static bool IsMatch(this string self, string pattern)
        {
            // Unlike the other helpers, this overload ignores case by default.
            return self.IsMatch(pattern, true);
        }

        public static bool IsMatch(this string self, string pattern, bool caseInsensitive)
        {
            var r = caseInsensitive
                        ? new Regex(pattern, RegexOptions.IgnoreCase)
                        : new Regex(pattern);

            return r.IsMatch(self);
        }

        public static IEnumerable<Match> Matches(this string self, string pattern)
        {
            return self.Matches(new Regex(pattern));
        }

        public static IEnumerable<Match> Matches(this string self, Regex regex)
        {
            // Cast adapts the non-generic MatchCollection to IEnumerable<Match>.
            return regex.Matches(self).Cast<Match>();
        }

        public static IEnumerable<string> MatchValues(this string self, string pattern)
        {
            return self.MatchValues(new Regex(pattern));
        }

        public static IEnumerable<string> MatchValues(this string self, Regex regex)
        {
            return from m in self.Matches(regex) select m.Value;
        }

        public static IEnumerable<Group> Captures(this string self, string pattern)
        {
            return self.Captures(new Regex(pattern));
        }

        // captures all groups, excluding match group zero
        public static IEnumerable<Group> Captures(this string self, Regex regex)
        {
            // Groups of every match are flattened in order, including groups that took no part,
            // which appear with an empty value: "(a)|(b)" on "b" yields "" and then "b".
            return from m in self.Matches(regex) from g in m.Groups.Cast<Group>().Skip(1) select g;
        }

        // captures all groups, excluding match group zero
        public static IEnumerable<string> CaptureValues(this string self, string pattern)
        {
            return self.CaptureValues(new Regex(pattern));
        }

        // captures all groups, excluding match group zero
        public static IEnumerable<string> CaptureValues(this string self, Regex regex)
        {
            return from m in self.Matches(regex) from g in m.Groups.Cast<Group>().Skip(1) select g.Value;
        }

        public static string NamedCaptureValue(this string self, string pattern, string groupName)
        {
            return self.NamedCaptureValue(new Regex(pattern), groupName);
        }

        /// <summary>
        /// Returns the named group of the first match, even when that group is empty, rather than
        /// trying later matches; it returns null only when there is no match or no group has that
        /// name.
        /// </summary>
        public static string NamedCaptureValue(this string self, Regex regex, string groupName)
        {
            if (self == null)
            {
                return null;
            }

            foreach (Match m in regex.Matches(self))
            {
                for (int i = 1; i < m.Groups.Count; i++)
                {
                    var g = m.Groups[i];
                    // GroupNameFromNumber gives unnamed groups their number as a name, so
                    // groupName "1" selects group 1.
                    if (regex.GroupNameFromNumber(i) != groupName)
                    {
                        continue;
                    }

                    return g.Value;
                }
            }

            return null;
        }

        // captures all match groups with a name
        public static Dictionary<string, string> NamedCaptureValues(this string self, Regex regex)
        {
            if (self == null)
            {
                return null;
            }

            var matchValuesMap = new Dictionary<string, string>();

            foreach (Match m in regex.Matches(self))
            {
                for (int i = 1; i < m.Groups.Count; i++)
                {
                    var g = m.Groups[i];
                    var groupName = regex.GroupNameFromNumber(i);
                    if (!string.IsNullOrEmpty(groupName))
                    {
                        matchValuesMap[groupName] = g.Value;
                    }
                }
            }

            return (matchValuesMap.Count > 0 ? matchValuesMap : null);
        }

        public static T NamedCaptureValueAs<T>(this string self, string pattern, string groupName)
        {
            return self.NamedCaptureValueAs<T>(new Regex(pattern), groupName);
        }

        public static T NamedCaptureValueAs<T>(this string self, Regex regex, string groupName)
        {
            if (self == null)
            {
                return default(T);
            }

            foreach (Match m in regex.Matches(self))
            {
                for (int i = 1; i < m.Groups.Count; i++)
                {
                    var g = m.Groups[i];
                    if (regex.GroupNameFromNumber(i) != groupName)
                    {
                        continue;
                    }

                    // Conversion errors propagate, such as FormatException for non-numeric text
                    // with T int; "(?<n>\d+)" on "x=42" with T int gives 42.
                    return (T)ChangeTypeIncludingNullable(g.Value, typeof(T));
                }
            }

            return default(T);
        }

        public static string FirstCaptureValue(this string self, string pattern)
        {
            return self.FirstCaptureValue(new Regex(pattern));
        }

        public static string FirstCaptureValue(this string self, Regex regex)
        {
            // This is group 1 of the first match; null when nothing matches or the pattern has no
            // explicit group.
            return (from m in self.Captures(regex)
                    select m.Value).FirstOrDefault();
        }

        public static T FirstCaptureValueAs<T>(this string self, string pattern)
        {
            return self.FirstCaptureValueAs<T>(new Regex(pattern));
        }

        public static T FirstCaptureValueAs<T>(this string self, Regex regex)
        {
            // First throws InvalidOperationException when no group was captured, where
            // FirstCaptureValue returns null.
            return (from m in self.Captures(regex)
                    select ChangeTypeIncludingNullable(m.Value, typeof(T))).Cast<T>().First();
        }
        
        private static object ChangeTypeIncludingNullable(object value, Type targetType)
        {
            // Convert.ChangeType cannot target Nullable<T>, so the underlying type is used. A group
            // that took no part in the match has the value "", which gives null as well.
            if (targetType.IsGenericType && targetType.GetGenericTypeDefinition() == Types.Nullable)
            {
                if (value == null || Equals(value, string.Empty)) {
                    return null;
                }

                var converter = new NullableConverter(targetType);
                targetType = converter.UnderlyingType;
            }

            // Example: "12" with int? converts as int to 12; "" with plain int reaches
            // Convert.ChangeType and throws FormatException.
            return Convert.ChangeType(value, targetType);
        }
    }

}
