/*
 * Maps the ProjectInfo entity onto a database table through the EF Core fluent API. The table, its
 * schema, every column name and every store type come from StringCache.jh lookups made while the
 * model is built. ConfigureProjectEntity takes the ModelBuilder it is given and adds to it. Each
 * Entity<ProjectInfo>() call returns a builder for the same entity type, so the settings build up
 * on one entity rather than replacing each other. Every mapped property is marked
 * ValueGeneratedNever, and most text columns get a length cap; the primary key is declared last,
 * by name.
 */
using Microsoft.EntityFrameworkCore;

namespace jalnenex.workingdb
{
    public partial class WorkingDbModel : DbContext
    {
        /// <summary>
        /// Changes only the model EF Core uses to build SQL and migrations, not the database
        /// itself, so it has to run on a ModelBuilder that is still being built.
        /// </summary>
        private void ConfigureProjectEntity(ModelBuilder modelBuilder)
        {
            // The two-argument ToTable takes the table name first and the schema second. Both are
            // lookups, so moving the table means changing what those keys return, not this call.
            modelBuilder.Entity<ProjectInfo>().ToTable(StringCache.jh(-1296336927), StringCache.jh(-1296346436));

            // ProjectId is required and never generated, so the application must set a distinct id
            // on each new ProjectInfo before saving. Two new entities left with the same id
            // collide in the change tracker.
            modelBuilder.Entity<ProjectInfo>().Property(e => e.ProjectId).HasColumnName(StringCache.jh(-1296338925))
                .HasColumnType(StringCache.jh(-1296346428)).ValueGeneratedNever().IsRequired();
            // Text lengths fall into tiers: 100 for names, numbers and phones, 255 for addresses,
            // email and the authority name, 50 or 20 for short codes, and 2000 for the scope of
            // work. Each cap sets the column size that migrations create.
            modelBuilder.Entity<ProjectInfo>().Property(e => e.ProjectName).HasColumnName(StringCache.jh(-1296338941))
                .HasColumnType(StringCache.jh(-1296346237)).ValueGeneratedNever().HasMaxLength(100);
            modelBuilder.Entity<ProjectInfo>().Property(e => e.ProjectType).HasColumnName(StringCache.jh(-1296338891))
                .HasColumnType(StringCache.jh(-1296346237)).ValueGeneratedNever().HasMaxLength(100);
            // Address-style columns pair the 255 cap with a type lookup of their own, different
            // from the one the 100-character columns use.
            modelBuilder.Entity<ProjectInfo>().Property(e => e.ProjectAddress).HasColumnName(StringCache.jh(-1296338905))
                .HasColumnType(StringCache.jh(-1296346364)).ValueGeneratedNever().HasMaxLength(255);
            // The property is bound as it stands through the lambda, so renaming it means renaming
            // the ProjectInfo member as well; the column name comes from the lookup and does not
            // change with it.
            modelBuilder.Entity<ProjectInfo>().Property(e => e.ProjectCitytStateZip)
                .HasColumnName(StringCache.jh(-1296338852)).HasColumnType(StringCache.jh(-1296346364)).ValueGeneratedNever().HasMaxLength(255);
            modelBuilder.Entity<ProjectInfo>().Property(e => e.ProjectNumber).HasColumnName(StringCache.jh(-1296338825))
                .HasColumnType(StringCache.jh(-1296346237)).ValueGeneratedNever().HasMaxLength(100);
            modelBuilder.Entity<ProjectInfo>().Property(e => e.ProjectApprovedBy).HasColumnName(StringCache.jh(-1296338837))
                .HasColumnType(StringCache.jh(-1296346237)).ValueGeneratedNever().HasMaxLength(100);
            // Both date properties share one type lookup and set no length. Neither is marked
            // required here, so whether they accept null follows the CLR property type.
            modelBuilder.Entity<ProjectInfo>().Property(e => e.ProjectApprovedByDate)
                .HasColumnName(StringCache.jh(-1296338813)).HasColumnType(StringCache.jh(-1296350960)).ValueGeneratedNever();
            modelBuilder.Entity<ProjectInfo>().Property(e => e.ProjectCreatedDate)
                .HasColumnName(StringCache.jh(-1296338753)).HasColumnType(StringCache.jh(-1296350960)).ValueGeneratedNever();
            // Image columns share one type lookup and have no HasMaxLength, so their size is
            // limited only by that store type.
            modelBuilder.Entity<ProjectInfo>().Property(e => e.ProjectSiteMapImage)
                .HasColumnName(StringCache.jh(-1296338728)).HasColumnType(StringCache.jh(-1296349912)).ValueGeneratedNever();
            modelBuilder.Entity<ProjectInfo>().Property(e => e.ProjectSiteMapTitle)
                .HasColumnName(StringCache.jh(-1296338702)).HasColumnType(StringCache.jh(-1296346237)).ValueGeneratedNever().HasMaxLength(100);
            // NorthArrowId and TitleBlockId reuse ProjectId's type lookup but are plain columns.
            // This method configures no relationship or foreign key for them.
            modelBuilder.Entity<ProjectInfo>().Property(e => e.ProjectNorthArrowId)
                .HasColumnName(StringCache.jh(-1296338708)).HasColumnType(StringCache.jh(-1296346428)).ValueGeneratedNever();
            modelBuilder.Entity<ProjectInfo>().Property(e => e.ProjectTitleBlockId)
                .HasColumnName(StringCache.jh(-1296338682)).HasColumnType(StringCache.jh(-1296346428)).ValueGeneratedNever();
            modelBuilder.Entity<ProjectInfo>().Property(e => e.ContractorTitle)
                .HasColumnName(StringCache.jh(-1296338656)).HasColumnType(StringCache.jh(-1296346237)).ValueGeneratedNever().HasMaxLength(100);
            modelBuilder.Entity<ProjectInfo>().Property(e => e.ContractorName)
                .HasColumnName(StringCache.jh(-1296338602)).HasColumnType(StringCache.jh(-1296346237)).ValueGeneratedNever().HasMaxLength(100);
            modelBuilder.Entity<ProjectInfo>().Property(e => e.ContractorAddress)
                .HasColumnName(StringCache.jh(-1296338613)).HasColumnType(StringCache.jh(-1296346364)).ValueGeneratedNever().HasMaxLength(255);
            modelBuilder.Entity<ProjectInfo>().Property(e => e.ContractorCityStateZip)
                .HasColumnName(StringCache.jh(-1296338589)).HasColumnType(StringCache.jh(-1296346364)).ValueGeneratedNever().HasMaxLength(255);
            modelBuilder.Entity<ProjectInfo>().Property(e => e.ContractorPhone)
                .HasColumnName(StringCache.jh(-1296338560)).HasColumnType(StringCache.jh(-1296346237)).ValueGeneratedNever().HasMaxLength(100);
            modelBuilder.Entity<ProjectInfo>().Property(e => e.ContractorContactName)
                .HasColumnName(StringCache.jh(-1296338506)).HasColumnType(StringCache.jh(-1296346237)).ValueGeneratedNever().HasMaxLength(100);
            modelBuilder.Entity<ProjectInfo>().Property(e => e.ContractorContactPhone)
                .HasColumnName(StringCache.jh(-1296338478)).HasColumnType(StringCache.jh(-1296346237)).ValueGeneratedNever().HasMaxLength(100);
            modelBuilder.Entity<ProjectInfo>().Property(e => e.ContractorLicenseNumber)
                .HasColumnName(StringCache.jh(-1296338481)).HasColumnType(StringCache.jh(-1296346237)).ValueGeneratedNever().HasMaxLength(100);
            // ContractorLogoImage and ClientLogoImage use the same uncapped image type as
            // ProjectSiteMapImage.
            modelBuilder.Entity<ProjectInfo>().Property(e => e.ContractorLogoImage)
                .HasColumnName(StringCache.jh(-1296338451)).HasColumnType(StringCache.jh(-1296349912)).ValueGeneratedNever();
            modelBuilder.Entity<ProjectInfo>().Property(e => e.ContractNumber).HasColumnName(StringCache.jh(-1296338425))
                .HasColumnType(StringCache.jh(-1296346237)).ValueGeneratedNever().HasMaxLength(100);
            modelBuilder.Entity<ProjectInfo>().Property(e => e.ClientLogoImage).HasColumnName(StringCache.jh(-1296338372))
                .HasColumnType(StringCache.jh(-1296349912)).ValueGeneratedNever();
            modelBuilder.Entity<ProjectInfo>().Property(e => e.EngineerCompany).HasColumnName(StringCache.jh(-1296338350))
                .HasColumnType(StringCache.jh(-1296346237)).ValueGeneratedNever().HasMaxLength(100);
            modelBuilder.Entity<ProjectInfo>().Property(e => e.EngineerAddress).HasColumnName(StringCache.jh(-1296338360))
                .HasColumnType(StringCache.jh(-1296346364)).ValueGeneratedNever().HasMaxLength(255);
            modelBuilder.Entity<ProjectInfo>().Property(e => e.EngineerCityStateZip)
                .HasColumnName(StringCache.jh(-1296338306)).HasColumnType(StringCache.jh(-1296346364)).ValueGeneratedNever().HasMaxLength(255);
            modelBuilder.Entity<ProjectInfo>().Property(e => e.IndustryType).HasColumnName(StringCache.jh(-1296338279))
                .HasColumnType(StringCache.jh(-1296346237)).ValueGeneratedNever().HasMaxLength(100);
            modelBuilder.Entity<ProjectInfo>().Property(e => e.ConstructionType).HasColumnName(StringCache.jh(-1296338292))
                .HasColumnType(StringCache.jh(-1296346237)).ValueGeneratedNever().HasMaxLength(100);
            modelBuilder.Entity<ProjectInfo>().Property(e => e.OccupancyClassification)
                .HasColumnName(StringCache.jh(-1296338269)).HasColumnType(StringCache.jh(-1296346237)).ValueGeneratedNever().HasMaxLength(100);
            // ProjectCity, ProjectState and ProjectZip use a different type lookup with no length
            // cap. By contrast, the contractor, engineer and owner city, state and zip columns
            // below are capped at 100, 100 and 20.
            modelBuilder.Entity<ProjectInfo>().Property(e => e.ProjectCity).HasColumnName(StringCache.jh(-1296338239))
                .HasColumnType(StringCache.jh(-1296348440)).ValueGeneratedNever();
            modelBuilder.Entity<ProjectInfo>().Property(e => e.ProjectState).HasColumnName(StringCache.jh(-1296338189))
                .HasColumnType(StringCache.jh(-1296348440)).ValueGeneratedNever();
            modelBuilder.Entity<ProjectInfo>().Property(e => e.ProjectZip).HasColumnName(StringCache.jh(-1296338202))
                .HasColumnType(StringCache.jh(-1296348440)).ValueGeneratedNever();
            // The four code columns share the 100-character text type, so each holds a single
            // free-text value up to that length.
            modelBuilder.Entity<ProjectInfo>().Property(e => e.NfpaCode).HasColumnName(StringCache.jh(-1296338153))
                .HasColumnType(StringCache.jh(-1296346237)).ValueGeneratedNever().HasMaxLength(100);
            modelBuilder.Entity<ProjectInfo>().Property(e => e.IfcCode).HasColumnName(StringCache.jh(-1296338170))
                .HasColumnType(StringCache.jh(-1296346237)).ValueGeneratedNever().HasMaxLength(100);
            modelBuilder.Entity<ProjectInfo>().Property(e => e.IbcCode).HasColumnName(StringCache.jh(-1296338124))
                .HasColumnType(StringCache.jh(-1296346237)).ValueGeneratedNever().HasMaxLength(100);
            modelBuilder.Entity<ProjectInfo>().Property(e => e.NecCode).HasColumnName(StringCache.jh(-1296338142))
                .HasColumnType(StringCache.jh(-1296346237)).ValueGeneratedNever().HasMaxLength(100);
            // ScopeOfWork is the only column with its own type lookup and a 2000-character cap,
            // the largest limit in this mapping.
            modelBuilder.Entity<ProjectInfo>().Property(e => e.ScopeOfWork).HasColumnName(StringCache.jh(-1296338096))
                .HasColumnType(StringCache.jh(-1296338110)).ValueGeneratedNever().HasMaxLength(2000);
            modelBuilder.Entity<ProjectInfo>().Property(e => e.ContractorCity).HasColumnName(StringCache.jh(-1296338057))
                .HasColumnType(StringCache.jh(-1296346237)).ValueGeneratedNever().HasMaxLength(100);
            modelBuilder.Entity<ProjectInfo>().Property(e => e.ContractorState).HasColumnName(StringCache.jh(-1296338068))
                .HasColumnType(StringCache.jh(-1296346237)).ValueGeneratedNever().HasMaxLength(100);
            // Zip columns drop to a 20-character cap with a type lookup shared by
            // OccupancySubgroup; a longer value does not fit the column that migrations create.
            modelBuilder.Entity<ProjectInfo>().Property(e => e.ContractorZip).HasColumnName(StringCache.jh(-1296338046))
                .HasColumnType(StringCache.jh(-1296337994)).ValueGeneratedNever().HasMaxLength(20);
            modelBuilder.Entity<ProjectInfo>().Property(e => e.EngineerCity).HasColumnName(StringCache.jh(-1296338007))
                .HasColumnType(StringCache.jh(-1296346237)).ValueGeneratedNever().HasMaxLength(100);
            modelBuilder.Entity<ProjectInfo>().Property(e => e.EngineerState).HasColumnName(StringCache.jh(-1296337956))
                .HasColumnType(StringCache.jh(-1296346237)).ValueGeneratedNever().HasMaxLength(100);
            modelBuilder.Entity<ProjectInfo>().Property(e => e.EngineerZip).HasColumnName(StringCache.jh(-1296337936))
                .HasColumnType(StringCache.jh(-1296337994)).ValueGeneratedNever().HasMaxLength(20);
            modelBuilder.Entity<ProjectInfo>().Property(e => e.OwnerName).HasColumnName(StringCache.jh(-1296337950))
                .HasColumnType(StringCache.jh(-1296346237)).ValueGeneratedNever().HasMaxLength(100);
            modelBuilder.Entity<ProjectInfo>().Property(e => e.OwnerPhone).HasColumnName(StringCache.jh(-1296339950))
                .HasColumnType(StringCache.jh(-1296346237)).ValueGeneratedNever().HasMaxLength(100);
            // OwnerEmail sits in the 255 tier with the addresses, not in the 100 tier with the
            // owner's name and phone.
            modelBuilder.Entity<ProjectInfo>().Property(e => e.OwnerEmail).HasColumnName(StringCache.jh(-1296339965))
                .HasColumnType(StringCache.jh(-1296346364)).ValueGeneratedNever().HasMaxLength(255);
            modelBuilder.Entity<ProjectInfo>().Property(e => e.OwnerAddress).HasColumnName(StringCache.jh(-1296339916))
                .HasColumnType(StringCache.jh(-1296346364)).ValueGeneratedNever().HasMaxLength(255);
            modelBuilder.Entity<ProjectInfo>().Property(e => e.OwnerCity).HasColumnName(StringCache.jh(-1296339929))
                .HasColumnType(StringCache.jh(-1296346237)).ValueGeneratedNever().HasMaxLength(100);
            modelBuilder.Entity<ProjectInfo>().Property(e => e.OwnerState).HasColumnName(StringCache.jh(-1296339881))
                .HasColumnType(StringCache.jh(-1296346237)).ValueGeneratedNever().HasMaxLength(100);
            modelBuilder.Entity<ProjectInfo>().Property(e => e.OwnerZip).HasColumnName(StringCache.jh(-1296339896))
                .HasColumnType(StringCache.jh(-1296337994)).ValueGeneratedNever().HasMaxLength(20);
            // OccupancySubgroup reuses the 20-character zip type, so subgroup codes share the zip
            // columns' size limit.
            modelBuilder.Entity<ProjectInfo>().Property(e => e.OccupancySubgroup).HasColumnName(StringCache.jh(-1296339849))
                .HasColumnType(StringCache.jh(-1296337994)).ValueGeneratedNever().HasMaxLength(20);
            // Precision 10 and scale 0 leave room for whole numbers of up to ten digits. For
            // example, 9999999999 fits, but a value such as 12.5 has no place for its fraction.
            modelBuilder.Entity<ProjectInfo>().Property(e => e.OccupancyLoad).HasColumnName(StringCache.jh(-1296339857))
                .HasColumnType(StringCache.jh(-1296348136)).ValueGeneratedNever().HasPrecision(10, 0);
            // EnhancedLanguage and DesignNarrativeIsDraft share one type lookup and set no length,
            // so they follow the same store type.
            modelBuilder.Entity<ProjectInfo>().Property(e => e.EnhancedLanguage).HasColumnName(StringCache.jh(-1296339837))
                .HasColumnType(StringCache.jh(-1296347661)).ValueGeneratedNever();
            // DesignNarrative reuses the uncapped lookup of ProjectCity, so narrative text has no
            // length limit set in this mapping.
            modelBuilder.Entity<ProjectInfo>().Property(e => e.DesignNarrative).HasColumnName(StringCache.jh(-1296339782))
                .HasColumnType(StringCache.jh(-1296348440)).ValueGeneratedNever();
            modelBuilder.Entity<ProjectInfo>().Property(e => e.DesignNarrativeIsDraft).HasColumnName(StringCache.jh(-1296339760))
                .HasColumnType(StringCache.jh(-1296347661)).ValueGeneratedNever();
            // IssuePhase, Sprinklered and SprinklerStandard share a 50-character type lookup of
            // their own.
            modelBuilder.Entity<ProjectInfo>().Property(e => e.IssuePhase).HasColumnName(StringCache.jh(-1296339763))
                .HasColumnType(StringCache.jh(-1296348007)).ValueGeneratedNever().HasMaxLength(50);
            modelBuilder.Entity<ProjectInfo>().Property(e => e.AhjName).HasColumnName(StringCache.jh(-1296339714))
                .HasColumnType(StringCache.jh(-1296346364)).ValueGeneratedNever().HasMaxLength(255);
            // Sprinklered is stored as short text under the 50 cap, not under the type lookup used
            // by the flag columns above.
            modelBuilder.Entity<ProjectInfo>().Property(e => e.Sprinklered).HasColumnName(StringCache.jh(-1296339732))
                .HasColumnType(StringCache.jh(-1296348007)).ValueGeneratedNever().HasMaxLength(50);
            modelBuilder.Entity<ProjectInfo>().Property(e => e.SprinklerStandard).HasColumnName(StringCache.jh(-1296339682))
                .HasColumnType(StringCache.jh(-1296348007)).ValueGeneratedNever().HasMaxLength(50);
            // Stories uses the same whole-number type and precision (10, 0) as OccupancyLoad.
            modelBuilder.Entity<ProjectInfo>().Property(e => e.Stories).HasColumnName(StringCache.jh(-1296339658))
                .HasColumnType(StringCache.jh(-1296348136)).ValueGeneratedNever().HasPrecision(10, 0);
            // DeferredSubmittals joins DesignNarrative and the project city columns on the
            // uncapped lookup.
            modelBuilder.Entity<ProjectInfo>().Property(e => e.DeferredSubmittals).HasColumnName(StringCache.jh(-1296339676))
                .HasColumnType(StringCache.jh(-1296348440)).ValueGeneratedNever();
            // The key is named through the same lookup used for ProjectId's column name. EF Core
            // reads HasKey strings as property names, so the value that lookup returns must match
            // a property on ProjectInfo for the key to resolve when the model is built.
            modelBuilder.Entity<ProjectInfo>().HasKey(StringCache.jh(-1296338925));
        }
    }
}
