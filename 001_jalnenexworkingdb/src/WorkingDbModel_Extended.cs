/*
 * Maps several function and lookup tables in the sup schema, plus the segment-circuit table in the
 * dsn schema, onto entity types for PostgreSQL through EF Core's fluent API. Each private
 * Configure method takes the ModelBuilder used while the model is built and sets one entity's
 * table, column names, store types, required flags, value generation and primary key. The methods
 * share no state beyond that builder, and two of them configure the same SegmentCircuits entity.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using System.Linq;


namespace jalnenex.workingdb
{
    public partial class WorkingDbModel : DbContext
    {
        /// <summary>
        /// Column names are camelCase and must match the database exactly, because Npgsql quotes
        /// identifiers and PostgreSQL then compares them case-sensitively.
        /// </summary>
        private void ConfigurePnlCircuitFunction(ModelBuilder modelBuilder)
        {
        modelBuilder.Entity<PnlCircuitFunction>().ToTable("PnlCircuitFunction", "sup");
        // When a row is added with an empty Guid, EF Core omits the id from the INSERT, PostgreSQL
        // fills it from uuid_generate_v4() (which needs the uuid-ossp extension), and the
        // generated key is read back.
        modelBuilder.Entity<PnlCircuitFunction>().Property(e => e.Id).HasColumnName("id").HasColumnType("uuid").HasDefaultValueSql("uuid_generate_v4()").IsRequired().ValueGeneratedOnAdd();
        // ValueGeneratedNever means the caller must set this id before saving, since EF Core sends
        // whatever the property holds.
        modelBuilder.Entity<PnlCircuitFunction>().Property(e => e.CircuitTemplateId).HasColumnName("circuitTemplateId").HasColumnType("uuid").IsRequired().ValueGeneratedNever();
        // numeric(10,0) keeps whole numbers of up to ten digits, so 9999999999 fits but
        // 10000000000 is rejected by the database.
        modelBuilder.Entity<PnlCircuitFunction>().Property(e => e.PointTypeId).HasColumnName("pointTypeId").HasColumnType("numeric").IsRequired().ValueGeneratedNever().HasPrecision(10, 0);
        modelBuilder.Entity<PnlCircuitFunction>().Property(e => e.FunctionTypeId).HasColumnName("functionTypeId").HasColumnType("numeric").IsRequired().ValueGeneratedNever().HasPrecision(10, 0);
        modelBuilder.Entity<PnlCircuitFunction>().HasKey(e => new { e.Id });
        }
        
        private void ConfigurePnlDeviceFunction(ModelBuilder modelBuilder)
        {
        modelBuilder.Entity<PnlDeviceFunction>().ToTable("PnlDeviceFunction", "sup");
        modelBuilder.Entity<PnlDeviceFunction>().Property(e => e.Id).HasColumnName("id").HasColumnType("uuid").HasDefaultValueSql("uuid_generate_v4()").IsRequired().ValueGeneratedOnAdd();
        modelBuilder.Entity<PnlDeviceFunction>().Property(e => e.DeviceId).HasColumnName("deviceId").HasColumnType("uuid").IsRequired().ValueGeneratedNever();
        modelBuilder.Entity<PnlDeviceFunction>().Property(e => e.FunctionTypeId).HasColumnName("functionTypeId").HasColumnType("numeric").IsRequired().ValueGeneratedNever().HasPrecision(10, 0);
        // Unlike FunctionTypeId, this column is not marked required, so its nullability follows
        // the property's own type.
        modelBuilder.Entity<PnlDeviceFunction>().Property(e => e.PointTypeId).HasColumnName("pointTypeId").HasColumnType("numeric").ValueGeneratedNever().HasPrecision(10, 0);
        modelBuilder.Entity<PnlDeviceFunction>().HasKey(e => new { e.Id });
        }
        
        /// <summary>
        /// Lookup table whose ids are never generated, so every row needs an explicit id; names are
        /// limited to 50 characters and descriptions to 100.
        /// </summary>
        private void ConfigurePnlFunctionValuesEnum(ModelBuilder modelBuilder)
        {
        modelBuilder.Entity<PnlFunctionValuesEnum>().ToTable("PnlFunctionValuesEnum", "sup");
        modelBuilder.Entity<PnlFunctionValuesEnum>().Property(e => e.Id).HasColumnName("id").HasColumnType("numeric").IsRequired().ValueGeneratedNever().HasPrecision(10, 0);
        modelBuilder.Entity<PnlFunctionValuesEnum>().Property(e => e.Name).HasColumnName("name").HasColumnType("varchar(50)").IsRequired().ValueGeneratedNever().HasMaxLength(50);
        modelBuilder.Entity<PnlFunctionValuesEnum>().Property(e => e.Description).HasColumnName("description").HasColumnType("varchar(100)").IsRequired().ValueGeneratedNever().HasMaxLength(100);
        modelBuilder.Entity<PnlFunctionValuesEnum>().HasKey(e => new { e.Id });
        }
        
        /// <summary>
        /// Same id, name and description layout as the other lookup tables, with ids supplied by
        /// the caller.
        /// </summary>
        private void ConfigurePnlLoopTypeEnum(ModelBuilder modelBuilder)
        {
        modelBuilder.Entity<PnlLoopTypeEnum>().ToTable("PnlLoopTypeEnum", "sup");
        modelBuilder.Entity<PnlLoopTypeEnum>().Property(e => e.Id).HasColumnName("id").HasColumnType("numeric").IsRequired().ValueGeneratedNever().HasPrecision(10, 0);
        modelBuilder.Entity<PnlLoopTypeEnum>().Property(e => e.Name).HasColumnName("name").HasColumnType("varchar(50)").IsRequired().ValueGeneratedNever().HasMaxLength(50);
        modelBuilder.Entity<PnlLoopTypeEnum>().Property(e => e.Description).HasColumnName("description").HasColumnType("varchar(100)").IsRequired().ValueGeneratedNever().HasMaxLength(100);
        modelBuilder.Entity<PnlLoopTypeEnum>().HasKey(e => new { e.Id });
        }
        
        /// <summary>
        /// Same id, name and description layout as the other lookup tables, with ids supplied by
        /// the caller.
        /// </summary>
        private void ConfigurePnlPointTypeEnum(ModelBuilder modelBuilder)
        {
        modelBuilder.Entity<PnlPointTypeEnum>().ToTable("PnlPointTypeEnum", "sup");
        modelBuilder.Entity<PnlPointTypeEnum>().Property(e => e.Id).HasColumnName("id").HasColumnType("numeric").IsRequired().ValueGeneratedNever().HasPrecision(10, 0);
        modelBuilder.Entity<PnlPointTypeEnum>().Property(e => e.Name).HasColumnName("name").HasColumnType("varchar(50)").IsRequired().ValueGeneratedNever().HasMaxLength(50);
        modelBuilder.Entity<PnlPointTypeEnum>().Property(e => e.Description).HasColumnName("description").HasColumnType("varchar(100)").IsRequired().ValueGeneratedNever().HasMaxLength(100);
        modelBuilder.Entity<PnlPointTypeEnum>().HasKey(e => new { e.Id });
        }
        
        private void ConfigureSegmentCircuits(ModelBuilder modelBuilder)
        {
        // The HasComment text becomes the table's comment in the database when the schema is
        // created through migrations; it does not change how rows are read or written.
        modelBuilder.Entity<SegmentCircuits>(entity=>{entity.ToTable("segmentCircuits", "dsn",tb => tb.HasComment("Segments stored as the starting points for each circuit in the working DB.  \r\nPnid creation works out from this seed point, using seeds for other circuits in the segment and device nodes as stop points.  \r\nSegments are used in pnid working as the starting points are for each segment being processed. Once the segment has been worked, it is marked and can be excluded from the list again, if the option is set")); });
        modelBuilder.Entity<SegmentCircuits>().Property(e => e.SegmentCircuitId).HasColumnName("SegmentCircuitID").HasColumnType("uuid").HasDefaultValueSql("uuid_generate_v4()").IsRequired().ValueGeneratedOnAdd();
        // None of these four columns is marked required, so they allow null whenever the matching
        // properties are nullable.
        modelBuilder.Entity<SegmentCircuits>().Property(e => e.DrawingId).HasColumnName("DrawingID").HasColumnType("uuid").ValueGeneratedNever();
        // A handle longer than 16 characters does not fit the varchar(16) column.
        modelBuilder.Entity<SegmentCircuits>().Property(e => e.EntityHandle).HasColumnName("entityHandle").HasColumnType("varchar(16)").ValueGeneratedNever().HasMaxLength(16);
        modelBuilder.Entity<SegmentCircuits>().Property(e => e.AllowedCircuitId).HasColumnName("allowedCircuitID").HasColumnType("uuid").ValueGeneratedNever();
        modelBuilder.Entity<SegmentCircuits>().Property(e => e.SegmentId).HasColumnName("segmentID").HasColumnType("uuid").ValueGeneratedNever();
        modelBuilder.Entity<SegmentCircuits>().HasKey(e => new { e.SegmentCircuitId });
        }

        /// <summary>
        /// Passes an empty builder action to ToTable, so this call adds no settings of its own to
        /// the SegmentCircuits table.
        /// </summary>
        private void ConfigureSegmentCircuitsTable(ModelBuilder modelBuilder)
        {
        modelBuilder.Entity<SegmentCircuits>().ToTable(tb => { });
        }
    }
}
