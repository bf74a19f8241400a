/*
 * Declares the foreign-key relationships of the EF Core model for this partial class, with one
 * ModelBuilder.Entity block per link. Most links are set from both ends: once from the dependent
 * with HasOne/WithMany, and again from the principal with HasMany/WithOne. Both blocks use the
 * same navigation pair, key and delete behavior, so each pair of blocks describes a single
 * relationship. The choices made here decide which rows a delete removes (Cascade), which keys a
 * delete clears (SetNull) and which keys must hold a value (IsRequired). Drawing entities are
 * matched by the pair DrawingId and EntityHandle, and every other link uses a single key column.
 */
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using Microsoft.Extensions.Configuration;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;


namespace jalnenex.workingdb
{
    public partial class WorkingDbModel
    {
        /// <summary>
        /// Registers the relationships on the modelBuilder passed in; it returns nothing and reads
        /// no state of its own. The same relationship is often configured twice, so a change to the
        /// key, navigation names, requiredness or delete behavior must be made in both blocks. If
        /// the two blocks disagree, the one run later in this method sets the final value.
        /// </summary>
        void ConfigureRelationships(ModelBuilder modelBuilder)
        {
            // SubPartDeviceId is a required key to the device table with no delete behavior set,
            // so EF Core's default for a required relationship applies. The DeviceTable side
            // declares the same link again with matching settings.
            modelBuilder.Entity<AssemblyConfiguration>(entity =>
            {
                entity.HasOne(d => d.DeviceTable_SubPartDeviceId)
                    .WithMany(p => p.AssemblyConfigurations_SubPartDeviceId)
                    .HasForeignKey(d => d.SubPartDeviceId)
                    .IsRequired();
            });

            modelBuilder.Entity<AssemblyConfiguration>(entity =>
            {
                // The link to a drawing entity uses the composite key DrawingId plus EntityHandle; both
                // parts must be set and must match an existing entity row, since the key is
                // required. Every link to EntitiesTable in this method uses the same pair, in the
                // same order.
                entity.HasOne(d => d.EntitiesTable)
                    .WithMany(p => p.AssemblyConfigurations)
                    .HasForeignKey(d => new { d.DrawingId, d.EntityHandle })
                    .IsRequired();
            });

            modelBuilder.Entity<AssemblyConfiguration>(entity =>
            {
                // The device table row that is the assembly owns its configurations, and deleting
                // it deletes them. The sub-part link above sets no delete behavior, so a
                // configuration is removed through its assembly device, while its sub-part key
                // relies on the default.
                entity.HasOne(d => d.DeviceTable_AssemblyDeviceId)
                    .WithMany(p => p.AssemblyConfigurations_AssemblyDeviceId)
                    .OnDelete(DeleteBehavior.Cascade)
                    .HasForeignKey(d => d.AssemblyDeviceId)
                    .IsRequired();
            });

            modelBuilder.Entity<AssemblyConfiguration>(entity =>
            {
                // AssemblyConfigurationId on circuits is optional, so a circuit may belong to no
                // configuration. No delete behavior is set, so deleting a configuration falls to
                // EF Core's default for optional keys rather than removing the circuits.
                entity.HasMany(d => d.Circuits)
                    .WithOne(p => p.AssemblyConfiguration)
                    .HasForeignKey(d => d.AssemblyConfigurationId)
                    .IsRequired(false);
            });

            modelBuilder.Entity<AssemblyConfiguration>(entity =>
            {
                // Device types follow the same rule as circuits above: an optional
                // AssemblyConfigurationId with no delete behavior set.
                entity.HasMany(d => d.DeviceTypes)
                    .WithOne(p => p.AssemblyConfiguration)
                    .HasForeignKey(d => d.AssemblyConfigurationId)
                    .IsRequired(false);
            });

            modelBuilder.Entity<AssemblyPartsTable>(entity =>
            {
                // AssemblyPartsTable uses the same two keys as AssemblyConfiguration with the same
                // split. Parts are deleted with their assembly device, while the sub-part link
                // below has no delete behavior set.
                entity.HasOne(d => d.DeviceTable_AssemblyDeviceId)
                    .WithMany(p => p.AssemblyPartsTables_AssemblyDeviceId)
                    .OnDelete(DeleteBehavior.Cascade)
                    .HasForeignKey(d => d.AssemblyDeviceId)
                    .IsRequired();
            });

            modelBuilder.Entity<AssemblyPartsTable>(entity =>
            {
                entity.HasOne(d => d.DeviceTable_SubPartDeviceId)
                    .WithMany(p => p.AssemblyPartsTables_SubPartDeviceId)
                    .HasForeignKey(d => d.SubPartDeviceId)
                    .IsRequired();
            });

            modelBuilder.Entity<Cable>(entity =>
            {
                // The cable's manufacturer navigation is named Manufacturer1 and pairs with
                // Manufacturer.Cables. Its key is optional with no delete behavior set, unlike
                // DeviceTable's manufacturer link, which clears ManufacturerId on delete.
                entity.HasOne(d => d.Manufacturer1)
                    .WithMany(p => p.Cables)
                    .HasForeignKey(d => d.ManufacturerId)
                    .IsRequired(false);
            });

            modelBuilder.Entity<Cable>(entity =>
            {
                // Deleting a cable keeps its circuits and sets their CableId to null. For example,
                // deleting a cable with three circuits leaves three circuits with no cable.
                // SetNull needs a nullable key, which IsRequired(false) allows.
                entity.HasMany(d => d.Circuits)
                    .WithOne(p => p.Cable)
                    .OnDelete(DeleteBehavior.SetNull)
                    .HasForeignKey(d => d.CableId)
                    .IsRequired(false);
            });


			modelBuilder.Entity<Cable>(entity =>
            {
                // Circuit templates get the same treatment as circuits: deleting their cable
                // clears CableId and leaves the templates in place.
                entity.HasMany(d => d.CircuitTemplates)
                    .WithOne(p => p.Cable)
                    .OnDelete(DeleteBehavior.SetNull)
                    .HasForeignKey(d => d.CableId)
                    .IsRequired(false);
            });

            modelBuilder.Entity<Category>(entity =>
            {
                // Only the main category link clears the key on delete. The three sub-category
                // links below set no delete behavior, so deleting a category used as a device's
                // sub-category goes by EF Core's optional default.
                entity.HasMany(d => d.DeviceTables_CategoryGuid)
                    .WithOne(p => p.Category_CategoryGuid)
                    .OnDelete(DeleteBehavior.SetNull)
                    .HasForeignKey(d => d.CategoryGuid)
                    .IsRequired(false);
            });

            modelBuilder.Entity<Category>(entity =>
            {
                // Category keeps four separate collections, one per key column. A device table
                // whose CategoryGuid and SubCategory1Guid name the same category appears in both
                // that category's DeviceTables_CategoryGuid and DeviceTables_SubCategory1Guid.
                entity.HasMany(d => d.DeviceTables_SubCategory1Guid)
                    .WithOne(p => p.Category_SubCategory1Guid)
                    .HasForeignKey(d => d.SubCategory1Guid)
                    .IsRequired(false);
            });

            modelBuilder.Entity<Category>(entity =>
            {
                entity.HasMany(d => d.DeviceTables_SubCategory2Guid)
                    .WithOne(p => p.Category_SubCategory2Guid)
                    .HasForeignKey(d => d.SubCategory2Guid)
                    .IsRequired(false);
            });

            modelBuilder.Entity<Category>(entity =>
            {
                entity.HasMany(d => d.DeviceTables_SubCategory3Guid)
                    .WithOne(p => p.Category_SubCategory3Guid)
                    .HasForeignKey(d => d.SubCategory3Guid)
                    .IsRequired(false);
            });

            modelBuilder.Entity<CircuitClass>(entity =>
            {
                // Circuits and circuit templates both reach their class through ClassGuid.
                // Deleting a circuit class clears ClassGuid on both rather than deleting them.
                entity.HasMany(d => d.Circuits)
                    .WithOne(p => p.CircuitClass)
                    .OnDelete(DeleteBehavior.SetNull)
                    .HasForeignKey(d => d.ClassGuid)
                    .IsRequired(false);
            });

            modelBuilder.Entity<CircuitClass>(entity =>
            {
                entity.HasMany(d => d.CircuitTemplates)
                    .WithOne(p => p.CircuitClass)
                    .OnDelete(DeleteBehavior.SetNull)
                    .HasForeignKey(d => d.ClassGuid)
                    .IsRequired(false);
            });

            modelBuilder.Entity<CircuitDevice>(entity =>
            {
                // Every circuit device must name a device table through DeviceId. No delete
                // behavior is set on this side or on the DeviceTable side, so EF Core's
                // required-key default applies.
                entity.HasOne(d => d.DeviceTable)
                    .WithMany(p => p.CircuitDevices)
                    .HasForeignKey(d => d.DeviceId)
                    .IsRequired();
            });

            modelBuilder.Entity<CircuitDevice>(entity =>
            {
                // Deleting a circuit deletes its circuit devices, and CircuitId must always hold a
                // value; the Circuit side repeats this with identical settings.
                entity.HasOne(d => d.Circuit)
                    .WithMany(p => p.CircuitDevices)
                    .OnDelete(DeleteBehavior.Cascade)
                    .HasForeignKey(d => d.CircuitId)
                    .IsRequired();
            });

            modelBuilder.Entity<CircuitDevice>(entity =>
            {
                // DeviceTypeId on a circuit device is optional with no delete behavior set.
                entity.HasOne(d => d.DeviceType)
                    .WithMany(p => p.CircuitDevices)
                    .HasForeignKey(d => d.DeviceTypeId)
                    .IsRequired(false);
            });

            modelBuilder.Entity<CircuitDevice>(entity =>
            {
                // A circuit device has two cascade routes. It is deleted with its circuit and also
                // with the drawing entity named by its DrawingId and EntityHandle. That entity is
                // itself deleted with its drawing or its device table, so deleting a drawing also
                // removes the circuit devices placed on it.
                entity.HasOne(d => d.EntitiesTable)
                    .WithMany(p => p.CircuitDevices)
                    .OnDelete(DeleteBehavior.Cascade)
                    .HasForeignKey(d => new { d.DrawingId, d.EntityHandle })
                    .IsRequired();
            });


            // Locked addresses and previous segments point at a circuit device through
            // CircuitDeviceId, which may be null. No delete behavior is set, so EF Core's
            // optional-key default decides what happens to them.
            modelBuilder.Entity<CircuitDevice>(entity =>
            {
                entity.HasMany(d => d.LockedAddresses)
                    .WithOne(p => p.CircuitDevice)
                    .HasForeignKey(d => d.CircuitDeviceId)
                    .IsRequired(false);
            });

            modelBuilder.Entity<CircuitDevice>(entity =>
            {
                entity.HasMany(d => d.PreviousSegmentsTables)
                    .WithOne(p => p.CircuitDevice)
                    .HasForeignKey(d => d.CircuitDeviceId)
                    .IsRequired(false);
            });

            modelBuilder.Entity<CircuitDevice>(entity =>
            {
                // This is a one-to-one link. The foreign key CircuitDeviceId lives on
                // VwCircuitDeviceData, which is why HasForeignKey names that type explicitly. The
                // link is optional, so a circuit device need not have a matching
                // VwCircuitDeviceData row.
                entity.HasOne(d => d.VwCircuitDeviceData)
                    .WithOne(p => p.CircuitDevice)
                    .HasForeignKey<VwCircuitDeviceData>(d => d.CircuitDeviceId)
                    .IsRequired(false);
            });

            modelBuilder.Entity<CircuitLimit>(entity =>
            {
                // Circuit limits reach their limit type through LimitId, whereas the other links
                // to LimitType use TypeId or AllowedTypeId. The key is optional and no delete
                // behavior is set.
                entity.HasOne(d => d.LimitType)
                    .WithMany(p => p.CircuitLimits)
                    .HasForeignKey(d => d.LimitId)
                    .IsRequired(false);
            });

            modelBuilder.Entity<CircuitLimit>(entity =>
            {
                // Circuit limits are deleted with their circuit, and CircuitId is required.
                entity.HasOne(d => d.Circuit)
                    .WithMany(p => p.CircuitLimits)
                    .OnDelete(DeleteBehavior.Cascade)
                    .HasForeignKey(d => d.CircuitId)
                    .IsRequired();
            });

            modelBuilder.Entity<CircuitLimitTemplate>(entity =>
            {
                // Circuit limit templates are deleted with their circuit template, while deleting
                // a limit type only clears TypeId on them.
                entity.HasOne(d => d.CircuitTemplate)
                    .WithMany(p => p.CircuitLimitTemplates)
                    .OnDelete(DeleteBehavior.Cascade)
                    .HasForeignKey(d => d.CircuitTemplateId)
                    .IsRequired();
            });

            modelBuilder.Entity<CircuitLimitTemplate>(entity =>
            {
                entity.HasOne(d => d.LimitType)
                    .WithMany(p => p.CircuitLimitTemplates)
                    .OnDelete(DeleteBehavior.SetNull)
                    .HasForeignKey(d => d.TypeId)
                    .IsRequired(false);
            });

            modelBuilder.Entity<Circuit>(entity =>
            {
                // This repeats the circuit-device link from the Circuit side with the same cascade
                // and required key, so it must stay in step with the CircuitDevice block above.
                entity.HasMany(d => d.CircuitDevices)
                    .WithOne(p => p.Circuit)
                    .OnDelete(DeleteBehavior.Cascade)
                    .HasForeignKey(d => d.CircuitId)
                    .IsRequired();
            });

            modelBuilder.Entity<Circuit>(entity =>
            {
                // The Circuit-side copy of the circuit limit link, with matching cascade and
                // required CircuitId.
                entity.HasMany(d => d.CircuitLimits)
                    .WithOne(p => p.Circuit)
                    .OnDelete(DeleteBehavior.Cascade)
                    .HasForeignKey(d => d.CircuitId)
                    .IsRequired();
            });

            modelBuilder.Entity<Circuit>(entity =>
            {
                // Here HasForeignKey comes before OnDelete, the reverse of the other blocks. Both
                // calls act on the same relationship builder, so the order does not change the
                // result, and the settings match the Cable side.
                entity.HasOne(d => d.Cable)
                    .WithMany(p => p.Circuits)
                    .HasForeignKey(d => d.CableId)
                    .OnDelete(DeleteBehavior.SetNull)
                    .IsRequired(false);
            });


            modelBuilder.Entity<Circuit>(entity =>
            {
                // The Circuit-side copy of the class link; deleting the class clears ClassGuid.
                entity.HasOne(d => d.CircuitClass)
                    .WithMany(p => p.Circuits)
                    .OnDelete(DeleteBehavior.SetNull)
                    .HasForeignKey(d => d.ClassGuid)
                    .IsRequired(false);
            });

            modelBuilder.Entity<Circuit>(entity =>
            {
                // A circuit may come from one circuit template or from none. No delete behavior is
                // set here, unlike the template's limit templates, which are deleted with it.
                entity.HasOne(d => d.CircuitTemplate)
                    .WithMany(p => p.Circuits)
                    .HasForeignKey(d => d.CircuitTemplateId)
                    .IsRequired(false);
            });

            modelBuilder.Entity<Circuit>(entity =>
            {
                // A circuit may have no drawing entity; when it has one, both DrawingId and
                // EntityHandle are set.
                entity.HasOne(d => d.EntitiesTable)
                    .WithMany(p => p.Circuits)
                    .HasForeignKey(d => new { d.DrawingId, d.EntityHandle })
                    .IsRequired(false);
            });

            modelBuilder.Entity<Circuit>(entity =>
            {
                // The Circuit-side copy of the assembly configuration link, optional and with no
                // delete behavior.
                entity.HasOne(d => d.AssemblyConfiguration)
                    .WithMany(p => p.Circuits)
                    .HasForeignKey(d => d.AssemblyConfigurationId)
                    .IsRequired(false);
            });

            modelBuilder.Entity<CircuitTemplateDevice>(entity =>
            {
                // Circuit template devices belong to a circuit template group and are deleted with
                // it. They are also deleted when their device table is deleted (next block), so
                // either parent can remove them.
                entity.HasOne(d => d.CircuitTemplateGroup)
                    .WithMany(p => p.CircuitTemplateDevices)
                    .OnDelete(DeleteBehavior.Cascade)
                    .HasForeignKey(d => d.CircuitTemplateGroupId)
                    .IsRequired();
            });

            modelBuilder.Entity<CircuitTemplateDevice>(entity =>
            {
                entity.HasOne(d => d.DeviceTable)
                    .WithMany(p => p.CircuitTemplateDevices)
                    .OnDelete(DeleteBehavior.Cascade)
                    .HasForeignKey(d => d.DeviceId)
                    .IsRequired();
            });


            modelBuilder.Entity<CircuitTemplateGroup>(entity =>
            {
                // Deleting a circuit template group deletes its template devices and its circuit
                // templates. Each template in turn deletes its circuit limit templates. Circuits
                // that point at those templates only carry CircuitTemplateId, which has no delete
                // behavior set.
                entity.HasMany(d => d.CircuitTemplateDevices)
                    .WithOne(p => p.CircuitTemplateGroup)
                    .OnDelete(DeleteBehavior.Cascade)
                    .HasForeignKey(d => d.CircuitTemplateGroupId)
                    .IsRequired();
            });

            modelBuilder.Entity<CircuitTemplateGroup>(entity =>
            {
                // CircuitTemplateGroupId is required on circuit templates, so every template must
                // belong to a group.
                entity.HasMany(d => d.CircuitTemplates)
                    .WithOne(p => p.CircuitTemplateGroup)
                    .OnDelete(DeleteBehavior.Cascade)
                    .HasForeignKey(d => d.CircuitTemplateGroupId)
                    .IsRequired();
            });

            modelBuilder.Entity<CircuitTemplate>(entity =>
            {
                // The CircuitTemplate-side copy of the limit template link: required
                // CircuitTemplateId, deleted with the template.
                entity.HasMany(d => d.CircuitLimitTemplates)
                    .WithOne(p => p.CircuitTemplate)
                    .OnDelete(DeleteBehavior.Cascade)
                    .HasForeignKey(d => d.CircuitTemplateId)
                    .IsRequired();
            });

            modelBuilder.Entity<CircuitTemplate>(entity =>
            {
                // The template side of the optional circuit link, again with no delete behavior.
                entity.HasMany(d => d.Circuits)
                    .WithOne(p => p.CircuitTemplate)
                    .HasForeignKey(d => d.CircuitTemplateId)
                    .IsRequired(false);
            });

            modelBuilder.Entity<CircuitTemplate>(entity =>
            {
                // The template-side copies of the cable and class links both clear their key on
                // delete, matching the Cable and CircuitClass blocks.
                entity.HasOne(d => d.Cable)
                    .WithMany(p => p.CircuitTemplates)
                    .OnDelete(DeleteBehavior.SetNull)
                    .HasForeignKey(d => d.CableId)
                    .IsRequired(false);
            });

            modelBuilder.Entity<CircuitTemplate>(entity =>
            {
                entity.HasOne(d => d.CircuitClass)
                    .WithMany(p => p.CircuitTemplates)
                    .OnDelete(DeleteBehavior.SetNull)
                    .HasForeignKey(d => d.ClassGuid)
                    .IsRequired(false);
            });

            modelBuilder.Entity<CircuitTemplate>(entity =>
            {
                // The template-side copy of the group link, with cascade and a required key as
                // above.
                entity.HasOne(d => d.CircuitTemplateGroup)
                    .WithMany(p => p.CircuitTemplates)
                    .OnDelete(DeleteBehavior.Cascade)
                    .HasForeignKey(d => d.CircuitTemplateGroupId)
                    .IsRequired();
            });

			modelBuilder.Entity<CustomPropertiesTable>(entity =>
            {
                // Custom properties need a device table and are deleted with it.
                entity.HasOne(d => d.DeviceTable)
                    .WithMany(p => p.CustomPropertiesTables)
                    .OnDelete(DeleteBehavior.Cascade)
                    .HasForeignKey(d => d.DeviceId)
                    .IsRequired();
            });

            modelBuilder.Entity<DefaultBlockDefinition>(entity =>
            {
                // The device table has three keys into default block definitions: BlockId,
                // RiserBlockId and PtpBlockId. Only BlockId is cleared when its block definition
                // is deleted; the other two have no delete behavior set.
                entity.HasMany(d => d.DeviceTables_BlockId)
                    .WithOne(p => p.DefaultBlockDefinition_BlockId)
                    .OnDelete(DeleteBehavior.SetNull)
                    .HasForeignKey(d => d.BlockId)
                    .IsRequired(false);
            });

            modelBuilder.Entity<DefaultBlockDefinition>(entity =>
            {
                entity.HasMany(d => d.DeviceTables_RiserBlockId)
                    .WithOne(p => p.DefaultBlockDefinition_RiserBlockId)
                    .HasForeignKey(d => d.RiserBlockId)
                    .IsRequired(false);
            });

            modelBuilder.Entity<DefaultBlockDefinition>(entity =>
            {
                entity.HasMany(d => d.DeviceTables_PtpBlockId)
                    .WithOne(p => p.DefaultBlockDefinition_PtpBlockId)
                    .HasForeignKey(d => d.PtpBlockId)
                    .IsRequired(false);
            });

            modelBuilder.Entity<DeviceDetail>(entity =>
            {
                // DeviceId on a device detail is optional, yet a detail that does have a DeviceId
                // is deleted with that device table. Details whose DeviceId is null are not
                // reached by any device delete.
                entity.HasOne(d => d.DeviceTable)
                    .WithMany(p => p.DeviceDetails)
                    .OnDelete(DeleteBehavior.Cascade)
                    .HasForeignKey(d => d.DeviceId)
                    .IsRequired(false);
            });

            // The blocks from here to the DeviceType ones configure DeviceTable as principal or
            // dependent. A device table delete removes, through Cascade in this method:
            // configurations and parts where it is the assembly, circuit template devices, custom
            // properties, device details, device types, device type template devices, drawing
            // entities and template devices.
            modelBuilder.Entity<DeviceTable>(entity =>
            {
                entity.HasMany(d => d.AssemblyConfigurations_SubPartDeviceId)
                    .WithOne(p => p.DeviceTable_SubPartDeviceId)
                    .HasForeignKey(d => d.SubPartDeviceId)
                    .IsRequired();
            });

            modelBuilder.Entity<DeviceTable>(entity =>
            {
                // The DeviceTable-side copy of the assembly link, so configurations go with their
                // assembly device.
                entity.HasMany(d => d.AssemblyConfigurations_AssemblyDeviceId)
                    .WithOne(p => p.DeviceTable_AssemblyDeviceId)
                    .OnDelete(DeleteBehavior.Cascade)
                    .HasForeignKey(d => d.AssemblyDeviceId)
                    .IsRequired();
            });

            modelBuilder.Entity<DeviceTable>(entity =>
            {
                entity.HasMany(d => d.AssemblyPartsTables_AssemblyDeviceId)
                    .WithOne(p => p.DeviceTable_AssemblyDeviceId)
                    .OnDelete(DeleteBehavior.Cascade)
                    .HasForeignKey(d => d.AssemblyDeviceId)
                    .IsRequired();
            });

            modelBuilder.Entity<DeviceTable>(entity =>
            {
                // Like the configuration sub-part link, the parts sub-part link has no delete
                // behavior set from this side either.
                entity.HasMany(d => d.AssemblyPartsTables_SubPartDeviceId)
                    .WithOne(p => p.DeviceTable_SubPartDeviceId)
                    .HasForeignKey(d => d.SubPartDeviceId)
                    .IsRequired();
            });

            modelBuilder.Entity<DeviceTable>(entity =>
            {
                // No delete behavior is set on the device side of circuit devices, unlike their
                // circuit and entity links. The settings match the CircuitDevice block above.
                entity.HasMany(d => d.CircuitDevices)
                    .WithOne(p => p.DeviceTable)
                    .HasForeignKey(d => d.DeviceId)
                    .IsRequired();
            });

            modelBuilder.Entity<DeviceTable>(entity =>
            {
                // The DeviceTable-side copy of the circuit template device link, cascading as in
                // the CircuitTemplateDevice block.
                entity.HasMany(d => d.CircuitTemplateDevices)
                    .WithOne(p => p.DeviceTable)
                    .OnDelete(DeleteBehavior.Cascade)
                    .HasForeignKey(d => d.DeviceId)
                    .IsRequired();
            });



            modelBuilder.Entity<DeviceTable>(entity =>
            {
                entity.HasMany(d => d.CustomPropertiesTables)
                    .WithOne(p => p.DeviceTable)
                    .OnDelete(DeleteBehavior.Cascade)
                    .HasForeignKey(d => d.DeviceId)
                    .IsRequired();
            });

            modelBuilder.Entity<DeviceTable>(entity =>
            {
                // The DeviceTable-side copy of the device detail link, keeping DeviceId optional
                // while still cascading.
                entity.HasMany(d => d.DeviceDetails)
                    .WithOne(p => p.DeviceTable)
                    .OnDelete(DeleteBehavior.Cascade)
                    .HasForeignKey(d => d.DeviceId)
                    .IsRequired(false);
            });

            modelBuilder.Entity<DeviceTable>(entity =>
            {
                // Matches the Category-side block: deleting the main category clears CategoryGuid.
                entity.HasOne(d => d.Category_CategoryGuid)
                    .WithMany(p => p.DeviceTables_CategoryGuid)
                    .OnDelete(DeleteBehavior.SetNull)
                    .HasForeignKey(d => d.CategoryGuid)
                    .IsRequired(false);
            });

            modelBuilder.Entity<DeviceTable>(entity =>
            {
                // The three sub-category keys are optional and set no delete behavior from either
                // side.
                entity.HasOne(d => d.Category_SubCategory1Guid)
                    .WithMany(p => p.DeviceTables_SubCategory1Guid)
                    .HasForeignKey(d => d.SubCategory1Guid)
                    .IsRequired(false);
            });

            modelBuilder.Entity<DeviceTable>(entity =>
            {
                entity.HasOne(d => d.Category_SubCategory2Guid)
                    .WithMany(p => p.DeviceTables_SubCategory2Guid)
                    .HasForeignKey(d => d.SubCategory2Guid)
                    .IsRequired(false);
            });

            modelBuilder.Entity<DeviceTable>(entity =>
            {
                entity.HasOne(d => d.Category_SubCategory3Guid)
                    .WithMany(p => p.DeviceTables_SubCategory3Guid)
                    .HasForeignKey(d => d.SubCategory3Guid)
                    .IsRequired(false);
            });

            modelBuilder.Entity<DeviceTable>(entity =>
            {
                // Matches the DefaultBlockDefinition side: only BlockId is cleared on delete.
                entity.HasOne(d => d.DefaultBlockDefinition_BlockId)
                    .WithMany(p => p.DeviceTables_BlockId)
                    .OnDelete(DeleteBehavior.SetNull)
                    .HasForeignKey(d => d.BlockId)
                    .IsRequired(false);
            });

            modelBuilder.Entity<DeviceTable>(entity =>
            {
                entity.HasOne(d => d.DefaultBlockDefinition_RiserBlockId)
                    .WithMany(p => p.DeviceTables_RiserBlockId)
                    .HasForeignKey(d => d.RiserBlockId)
                    .IsRequired(false);
            });

            modelBuilder.Entity<DeviceTable>(entity =>
            {
                // Deleting a manufacturer clears ManufacturerId on device tables. The cable link
                // to the same manufacturer sets no delete behavior.
                entity.HasOne(d => d.Manufacturer)
                    .WithMany(p => p.DeviceTables)
                    .OnDelete(DeleteBehavior.SetNull)
                    .HasForeignKey(d => d.ManufacturerId)
                    .IsRequired(false);
            });

            modelBuilder.Entity<DeviceTable>(entity =>
            {
                // Deleting a product line clears ProductLineId and keeps the device table.
                entity.HasOne(d => d.ProductLine)
                    .WithMany(p => p.DeviceTables)
                    .OnDelete(DeleteBehavior.SetNull)
                    .HasForeignKey(d => d.ProductLineId)
                    .IsRequired(false);
            });

            modelBuilder.Entity<DeviceTable>(entity =>
            {
                entity.HasOne(d => d.DefaultBlockDefinition_PtpBlockId)
                    .WithMany(p => p.DeviceTables_PtpBlockId)
                    .HasForeignKey(d => d.PtpBlockId)
                    .IsRequired(false);
            });

            modelBuilder.Entity<DeviceTable>(entity =>
            {
                // Device types are deleted with their device table. The drawing entities of that
                // device are deleted too, and with them the circuit devices placed on those
                // entities.
                entity.HasMany(d => d.DeviceTypes)
                    .WithOne(p => p.DeviceTable)
                    .OnDelete(DeleteBehavior.Cascade)
                    .HasForeignKey(d => d.DeviceId)
                    .IsRequired();
            });

            modelBuilder.Entity<DeviceTable>(entity =>
            {
                entity.HasMany(d => d.DeviceTypeTemplateDevices)
                    .WithOne(p => p.DeviceTable)
                    .OnDelete(DeleteBehavior.Cascade)
                    .HasForeignKey(d => d.DeviceId)
                    .IsRequired();
            });

            modelBuilder.Entity<DeviceTable>(entity =>
            {
                // Deleting a device table deletes its drawing entities. That delete continues to
                // the circuit devices and entity properties keyed by the same DrawingId and
                // EntityHandle pair.
                entity.HasMany(d => d.EntitiesTables)
                    .WithOne(p => p.DeviceTable)
                    .OnDelete(DeleteBehavior.Cascade)
                    .HasForeignKey(d => d.DeviceId)
                    .IsRequired();
            });

            modelBuilder.Entity<DeviceTable>(entity =>
            {
                entity.HasMany(d => d.TemplateDevices)
                    .WithOne(p => p.DeviceTable)
                    .OnDelete(DeleteBehavior.Cascade)
                    .HasForeignKey(d => d.DeviceId)
                    .IsRequired();
            });

            modelBuilder.Entity<DeviceType>(entity =>
            {
                // The DeviceType-side copy of the optional circuit device link with no delete
                // behavior.
                entity.HasMany(d => d.CircuitDevices)
                    .WithOne(p => p.DeviceType)
                    .HasForeignKey(d => d.DeviceTypeId)
                    .IsRequired(false );
            });

            modelBuilder.Entity<DeviceType>(entity =>
            {
                // Deleting a limit type deletes the device types that use it, not just clearing
                // their TypeId. Device types are also deleted through their device table, and
                // their circuit devices keep a DeviceTypeId with no delete behavior set here, so such
                // a delete can fail if circuit devices still point at those device types.
                entity.HasOne(d => d.LimitType)
                    .WithMany(p => p.DeviceTypes)
                    .OnDelete(DeleteBehavior.Cascade)
                    .HasForeignKey(d => d.TypeId)
                    .IsRequired(false);
            });

            modelBuilder.Entity<DeviceType>(entity =>
            {
                // A device type may be based on a device type template. No delete behavior is set
                // on DeviceTypeTemplateId, and the template side repeats this.
                entity.HasOne(d => d.DeviceTypeTemplate)
                    .WithMany(p => p.DeviceTypes)
                    .HasForeignKey(d => d.DeviceTypeTemplateId)
                    .IsRequired(false);
            });

            modelBuilder.Entity<DeviceType>(entity =>
            {
                // Deleting a voltage type clears VoltageTypeId on device types instead of deleting
                // them.
                entity.HasOne(d => d.VoltageType)
                    .WithMany(p => p.DeviceTypes)
                    .OnDelete(DeleteBehavior.SetNull)
                    .HasForeignKey(d => d.VoltageTypeId)
                    .IsRequired(false);
            });

            modelBuilder.Entity<DeviceType>(entity =>
            {
                // A device type may be tied to a drawing entity through the optional DrawingId and
                // EntityHandle pair, with no delete behavior set. Circuit devices on the same
                // entity, by contrast, are deleted with it.
                entity.HasOne(d => d.EntitiesTable)
                    .WithMany(p => p.DeviceTypes)
                    .HasForeignKey(d => new { d.DrawingId, d.EntityHandle })
                    .IsRequired(false);
            });

            modelBuilder.Entity<DeviceType>(entity =>
            {
                entity.HasOne(d => d.AssemblyConfiguration)
                    .WithMany(p => p.DeviceTypes)
                    .HasForeignKey(d => d.AssemblyConfigurationId)
                    .IsRequired(false);
            });

            modelBuilder.Entity<DeviceType>(entity =>
            {
                // The DeviceType-side copy of the device table link: DeviceId is required and
                // device types go with their device.
                entity.HasOne(d => d.DeviceTable)
                    .WithMany(p => p.DeviceTypes)
                    .OnDelete(DeleteBehavior.Cascade)
                    .HasForeignKey(d => d.DeviceId)
                    .IsRequired();
            });

            modelBuilder.Entity<DeviceTypeTemplateDevice>(entity =>
            {
                // Device type template devices need both a group and a device table, and deleting
                // either one deletes them.
                entity.HasOne(d => d.DeviceTypeTemplateGroup)
                    .WithMany(p => p.DeviceTypeTemplateDevices)
                    .OnDelete(DeleteBehavior.Cascade)
                    .HasForeignKey(d => d.DeviceTypeTemplateGroupId)
                    .IsRequired();
            });

            modelBuilder.Entity<DeviceTypeTemplateDevice>(entity =>
            {
                entity.HasOne(d => d.DeviceTable)
                    .WithMany(p => p.DeviceTypeTemplateDevices)
                    .OnDelete(DeleteBehavior.Cascade)
                    .HasForeignKey(d => d.DeviceId)
                    .IsRequired();
            });

            modelBuilder.Entity<DeviceTypeTemplateGroup>(entity =>
            {
                // The group-side copy of the template device link, cascading with a required key.
                entity.HasMany(d => d.DeviceTypeTemplateDevices)
                    .WithOne(p => p.DeviceTypeTemplateGroup)
                    .OnDelete(DeleteBehavior.Cascade)
                    .HasForeignKey(d => d.DeviceTypeTemplateGroupId)
                    .IsRequired();
            });

            // DeviceTypeTemplateGroupId is optional on device type templates, yet when set, deleting the group
            // deletes the template.
            modelBuilder.Entity<DeviceTypeTemplateGroup>(entity =>
            {
                entity.HasMany(d => d.DeviceTypeTemplates)
                    .WithOne(p => p.DeviceTypeTemplateGroup)
                    .OnDelete(DeleteBehavior.Cascade)
                    .HasForeignKey(d => d.DeviceTypeTemplateGroupId)
                    .IsRequired(false);
            });

            modelBuilder.Entity<DeviceTypeTemplate>(entity =>
            {
                // The template-side copy of the device type link, optional with no delete
                // behavior.
                entity.HasMany(d => d.DeviceTypes)
                    .WithOne(p => p.DeviceTypeTemplate)
                    .HasForeignKey(d => d.DeviceTypeTemplateId)
                    .IsRequired(false);
            });

            modelBuilder.Entity<DeviceTypeTemplate>(entity =>
            {
                entity.HasOne(d => d.DeviceTypeTemplateGroup)
                    .WithMany(p => p.DeviceTypeTemplates)
                    .OnDelete(DeleteBehavior.Cascade)
                    .HasForeignKey(d => d.DeviceTypeTemplateGroupId)
                    .IsRequired(false);
            });

            modelBuilder.Entity<DeviceTypeTemplate>(entity =>
            {
                // Deleting a limit type, main circuit type or voltage type clears the matching key
                // on device type templates. None of these deletes a template.
                entity.HasOne(d => d.LimitType)
                    .WithMany(p => p.DeviceTypeTemplates)
                    .OnDelete(DeleteBehavior.SetNull)
                    .HasForeignKey(d => d.TypeId)
                    .IsRequired(false);
            });

            modelBuilder.Entity<DeviceTypeTemplate>(entity =>
            {
                entity.HasOne(d => d.MainCircuitType)
                    .WithMany(p => p.DeviceTypeTemplates)
                    .OnDelete(DeleteBehavior.SetNull)
                    .HasForeignKey(d => d.MainCircuitTypeId)
                    .IsRequired(false);
            });

            modelBuilder.Entity<DeviceTypeTemplate>(entity =>
            {
                entity.HasOne(d => d.VoltageType)
                    .WithMany(p => p.DeviceTypeTemplates)
                    .OnDelete(DeleteBehavior.SetNull)
                    .HasForeignKey(d => d.VoltageTypeId)
                    .IsRequired(false);
            });

            modelBuilder.Entity<Drawing>(entity =>
            {
                // Deleting a drawing deletes its drawing entities. DrawingId is required, so every
                // entity belongs to exactly one drawing.
                entity.HasMany(d => d.EntitiesTables)
                    .WithOne(p => p.Drawing)
                    .OnDelete(DeleteBehavior.Cascade)
                    .HasForeignKey(d => d.DrawingId)
                    .IsRequired();
            });

            modelBuilder.Entity<EntitiesTable>(entity =>
            {
                // Assembly configurations set no delete behavior on the entity key, unlike circuit
                // devices and entity properties, which share the same key pair.
                entity.HasMany(d => d.AssemblyConfigurations)
                    .WithOne(p => p.EntitiesTable)
                    .HasForeignKey(d => new { d.DrawingId, d.EntityHandle })
                    .IsRequired();
            });

            modelBuilder.Entity<EntitiesTable>(entity =>
            {
                entity.HasMany(d => d.CircuitDevices)
                    .WithOne(p => p.EntitiesTable)
                    .OnDelete(DeleteBehavior.Cascade)
                    .HasForeignKey(d => new { d.DrawingId, d.EntityHandle })
                    .IsRequired();
            });


            modelBuilder.Entity<EntitiesTable>(entity =>
            {
                // The entity-side copies of the circuit and device type links keep both optional,
                // with no delete behavior.
                entity.HasMany(d => d.Circuits)
                    .WithOne(p => p.EntitiesTable)
                    .HasForeignKey(d => new { d.DrawingId, d.EntityHandle })
                    .IsRequired(false);
            });

            modelBuilder.Entity<EntitiesTable>(entity =>
            {
                entity.HasMany(d => d.DeviceTypes)
                    .WithOne(p => p.EntitiesTable)
                    .HasForeignKey(d => new { d.DrawingId, d.EntityHandle })
                    .IsRequired(false);
            });

            modelBuilder.Entity<EntitiesTable>(entity =>
            {
                // Each drawing entity has a required DeviceId and DrawingId and cascades from
                // both. Deleting either its device table or its drawing removes it.
                entity.HasOne(d => d.DeviceTable)
                    .WithMany(p => p.EntitiesTables)
                    .OnDelete(DeleteBehavior.Cascade)
                    .HasForeignKey(d => d.DeviceId)
                    .IsRequired();
               
            });


            modelBuilder.Entity<EntitiesTable>(entity =>
            {
                entity.HasOne(d => d.Drawing)
                    .WithMany(p => p.EntitiesTables)
                    .OnDelete(DeleteBehavior.Cascade)
                    .HasForeignKey(d => d.DrawingId)
                    .IsRequired();
            });

            modelBuilder.Entity<EntitiesTable>(entity =>
            {
                // Entity properties are keyed by the same DrawingId and EntityHandle pair as their
                // entity and are deleted with it.
                entity.HasMany(d => d.EntityPropertiesTables)
                    .WithOne(p => p.EntitiesTable)
                    .OnDelete(DeleteBehavior.Cascade)
                    .HasForeignKey(d => new { d.DrawingId, d.EntityHandle })
                    .IsRequired();
            });

            modelBuilder.Entity<EntityPropertiesTable>(entity =>
            {
                entity.HasOne(d => d.EntitiesTable)
                    .WithMany(p => p.EntityPropertiesTables)
                    .OnDelete(DeleteBehavior.Cascade)
                    .HasForeignKey(d => new { d.DrawingId, d.EntityHandle })
                    .IsRequired();
            });

            modelBuilder.Entity<LabelTable>(entity =>
            {
                // Labels may have no segment. Labels with a SegmentId are deleted with their
                // segment.
                entity.HasOne(d => d.SegmentTable)
                    .WithMany(p => p.LabelTables)
                    .OnDelete(DeleteBehavior.Cascade)
                    .HasForeignKey(d => d.SegmentId)
                    .IsRequired(false);
            });

            // When a limit type is deleted, device types and segment types that use it are
            // deleted. Circuit limit templates and device type templates have TypeId cleared.
            // Circuit limits and locked addresses have no delete behavior set.
            modelBuilder.Entity<LimitType>(entity =>
            {
                entity.HasMany(d => d.CircuitLimits)
                    .WithOne(p => p.LimitType)
                    .HasForeignKey(d => d.LimitId)
                    .IsRequired(false);
            });

            modelBuilder.Entity<LimitType>(entity =>
            {
                entity.HasMany(d => d.CircuitLimitTemplates)
                    .WithOne(p => p.LimitType)
                    .OnDelete(DeleteBehavior.SetNull)
                    .HasForeignKey(d => d.TypeId)
                    .IsRequired(false);
            });

            modelBuilder.Entity<LimitType>(entity =>
            {
                entity.HasMany(d => d.DeviceTypes)
                    .WithOne(p => p.LimitType)
                    .OnDelete(DeleteBehavior.Cascade)
                    .HasForeignKey(d => d.TypeId)
                    .IsRequired(false);
            });

            modelBuilder.Entity<LimitType>(entity =>
            {
                entity.HasMany(d => d.DeviceTypeTemplates)
                    .WithOne(p => p.LimitType)
                    .OnDelete(DeleteBehavior.SetNull)
                    .HasForeignKey(d => d.TypeId)
                    .IsRequired(false);
            });

            modelBuilder.Entity<LimitType>(entity =>
            {
                entity.HasMany(d => d.LockedAddresses)
                    .WithOne(p => p.LimitType)
                    .HasForeignKey(d => d.TypeId)
                    .IsRequired(false);
            });

            modelBuilder.Entity<LimitType>(entity =>
            {
                // Segment types point at their allowed limit type through AllowedTypeId and are
                // deleted with it, as well as with their segment.
                entity.HasMany(d => d.SegmentTypes)
                    .WithOne(p => p.LimitType)
                    .OnDelete(DeleteBehavior.Cascade)
                    .HasForeignKey(d => d.AllowedTypeId)
                    .IsRequired(false);
            });

            modelBuilder.Entity<LockedAddress>(entity =>
            {
                // The LockedAddress-side copies of the limit type and circuit device links, both
                // optional with no delete behavior.
                entity.HasOne(d => d.LimitType)
                    .WithMany(p => p.LockedAddresses)
                    .HasForeignKey(d => d.TypeId)
                    .IsRequired(false);
            });

            modelBuilder.Entity<LockedAddress>(entity =>
            {
                entity.HasOne(d => d.CircuitDevice)
                    .WithMany(p => p.LockedAddresses)
                    .HasForeignKey(d => d.CircuitDeviceId)
                    .IsRequired(false);
            });

			modelBuilder.Entity<MainCircuitType>(entity =>
            {
                // Deleting a main circuit type clears MainCircuitTypeId on device type templates.
                entity.HasMany(d => d.DeviceTypeTemplates)
                    .WithOne(p => p.MainCircuitType)
                    .OnDelete(DeleteBehavior.SetNull)
                    .HasForeignKey(d => d.MainCircuitTypeId)
                    .IsRequired(false);
            });

            modelBuilder.Entity<Manufacturer>(entity =>
            {
                // The Manufacturer-side copy of the cable link, using the Manufacturer1 navigation
                // on Cable.
                entity.HasMany(d => d.Cables)
                    .WithOne(p => p.Manufacturer1)
                    .HasForeignKey(d => d.ManufacturerId)
                    .IsRequired(false);
            });

            modelBuilder.Entity<Manufacturer>(entity =>
            {
                entity.HasMany(d => d.DeviceTables)
                    .WithOne(p => p.Manufacturer)
                    .OnDelete(DeleteBehavior.SetNull)
                    .HasForeignKey(d => d.ManufacturerId)
                    .IsRequired(false);
            });

            modelBuilder.Entity<PreviousSegmentsTable>(entity =>
            {
                // Previous segment rows require a segment and are deleted with it. Their circuit
                // device link below is optional.
                entity.HasOne(d => d.SegmentTable)
                    .WithMany(p => p.PreviousSegmentsTables)
                    .OnDelete(DeleteBehavior.Cascade)
                    .HasForeignKey(d => d.SegmentId)
                    .IsRequired();
            });

            modelBuilder.Entity<PreviousSegmentsTable>(entity =>
            {
                entity.HasOne(d => d.CircuitDevice)
                    .WithMany(p => p.PreviousSegmentsTables)
                    .HasForeignKey(d => d.CircuitDeviceId)
                    .IsRequired(false);
            });

            modelBuilder.Entity<ProductLine>(entity =>
            {
                // The ProductLine-side copy: deleting the product line clears ProductLineId.
                entity.HasMany(d => d.DeviceTables)
                    .WithOne(p => p.ProductLine)
                    .OnDelete(DeleteBehavior.SetNull)
                    .HasForeignKey(d => d.ProductLineId)
                    .IsRequired(false);
            });

            modelBuilder.Entity<SegmentTable>(entity =>
            {
                // Deleting a segment deletes its labels, previous segment rows, segment types and
                // segment circuits. Of these, only previous segment rows require SegmentId.
                entity.HasMany(d => d.LabelTables)
                    .WithOne(p => p.SegmentTable)
                    .OnDelete(DeleteBehavior.Cascade)
                    .HasForeignKey(d => d.SegmentId)
                    .IsRequired(false);
            });

            modelBuilder.Entity<SegmentTable>(entity =>
            {
                entity.HasMany(d => d.PreviousSegmentsTables)
                    .WithOne(p => p.SegmentTable)
                    .OnDelete(DeleteBehavior.Cascade)
                    .HasForeignKey(d => d.SegmentId)
                    .IsRequired();
            });

            modelBuilder.Entity<SegmentTable>(entity =>
            {
                entity.HasMany(d => d.SegmentTypes)
                    .WithOne(p => p.SegmentTable)
                    .OnDelete(DeleteBehavior.Cascade)
                    .HasForeignKey(d => d.SegmentId)
                    .IsRequired(false);
            });

            modelBuilder.Entity<SegmentTable>(entity =>
            {
                // Segment circuits have an optional SegmentId and are deleted with their segment;
                // the SegmentCircuits block at the end repeats this.
                entity.HasMany(d => d.SegmentCircuits)
                    .WithOne(p => p.SegmentTable)
                    .OnDelete(DeleteBehavior.Cascade)
                    .HasForeignKey(d => d.SegmentId)
                    .IsRequired(false);
            });

            modelBuilder.Entity<SegmentType>(entity =>
            {
                entity.HasOne(d => d.SegmentTable)
                    .WithMany(p => p.SegmentTypes)
                    .OnDelete(DeleteBehavior.Cascade)
                    .HasForeignKey(d => d.SegmentId)
                    .IsRequired(false);
            });

            modelBuilder.Entity<SegmentType>(entity =>
            {
                entity.HasOne(d => d.LimitType)
                    .WithMany(p => p.SegmentTypes)
                    .OnDelete(DeleteBehavior.Cascade)
                    .HasForeignKey(d => d.AllowedTypeId)
                    .IsRequired(false);
            });

            modelBuilder.Entity<TemplateDevice>(entity =>
            {
                // Template devices need both a device table and a template, and deleting either
                // one deletes them.
                entity.HasOne(d => d.DeviceTable)
                    .WithMany(p => p.TemplateDevices)
                    .OnDelete(DeleteBehavior.Cascade)
                    .HasForeignKey(d => d.DeviceId)
                    .IsRequired();
            });

            modelBuilder.Entity<TemplateDevice>(entity =>
            {
                entity.HasOne(d => d.Template)
                    .WithMany(p => p.TemplateDevices)
                    .OnDelete(DeleteBehavior.Cascade)
                    .HasForeignKey(d => d.TemplateId)
                    .IsRequired();
            });

            modelBuilder.Entity<TemplateFile>(entity =>
            {
                // Template files require a template and are deleted with it.
                entity.HasOne(d => d.Template)
                    .WithMany(p => p.TemplateFiles)
                    .OnDelete(DeleteBehavior.Cascade)
                    .HasForeignKey(d => d.TemplateId)
                    .IsRequired();
            });

			modelBuilder.Entity<Template>(entity =>
            {
                // The Template-side copies of the template device and template file links, both
                // cascading with a required TemplateId.
                entity.HasMany(d => d.TemplateDevices)
                    .WithOne(p => p.Template)
                    .OnDelete(DeleteBehavior.Cascade)
                    .HasForeignKey(d => d.TemplateId)
                    .IsRequired();
            });

            modelBuilder.Entity<Template>(entity =>
            {
                entity.HasMany(d => d.TemplateFiles)
                    .WithOne(p => p.Template)
                    .OnDelete(DeleteBehavior.Cascade)
                    .HasForeignKey(d => d.TemplateId)
                    .IsRequired();
            });

			modelBuilder.Entity<VoltageType>(entity =>
            {
                // The VoltageType side of the links to device types and device type templates,
                // both clearing VoltageTypeId on delete.
                entity.HasMany(d => d.DeviceTypes)
                    .WithOne(p => p.VoltageType)
                    .OnDelete(DeleteBehavior.SetNull)
                    .HasForeignKey(d => d.VoltageTypeId)
                    .IsRequired(false);
            });

            modelBuilder.Entity<VoltageType>(entity =>
            {
                entity.HasMany(d => d.DeviceTypeTemplates)
                    .WithOne(p => p.VoltageType)
                    .OnDelete(DeleteBehavior.SetNull)
                    .HasForeignKey(d => d.VoltageTypeId)
                    .IsRequired(false);
            });

            modelBuilder.Entity<SegmentCircuits>(entity =>
            {
                // SegmentCircuits is configured from its own side last, with the same optional
                // SegmentId and cascade as the SegmentTable block.
                entity.HasOne(d => d.SegmentTable)
                    .WithMany(p => p.SegmentCircuits)
                    .OnDelete(DeleteBehavior.Cascade)
                    .HasForeignKey(d => d.SegmentId)
                    .IsRequired(false);
            });
            
        }
    }
}
