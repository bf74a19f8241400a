/*
 * Turns an environment or configuration string into a DataRecoveryMode, defaulting to Prompt, and
 * names a mode back as text.
 */
namespace jalnenex.SQL
{
    using System;

    public static class DataRecoveryPromptSetting
    {
        public const string ConfigurationKey = "Development:DataRecoveryPrompt";
        public const string EnvironmentVariable = "FIRECAD_DATA_RECOVERY_PROMPT";

        /// <summary>
        /// The environment value wins unless null or whitespace, so environment " " with
        /// configuration "discard" gives Discard.
        /// </summary>
        public static DataRecoveryMode Resolve(string environmentValue, string configurationValue, out string unrecognised)
        {
            return Parse(string.IsNullOrWhiteSpace(environmentValue)
                ? configurationValue
                : environmentValue, out unrecognised);
        }

        public static DataRecoveryMode Parse(string value, out string unrecognised)
        {
            unrecognised = null;
            if (string.IsNullOrWhiteSpace(value))
                return DataRecoveryMode.Prompt;

            // Trimmed and lower-cased, so " Recover " matches; an unknown word returns Prompt, and
            // unrecognised keeps the untrimmed original.
            switch (value.Trim().ToLowerInvariant())
            {
                case "prompt":
                    return DataRecoveryMode.Prompt;
                case "discard":
                    return DataRecoveryMode.Discard;
                case "recover":
                    return DataRecoveryMode.Recover;
            }
            unrecognised = value;
            return DataRecoveryMode.Prompt;
        }

        public static bool AnswersYes(DataRecoveryMode mode)
        {
            return mode == DataRecoveryMode.Recover;
        }

        /// <summary>
        /// Inverse of Parse for the three modes, so names round-trip.
        /// </summary>
        public static string Name(DataRecoveryMode mode)
        {
            if (mode == DataRecoveryMode.Discard)
                return "discard";
            if (mode == DataRecoveryMode.Recover)
                return "recover";
            return "prompt";
        }
    }
}
