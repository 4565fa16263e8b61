using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using Tallavel.Agent.Common;

namespace Tallavel.Common
{
  /// <summary>
  /// String helpers that run regular expressions over command output and turn captures into values
  /// or property dictionaries. Each string-pattern overload compiles a new Regex per call.
  /// </summary>
  public static class RegexExtensions
  {
    #region extensions for strings

    /// <summary>
    /// Replaces only the first match; Gsub below replaces every match.
    /// </summary>
    public static string Sub(this string self, string pattern, string replacement)
    {
      return new Regex(pattern).Replace(self, replacement, 1);
    }

    public static string Gsub(this string self, string pattern, string replacement)
    {
      return new Regex(pattern).Replace(self, replacement);
    }

    public static string Strip(this string self, string pattern)
    {
      return Regex.Replace(self, pattern, string.Empty);
    }

    #endregion

    /// <summary>
    /// Defaults to case-insensitive, unlike Sub, Gsub, Strip and the Regex overloads, which use the
    /// pattern as written.
    /// </summary>
    public static bool IsMatch(this string self, string pattern)
    {
      return IsMatch(self, pattern, true);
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
      return Matches(self, new Regex(pattern));
    }

    public static IEnumerable<Match> Matches(this string self, Regex regex)
    {
      return regex.Matches(self).Cast<Match>();
    }

    public static IEnumerable<string> MatchValues(this string self, string pattern)
    {
      return MatchValues(self, new Regex(pattern));
    }

    public static IEnumerable<string> MatchValues(this string self, Regex regex)
    {
      return Matches(self, regex).Select(m => m.Value);
    }

    public static IEnumerable<Group> Captures(this string self, string pattern)
    {
      return Captures(self, new Regex(pattern));
    }

    /// <summary>
    /// Skip(1) drops group 0, the whole match, so only explicit groups are returned, flattened
    /// across all matches in order.
    /// </summary>
    public static IEnumerable<Group> Captures(this string self, Regex regex)
    {
      return Matches(self, regex).
        SelectMany(m => m.Groups.Cast<Group>().Skip(1));
    }

    public static IEnumerable<string> CaptureValues(this string self, string pattern)
    {
      return CaptureValues(self, new Regex(pattern));
    }

    public static IEnumerable<string> CaptureValues(this string self, Regex regex)
    {
      return Captures(self, regex).Select(g => g.Value);
    }

    public static string NamedCaptureValue(this string self, string pattern, string groupName)
    {
      return NamedCaptureValue(self, new Regex(pattern), groupName);
    }

    /// <summary>
    /// Returns the named group's value from the first match that has the group, even if the group
    /// did not take part and its value is empty. Returns null for a null input or no match.
    /// </summary>
    public static string NamedCaptureValue(this string self, Regex regex, string groupName)
    {
      if (self == null)
      {
        return null;
      }

      foreach (Match m in regex.Matches(self))
      {
        for (var c = 1; c < m.Groups.Count; c++)
        {
          var g = m.Groups[c];
          // Groups are compared by name, not number, so a misspelled groupName silently yields
          // null.
          if (regex.GroupNameFromNumber(c) == groupName)
          {
            return g.Value;
          }
        }
      }

      return null;
    }

    /// <summary>
    /// Unlike NamedCaptureValue, this overload is case-insensitive by default.
    /// </summary>
    public static Dictionary<string, string> NamedCaptureValues(this string self, string pattern)
    {
      return NamedCaptureValues(self, new Regex(pattern, RegexOptions.IgnoreCase));
    }

    /// <summary>
    /// Later matches overwrite earlier ones, so each name keeps its value from the last match.
    /// Returns null rather than an empty dictionary when nothing was captured, which callers use as
    /// a "no match" test.
    /// </summary>
    public static Dictionary<string, string> NamedCaptureValues(this string self, Regex regex)
    {
      if (self == null)
      {
        return null;
      }

      var dictionary = new Dictionary<string, string>();
      foreach (Match m in regex.Matches(self))
      {
        for (var c = 1; c < m.Groups.Count; c++)
        {
          var g = m.Groups[c];
          var groupName = regex.GroupNameFromNumber(c);
          // Unnamed groups report their number as the name, which is never empty, so numbered
          // groups are also added under keys like "1".
          if (!string.IsNullOrEmpty(groupName))
          {
            dictionary[groupName] = g.Value;
          }
        }
      }

      return (dictionary.Count > 0) ? dictionary : null;
    }

