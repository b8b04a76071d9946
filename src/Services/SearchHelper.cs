using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace DalmeRex.Services
{
    /// <summary>
    /// Matching helpers that make Arabic search ignore letter variants, diacritics, digit script,
    /// case and spacing.
    /// </summary>
    public static class SearchHelper
    {
        /// <summary>
        /// Normalizes Arabic text for fuzzy search
        /// - Converts Eastern Arabic digits (٠١٢٣٤٥٦٧٨٩) to Western (0123456789)
        /// - Removes diacritics (تشكيل): فَتحة، كَسرة، ضَمة، سُكون، إلخ
        /// - Normalizes Alef (أ ، إ ، آ) → ا
        /// - Normalizes Taa Marbuta (ة) → ه
        /// - Normalizes Yaa (ى) → ي
        /// - Makes search case-insensitive
        /// </summary>
        public static string Normalize(string? text)
        {
            // Null, empty or whitespace-only input gives an empty string. FuzzyContains treats an
            // empty normalized query as matching everything.
            if (string.IsNullOrWhiteSpace(text))
                return string.Empty;

            // Convert to lowercase first
            text = text.ToLowerInvariant();

            // Convert Eastern Arabic digits to Western digits FIRST
            text = ConvertEasternToWesternDigits(text);

            // Remove Arabic diacritics (تشكيل)
            text = RemoveDiacritics(text);

            // Normalize similar Arabic letters
            var sb = new StringBuilder();
            foreach (char c in text)
            {
                switch (c)
                {
                    // Normalize Alef variations to simple Alef
                    case 'أ':
                    // Only these three hamza and madda forms are folded; other Alef forms pass
                    // through unchanged.
                    case 'إ':
                    case 'آ':
                        sb.Append('ا');
                        break;
                    
                    // Normalize Taa Marbuta to Haa
                    case 'ة':
                        sb.Append('ه');
                        break;
                    
                    // Normalize Alef Maqsura to Yaa
                    case 'ى':
                        sb.Append('ي');
                        break;
                    
                    default:
                        sb.Append(c);
                        break;
                }
            }

            // Normalization can change length, because diacritics are removed, so positions in the
            // result do not map back to the source text.
            text = sb.ToString();

            // Remove extra whitespace
            text = Regex.Replace(text, @"\s+", " ").Trim();

            return text;
        }

        /// <summary>
        /// Converts Eastern Arabic digits (٠١٢٣٤٥٦٧٨٩) to Western digits (0123456789)
        /// </summary>
        private static string ConvertEasternToWesternDigits(string input)
        {
            // The array index is the digit value. Example: the third entry has index 2 and becomes
            // "2".
            char[] easternDigits = { '٠', '١', '٢', '٣', '٤', '٥', '٦', '٧', '٨', '٩' };
            
            var sb = new StringBuilder();
            foreach (char c in input)
            {
                int digitIndex = Array.IndexOf(easternDigits, c);
                if (digitIndex >= 0)
                {
                    sb.Append(digitIndex.ToString()); // Returns 0-9
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Removes Arabic diacritics (تشكيل) like فَ، سُ، مَ، إلخ
        /// </summary>
        private static string RemoveDiacritics(string input)
        {
            // Unicode ranges for Arabic diacritics:
            // Fatha ( َ): U+064E
            // Damma ( ُ): U+064F  
            // Kasra ( ِ): U+0650
            // Sukun ( ْ): U+0652
            // Shadda ( ّ): U+0651
            // Tanween ( ً): U+064B, Tanween Damm ( ٌ): U+064C, Tanween Kasr ( ٍ): U+064D
            // Dagger Alif ( ٰ): U+0670
            
            var sb = new StringBuilder();
            // U+064B through U+065F is skipped as a whole, which covers the listed marks and the
            // rest of that block.
            foreach (char c in input)
            {
                // Skip diacritics
                if ((c >= '\u064B' && c <= '\u065F') || // Arabic diacritics block
                    c == '\u0670') // Dagger Alif
                {
                    continue;
                }
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Checks if source text contains the search query (fuzzy match)
        /// </summary>
        public static bool FuzzyContains(string? source, string? query)
        {
            // An empty query matches any source, including null. A whitespace-only query is not
            // caught here; it normalizes to empty and then matches any non-empty source.
            if (string.IsNullOrEmpty(query))
                return true;
            
            if (string.IsNullOrEmpty(source))
                return false;

            var normalizedSource = Normalize(source);
            var normalizedQuery = Normalize(query);

            // This is an ordinal substring test on normalized text, with no edit-distance
            // tolerance.
            return normalizedSource.Contains(normalizedQuery);
        }
    }
}
