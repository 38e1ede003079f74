/*
 * Turns literal keys into regular-expression text. The list overload sorts keys longest first and
 * joins each escaped key into one alternation. FlexyRegularExpression then loosens an escaped
 * pattern's dots, commas, spaces, hash signs and en dashes.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace Word2XML
{

    public static class RegularExpression
    {

        public static string BuildRegularExpression(List<string> keys, bool bound = false)
        {

            if (keys == null)
                return string.Empty;

            if (keys.Count <= 0)
                return string.Empty;

            // To purge subsets
            keys.Sort((x, y) => y.Length.CompareTo(x.Length));

            var parts = new List<string>();
            foreach (var key in keys)
                parts.Add(BuildRegularExpression(key, bound));

            return string.Join("|", parts);

        }

        public static string BuildRegularExpression(string key, bool bound = true, bool generic = false)
        {

            // Regex.Escape leaves ] and } unescaped.
            key = Regex.Escape(key).Replace("]", "\\]").Replace("}", "\\}");
         
            var prefix = string.Empty;
            var postfix = string.Empty;

            if (bound)
            {
                if (Regex.IsMatch(key, @"^\w"))
                    prefix = "\\b";
                if (Regex.IsMatch(key, @"\w$"))
                    postfix = "\\b";
            }

            if (generic)
            {
                key = Regex.Replace(key, @"\p{L}+", @"\p{L}+");
                key = Regex.Replace(key, @"\d+", @"\d+");
            }

            // Escape writes spaces as "\ ", and FlexyRegularExpression looks for plain spaces.
            return prefix + key.Replace("\\ ", " ") + postfix;

        }

        public static string FlexyRegularExpression(string key)
        {

            // Expects escaped input, so "\. " becomes one or more dots then optional whitespace.
            key = key.Replace(@"\. ", @"[\.]+[\s]*");
            key = key.Replace("[,]? ", @"(?:[,][\s]*|[,]?[\s]+)");
            key = Regex.Replace(key, @"[\s]+", @"[\s]+");
            key = key.Replace(@"\#", @"(.)");
            // A '.' matches any character.
            return key.Replace('–', '.');

        }

    }

}
