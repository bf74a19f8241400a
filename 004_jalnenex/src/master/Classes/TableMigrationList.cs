/*
 * Holds 26 table names, each in bracketed [dbo].[Table] form, as a plain string list that its
 * constructor fills.
 */
using System.Collections.Generic;

namespace jalnenex.master.Classes
{
    /// <summary>
    /// List of all tables which require migration during update
    /// </summary>
    public class TableMigrationList : List<string>
    {
        /// <summary>
        /// The constructor is internal, so only this assembly can create one. Each instance builds
        /// its own list, so callers may add or remove names without affecting another instance.
        /// </summary>
        internal TableMigrationList()
        {
            // List keeps insertion order, so enumeration yields the tables in the order added, and
            // no name appears twice.
            Add( "[dbo].[SpliceList]" );
            Add( "[dbo].[Block]" );
            Add( "[dbo].[ConnectorBlock]" );
            Add( "[dbo].[Connector]" );
            Add( "[dbo].[DrillSize]" );
            Add( "[dbo].[InputPoint]" );
            Add( "[dbo].[MaintenancePoint]" );
            Add( "[dbo].[Module]" );
            Add( "[dbo].[PartMaster]" );
            Add( "[dbo].[Sensor]" );
            Add( "[dbo].[Site]" );
            Add( "[dbo].[SheetMetalDevice]" );
            Add( "[dbo].[SheetMetalHole]" );
            Add( "[dbo].[SheetMetalPart]" );
            Add( "[dbo].[SspLocation]" );
            Add( "[dbo].[SymbolMaster]" );
            Add( "[dbo].[SysDefConstant]" );
            Add( "[dbo].[SystemLog]" );
            Add( "[dbo].[Clpt0006Masterpt]" );
            Add( "[dbo].[ViewList]" );
            Add( "[dbo].[VisLabel]" );
            Add( "[dbo].[WireColor]" );
            Add( "[dbo].[WireMaster]" );
            Add( "[dbo].[WireTable]" );
            Add( "[dbo].[DuctBranch]" );
            Add( "[dbo].[DuctBranchFitting]" );
        }
    }
}
