using System.Collections.Generic;
using System.Linq;

namespace GalbeLix.Core.Sheets
{
    /// <summary>
    /// Splits a raw command-arg string into tokens, honouring double quotes so a sheet name may contain
    /// spaces. An unclosed quote takes the rest of the string.
    /// </summary>
    public static class SheetArgs
    {
        /// <summary>
        /// Example: A-01 "Tang 1" x gives [A-01, Tang 1, x]. An empty pair of quotes gives an empty
        /// token. A null input gives an empty list.
        /// </summary>
        public static List<string> Split(string raw)
        {
            var tokens = new List<string>();
            string s = raw ?? "";
            int i = 0;
            while (i < s.Length)
            {
                while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
                if (i >= s.Length) break;

                // A quote only opens a token at a token's start. Text such as ab"cd" falls to the
                // else branch and keeps its quotes.
                if (s[i] == '"')
                {
                    i++;
                    int start = i;
                    while (i < s.Length && s[i] != '"') i++;
                    tokens.Add(s.Substring(start, System.Math.Min(i, s.Length) - start));
                    // This steps past the closing quote, if there is one, so the quote is not read
                    // as the start of the next token.
                    if (i < s.Length) i++;
                }
                else
                {
                    int start = i;
                    while (i < s.Length && !char.IsWhiteSpace(s[i])) i++;
                    tokens.Add(s.Substring(start, i - start));
                }
            }
            return tokens;
        }

        /// <summary>Re-join the tokens at or after <paramref name="from"/> back into a single string — used so a
        /// multi-word title / drawer name survives the command-arg tokenizer. Rejoined with single spaces.</summary>
        public static string Rest(IReadOnlyList<string> parts, int from)
        {
            // Runs of spaces in the original text collapse to single spaces here.
            return from >= parts.Count ? "" : string.Join(" ", parts.Skip(from));
        }
    }
}
