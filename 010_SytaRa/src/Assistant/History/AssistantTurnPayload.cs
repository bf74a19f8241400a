/*
 * String constants for the two assistant turn lanes and the possible turn outcomes, for code that
 * stores or compares these values as plain strings.
 */
using System;

namespace SytaRa.Assistant.History
{
    public static class TurnLanes
    {
        public const string Action  = "action";
        public const string Support = "support";
    }

    public static class TurnOutcomes
    {
        public const string Answered      = "answered";
        public const string Cancelled     = "cancelled";
        public const string OutOfCredits  = "out_of_credits";
        public const string Error         = "error";
        public const string TosRequired   = "tos_required";
        public const string Pending       = "pending";
    }

}
