/*
 * Drives the data steps of the project commands directly. Each step runs against an in-memory
 * SQLite working database trimmed to the tables it needs, and one test opens drawing files through
 * the document manager. The steps covered are saving and reloading project codes and revisions,
 * and naming and opening a new project's drawings. They also include copying one drawing's rows to
 * a new drawing id with every internal reference remapped, and the two update checks that bring
 * circuits and device types in line with their templates. Each nested model keeps only its tables
 * and declares the keys and relations the helpers follow.
 */
using System.Reflection;
using CircuitTools.Initialization;
using jalnenex.workingdb;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Xunit;
using zalrora.Helpers;
using CoreApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Program.Tests.CircuitToolsTests;

/// <summary>
/// The project commands past their licence checks and windows. Opening, closing and saving a
/// project run on the LocalDB working database and the server's templates, which can't run here.
/// </summary>
[Collection("AutoCAD documents")]
public class ProjectCommandsTests
{
    /// <summary>
    /// atedit_project_properties: a project never given a code list shows its legacy code columns;
    /// the list and revisions the window hands back are saved in one go, keep the legacy columns
    /// in step, and load back in order.
    /// </summary>
    [Fact]
    public void Edited_project_properties_are_saved_and_load_back()
    {
        // An in-memory SQLite database lives only as long as its connection, so the connection
        // stays open for the whole test. Each using block below opens a fresh context on it, so
        // later reads come from stored rows and not from a context's tracked objects.
        using var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        var options = new DbContextOptionsBuilder<WorkingDbModel>().UseSqlite(connection).Options;
        using (var db = new PropertiesModel(options))
        {
            db.Database.EnsureCreated();
            // Only the legacy code column is filled, so the first load has to build the code list
            // from that column alone.
            db.ProjectInfos.Add(new ProjectInfo { ProjectId = Guid.NewGuid(), ProjectName = "Plant", NfpaCode = "NFPA 72" });
            db.SaveChanges();
        }

        using (var db = new PropertiesModel(options))
        {
            var info = db.ProjectInfos.First();
            var codes = ProjectCodeStore.Load(db, info);
            // One code is expected, displayed as the legacy value on its own.
            Assert.Equal("NFPA 72", Assert.Single(codes).Display);

            // A second code with an edition. After saving, it is expected to display as the
            // document followed by the edition in parentheses, and to fill the second legacy
            // column.
            codes.Add(new ProjectCodeRow { Category = ProjectCodeCatalog.Electrical, Document = "NFPA 70", Edition = "2023" });
            var revisions = ProjectRevisionStore.Load(db);
            // The revision number carries surrounding spaces and the issuer carries a suffix. The
            // reload expects the number trimmed to REV 1 and the issuer shortened.
            revisions.Add(new ProjectRevisionRow { RevisionNumber = " REV 1 ", RevisionDate = new DateTime(2026, 3, 2), IssuedBy = "JDOE-X" });
            // An empty revision row, which the reload shows is not stored, since exactly one
            // revision comes back.
            revisions.Add(new ProjectRevisionRow());
            // SaveChanges runs once after both stores, so the codes, the legacy columns and the
            // revisions are written in a single save.
            ProjectCodeStore.Save(db, info, codes);
            ProjectRevisionStore.Save(db, info, revisions);
            db.SaveChanges();
        }

        using (var db = new PropertiesModel(options))
        {
            var info = db.ProjectInfos.First();
            // Codes come back in the order they were added, the legacy one first.
            Assert.Equal(new[] { "NFPA 72", "NFPA 70 (2023)" }, ProjectCodeStore.Load(db, info).Select(c => c.Display));
            Assert.Equal(("NFPA 72", "NFPA 70 (2023)"), (info.NfpaCode, info.NecCode));
            var revision = Assert.Single(ProjectRevisionStore.Load(db));
            Assert.Equal(("REV 1", "JDOE"), (revision.RevisionNumber, revision.IssuedBy));
            // The stored revision carries the project's id, although the row handed in set none.
            Assert.Equal(info.ProjectId, db.ProjectRevisions.Single().ProjectId);
        }
    }

