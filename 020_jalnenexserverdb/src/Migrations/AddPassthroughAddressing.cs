/*
 * Adds four foreign key constraints from DbDevices to the Wi-Fi, TLS, user consent and Kerberos
 * profile tables, and records the EF Core model as it stands once this migration is applied. Up
 * runs four raw ALTER TABLE statements. Down drops the same four constraints by name and then
 * resets defaults on four columns of DbWifiProfiles. The constraint names tie the two methods
 * together: each name written in Up must match the one passed to DropForeignKey in Down, or
 * rolling back fails. BuildTargetModel touches no table; it gives EF Core the entities, keys,
 * indexes and relationships as they stand after this step.
 */
using System;
using jalnenex.serverdb.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace jalnenex.serverdb.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ServerDataMdfContext))]
    [Migration("20251011152643_AddPassthroughAddressing")]
    public class AddPassthroughAddressing : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The constraint gets SQL Server's defaults. Existing rows are checked, so the
            // statement fails if any DbDevices row holds a DbWifiProfileId that no DbWifiProfiles
            // row has. With no ON DELETE clause, a referenced profile cannot be deleted while a
            // device still points at it. A NULL DbWifiProfileId is not checked, so devices without
            // a profile stay valid.
            migrationBuilder.Sql(
                            @"ALTER TABLE [DbDevices] ADD CONSTRAINT [FK_DbDevices_DbWifiProfiles_DbWifiProfileId] 
                FOREIGN KEY ([DbWifiProfileId]) REFERENCES [DbWifiProfiles]([DbWifiProfileId]);");

            // Same pattern for TLS profiles. This constraint name is also the one Down drops, so
            // renaming it in only one of the two places breaks rollback.
            migrationBuilder.Sql(
                @"ALTER TABLE [DbDevices] ADD CONSTRAINT [FK_DbDevices_DbTlsProfiles_DbTlsProfileId] 
                FOREIGN KEY ([DbTlsProfileId]) REFERENCES [DbTlsProfiles]([DbTlsProfileId]);");

            // Sql leaves suppressTransaction false, so these statements run inside the migration's
            // transaction. A failure here also undoes the constraints added by the statements
            // above.
            migrationBuilder.Sql(
                @"ALTER TABLE [DbDevices] ADD CONSTRAINT [FK_DbDevices_DbUserConsents_DbUserConsentId] 
                FOREIGN KEY ([DbUserConsentId]) REFERENCES [DbUserConsents]([DbUserConsentId]);");

            // Example of the existing-row check: a device row with DbKerberosProfileId 7, and no
            // Kerberos profile with id 7, makes this statement fail and the migration stop.
            migrationBuilder.Sql(
                @"ALTER TABLE [DbDevices] ADD CONSTRAINT [FK_DbDevices_DbKerberosProfiles_DbKerberosProfileId] 
                FOREIGN KEY ([DbKerberosProfileId]) REFERENCES [DbKerberosProfiles]([DbKerberosProfileId]);");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Remove the four constraints that Up adds.
            migrationBuilder.DropForeignKey(
                name: "FK_DbDevices_DbWifiProfiles_DbWifiProfileId",
                table: "DbDevices");

            // DropForeignKey removes only the constraint. The DbTlsProfileId column and the values
            // in it stay as they are.
            migrationBuilder.DropForeignKey(
                name: "FK_DbDevices_DbTlsProfiles_DbTlsProfileId",
                table: "DbDevices");

            migrationBuilder.DropForeignKey(
                name: "FK_DbDevices_DbUserConsents_DbUserConsentId",
                table: "DbDevices");

            // This is the last of the four drops. After it, DbDevices can again hold profile ids
            // with no matching row in the profile tables.
            migrationBuilder.DropForeignKey(
                name: "FK_DbDevices_DbKerberosProfiles_DbKerberosProfileId",
                table: "DbDevices");

            // Down also changes defaults on DbWifiProfiles. oldDefaultValue describes the column
            // before rollback, and defaultValue is the state it returns to. Here the default goes
            // from true back to false, and the column stays a nullable bit. Existing rows keep
            // their values, because a default applies only to inserts that omit the column.
            migrationBuilder.AlterColumn<bool>(
                name: "DbWifiPeap",
                table: "DbWifiProfiles",
                type: "bit",
                nullable: true,
                defaultValue: false,
                oldClrType: typeof(bool),
                oldType: "bit",
                oldNullable: true,
                oldDefaultValue: true);

            // Same change for DbWifiEap: after rollback, an insert that leaves out DbWifiEap
            // stores false instead of true.
            migrationBuilder.AlterColumn<bool>(
                name: "DbWifiEap",
                table: "DbWifiProfiles",
                type: "bit",
                nullable: true,
                defaultValue: false,
                oldClrType: typeof(bool),
                oldType: "bit",
                oldNullable: true,
                oldDefaultValue: true);

            // Same change for DbWifiCired: the default goes from true back to false, and existing
            // values are untouched.
            migrationBuilder.AlterColumn<bool>(
                name: "DbWifiCired",
                table: "DbWifiProfiles",
                type: "bit",
                nullable: true,
                defaultValue: false,
                oldClrType: typeof(bool),
                oldType: "bit",
                oldNullable: true,
                oldDefaultValue: true);

            // No defaultValue is given, so after rollback the column has no default. An insert
            // that omits it stores NULL, since the column stays nullable.
            migrationBuilder.AlterColumn<bool>(
                name: "DbTlsServerCertificateCheck",
                table: "DbWifiProfiles",
                type: "bit",
                nullable: true,
                oldClrType: typeof(bool),
                oldType: "bit",
                oldNullable: true,
                oldDefaultValue: false);
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // MaxIdentifierLength 128 matches SQL Server's limit on identifier length. EF Core
            // shortens generated index and constraint names that would exceed it.
            modelBuilder.HasAnnotation("ProductVersion", "8.0.6")
                .HasAnnotation("Relational:MaxIdentifierLength", 128);

            // Makes int keys identity columns by default across this model.
            SqlServerModelBuilderExtensions.UseIdentityColumns(modelBuilder);

            // Each entity is first described by its properties, key, indexes and table. Its
            // relationships come in a second block for the same type name further down.
            modelBuilder.Entity("amtsdb.Db.DbAadDevice", b =>
                {
                    b.Property<int>("DbAadDeviceId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    // The database fills DbAadDeviceId on insert. New rows are saved without a key
                    // value, and EF reads the generated id back.
                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("DbAadDeviceId"));

                    // Indexed string columns are nvarchar(450) rather than nvarchar(max). At 2
                    // bytes per character, 450 characters are 900 bytes, which fits SQL Server's
                    // index key size, while nvarchar(max) cannot be an index key column.
                    b.Property<string>("AadDeviceId")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("TenantId")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("Token")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("UserPrincipalName")
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("DbAadDeviceId");

                    // AadDeviceId is also the foreign key to DbDevice.Uuid (see the relationship
                    // block below). Because this index is unique, each Uuid can appear in at most
                    // one row of this table.
                    b.HasIndex("AadDeviceId")
                        .IsUnique();

                    b.ToTable("DbAadDevices");
                });

            // DbDevice refers to this table through its nullable DbActivationProfileId. Deleting a
            // profile row cascades to the device that refers to it (see the DbDevice
            // relationships).
            modelBuilder.Entity("amtsdb.Db.DbActivationProfile", b =>
                {
                    b.Property<int>("DbActivationProfileId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("DbActivationProfileId"));

                    b.Property<string>("ActivationControl")
                        .HasColumnType("nvarchar(max)");

                    b.Property<bool>("DbActivate")
                        .HasColumnType("bit");

                    b.Property<bool>("DbCireActivate")
                        .HasColumnType("bit");

                    b.Property<string>("DbProvisioningCert")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("DbProvisioningCertPassword")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("DbProvisioningCertStorageFormat")
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("DbActivationProfileId");

                    b.ToTable("DbActivationProfiles");
                });

            modelBuilder.Entity("amtsdb.Db.DbAmtDevice", b =>
                {
                    b.Property<int>("DbAmtDeviceId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("DbAmtDeviceId"));

                    b.Property<int?>("AmtDeviceId")
                        .IsRequired()
                        .HasColumnType("int");

                    b.Property<string>("DeactivatedCertHash")
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("DbAmtDeviceId");

                    // The filter keeps NULLs out of the index. Without it, SQL Server would treat
                    // NULL as a value and allow only one row with a NULL hash. With it, any number
                    // of rows may have a NULL DeactivatedCertHash, while two rows with the same
                    // non-null hash are rejected.
                    b.HasIndex("DeactivatedCertHash")
                        .IsUnique()
                        .HasFilter("[DeactivatedCertHash] IS NOT NULL");

                    b.ToTable("DbAmtDevices");
                });

            // IsRequired makes DbLocalWiFiSyncEnabled, DbSkuMask, DbSolUserPassword and
            // DbUserPassword NOT NULL, so saving a profile with null in any of them fails in the
            // database. The bool properties are non-nullable CLR types mapped to bit.
            modelBuilder.Entity("amtsdb.Db.DbAmtProfile", b =>
                {
                    b.Property<int>("DbAmtProfileId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("DbAmtProfileId"));

                    b.Property<bool>("DbIdeRedirect")
                        .HasColumnType("bit");

                    b.Property<bool>("DbIdleTimeout")
                        .HasColumnType("bit");

                    b.Property<bool>("DbIpSyncEnabled")
                        .HasColumnType("bit");

                    b.Property<string>("DbLocalWiFiSyncEnabled")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<bool>("DbMode")
                        .HasColumnType("bit");

                    b.Property<bool>("DbNetSvc")
                        .HasColumnType("bit");

                    b.Property<bool>("DbPreferredBootDevice")
                        .HasColumnType("bit");

                    b.Property<string>("DbPrivateKey")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("DbSkuMask")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("DbSolUserPassword")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("DbUserConsent")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("DbUserPassword")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<bool>("IEEE8021xEnabled")
                        .HasColumnType("bit");

                    b.Property<int?>("IEEE8021xProfileId")
                        .HasColumnType("int");

                    b.HasKey("DbAmtProfileId");

                    b.ToTable("DbAmtProfiles");
                });

            // Joins AMT profiles to Wi-Fi profiles and carries a Priority column. One AMT profile
            // can list several Wi-Fi profiles, and one Wi-Fi profile can serve several AMT
            // profiles.
            modelBuilder.Entity("amtsdb.Db.DbAmtProfileWifiProfileLink", b =>
                {
                    b.Property<int>("DbAmtProfileWifiProfileLinkId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("DbAmtProfileWifiProfileLinkId"));

                    b.Property<int>("DbAmtProfileId")
                        .HasColumnType("int");

                    b.Property<int>("DbWifiProfileId")
                        .HasColumnType("int");

                    b.Property<int>("Priority")
                        .HasColumnType("int");

                    b.HasKey("DbAmtProfileWifiProfileLinkId");

                    // These two indexes are not unique. They speed lookups from either side but do
                    // not stop the same pair from being stored twice.
                    b.HasIndex("DbAmtProfileId");

                    b.HasIndex("DbWifiProfileId");

                    b.ToTable("DbAmtProfileWifiProfileLinks");
                });

            // The two timeouts are nullable ints, so a stored NULL stays distinct from 0.
            modelBuilder.Entity("amtsdb.Db.DbAmtSettings", b =>
                {
                    b.Property<int>("DbAmtSettingsId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("DbAmtSettingsId"));

                    b.Property<string>("AmtUserConsent")
                        .HasColumnType("nvarchar(max)");

                    b.Property<bool>("OptInState")
                        .HasColumnType("bit");

                    b.Property<int?>("OptInStateTimeout")
                        .HasColumnType("int");

                    b.Property<int?>("UserConsentTimeout")
                        .HasColumnType("int");

                    b.HasKey("DbAmtSettingsId");

                    b.ToTable("DbAmtSettings");
                });

            // Holds one row per device. The nullable *Id columns point at rows of other tables,
            // and the filtered unique indexes below tie several of those rows to at most one
            // device each.
            modelBuilder.Entity("amtsdb.Db.DbDevice", b =>
                {
                    b.Property<int>("DbDeviceId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("DbDeviceId"));

                    b.Property<int?>("AmtDeviceId")
                        .HasColumnType("int");

                    b.Property<int?>("DbActivationProfileId")
                        .HasColumnType("int");

                    b.Property<int?>("DbAmtProfileId")
                        .HasColumnType("int");

                    b.Property<int?>("DbAmtSettingsId")
                        .HasColumnType("int");

                    b.Property<string>("DbApplicationAccount")
                        .HasColumnType("nvarchar(max)");

                    b.Property<int?>("DbCertHashId")
                        .HasColumnType("int");

                    b.Property<string>("DbClientData")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("DbDeviceGeoCty")
                        .HasColumnType("nvarchar(max)");

                    // DbHostname, DbLastConnected and Uuid are required and sized 450 because they
                    // take part in indexes.
                    b.Property<string>("DbHostname")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("DbIPAddress")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("DbInfo")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("DbInfoFull")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("DbLastConnected")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    // DbLmP is a nullable bit, so NULL, false and true are three separate stored
                    // states.
                    b.Property<bool?>("DbLmP")
                        .HasColumnType("bit");

                    // DbKerberosProfileId, DbTlsProfileId, DbUserConsentId and DbWifiProfileId are
                    // the columns the constraints in Up check. Unlike the other profile ids, none
                    // of them has a unique index here, so the database itself lets two devices
                    // reference the same row of those tables.
                    b.Property<int?>("DbKerberosProfileId")
                        .HasColumnType("int");

                    b.Property<int?>("DbTlsProfileId")
                        .HasColumnType("int");

                    b.Property<int?>("DbUserConsentId")
                        .HasColumnType("int");

                    b.Property<int?>("DbTlsPskProfileId")
                        .HasColumnType("int");

                    b.Property<int?>("DbWifiProfileId")
                        .HasColumnType("int");

                    b.Property<int?>("Icon")
                        .HasColumnType("int");

                    b.Property<string>("LastDNS")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("OsDNS")
                        .HasColumnType("nvarchar(max)");

                    b.Property<int?>("PowerState")
                        .HasColumnType("int");

                    b.Property<string>("ProductName")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("ProductVersion")
                        .HasColumnType("nvarchar(max)");

                    b.Property<bool?>("ReverseDNSSuffixWarning")
                        .HasColumnType("bit");

                    b.Property<string>("SKU")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("Tags")
                        .HasColumnType("nvarchar(max)");

                    b.Property<int?>("UnconfiguredDevicesId")
                        .HasColumnType("int");

                    b.Property<string>("Uuid")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("Version")
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("DbDeviceId");

                    // Two devices may both have a NULL AmtDeviceId, but two devices with
                    // AmtDeviceId 5 are rejected. The same filtered pattern repeats for the other
                    // one-to-one ids below.
                    b.HasIndex("AmtDeviceId")
                        .IsUnique()
                        .HasFilter("[AmtDeviceId] IS NOT NULL");

                    b.HasIndex("DbActivationProfileId")
                        .IsUnique()
                        .HasFilter("[DbActivationProfileId] IS NOT NULL");

                    b.HasIndex("DbAmtProfileId")
                        .IsUnique()
                        .HasFilter("[DbAmtProfileId] IS NOT NULL");

                    b.HasIndex("DbAmtSettingsId")
                        .IsUnique()
                        .HasFilter("[DbAmtSettingsId] IS NOT NULL");

                    b.HasIndex("DbCertHashId")
                        .IsUnique()
                        .HasFilter("[DbCertHashId] IS NOT NULL");

                    b.HasIndex("DbTlsPskProfileId")
                        .IsUnique()
                        .HasFilter("[DbTlsPskProfileId] IS NOT NULL");

                    b.HasIndex("DbHostname", "DbApplicationAccount", "DbLastConnected", "DbDeviceGeoCty", "Icon", "DbClientData");

                    b.HasIndex("DbHostname", "DbApplicationAccount", "DbLastConnected", "DbDeviceGeoCty", "Icon", "DbClientData")
                        .IsUnique();

                    b.HasIndex("DbHostname", "DbLastConnected", "DbApplicationAccount", "DbDeviceGeoCty", "DbClientData")
                        .IsUnique();

                    b.HasIndex("UnconfiguredDevicesId")
                        .IsUnique()
                        .HasFilter("[UnconfiguredDevicesId] IS NOT NULL");

                    // Uuid must be unique because it is the principal key that
                    // DbAadDevice.AadDeviceId and DbAmtDevice.AmtDeviceId refer to.
                    b.HasIndex("Uuid")
                        .IsUnique();

                    b.ToTable("DbDevices");
                });

            // DbDevice.DbCertHashId points at a row here. Its filtered unique index, together with
            // the unique CertHash index, means each hash belongs to at most one device.
            modelBuilder.Entity("amtsdb.Db.DbDeviceCertHash", b =>
                {
                    b.Property<int>("DbDeviceCertHashId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("DbDeviceCertHashId"));

                    b.Property<string>("CertHash")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("DbDeviceCertHashId");

                    b.HasIndex("CertHash")
                        .IsUnique();

                    b.ToTable("DbDeviceCertHashes");
                });

            modelBuilder.Entity("amtsdb.Db.DbKerberosProfile", b =>
                {
                    b.Property<int>("DbKerberosProfileId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("DbKerberosProfileId"));

                    // When an inserted row leaves DbAllowCache out, the database stores 2. EF Core
                    // treats the CLR default 0 as "not set" for a property with a store default.
                    // So a new profile saved with DbAllowCache 0 ends up with 2 in the database.
                    b.Property<int>("DbAllowCache")
                        .HasColumnType("int")
                        .HasDefaultValue(2);

                    // The CLR type is bool?, but IsRequired makes the column NOT NULL, so a null
                    // DbChromeProfile or DbFirefoxProfile is rejected when saved.
                    b.Property<bool?>("DbChromeProfile")
                        .IsRequired()
                        .HasColumnType("bit");

                    b.Property<bool?>("DbEdgeProfile")
                        .HasColumnType("bit");

                    b.Property<bool?>("DbFirefoxProfile")
                        .IsRequired()
                        .HasColumnType("bit");

                    b.Property<string>("DbForcedValues")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("DbIntranetFQDN")
                        .HasColumnType("nvarchar(max)");

                    b.Property<bool?>("DbRegistryProfile")
                        .HasColumnType("bit");

                    b.Property<string>("DbRegistryProfileKey")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("DbRegistryProfileValueName1")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("DbRegistryProfileValueName2")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("DbRegistryProfileValueName3")
                        .HasColumnType("nvarchar(max)");

                    b.Property<ushort?>("DbVersion")
                        .HasColumnType("smallint");

                    b.Property<int?>("IpsProfileProvisioningId")
                        .HasColumnType("int");

                    b.HasKey("DbKerberosProfileId");

                    b.ToTable("DbKerberosProfiles");
                });

            // Uuid has a unique index. DbDevice.UnconfiguredDevicesId points at this table's key,
            // and its filtered unique index allows at most one device per row.
            modelBuilder.Entity("amtsdb.Db.DbUnconfiguredDevice", b =>
                {
                    b.Property<int>("DbUnconfiguredDevicesId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("DbUnconfiguredDevicesId"));

                    b.Property<string>("Uuid")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("DbUnconfiguredDevicesId");

                    b.HasIndex("Uuid")
                        .IsUnique();

                    // The table name is singular, unlike DbDevices, so raw SQL has to use
                    // DbUnconfiguredDevice exactly.
                    b.ToTable("DbUnconfiguredDevice");
                });

            // Up points FK_DbDevices_DbUserConsents_DbUserConsentId at DbUserConsentId, the key of
            // this table.
            modelBuilder.Entity("amtsdb.Db.DbUserConsent", b =>
                {
                    b.Property<int>("DbUserConsentId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("DbUserConsentId"));

                    b.Property<int>("UserConsent")
                        .HasColumnType("int");

                    b.Property<string>("UserConsentCode")
                        .HasColumnType("nvarchar(max)");

                    b.Property<int?>("UserConsentTimeout")
                        .HasColumnType("int");

                    b.HasKey("DbUserConsentId");

                    b.ToTable("DbUserConsents");
                });

            // The key of this table is the target of the Wi-Fi constraint that Up adds and of the
            // link table's DbWifiProfileId.
            modelBuilder.Entity("amtsdb.Db.DbWifiProfile", b =>
                {
                    b.Property<int>("DbWifiProfileId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("DbWifiProfileId"));

                    b.Property<int>("DbEAPMethod")
                        .HasColumnType("int");

                    b.Property<bool>("DbWifiCired")
                        .HasColumnType("bit");

                    b.Property<bool>("DbWifiEap")
                        .HasColumnType("bit");

                    b.Property<bool>("DbWifiPeap")
                        .HasColumnType("bit");

                    b.Property<int?>("IEEE8021xSettingsId")
                        .HasColumnType("int");

                    b.HasKey("DbWifiProfileId");

                    b.ToTable("DbWifiProfiles");
                });

            // These blocks revisit entities described above. EF Core merges both blocks for the
            // same entity type name into one entity.
            modelBuilder.Entity("amtsdb.Db.DbAadDevice", b =>
                {
                    // DbDevice.Uuid serves as the principal key instead of DbDeviceId, so an AAD
                    // row refers to its device by Uuid. The null argument means DbAadDevice has no
                    // navigation back to the device. Cascade means deleting a device deletes its
                    // AAD rows.
                    b.HasOne("amtsdb.Db.DbDevice", null)
                        .WithMany("DbAadDevice")
                        .HasForeignKey("AadDeviceId")
                        .HasPrincipalKey("Uuid")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("amtsdb.Db.DbAmtDevice", b =>
                {
                    // This is one-to-one with cascade: deleting a device deletes its DbAmtDevice
                    // row. The principal key is again Uuid rather than DbDeviceId.
                    b.HasOne("amtsdb.Db.DbDevice", null)
                        .WithOne("DbAmtDevice")
                        .HasForeignKey("amtsdb.Db.DbAmtDevice", "AmtDeviceId")
                        .HasPrincipalKey("amtsdb.Db.DbDevice", "Uuid")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("amtsdb.Db.DbAmtProfileWifiProfileLink", b =>
                {
                    // Both sides cascade. Deleting either an AMT profile or a Wi-Fi profile
                    // deletes the link rows that mention it, so the links never block either
                    // deletion.
                    b.HasOne("amtsdb.Db.DbAmtProfile", null)
                        .WithMany("DbAmtProfileWifiProfileLinks")
                        .HasForeignKey("DbAmtProfileId")
                        .HasPrincipalKey("DbAmtProfileId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("amtsdb.Db.DbWifiProfile", "DbWifiProfile")
                        .WithMany("DbAmtProfileWifiProfileLinks")
                        .HasForeignKey("DbWifiProfileId")
                        .HasPrincipalKey("DbWifiProfileId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Only the Wi-Fi side has a navigation on the link entity. Code can load the
                    // linked Wi-Fi profile from a link, but not the AMT profile.
                    b.Navigation("DbWifiProfile");
                });

            modelBuilder.Entity("amtsdb.Db.DbDevice", b =>
                {
                    // The cascade runs from the profile to the device. Deleting a
                    // DbActivationProfile row deletes the DbDevice that refers to it, not the
                    // other way round.
                    b.HasOne("amtsdb.Db.DbActivationProfile", "DbActivationProfile")
                        .WithOne("DbDevice")
                        .HasForeignKey("amtsdb.Db.DbDevice", "DbActivationProfileId")
                        .HasPrincipalKey("amtsdb.Db.DbActivationProfile", "DbActivationProfileId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // Same direction for AMT profiles: deleting a DbAmtProfile deletes the device
                    // row that points at it.
                    b.HasOne("amtsdb.Db.DbAmtProfile", "DbAmtProfile")
                        .WithOne("DbDevice")
                        .HasForeignKey("amtsdb.Db.DbDevice", "DbAmtProfileId")
                        .HasPrincipalKey("amtsdb.Db.DbAmtProfile", "DbAmtProfileId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // No OnDelete and no IsRequired, so this relationship is optional and uses EF
                    // Core's default, ClientSetNull. EF clears the foreign key on tracked devices,
                    // and the database constraint gets no delete action.
                    b.HasOne("amtsdb.Db.DbAmtSettings", "DbAmtSetting")
                        .WithOne("DbDevice")
                        .HasForeignKey("amtsdb.Db.DbDevice", "DbAmtSettingsId")
                        .HasPrincipalKey("amtsdb.Db.DbAmtSettings", "DbAmtSettingsId");

                    b.HasOne("amtsdb.Db.DbDeviceCertHash", "DbCertHash")
                        .WithOne("DbDevice")
                        .HasForeignKey("amtsdb.Db.DbDevice", "DbCertHashId")
                        .HasPrincipalKey("amtsdb.Db.DbDeviceCertHash", "DbDeviceCertHashId");

                    // The Kerberos, TLS, user consent and Wi-Fi relationships match the
                    // constraints Up adds. Without ON DELETE, deleting a referenced profile in the
                    // database fails while a device still points at it, unless EF has already set
                    // that device's key to null.
                    b.HasOne("amtsdb.Db.DbKerberosProfile", "DbKerberosProfile")
                        .WithOne("DbDevice")
                        .HasForeignKey("amtsdb.Db.DbDevice", "DbKerberosProfileId")
                        .HasPrincipalKey("amtsdb.Db.DbKerberosProfile", "DbKerberosProfileId");

                    b.HasOne("amtsdb.Db.DbTlsProfile", "DbTlsProfile")
                        .WithOne("DbDevice")
                        .HasForeignKey("amtsdb.Db.DbDevice", "DbTlsProfileId")
                        .HasPrincipalKey("amtsdb.Db.DbTlsProfile", "DbTlsProfileId");

                    b.HasOne("amtsdb.Db.DbUserConsent", "DbUserConsent")
                        .WithOne("DbDevice")
                        .HasForeignKey("amtsdb.Db.DbDevice", "DbUserConsentId")
                        .HasPrincipalKey("amtsdb.Db.DbUserConsent", "DbUserConsentId");

                    b.HasOne("amtsdb.Db.DbTlsPskProfile", "DbTlsPskProfile")
                        .WithOne("DbDevice")
                        .HasForeignKey("amtsdb.Db.DbDevice", "DbTlsPskProfileId")
                        .HasPrincipalKey("amtsdb.Db.DbTlsPskProfile", "DbTlsPskProfileId");

                    // The null navigation name means DbDevice has no property for its
                    // unconfigured-device row. Only DbUnconfiguredDevice navigates, through
                    // DbDevice.
                    b.HasOne("amtsdb.Db.DbUnconfiguredDevice", null)
                        .WithOne("DbDevice")
                        .HasForeignKey("amtsdb.Db.DbDevice", "UnconfiguredDevicesId")
                        .HasPrincipalKey("amtsdb.Db.DbUnconfiguredDevice", "DbUnconfiguredDevicesId");

                    b.HasOne("amtsdb.Db.DbWifiProfile", "DbWifiProfile")
                        .WithOne("DbDevice")
                        .HasForeignKey("amtsdb.Db.DbDevice", "DbWifiProfileId")
                        .HasPrincipalKey("amtsdb.Db.DbWifiProfile", "DbWifiProfileId");

                    // Registers the navigation properties on DbDevice, so EF Core can load related
                    // rows through them and fix them up.
                    b.Navigation("DbActivationProfile");

                    b.Navigation("DbAmtProfile");

                    b.Navigation("DbAmtSetting");

                    b.Navigation("DbCertHash");

                    b.Navigation("DbKerberosProfile");

                    b.Navigation("DbTlsProfile");

                    b.Navigation("DbUserConsent");

                    b.Navigation("DbTlsPskProfile");

                    b.Navigation("DbWifiProfile");
                });
#pragma warning restore 612, 618
        }
    }
}
