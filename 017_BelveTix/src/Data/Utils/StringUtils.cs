namespace BelveTix.Data.Utils
{
    public static class StringUtils
    {
        /// <summary>
        /// Shortens a description string to a maximum length and appends ellipsis if needed.
        /// </summary>
        public static string ShortenDescription(string subjectString)
        {
            // A null input is treated as empty, so the result is never null.
            subjectString = subjectString ?? string.Empty;
            var shortenSubjectString = subjectString;

            // Strings of exactly 35 characters pass through unchanged; a 40-character string
            // becomes its first 35 characters plus "...", 38 in all.
            if (subjectString.Length > 35)
            {
                shortenSubjectString = subjectString.Substring(0, 35) + "...";
            }

            return shortenSubjectString;
        }
    }
}
