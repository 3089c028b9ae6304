using System;

namespace BelraVex.ObmeRix.Standalone
{
    public static class SearchModeStringExtensions
    {
        /// <summary>
        /// The index of the first occurrence of word in text, or -1. In SearchMode.Default any
        /// occurrence counts; in the other modes only one that no letter, digit or underscore
        /// touches on either side.
        /// </summary>
        public static int IndexOfWholeWord(this string text, string word, StringComparison comparison, SearchMode mode)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(word))
                return -1;

            for (int index = text.IndexOf(word, comparison); index != -1; index = text.IndexOf(word, index + 1, comparison))
            {
                if (mode == SearchMode.Default)
                    return index;

                int end = index + word.Length;
                bool startsWord = index == 0 || !IsWordChar(text[index - 1]);
                bool endsWord = end >= text.Length || !IsWordChar(text[end]);
                if (startsWord && endsWord)
                    return index;

                if (index + 1 >= text.Length)
                    break;
            }

            return -1;
        }

        private static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_';
    }
}
