/*
 * Holds a circuit class's identifiers, name and description, with lists of the circuits and
 * circuit templates that reference it.
 */
using System;
using System.Collections.Generic;

namespace jalnenex.workingdb
{
    public class CircuitClass
    {
        public CircuitClass()
        {
            // Both lists start empty, so new instances can be enumerated or appended to without
            // null checks.
            this.Circuits = new List<Circuit>();
            this.CircuitTemplates = new List<CircuitTemplate>();
        }

        public System.Guid ClassGuid { get; set; }
        public Nullable<int> ClassId { get; set; }
        public string ClassName { get; set; }
        public string ClassDescription { get; set; }

        public virtual IList<Circuit> Circuits { get; set; }
        public virtual IList<CircuitTemplate> CircuitTemplates { get; set; }
    }
}
