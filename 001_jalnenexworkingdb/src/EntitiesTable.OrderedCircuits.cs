/*
 * Each read of OrderedCircuits first sets Origin to this entity on every circuit whose VoltageDrop
 * is true. It then returns the circuits whose VoltageDrop is false, ordered by name.
 */
using System.ComponentModel;
using System.Linq;

namespace jalnenex.workingdb;

public partial class EntitiesTable
{
    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public IOrderedEnumerable<Circuit> OrderedCircuits
    {
        get
        {
            foreach (var cct in Circuits.Where(l => l.VoltageDrop == true))
                cct.Origin = this;

            return Circuits
                    .Where(l => l.VoltageDrop == false)
                    .OrderBy(l => l.CircuitName);
        }
    }
}