    public static T NamedCaptureValueAs<T>(this string self, string pattern, string groupName)
    {
      return NamedCaptureValueAs<T>(self, new Regex(pattern), groupName);
    }

    /// <summary>
    /// Returns default(T) when the input is null or the group never appears; conversion errors from
    /// ChangeType propagate.
    /// </summary>
    public static T NamedCaptureValueAs<T>(this string self, Regex regex, string groupName)
    {
      if (self == null)
      {
        return default(T);
      }

      foreach (Match m in regex.Matches(self))
      {
        for (var c = 1; c < m.Groups.Count; c++)
        {
          var g = m.Groups[c];
          if (regex.GroupNameFromNumber(c) == groupName)
          {
            return (T) ChangeTypeIncludingNullable(g.Value, typeof (T));
          }
        }
      }

      return default(T);
    }

    public static string FirstCaptureValue(this string self, string pattern)
    {
      return FirstCaptureValue(self, new Regex(pattern));
    }

    public static string FirstCaptureValue(this string self, Regex regex)
    {
      return Captures(self, regex).Select(m => m.Value).FirstOrDefault();
    }

    public static T FirstCaptureValueAs<T>(this string self, string pattern)
    {
      return FirstCaptureValueAs<T>(self, new Regex(pattern));
    }

    /// <summary>
    /// Unlike FirstCaptureValue, First() throws when there is no capture, and a failed conversion
    /// throws too.
    /// </summary>
    public static T FirstCaptureValueAs<T>(this string self, Regex regex)
    {
      return Captures(self, regex).Select(m =>
        ChangeTypeIncludingNullable(m.Value, typeof (T))).Cast<T>().First();
    }

    public static List<Dictionary<string, string>> PartitionAndMatchMultipleNamed(this IEnumerable<string> self,
      string partitionPattern, IEnumerable<string> additionalPatterns, bool ignoreCase = true)
    {
      var partition = ignoreCase
        ? new Regex(partitionPattern, RegexOptions.IgnoreCase)
        : new Regex(partitionPattern);

      var additional = additionalPatterns.Select(p =>
        ignoreCase
          ? new Regex(p, RegexOptions.IgnoreCase)
          : new Regex(p));

      return PartitionAndMatchMultipleNamed(self, partition, additional);
    }

    // A partition is the list of lines in this output that correspond to a single object
    // A partition always has a "pivot" (or ID) line, which is used to generate names or IDs
    public static List<Dictionary<string, string>> PartitionAndMatchMultipleNamed(this IEnumerable<string> self,
      Regex partition, IEnumerable<Regex> additional)
    {
      // Evaluate the partition is confirmed by at leaste one captured named group
      // This is usefull to confirm that the partition is correct
      var evaluateType = partition.GetGroupNames().Length > 1;

      // This list is used to store an ID in the output for every object in the partition
      var partitionNames = new List<Dictionary<string, string>>();

      // This is the partitioned list where each element contains all the lines corresponding to an object's properties
      var list = new List<List<string>>();

      // This variable stores the current partitioned element
      List<string> current = null;

      // Define arrays to avoid multiple evaluation of IEnumerable<T> objects
      var input = self.ToArray();
      var patterns = additional.ToArray();
      
      // Loop over all the lines
      for (var i = 0; i < input.Length; i++)
      {
        bool isPivot = false;

        // If a partition is being evaluated type, then use the result of the Regex as the partition test (use as boolean to get to the broke down values)
        if (evaluateType)
        {
          // With named groups, a pivot line is any line on which some group matched, and its
          // captures become the object's ID fields. partitionNames then has one entry per
          // partition, in the same order as list.
          var pivotValues = input[i].NamedCaptureValues(partition);
          if (pivotValues != null)
          {
            isPivot = true;
            partitionNames.Add(pivotValues);
          }
        }
        else
        {
          // Otherwise, only get a boolean result
          isPivot = partition.IsMatch(input[i]);
        }

        // If the line starts a new partition, create a new element
        if (isPivot)
        {
          current = new List<string>();
          list.Add(current);
        }
          // Otherwise, append the current input line into the partition
        else
        {
          if (current != null)
            current.Add(input[i]);
        }
      }

      // Create a dictionary of properties                  
      var outputCollection = new List<Dictionary<string, string>>();

      for (var i = 0; i < list.Count; i++)
      {
        // Fill the pivot / id / name field of the object
        var dictionary = new Dictionary<string, string>();
        // The index lookup relies on that one-to-one pairing. Without named groups, partitionNames
        // stays empty and only the additional patterns fill the object.
        if (partitionNames.Any())
          dictionary.Merge(partitionNames[i]);

        // Extract the rest of the properties defined by the "additional" patterns
        dictionary.Merge(MatchMultipleNamed(list[i], patterns));

        // Add the object's property set to the output
        outputCollection.Add(dictionary);
      }

      return outputCollection;
    }

