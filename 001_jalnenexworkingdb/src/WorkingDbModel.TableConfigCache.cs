using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace jalnenex.workingdb
{
    public partial class WorkingDbModel
    {
        // TableConfigCache stands for the cache of table-builder callbacks that the model's
        // ToTable calls share. What those callbacks set on the tables is hidden along with the
        // model's names, so each one leaves the table as ToTable maps it.
        internal sealed class TableConfigCache
        {
            public static readonly TableConfigCache Instance = new TableConfigCache();

            public static Action<TableBuilder<CircuitLimit>>? CircuitLimitTableBuilder;

            public static Action<TableBuilder<SegmentTable>>? SegmentTableBuilder;

            public static Action<TableBuilder<PreviousSegmentsTable>>? PreviousSegmentsTableBuilder;

            internal void czh<T>(TableBuilder<T> table) where T : class { }

            internal void czi<T>(TableBuilder<T> table) where T : class { }

            internal void ConfigureDeviceTypeTable(TableBuilder<DeviceType> table) { }

            internal void ConfigureSegmentTableBuilder(TableBuilder<SegmentTable> table) { }

            internal void ConfigurePreviousSegmentsTable(TableBuilder<PreviousSegmentsTable> table) { }
        }

        // The two table-builder callbacks of AssemblyConfiguration; like TableConfigCache's, what
        // they set is hidden, so they leave the table as ToTable maps it.
        private static void ConfigureAssemblyConfigurationTable(TableBuilder<AssemblyConfiguration> table) { }

        private static void ConfigureAssemblyConfigurationTableOptions(TableBuilder<AssemblyConfiguration> table) { }
    }
}
