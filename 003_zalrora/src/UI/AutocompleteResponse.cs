/*
 * Holds an optional list of Prediction entries and an optional status string.
 */
using System.Collections.Generic;

namespace zalrora.UI
{
    public class AutocompleteResponse
    {
        public List<Prediction>? predictions { get; set; }
        public string? status { get; set; }
    }

}
