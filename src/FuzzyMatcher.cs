using System;
using System.Collections.Generic;
using System.Linq;

namespace Sylerix
{
    /// <summary>
    /// Scores dishes against the search box's terms. Higher is better and 0 is no match.
    /// </summary>
    public static class FuzzyMatcher
    {
        public static IList<string> SplitQueries(string text)
        {
            return (text ?? string.Empty)
                .Split(new[] { ',', '，', '、' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(term => term.Trim())
                .Where(term => term.Length > 0)
                .ToList();
        }

        /// <summary>
        /// The same rule the order scanner matches OCR text with, so search and scan agree.
        /// </summary>
        public static string Normalize(string value)
        {
            return HelperOrderScanner.Normalize(value);
        }

        public static int BestScore(Recipe recipe, IList<string> terms)
        {
            return terms.Select(term => Score(recipe, Normalize(term))).DefaultIfEmpty(0).Max();
        }

        /// <summary>
        /// 5 exact name, 4 name prefix, 3 part of the name, 2 part of an ingredient's name in any
        /// variant, 1 the term's characters in the name in order with others between.
        /// </summary>
        private static int Score(Recipe recipe, string term)
        {
            if (term.Length == 0) return 0;
            string name = Normalize(recipe.itemName);
            if (name == term) return 5;
            if (name.StartsWith(term, StringComparison.Ordinal)) return 4;
            if (name.Contains(term)) return 3;
            bool ingredient = recipe.Variants.Any(variant => (variant.essentials ?? new List<Essential>())
                .Any(essential => (essential.itemNames ?? new List<string>()).Any(itemName => Normalize(itemName).Contains(term))));
            if (ingredient) return 2;
            int matched = 0;
            foreach (char character in name)
            {
                if (matched < term.Length && character == term[matched]) matched++;
            }
            return matched == term.Length ? 1 : 0;
        }
    }
}
