using System;

namespace jalnenex.workingdb
{
	/// <summary>
	/// Project information model mapped to the ProjectInfo table.
	/// </summary>
	public class ProjectInfo
	{
		/// <summary>Primary key.</summary>
		public Guid ProjectId { get; set; }

		/// <summary>Human-readable project name.</summary>
		public string ProjectName { get; set; }

		/// <summary>
		/// Project classification (e.g. "Fire Alarm", "Sprinkler System",
		/// "Fire Pump", "Emergency Communication", "Standpipe/Hose").
		/// </summary>
		public string ProjectType { get; set; }

		/// <summary>Street address where the work will take place.</summary>
		public string ProjectAddress { get; set; }

		/// <summary>Project location in "City, ST ZIP" format.</summary>
		public string ProjectCitytStateZip { get; set; }

		/// <summary>Project number (e.g. 26-019).</summary>
		public string ProjectNumber { get; set; }

		/// <summary>Person/firm who approved the project.</summary>
		public string ProjectApprovedBy { get; set; }

		/// <summary>Date the project was approved.</summary>
		public DateTime? ProjectApprovedByDate { get; set; }

		/// <summary>Date the project record was created.</summary>
		public DateTime? ProjectCreatedDate { get; set; }

		/// <summary>
		/// Image data for the site map.
		/// </summary>
		public byte[] ProjectSiteMapImage { get; set; }

		/// <summary>Descriptive title for the site map.</summary>
		public string ProjectSiteMapTitle { get; set; }

		/// <summary>Foreign key to the selected North Arrow block.</summary>
		public Guid? ProjectNorthArrowId { get; set; }

		/// <summary>Foreign key to the selected Title Block.</summary>
		public Guid? ProjectTitleBlockId { get; set; }

		/// <summary>Title shown above the contractor name on the drawing title block.</summary>
		public string ContractorTitle { get; set; }

		/// <summary>Company/person name of the installing contractor.</summary>
		public string ContractorName { get; set; }

		/// <summary>Street address of the contractor.</summary>
		public string ContractorAddress { get; set; }

		/// <summary>City, state, zip of the contractor.</summary>
		public string ContractorCityStateZip { get; set; }

		/// <summary>Main contractor phone number.</summary>
		public string ContractorPhone { get; set; }

		/// <summary>Name of the contractor's point of contact for the project.</summary>
		public string ContractorContactName { get; set; }

		/// <summary>Phone number of the contractor's point of contact.</summary>
		public string ContractorContactPhone { get; set; }

		/// <summary>State contractor license number.</summary>
		public string ContractorLicenseNumber { get; set; }

		/// <summary>
		/// Company logo image for the contractor.
		/// </summary>
		public byte[] ContractorLogoImage { get; set; }

		/// <summary>Contract number issued by the owner or GC.</summary>
		public string ContractNumber { get; set; }

		/// <summary>
		/// Client/owner logo image.
		/// </summary>
		public byte[] ClientLogoImage { get; set; }

		/// <summary>The engineering firm preparing the design drawings (distinct from the installing contractor).</summary>
		public string EngineerCompany { get; set; }

		/// <summary>Street address of the engineer/design firm.</summary>
		public string EngineerAddress { get; set; }

		/// <summary>City, state, zip of the engineer/design firm.</summary>
		public string EngineerCityStateZip { get; set; }

		/// <summary>
		/// Category of facility (e.g. Healthcare, Education, Government, Financial, Industrial, Religious, Other).
		/// </summary>
		public string IndustryType { get; set; }

		/// <summary>Building construction type (e.g. Type I-A, Type I-B, Type II-A).</summary>
		public string ConstructionType { get; set; }

		/// <summary>Occupancy classification (e.g. Business, Assembly, Educational, Health Care, Ambulatory, Institutional).</summary>
		public string OccupancyClassification { get; set; }

		/// <summary>City portion of ProjectCitytStateZip.</summary>
		public string ProjectCity { get; set; }

		/// <summary>State portion of ProjectCitytStateZip (e.g. "CA", "Calif.", "California").</summary>
		public string ProjectState { get; set; }

		/// <summary>Zip code portion of ProjectCitytStateZip.</summary>
		public string ProjectZip { get; set; }

		/// <summary>Primary NFPA code text (e.g. "NFPA-72-2022, NFPA-13-2023, NEC-2023").</summary>
		public string NfpaCode { get; set; }

		/// <summary>IFC (International Fire Code) reference.</summary>
		public string IfcCode { get; set; }

		/// <summary>IBC (International Building Code) reference.</summary>
		public string IbcCode { get; set; }

		/// <summary>NEC (National Electrical Code) reference.</summary>
		public string NecCode { get; set; }

		/// <summary>Free-text scope of work narrative.</summary>
		public string ScopeOfWork { get; set; }

		/// <summary>Contractor city.</summary>
		public string ContractorCity { get; set; }

		/// <summary>Contractor state.</summary>
		public string ContractorState { get; set; }

		/// <summary>Contractor zip.</summary>
		public string ContractorZip { get; set; }

		/// <summary>Engineer/design firm city.</summary>
		public string EngineerCity { get; set; }

		/// <summary>Engineer/design firm state.</summary>
		public string EngineerState { get; set; }

		/// <summary>Engineer/design firm zip.</summary>
		public string EngineerZip { get; set; }

		/// <summary>Building owner full name / entity.</summary>
		public string OwnerName { get; set; }

		/// <summary>Building owner main phone.</summary>
		public string OwnerPhone { get; set; }

		/// <summary>Building owner email (optional).</summary>
		public string OwnerEmail { get; set; }

		/// <summary>Building owner street address.</summary>
		public string OwnerAddress { get; set; }

		/// <summary>Owner city.</summary>
		public string OwnerCity { get; set; }

		/// <summary>Owner state.</summary>
		public string OwnerState { get; set; }

		/// <summary>Owner zip.</summary>
		public string OwnerZip { get; set; }

		/// <summary>Occupancy subgroup (e.g. "Mercantile (Class C)", "High-Rise", "Atrium").</summary>
		public string OccupancySubgroup { get; set; }

		/// <summary>Posted maximum occupant load.</summary>
		public int? OccupancyLoad { get; set; }

		/// <summary>True if the enhanced-language cover sheet template should be used.</summary>
		public bool? EnhancedLanguage { get; set; }

		/// <summary>The generated/edited design narrative text.</summary>
		public string DesignNarrative { get; set; }

		/// <summary>True if the stored DesignNarrative is a draft.</summary>
		public bool? DesignNarrativeIsDraft { get; set; }

		/// <summary>Submittal phase label (e.g. "Fabrication Approval", "Installation Drawings", "Construction/As-Built").</summary>
		public string IssuePhase { get; set; }

		/// <summary>Authority Having Jurisdiction.</summary>
		public string AhjName { get; set; }

		/// <summary>Sprinkler posture: "Yes", "No", or "Partial (see notes)".</summary>
		public string Sprinklered { get; set; }

		/// <summary>Sprinkler standard selection (e.g. NFPA 13 / NFPA 13R / NFPA 13D).</summary>
		public string SprinklerStandard { get; set; }

		/// <summary>Number of above-grade stories.</summary>
		public int? Stories { get; set; }

		/// <summary>Deferred-submittal text block.</summary>
		public string DeferredSubmittals { get; set; }
	}
}
