/*
 * Cleans a supplied name for one of three uses. It removes characters outside the set allowed for
 * the NameType, trims non-letter, non-digit characters from both ends, then enforces that type's
 * length range by truncating or by appending a suffix.
 */
using System;
using System.Text.RegularExpressions;

namespace OneVisionConverter.Services
{
    public static class NameSanitizer
    {
        /// <summary>
        /// Class names keep letters, numbers, punctuation, symbols and whitespace; project names
        /// also drop symbols; tool names keep only letters, numbers, hyphen, underscore and space.
        /// </summary>
        private static readonly Regex ClassNameInvalidChars =
                            new Regex(@"[^\p{L}\p{N}\p{P}\p{S}\s\-_\.]+",
                             RegexOptions.Compiled);
        private static readonly Regex ProjectNameInvalidChars =
                            new Regex(@"[^\p{L}\p{N}\p{P}\s]+", RegexOptions.Compiled);
        private static readonly Regex ToolNameInvalidChars =
                            new Regex(@"[^\p{L}\p{N}\-_ ]+", RegexOptions.Compiled);

        private static readonly Regex TrimNonAlphaNumericHead =
                            new Regex(@"^[^\p{L}\p{N}]+", RegexOptions.Compiled);
        private static readonly Regex TrimNonAlphaNumericTail =
                            new Regex(@"[^\p{L}\p{N}]+$", RegexOptions.Compiled);

        public static string Sanitize(string input, NameType type)
        {
            if (string.IsNullOrWhiteSpace(input))
                throw new ArgumentException("Input cannot be null or whitespace.", nameof(input));

            string result = input;

            switch (type)
            {
                case NameType.ClassName:
                    result = ClassNameInvalidChars.Replace(result, string.Empty);
                    break;
                case NameType.ProjectName:
                    result = ProjectNameInvalidChars.Replace(result, string.Empty);
                    break;
                case NameType.ToolName:
                    result = ToolNameInvalidChars.Replace(result, string.Empty);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(type), "Unsupported NameType.");
            }

            // 1) 앞쪽 비문자/숫자 제거
            result = TrimNonAlphaNumericHead.Replace(result, string.Empty);
            // 2) 뒤쪽 비문자/숫자 제거
            result = TrimNonAlphaNumericTail.Replace(result, string.Empty);

            // 길이 제한
            int minLen = 1, maxLen = 255;
            // Class names allow 1 to 255 characters, project names 2 to 64, and tool names 2 to
            // 100.
            if (type == NameType.ProjectName) { minLen = 2; maxLen = 64; }
            if (type == NameType.ToolName) { minLen = 2; maxLen = 100; }

            // Truncation happens after trimming, so the cut can leave a trailing space or
            // punctuation mark.
            if (result.Length > maxLen)
                result = result.Substring(0, maxLen);

            // A result that is too short gets an underscore and the enum name appended. For a
            // ToolName, "!!" trims to empty and becomes "_ToolName", and "A" becomes "A_ToolName".
            if (result.Length < minLen)
                result += $"_{type}";

            return result;
        }
    }
}