    /// <summary>
    /// atcreate_project after the wizard: the drawings land in the project folder named for the
    /// project (each keeping its own name behind it when several come in), and the first copy on
    /// disk is opened, or switched to when it is open already.
    /// </summary>
    [Fact]
    public void A_new_projects_drawings_are_named_for_it_and_the_first_is_opened()
    {
        // Three sources: two drawings whose extensions differ in case, and a text file.
        var sources = new[] { "/in/Level 1.dwg", "/in/Level 2.DWG", "/in/notes.txt" };
        // With several sources, the project name is trimmed and its slash becomes an underscore,
        // then joined to the source's own name with a hyphen: " Plant/A " and Level 1 give
        // Plant_A-Level 1.dwg.
        Assert.Equal("Plant_A-Level 1.dwg", ProjectDrawingFiles.DestinationFileName(sources[0], sources, " Plant/A "));
        // With a single source, the file takes the project name alone.
        Assert.Equal("Plant.dwg", ProjectDrawingFiles.DestinationFileName(sources[0], sources.Take(1), "Plant"));
        // The text file keeps its own name, with no project prefix, and is given a .dwg extension.
        Assert.Equal("notes.dwg", ProjectDrawingFiles.DestinationFileName(sources[2], sources, "Plant"));

        var folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            // The copy is an empty file; only its path and existence matter to the open step as
            // tested here.
            var copy = Path.Combine(folder, "Plant.dwg");
            File.WriteAllBytes(copy, Array.Empty<byte>());
            // OpenAndActivateDrawing is private and static, so it is reached by reflection, and
            // Invoke takes null as the instance.
            var open = typeof(Commands).GetMethod("OpenAndActivateDrawing", BindingFlags.NonPublic | BindingFlags.Static)!;
            var documents = CoreApplication.DocumentManager;
            var before = documents.Count;

            // The first path does not exist on disk, so the document expected to open is the copy,
            // the first listed file that does exist.
            open.Invoke(null, new object[] { new List<string> { Path.Combine(folder, "missing.dwg"), copy } });
            var opened = documents.MdiActiveDocument;
            Assert.Equal(copy, opened.Name);
            // A second document is added, so the copy is no longer the only one when the open step
            // runs again.
            documents.Add(null);
            open.Invoke(null, new object[] { new List<string> { copy } });

            // The same document is active again, and the count ends exactly two above the start,
            // the copy and the added document. That shows the second call switched to the open
            // copy instead of opening it again.
            Assert.Same(opened, documents.MdiActiveDocument);
            Assert.Equal(before + 2, documents.Count);
        }
        finally
        {
            // Deleted recursively so that the copy goes with the folder.
            Directory.Delete(folder, true);
        }
    }

    /// <summary>
    /// atduplicate_project_drawing after the file copy: the copy's id gets its own copy of the
    /// source drawing's rows, every reference pointing at the copied circuit, limit, device type,
    /// branch device and segment; the source's rows stay.
    /// </summary>
    [Fact]
    public void A_duplicated_drawing_gets_its_own_copy_of_the_rows()
    {
        Guid source = Guid.NewGuid(), copy = Guid.NewGuid();
        using var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        using var db = new DrawingRowsModel(new DbContextOptionsBuilder<WorkingDbModel>().UseSqlite(connection).Options);
        db.Database.EnsureCreated();
        // The source drawing's rows are linked to each other. The device points at the type, the
        // circuit, the limit and the origin device through its branch id, and a previous-segment
        // row ties it to the segment.
        var type = new DeviceType { DeviceTypeId = Guid.NewGuid(), DeviceId = Guid.NewGuid(), DrawingId = source, EntityHandle = "2A" };
        var circuit = new Circuit { CircuitId = Guid.NewGuid(), DrawingId = source, EntityHandle = "1F", CircuitName = "SLC 1" };
        var limit = new CircuitLimit { LimitId = Guid.NewGuid(), CircuitId = circuit.CircuitId };
        var origin = new CircuitDevice { CircuitDeviceId = Guid.NewGuid(), CircuitId = circuit.CircuitId, DrawingId = source, EntityHandle = "1F", IsOrigin = true };
        var device = new CircuitDevice { CircuitDeviceId = Guid.NewGuid(), CircuitId = circuit.CircuitId, DrawingId = source, EntityHandle = "2A", DeviceTypeId = type.DeviceTypeId, LimitId = limit.LimitId, BranchCircuitDeviceId = origin.CircuitDeviceId };
        var segment = new SegmentTable { SegmentId = Guid.NewGuid(), DrawingId = source, EntityHandle = "S1" };
        db.EntitiesTables.AddRange(new EntitiesTable { DrawingId = source, EntityHandle = "1F", DeviceId = Guid.NewGuid() }, new EntitiesTable { DrawingId = source, EntityHandle = "2A", DeviceId = type.DeviceId });
        db.AddRange(type, circuit, limit, origin, device, segment);
        // This row carries no drawing id; it is tied to the drawing only through its device and
        // segment ids.
        db.PreviousSegmentsTables.Add(new PreviousSegmentsTable { Id = Guid.NewGuid(), CircuitDeviceId = device.CircuitDeviceId, SegmentId = segment.SegmentId, CircuitId = circuit.CircuitId });
        db.SaveChanges();

        // The duplication runs on the context itself, from the source id to the copy id.
        Assert.True(db.DuplicateDrawing(source, copy).Success);

        // Clearing the tracker makes the queries below read stored rows instead of the objects
        // added above.
        db.ChangeTracker.Clear();
        var newCircuit = db.Circuits.Single(c => c.DrawingId == copy);
        var copied = db.CircuitDevices.Where(d => d.DrawingId == copy).ToList();
        var newDevice = copied.Single(d => d.EntityHandle == "2A");
        // A new circuit id shows the circuit was copied rather than moved to the copy.
        Assert.NotEqual(circuit.CircuitId, newCircuit.CircuitId);
        Assert.All(copied, d => Assert.Equal(newCircuit.CircuitId, d.CircuitId));
        // The copied device's branch points at the copied origin, not at the source's origin.
        Assert.Equal(copied.Single(d => d.IsOrigin).CircuitDeviceId, newDevice.BranchCircuitDeviceId);
        Assert.Equal(db.DeviceTypes.Single(t => t.DrawingId == copy).DeviceTypeId, newDevice.DeviceTypeId);
        Assert.Equal(db.CircuitLimits.Single(l => l.CircuitId == newCircuit.CircuitId).LimitId, newDevice.LimitId);
        // The copied previous-segment row, found through the copied device, points at the copied
        // segment.
        Assert.Equal(db.SegmentTables.Single(s => s.DrawingId == copy).SegmentId, db.PreviousSegmentsTables.Single(p => p.CircuitDeviceId == newDevice.CircuitDeviceId).SegmentId);
        // Both entity rows are copied under the new drawing id.
        Assert.Equal(2, db.EntitiesTables.Count(e => e.DrawingId == copy));
        // The source's two circuit devices remain under the source circuit, so the copy left the
        // originals in place.
        Assert.Equal(2, db.CircuitDevices.Count(d => d.DrawingId == source && d.CircuitId == circuit.CircuitId));
    }

    /// <summary>
    /// atupdate_project's circuit check after the parts window: a placed device whose device has a
    /// circuit template gets that circuit, with its limit row and its origin device; a circuit of
    /// a template that is gone is removed; checking again adds nothing.
    /// </summary>
    [Fact]
    public void Circuit_check_gives_placed_devices_their_template_circuits_once()
    {
        Guid drawing = Guid.NewGuid(), device = Guid.NewGuid(), group = Guid.NewGuid();
        using var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        using var db = new DrawingRowsModel(new DbContextOptionsBuilder<WorkingDbModel>().UseSqlite(connection).Options);
        db.Database.EnsureCreated();
        var template = new CircuitTemplate { CircuitTemplateId = Guid.NewGuid(), CircuitTemplateGroupId = group, CircuitName = "NAC" };
        var limitTemplate = new CircuitLimitTemplate { LimitTemplateId = Guid.NewGuid(), CircuitTemplateId = template.CircuitTemplateId, UnitLoadLimit = 5 };
        // The device belongs to the template group, and the entity at 3C places it in the drawing.
        // The existing circuit row names a template id that no template carries.
        db.AddRange(template, limitTemplate, new CircuitTemplateDevice { CircuitTemplateDeviceId = Guid.NewGuid(), DeviceId = device, CircuitTemplateGroupId = group },
            new EntitiesTable { DrawingId = drawing, EntityHandle = "3C", DeviceId = device },
            new Circuit { CircuitId = Guid.NewGuid(), CircuitTemplateId = Guid.NewGuid(), DrawingId = drawing, EntityHandle = "3C" });
        db.SaveChanges();

        // Run twice: the second run must add nothing, so the single-row checks below still see one
        // circuit, one limit and one origin device.
        Assert.True(db.ValidateCircuit().Success);
        Assert.True(db.ValidateCircuit().Success);

        db.ChangeTracker.Clear();
        // Single shows that the circuit of the missing template is gone and exactly one circuit
        // was made from the existing template, named after it and placed at the entity.
        var circuit = db.Circuits.Single();
        Assert.Equal((template.CircuitTemplateId, "NAC", drawing, "3C"), (circuit.CircuitTemplateId!.Value, circuit.CircuitName, circuit.DrawingId!.Value, circuit.EntityHandle));
        var limit = db.CircuitLimits.Single();
        // The limit keeps its template's id and copies its unit load limit of 5.
        Assert.Equal((circuit.CircuitId, limitTemplate.LimitTemplateId, 5m), (limit.CircuitId, limit.LimitTemplateId!.Value, limit.UnitLoadLimit!.Value));
        var origin = db.CircuitDevices.Single();
        // The origin device sits at the entity's handle and carries the placed device's id.
        Assert.Equal((circuit.CircuitId, true, "3C", device), (origin.CircuitId, origin.IsOrigin, origin.EntityHandle, origin.DeviceId));
    }

    /// <summary>
    /// atupdate_project's device-type check: an unlocked device type takes its template's changed
    /// values, and the circuit devices of that type follow its new type; a device type whose
    /// device left the template group goes.
    /// </summary>
    [Fact]
    public void Device_type_check_refreshes_stale_types_and_drops_orphans()
    {
        Guid group = Guid.NewGuid(), device = Guid.NewGuid(), newType = Guid.NewGuid();
        using var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        using var db = new DrawingRowsModel(new DbContextOptionsBuilder<WorkingDbModel>().UseSqlite(connection).Options);
        db.Database.EnsureCreated();
        var template = new DeviceTypeTemplate { DeviceTypeTemplateId = Guid.NewGuid(), DeviceTypeTemplateGroupId = group, Name = "Horn Strobe", TypeId = newType };
        // Linked to the template but holding an older name and type id, which the check should
        // replace.
        var stale = new DeviceType { DeviceTypeId = Guid.NewGuid(), DeviceId = device, DeviceTypeTemplateId = template.DeviceTypeTemplateId, Name = "Horn", TypeId = Guid.NewGuid() };
        var circuit = new Circuit { CircuitId = Guid.NewGuid() };
        // The group holds the stale type's device. The second device type uses the same template,
        // but its device is in no group, so it is the one to drop. The circuit device copies the
        // stale type id and so has to be updated too.
        db.AddRange(template, stale, circuit, new DeviceTypeTemplateGroup { DeviceTypeTemplateGroupId = group },
            new DeviceTypeTemplateDevice { DeviceTypeTemplateDeviceId = Guid.NewGuid(), DeviceId = device, DeviceTypeTemplateGroupId = group },
            new DeviceType { DeviceTypeId = Guid.NewGuid(), DeviceId = Guid.NewGuid(), DeviceTypeTemplateId = template.DeviceTypeTemplateId },
            new CircuitDevice { CircuitDeviceId = Guid.NewGuid(), CircuitId = circuit.CircuitId, EntityHandle = "4D", DeviceTypeId = stale.DeviceTypeId, TypeId = stale.TypeId });
        db.SaveChanges();

        var result = db.ValidateDeviceType();

        Assert.Equal((true, 1), (result.Success, result.RecordsAffected));
        db.ChangeTracker.Clear();
        // Single shows that the orphan is gone. The remaining row keeps its own id while taking
        // the template's name and type id.
        var kept = db.DeviceTypes.Single();
        Assert.Equal((stale.DeviceTypeId, "Horn Strobe", newType), (kept.DeviceTypeId, kept.Name, kept.TypeId!.Value));
        // The circuit device's type id follows the refreshed type.
        Assert.Equal(newType, db.CircuitDevices.Single().TypeId);
    }

    /// <summary>
    /// The working database with a drawing's rows and the circuit and device type templates alone, and only the
    /// relations the duplication and checks follow (segment labels, circuit limits and devices, device
    /// path segments, a device type's circuit devices).
    /// </summary>
    private sealed class DrawingRowsModel(DbContextOptions<WorkingDbModel> options) : WorkingDbModel(options)
    {
        /// <summary>
        /// Maps each kept entity to its key property names. The dictionary's keys are also the list
        /// of types passed to KeepOnly.
        /// </summary>
        private static readonly Dictionary<Type, string[]> Keys = new()
        {
            [typeof(EntitiesTable)] = new[] { "DrawingId", "EntityHandle" }, [typeof(EntityPropertiesTable)] = new[] { "EntityPropertyId" },
            [typeof(SegmentTable)] = new[] { "SegmentId" }, [typeof(LabelTable)] = new[] { "LabelId" }, [typeof(SegmentType)] = new[] { "SegmentTypeId" },
            [typeof(DeviceType)] = new[] { "DeviceTypeId" }, [typeof(Circuit)] = new[] { "CircuitId" }, [typeof(AssemblyConfiguration)] = new[] { "AssemblyConfigurationId" },
            [typeof(CircuitLimit)] = new[] { "LimitId" }, [typeof(CircuitDevice)] = new[] { "CircuitDeviceId" }, [typeof(PreviousSegmentsTable)] = new[] { "Id" },
            [typeof(SegmentCircuits)] = new[] { "SegmentCircuitId" }, [typeof(CircuitTemplate)] = new[] { "CircuitTemplateId" },
            [typeof(CircuitLimitTemplate)] = new[] { "LimitTemplateId" }, [typeof(CircuitTemplateDevice)] = new[] { "CircuitTemplateDeviceId" },
            [typeof(DeviceTypeTemplate)] = new[] { "DeviceTypeTemplateId" }, [typeof(DeviceTypeTemplateGroup)] = new[] { "DeviceTypeTemplateGroupId" },
            [typeof(DeviceTypeTemplateDevice)] = new[] { "DeviceTypeTemplateDeviceId" },
        };
        /// <summary>
        /// Navigations, written as Type.Property, that stay mapped; every other navigation to a
        /// working-model class is ignored below. They form five pairs, each configured with its
        /// foreign key at the end of the method.
        /// </summary>
        private static readonly string[] Followed = { "SegmentTable.LabelTables", "LabelTable.SegmentTable", "Circuit.CircuitLimits", "CircuitLimit.Circuit",
            "Circuit.CircuitDevices", "CircuitDevice.Circuit", "CircuitDevice.PreviousSegmentsTables", "PreviousSegmentsTable.CircuitDevice",
            "DeviceType.CircuitDevices", "CircuitDevice.DeviceType" };

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            WorkingModelParts.KeepOnly(modelBuilder, Keys.Keys.ToArray());
            foreach (var (type, key) in Keys)
            {
                var entity = modelBuilder.Entity(type);
                entity.HasKey(key);
                // Only writable properties are examined. For a generic property type the first
                // type argument is tested, so collection navigations are caught as well as single
                // ones, and a nullable Guid resolves to Guid and is kept.
                foreach (var property in type.GetProperties().Where(p => p.CanWrite))
                {
                    var target = property.PropertyType.IsGenericType ? property.PropertyType.GetGenericArguments()[0] : property.PropertyType;
                    // The && binds tighter than ||, so PanelName is always ignored. Any other
                    // property is ignored when its target is a class in Circuit's namespace and
                    // its Type.Property name is not in Followed. For example,
                    // EntitiesTable.Circuits is ignored, while Circuit.CircuitLimits stays.
                    if (property.Name == "PanelName" || target.Namespace == typeof(Circuit).Namespace && target.IsClass && !Followed.Contains(type.Name + "." + property.Name))
                        entity.Ignore(property.Name);
                }
            }
            // Each followed pair is tied to its foreign key here, so the duplication and checks
            // can walk from a parent to its children and back.
            modelBuilder.Entity<SegmentTable>().HasMany(s => s.LabelTables).WithOne(l => l.SegmentTable).HasForeignKey(l => l.SegmentId);
            modelBuilder.Entity<Circuit>().HasMany(c => c.CircuitLimits).WithOne(l => l.Circuit).HasForeignKey(l => l.CircuitId);
            modelBuilder.Entity<Circuit>().HasMany(c => c.CircuitDevices).WithOne(d => d.Circuit).HasForeignKey(d => d.CircuitId);
            modelBuilder.Entity<DeviceType>().HasMany(t => t.CircuitDevices).WithOne(d => d.DeviceType).HasForeignKey(d => d.DeviceTypeId);
            modelBuilder.Entity<CircuitDevice>().HasMany(d => d.PreviousSegmentsTables).WithOne(p => p.CircuitDevice).HasForeignKey(p => p.CircuitDeviceId);
        }
    }

    /// <summary>The working database with the project info, its codes and its revisions alone.</summary>
    private sealed class PropertiesModel(DbContextOptions<WorkingDbModel> options) : WorkingDbModel(options)
    {
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Keeps the three tables the code and revision stores read and write, and declares the
            // project info's key.
            WorkingModelParts.KeepOnly(modelBuilder, typeof(ProjectInfo), typeof(ProjectCode), typeof(ProjectRevision));
            modelBuilder.Entity<ProjectInfo>().HasKey(p => p.ProjectId);
        }
    }
}
