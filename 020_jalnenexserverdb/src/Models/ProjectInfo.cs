/*
 * Entity holding a project's descriptive, contractor, engineer and classification fields, keyed by
 * ProjectId with every other scalar optional. Logos and the site map are kept as raw byte arrays
 * in the row itself. Two virtual collections link the project to its circuit classes and systems,
 * and both start as empty lists so callers can add without a null check.
 */
using System;

namespace jalnenex.serverdb.Models;

public class ProjectInfo
{
    public Guid ProjectId { get; set; }

    public string? ProjectName { get; set; }

    public string? ProjectType { get; set; }

    public string? ProjectAddress { get; set; }

    public string? ProjectCitytStateZip { get; set; }

    public string? ProjectNumber { get; set; }

    public string? ProjectApprovedBy { get; set; }

    public DateTime? ProjectApprovedByDate { get; set; }

    public DateTime? ProjectCreatedDate { get; set; }

    public byte[]? ProjectSiteMapImage { get; set; }

    public string? ProjectSiteMapTitle { get; set; }

    /// <summary>
    /// The north arrow and title block are referenced only by Guid here, with no navigation
    /// property to load them.
    /// </summary>
    public Guid? ProjectNorthArrowId { get; set; }

    public Guid? ProjectTitleBlockId { get; set; }

    public string? ContractorTitle { get; set; }

    public string? ContractorName { get; set; }

    public string? ContractorAddress { get; set; }

    public string? ContractorCityStateZip { get; set; }

    public string? ContractorPhone { get; set; }

    public string? ContractorContactName { get; set; }

    public string? ContractorContactPhone { get; set; }

    public string? ContractorLicenseNumber { get; set; }

    public byte[]? ContractorLogoImage { get; set; }

    public string? ContractNumber { get; set; }

    public byte[]? ClientLogoImage { get; set; }

    public string? EngineerCompany { get; set; }

    public string? EngineerAddress { get; set; }

    public string? EngineerCityStateZip { get; set; }

    public string? IndustryType { get; set; }

    public string? ConstructionType { get; set; }

    public string? OccupancyClassification { get; set; }

    public virtual ICollection<CircuitClass> CircuitClasses { get; set; } = new List<CircuitClass>();

    /// <summary>
    /// Pairs with SystemsTable.ProjectInfos, so each project can hold many systems and each system
    /// many projects.
    /// </summary>
    public virtual ICollection<SystemsTable> Systems { get; set; } = new List<SystemsTable>();
}