    public static Dictionary<string, string> MatchMultipleNamed(this IEnumerable<string> self, string pattern,
      bool ignoreCase = true)
    {
      return MatchMultipleNamed(self, new[] {pattern}, ignoreCase);
    }

    public static Dictionary<string, string> MatchMultipleNamed(this IEnumerable<string> self, IEnumerable<string> patterns,
      bool ignoreCase = true)
    {
      var regexes = patterns.Select(p =>
        ignoreCase
          ? new Regex(p, RegexOptions.IgnoreCase)
          : new Regex(p));

      return self.MatchMultipleNamed(regexes);
    }

    /// <summary>
    /// For each regex, only the first matching line is used. Every non-numeric group name is set,
    /// to null when no line matches, so the keys stay the same across objects. If two regexes share
    /// a name, the later one wins.
    /// </summary>
    public static Dictionary<string, string> MatchMultipleNamed(this IEnumerable<string> self, IEnumerable<Regex> regexes)
    {
      var number = new Regex(@"^\d+$");

      var lines = self.ToArray();
      var bag = new Dictionary<string, string>();

      foreach (var regex in regexes)
      {
        // Drops numbered groups such as "0" and "1"; a name such as "ip4" is kept.
        var groupNames = regex.GetGroupNames().Where(s => !number.IsMatch(s)).ToArray();
        var line = lines.FirstOrDefault(s => regex.IsMatch(s));

        if (string.IsNullOrEmpty(line))
        {
          foreach (var groupName in groupNames) bag[groupName] = null;
        }
        else
        {
          var match = regex.Match(line);
          foreach (var groupName in groupNames) bag[groupName] = match.Groups[groupName].Value;
        }
      }

      return bag;
    }

    private static List<Match> MatchMultiple(this IEnumerable<string> self, IEnumerable<Regex> regexes)
    {
      var bag = new List<Match>();
      var input = self.ToArray();

      foreach (var r in regexes)
      {
        var line = input.FirstOrDefault(r.IsMatch);
        bag.Add(string.IsNullOrEmpty(line) ? null : r.Match(line));
      }

      return bag;
    }

    private static List<Match> MatchMultiple(this IEnumerable<string> self, IEnumerable<string> patterns,
      bool caseInsensitive = true)
    {
      var regexen = patterns.Select(
        p => caseInsensitive ? new Regex(p, RegexOptions.IgnoreCase) : new Regex(p)).ToList();

      return self.MatchMultiple(regexen);
    }

    /// <summary>
    /// Convert.ChangeType cannot target Nullable&lt;T&gt; directly. A null value, or the "" of a group
    /// that took no part in the match, yields null, and anything else is converted to the underlying type.
    /// </summary>
    private static object ChangeTypeIncludingNullable(object value, Type targetType)
    {
      if (targetType.IsGenericType && (targetType.GetGenericTypeDefinition() == Types.Nullable))
      {
        if (value == null || Equals(value, string.Empty))
        {
          return null;
        }
        else
        {
          var converter = new NullableConverter(targetType);
          targetType = converter.UnderlyingType;
        }
      }

      return Convert.ChangeType(value, targetType);
    }
  }
}
