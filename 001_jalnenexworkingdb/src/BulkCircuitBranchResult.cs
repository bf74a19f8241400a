/*
 * Holds a single nullable integer column, null until assigned.
 */
namespace jalnenex.workingdb;

public class BulkCircuitBranchResult
{
        public int? Column0 {get; set;}
}
