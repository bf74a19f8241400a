/*
 * Extension methods that turn any sequence into a DataTable by handing it to a new DataTableMapper
 * for the element type.
 */
using System.Collections.Generic;
using System.Data;

namespace CircuitTools.Data
{
    public static class DataSetLinqOperators
    {
        public static DataTable CopyToDataTable<T>(this IEnumerable<T> source)
        {
            return new DataTableMapper<T>().ToDataTable(source, null, null);
        }

        /// <summary>
        /// Passes the caller's table and load option through, while the one-argument overload
        /// passes null for both.
        /// </summary>
        public static DataTable CopyToDataTable<T>(this IEnumerable<T> source,
                                                   DataTable table, LoadOption? options)
        {
            return new DataTableMapper<T>().ToDataTable(source, table, options);
        }
    }
}
