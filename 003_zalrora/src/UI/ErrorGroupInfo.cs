/*
 * Pairs a field name with its list of error messages, both starting empty.
 */
using System.Collections.Generic;

namespace zalrora.UI
{
    public class ErrorGroupInfo
    {
        public ErrorGroupInfo()
        {
            ;
        }

        public string FieldName { get; set; } = string.Empty;
        public List<string> Errors { get; set; } = [];
    }
}
