/*
 * Holds one project's descriptive data (site, contractor, engineer, owner, code references,
 * occupancy and design narrative) as a plain MessagePack record. Because the class is a
 * MessagePackObject with integer Key values, MessagePack-CSharp writes each instance as an array
 * in which a member's position matches its key. Keys 0 through 61 therefore fix the serialized
 * layout. Every member is an auto-property with no logic, so no field is checked or derived from
 * another here.
 */
using MessagePack;
using System;
using jalnenex.MessagePack.Attributes;
namespace jalnenex.MessagePack.Models;

/// <summary>
/// Stored data is read back by position, so changing or reusing a key number misreads anything
/// already serialized. A new member needs the next free key, which is 62.
/// </summary>
[MessagePackObject]
[TableName("ProjectInfo")]
public class ProjectInfo
{
    [Key(0)]
    public string ProjectName { get; set; }
    [Key(1)]
    public string ProjectType { get; set; }
    [Key(2)]
    public string ProjectAddress { get; set; }
    /// <summary>
    /// This combined city/state/zip string is kept alongside the separate ProjectCity, ProjectState
    /// and ProjectZip members at keys 30 to 32, and nothing here keeps the two forms in agreement.
    /// </summary>
    [Key(3)]
    public string ProjectCitytStateZip { get; set; }
    [Key(4)]
    public string ProjectNumber { get; set; }
    [Key(5)]
    public string ProjectApprovedBy { get; set; }
    /// <summary>
    /// The date is nullable, so an unset date is written as nil rather than as a default DateTime.
    /// </summary>
    [Key(6)]
    public DateTime? ProjectApprovedByDate { get; set; }
    [Key(7)]
    public DateTime? ProjectCreatedDate { get; set; }
    /// <summary>
    /// Image bytes are stored inline as a MessagePack binary value, so a large image enlarges every
    /// serialized record.
    /// </summary>
    [Key(8)]
    public byte[] ProjectSiteMapImage { get; set; }
    [Key(9)]
    public string ProjectSiteMapTitle { get; set; }
    /// <summary>
    /// Only the identifiers of the north arrow and title block are kept here, not their content.
    /// </summary>
    [Key(10)]
    public Guid? ProjectNorthArrowId { get; set; }
    [Key(11)]
    public Guid? ProjectTitleBlockId { get; set; }
    [Key(12)]
    public string ContractorTitle { get; set; }
    [Key(13)]
    public string ContractorName { get; set; }
    [Key(14)]
    public string ContractorAddress { get; set; }
    [Key(15)]
    public string ContractorCityStateZip { get; set; }
    [Key(16)]
    public string ContractorPhone { get; set; }
    [Key(17)]
    public string ContractorContactName { get; set; }
    [Key(18)]
    public string ContractorContactPhone { get; set; }
    [Key(19)]
    public string ContractorLicenseNumber { get; set; }
    [Key(20)]
    public byte[] ContractorLogoImage { get; set; }
    [Key(21)]
    public string ContractNumber { get; set; }
    [Key(22)]
    public byte[] ClientLogoImage { get; set; }
    [Key(23)]
    public string EngineerCompany { get; set; }
    [Key(24)]
    public string EngineerAddress { get; set; }
    [Key(25)]
    public string EngineerCityStateZip { get; set; }
    /// <summary>
    /// Unlike the other Guid members, ProjectId is not nullable, so a value is always written even
    /// if it was never assigned.
    /// </summary>
    [Key(26)]
    public Guid ProjectId { get; set; }
    [Key(27)]
    public string IndustryType { get; set; }
    [Key(28)]
    public string ConstructionType { get; set; }
    [Key(29)]
    public string OccupancyClassification { get; set; }
    [Key(30)]
    public string ProjectCity { get; set; }
    [Key(31)]
    public string ProjectState { get; set; }
    [Key(32)]
    public string ProjectZip { get; set; }
    [Key(33)]
    public string NfpaCode { get; set; }
    [Key(34)]
    public string IfcCode { get; set; }
    [Key(35)]
    public string IbcCode { get; set; }
    [Key(36)]
    public string NecCode { get; set; }
    [Key(37)]
    public string ScopeOfWork { get; set; }
    [Key(38)]
    public string ContractorCity { get; set; }
    [Key(39)]
    public string ContractorState { get; set; }
    [Key(40)]
    public string ContractorZip { get; set; }
    [Key(41)]
    public string EngineerCity { get; set; }
    [Key(42)]
    public string EngineerState { get; set; }
    [Key(43)]
    public string EngineerZip { get; set; }
    [Key(44)]
    public string OwnerName { get; set; }
    [Key(45)]
    public string OwnerPhone { get; set; }
    [Key(46)]
    public string OwnerEmail { get; set; }
    [Key(47)]
    public string OwnerAddress { get; set; }
    [Key(48)]
    public string OwnerCity { get; set; }
    [Key(49)]
    public string OwnerState { get; set; }
    [Key(50)]
    public string OwnerZip { get; set; }
    [Key(51)]
    public string OccupancySubgroup { get; set; }
    /// <summary>
    /// The nullable number and flag members (OccupancyLoad, EnhancedLanguage,
    /// DesignNarrativeIsDraft, Stories) let nil mean "not entered", which is distinct from 0 or
    /// false.
    /// </summary>
    [Key(52)]
    public int? OccupancyLoad { get; set; }
    [Key(53)]
    public bool? EnhancedLanguage { get; set; }
    [Key(54)]
    public string DesignNarrative { get; set; }
    [Key(55)]
    public bool? DesignNarrativeIsDraft { get; set; }
    [Key(56)]
    public string IssuePhase { get; set; }
    [Key(57)]
    public string AhjName { get; set; }
    /// <summary>
    /// Sprinklered is free text rather than a bool, and no set of allowed values is enforced here.
    /// </summary>
    [Key(58)]
    public string Sprinklered { get; set; }
    [Key(59)]
    public int? Stories { get; set; }
    [Key(60)]
    public string DeferredSubmittals { get; set; }
    [Key(61)]
    public string SprinklerStandard { get; set; }
}
