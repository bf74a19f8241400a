/*
 * Raw table content: a name, typed columns, and rows, each row a list of cell texts.
 */
using System.Collections.Generic;

namespace BelveTix.Reports.Models.GenericSheet;

public sealed class GenericTableData
{
    public string Name    { get; set; } = string.Empty;
    public List<GenericTableColumn> Columns { get; set; } = new();
    public List<List<string>>       Rows    { get; set; } = new();
}
