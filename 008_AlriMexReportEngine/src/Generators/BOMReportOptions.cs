/*
 * Plain settings holder for a BOM report: a column list that starts empty, four flags defaulting
 * to false, and handle and drawing filters left null unless set.
 */
using System;
using System.Collections.Generic;
using AlriMex.ReportEngine.Configuration;

namespace AlriMex.ReportEngine.Generators
{
    public class BOMReportOptions
    {
        public List<ColumnDefinition> Columns { get; set; } = new List<ColumnDefinition>();

        public bool IncludeExistingParts { get; set; }

        public bool IncludeAssemblyComponents { get; set; }

        public bool PlaceAssemblyComponentsLast { get; set; }

        public List<string> HandleFilter { get; set; }

        public Guid? DrawingId { get; set; }
    }
}
