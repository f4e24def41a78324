/*
 * Finds "$(Key)" placeholders in text, including placeholders wrapped in a CDATA section or an XML
 * comment, and lists each distinct key name once.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Valvilio.BuildExtensions.ConfigurationTransformation
{
    public class KeyReader
    {
        /// <summary>
        /// The key name is any run of characters other than ")". In the wrapped forms, the whole
        /// wrapper is part of the match, so replacing the match removes the CDATA or comment
        /// markers too.
        /// </summary>
        public static readonly Regex KeyRegex = new Regex(@"(?:\<\!\[CDATA\[)?\s*\$\((?<Key>[^)]*)\)\s*(?:]]>)|\$\((?<Key>[^)]*)\)|\<\!\-\-\s*\$\((?<Key>[^)]*)\)\s*\-\-\>", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace);
        public List<string> GetKeys(string inputString)
        {
            if (inputString == null) throw new ArgumentNullException("inputString");
            var output = new List<String>();
            var matches = KeyRegex.Matches(inputString);
            foreach (var match in matches)
            {
                var keyGroup = ((Match)match).Groups["Key"];
                // Keys are kept in first-seen order; a repeated key is listed once, since one
                // replacement covers all of its occurrences.
                if (!output.Contains(keyGroup.Value))
                {
                    output.Add(keyGroup.Value);
                }
            }
            return output;
        }
    }
}
