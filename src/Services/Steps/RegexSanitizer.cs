/*
 * Reduces a string to letters, digits, hyphens, underscores and spaces. It then strips any leading
 * and trailing characters that are not letters or digits.
 */
using System.Text.RegularExpressions;

namespace OnevisionConverter.Services.Steps
{
    public static class RegexSanitizer
    {
        /// <summary>
        /// Unicode classes are used, so letters and digits from any script are kept.
        /// </summary>
        private static readonly Regex RemoveDisallowed =
            new Regex(@"[^\p{L}\p{N}\-_ ]+", RegexOptions.Compiled);

        private static readonly Regex TrimHead =
            new Regex(@"^[^\p{L}\p{N}]+", RegexOptions.Compiled);

        private static readonly Regex TrimTail =
            new Regex(@"[^\p{L}\p{N}]+$", RegexOptions.Compiled);

        /// <summary>
        /// For example, "  --Hello, World!__ " becomes "  --Hello World__ ". The head trim then
        /// gives "Hello World__ " and the tail trim gives "Hello World". Null or empty input
        /// returns an empty string.
        /// </summary>
        public static string SanitizeForPattern(string input)
        {
            if (string.IsNullOrEmpty(input)) return string.Empty;

            // 禁字清掉
            var cleaned = RemoveDisallowed.Replace(input, "");

            // 去掉開頭的特殊符號 & 空白
            cleaned = TrimHead.Replace(cleaned, "");

            // 去掉結尾的特殊符號 & 空白
            cleaned = TrimTail.Replace(cleaned, "");

            return cleaned;
        }
    }
}
