-- The project database: one table per ProjectFile table, one column per persisted member,
-- matched by name (ProjectMapper). The bridge runs each table statement on a new scratch database.

CREATE TABLE [ProjectInfo] (
    [ProjectName] nvarchar(max) NULL,
    [ProjectType] nvarchar(max) NULL,
    [ProjectAddress] nvarchar(max) NULL,
    [ProjectCitytStateZip] nvarchar(max) NULL,
    [ProjectNumber] nvarchar(max) NULL,
    [ProjectApprovedBy] nvarchar(max) NULL,
    [ProjectApprovedByDate] datetime2 NULL,
    [ProjectCreatedDate] datetime2 NULL,
    [ProjectSiteMapImage] varbinary(max) NULL,
    [ProjectSiteMapTitle] nvarchar(max) NULL,
    [ProjectNorthArrowId] uniqueidentifier NULL,
    [ProjectTitleBlockId] uniqueidentifier NULL,
    [ContractorTitle] nvarchar(max) NULL,
    [ContractorName] nvarchar(max) NULL,
    [ContractorAddress] nvarchar(max) NULL,
    [ContractorCityStateZip] nvarchar(max) NULL,
    [ContractorPhone] nvarchar(max) NULL,
    [ContractorContactName] nvarchar(max) NULL,
    [ContractorContactPhone] nvarchar(max) NULL,
    [ContractorLicenseNumber] nvarchar(max) NULL,
    [ContractorLogoImage] varbinary(max) NULL,
    [ContractNumber] nvarchar(max) NULL,
    [ClientLogoImage] varbinary(max) NULL,
    [EngineerCompany] nvarchar(max) NULL,
    [EngineerAddress] nvarchar(max) NULL,
    [EngineerCityStateZip] nvarchar(max) NULL,
    [ProjectId] uniqueidentifier NULL,
    [IndustryType] nvarchar(max) NULL,
    [ConstructionType] nvarchar(max) NULL,
    [OccupancyClassification] nvarchar(max) NULL,
    [ProjectCity] nvarchar(max) NULL,
    [ProjectState] nvarchar(max) NULL,
    [ProjectZip] nvarchar(max) NULL,
    [NfpaCode] nvarchar(max) NULL,
    [IfcCode] nvarchar(max) NULL,
    [IbcCode] nvarchar(max) NULL,
    [NecCode] nvarchar(max) NULL,
    [ScopeOfWork] nvarchar(max) NULL,
    [ContractorCity] nvarchar(max) NULL,
    [ContractorState] nvarchar(max) NULL,
    [ContractorZip] nvarchar(max) NULL,
    [EngineerCity] nvarchar(max) NULL,
    [EngineerState] nvarchar(max) NULL,
    [EngineerZip] nvarchar(max) NULL,
    [OwnerName] nvarchar(max) NULL,
    [OwnerPhone] nvarchar(max) NULL,
    [OwnerEmail] nvarchar(max) NULL,
    [OwnerAddress] nvarchar(max) NULL,
    [OwnerCity] nvarchar(max) NULL,
    [OwnerState] nvarchar(max) NULL,
    [OwnerZip] nvarchar(max) NULL,
    [OccupancySubgroup] nvarchar(max) NULL,
    [OccupancyLoad] int NULL,
    [EnhancedLanguage] bit NULL,
    [DesignNarrative] nvarchar(max) NULL,
    [DesignNarrativeIsDraft] bit NULL,
    [IssuePhase] nvarchar(max) NULL,
    [AhjName] nvarchar(max) NULL,
    [Sprinklered] nvarchar(max) NULL,
    [Stories] int NULL,
    [DeferredSubmittals] nvarchar(max) NULL,
    [SprinklerStandard] nvarchar(max) NULL
);

CREATE TABLE [ProjectCodes] (
    [ProjectCodeId] uniqueidentifier NULL,
    [ProjectId] uniqueidentifier NULL,
    [Category] nvarchar(max) NULL,
    [Document] nvarchar(max) NULL,
    [Edition] nvarchar(max) NULL,
    [IsAutoAdded] bit NULL,
    [IsRemovedByUser] bit NULL,
    [SortOrder] int NULL
);

CREATE TABLE [ProjectRevisions] (
    [ProjectRevisionId] uniqueidentifier NULL,
    [ProjectId] uniqueidentifier NULL,
    [RevisionNumber] nvarchar(max) NULL,
    [RevisionDate] datetime2 NULL,
    [Description] nvarchar(max) NULL,
    [IssuedBy] nvarchar(max) NULL,
    [SortOrder] int NULL
);

CREATE TABLE [Options] (
    [OptionId] int NULL,
    [TextSize] decimal(18, 4) NULL,
    [Font] nvarchar(max) NULL,
    [IsBold] bit NULL,
    [IsNumeric] bit NULL,
    [WireOveragePercent] decimal(18, 4) NULL,
    [TableWidth] decimal(18, 4) NULL,
    [Units] int NULL,
    [CalculateWirefill] bit NULL,
    [Delimiter] nvarchar(max) NULL,
    [ShowWirepathLabelAtDevices] bit NULL,
    [ShowPropertiesOnSingleLine] bit NULL,
    [ShowQtyInWireLabel] bit NULL,
    [IgnoreWattsForCurrent] bit NULL
);

CREATE TABLE [NodeMap] (
    [DrawingId] uniqueidentifier NULL,
    [EntityHandle] nvarchar(max) NULL,
    [Estimate] decimal(18, 4) NULL,
    [PreviousDrawingId] uniqueidentifier NULL,
    [PreviousEntityHandle] nvarchar(max) NULL,
    [NodeOrder] int NULL,
    [Done] bit NULL
);

CREATE TABLE [SystemsTable] (
    [SystemId] bigint NULL,
    [SystemName] nvarchar(max) NULL
);

CREATE TABLE [Manufacturers] (
    [ManufacturerId] int NULL,
    [ManufacturerName] nvarchar(max) NULL,
    [ManufacturerGuid] uniqueidentifier NULL
);

CREATE TABLE [Categories] (
    [CategoryName] nvarchar(max) NULL,
    [CategoryGuid] uniqueidentifier NULL,
    [CategoryId] int NULL,
    [CategoryReportOrder] int NULL
);

CREATE TABLE [ProductLines] (
    [ProductLineId] int NULL,
    [ProductLineName] nvarchar(max) NULL,
    [ProductLineGuid] uniqueidentifier NULL
);

CREATE TABLE [Cables] (
    [CableId] uniqueidentifier NULL,
    [Manufacturer] nvarchar(max) NULL,
    [PartNumber] nvarchar(max) NULL,
    [CapacitancePfFt] decimal(18, 4) NULL,
    [ResistanceMft] decimal(18, 4) NULL,
    [AWG] int NULL,
    [NominalOD] decimal(18, 4) NULL,
    [ManufacturerId] int NULL,
    [ProductLineId] int NULL,
    [Model] nvarchar(max) NULL,
    [Description] nvarchar(max) NULL,
    [Conductors] int NULL,
    [Label] nvarchar(max) NULL,
    [ManufacturerGuid] uniqueidentifier NULL
);

CREATE TABLE [ConduitTable] (
    [ConduitId] uniqueidentifier NULL,
    [Size] nvarchar(max) NULL,
    [InnerDiameterIn] decimal(18, 4) NULL,
    [Name] nvarchar(max) NULL,
    [Description] nvarchar(max) NULL
);

CREATE TABLE [CircuitClasses] (
    [ClassId] int NULL,
    [ClassName] nvarchar(max) NULL,
    [ClassDescription] nvarchar(max) NULL,
    [ClassGuid] uniqueidentifier NULL
);

CREATE TABLE [MainCircuitTypes] (
    [MainCircuitTypeId] uniqueidentifier NULL,
    [MainCircuitTypeName] nvarchar(max) NULL
);

CREATE TABLE [VoltageTypes] (
    [VoltageTypeId] int NULL,
    [VoltageType] nvarchar(max) NULL,
    [VoltageTypeGuid] uniqueidentifier NULL
);

CREATE TABLE [LimitTypes] (
    [TypeName] nvarchar(max) NULL,
    [TypeId] uniqueidentifier NULL,
    [AddressStart] int NULL,
    [AddressOdd] bit NULL,
    [AddressEven] bit NULL,
    [AddressFormat] nvarchar(max) NULL,
    [PassthroughVoltage] bit NULL,
    [PassthroughCurrent] bit NULL,
    [PassthroughLength] bit NULL,
    [PassthroughWatts] bit NULL,
    [IgnoreCompatibilityCheck] bit NULL,
    [PassthroughAddressing] bit NULL,
    [BatteryStandbyMultiplier] float NULL,
    [BatteryAlarmMultiplier] float NULL,
    [MaxDevicesBetweenIsolators] int NULL,
    [MaxRepeatersInSeries] int NULL,
    [CommsUnitLoadAmps] float NULL,
    [CommsSourceOhms] float NULL,
    [CommsActiveAmps] float NULL,
    [CommsDropLimits] nvarchar(max) NULL,
    [DipSwitchBits] int NULL
);

CREATE TABLE [DefaultBlockDefinitions] (
    [BlockId] uniqueidentifier NULL,
    [BlockDefinition] varbinary(max) NULL,
    [BlockName] nvarchar(max) NULL,
    [BlockImage] varbinary(max) NULL,
    [MinX] decimal(18, 4) NULL,
    [MinY] decimal(18, 4) NULL,
    [MaxX] decimal(18, 4) NULL,
    [MaxY] decimal(18, 4) NULL,
    [BlockImage_L] varbinary(max) NULL,
    [IsCompressed] bit NULL
);

CREATE TABLE [Templates] (
    [TemplateId] uniqueidentifier NULL,
    [TemplateName] nvarchar(max) NULL
);

CREATE TABLE [CircuitTemplateGroups] (
    [CircuitTemplateGroupId] uniqueidentifier NULL,
    [TemplateName] nvarchar(max) NULL,
    [SelectionGroup] nvarchar(max) NULL,
    [PartsList] nvarchar(max) NULL
);

CREATE TABLE [DeviceTypeTemplateGroups] (
    [TemplateName] nvarchar(max) NULL,
    [DeviceTypeTemplateGroupId] uniqueidentifier NULL,
    [SingleSelectionOnly] bit NULL,
    [SelectionGroup] nvarchar(max) NULL,
    [PartsList] nvarchar(max) NULL
);

CREATE TABLE [DeviceTable] (
    [DeviceId] uniqueidentifier NULL,
    [BlockId] uniqueidentifier NULL,
    [PartNo] nvarchar(max) NULL,
    [ReportSequence] int NULL,
    [DefaultLayer] nvarchar(max) NULL,
    [DefaultColor] int NULL,
    [DefaultScale] decimal(18, 4) NULL,
    [ExcludeFromReport] bit NULL,
    [ExcludeFromRiser] bit NULL,
    [PtpBlockId] uniqueidentifier NULL,
    [Description] nvarchar(max) NULL,
    [ManufacturerId] int NULL,
    [CategoryId] int NULL,
    [SubCategory1Id] int NULL,
    [SubCategory2Id] int NULL,
    [SubCategory3Id] int NULL,
    [ProductLineId] int NULL,
    [RiserBlockId] uniqueidentifier NULL,
    [Model] nvarchar(max) NULL,
    [Approvals] nvarchar(max) NULL,
    [ULC] nvarchar(max) NULL,
    [UL] nvarchar(max) NULL,
    [FM] nvarchar(max) NULL,
    [CSFM] nvarchar(max) NULL,
    [NYCBSA] nvarchar(max) NULL,
    [NYCMEA] nvarchar(max) NULL,
    [Chicago] nvarchar(max) NULL,
    [VoltageTypeId] int NULL,
    [PartTypeId] int NULL,
    [IsPassThrough] bit NULL,
    [IncludeInBatteryCalc] bit NULL,
    [IncludeInOriginLoadingReport] bit NULL,
    [ManufacturerGuid] uniqueidentifier NULL,
    [CategoryGuid] uniqueidentifier NULL,
    [SubCategory1Guid] uniqueidentifier NULL,
    [SubCategory2Guid] uniqueidentifier NULL,
    [SubCategory3Guid] uniqueidentifier NULL,
    [ProductLineGuid] uniqueidentifier NULL,
    [IsCeilingMount] bit NULL,
    [BlockOrientation] int NULL,
    [Size] nvarchar(max) NULL,
    [Mounting] nvarchar(max) NULL,
    [Trim] nvarchar(max) NULL,
    [DefaultColumn] int NULL,
    [ListPrice] decimal(18, 4) NULL,
    [HoleQty] decimal(18, 4) NULL,
    [CreatedByUser] nvarchar(max) NULL,
    [EditiedByUser] nvarchar(max) NULL,
    [LastEditDateTime] datetime2 NULL,
    [CreatedDateTime] datetime2 NULL,
    [Notes] nvarchar(max) NULL,
    [BatteryCalcCurrentAlarm] decimal(18, 4) NULL,
    [AssemblyTotalAvailableCurrent] decimal(18, 4) NULL,
    [AssemblyTotalAvailableWatts] decimal(18, 4) NULL,
    [AssemblyBatterySizeList] nvarchar(max) NULL,
    [GenerateBatteryCalculation] bit NULL,
    [BatteryCalcCurrentStdby] decimal(18, 4) NULL,
    [SystemCompatibilityId] bigint NULL,
    [Box] nvarchar(max) NULL,
    [DefaultColorIndex] int NULL,
    [AdditionalCurrentAlarm] decimal(18, 4) NULL,
    [AdditionalCurrentStandby] decimal(18, 4) NULL,
    [AdditionalWatts] decimal(18, 4) NULL,
    [ResetCircuitVoltage] bit NULL,
    [MinimumVoltage] decimal(18, 4) NULL,
    [RequiredVoltage] decimal(18, 4) NULL,
    [PDFFilePath] nvarchar(max) NULL,
    [DetailDWGFilePath] nvarchar(max) NULL,
    [AssemblyBatteryQuantity] int NULL,
    [AssemblyBatteryBoxCapacity] nvarchar(max) NULL,
    [ExcludeFromLegend] bit NULL,
    [AddressQuantity] int NULL,
    [pnl_FunctionTypeId] int NULL,
    [pnl_PointTypeId] int NULL,
    [pnl_FunctionTypeIdSub] int NULL,
    [pnl_FunctionTypeIdSub2] int NULL,
    [pnl_FunctionTypeIdSub3] int NULL,
    [pnl_FunctionTypeIdSub4] int NULL,
    [pnl_PointTypeIdSub] int NULL,
    [pnl_PointTypeIdSub2] int NULL,
    [pnl_PointTypeIdSub3] int NULL,
    [pnl_PointTypeIdSub4] int NULL,
    [pnl_UseSubAddress] bit NULL,
    [pnl_SubAddressStart] int NULL,
    [pnl_Model] nvarchar(max) NULL,
    [pnl_AllowCrossTypePassthrough] bit NULL,
    [RequiredConnectionQty] int NULL,
    [UnitLoads] int NULL,
    [ChannelRole] nvarchar(max) NULL
);

CREATE TABLE [DeviceDetails] (
    [DeviceId] uniqueidentifier NULL,
    [DetailId] uniqueidentifier NULL,
    [FileName] nvarchar(max) NULL,
    [Title] nvarchar(max) NULL,
    [FileBytes] varbinary(max) NULL,
    [FileExtension] nvarchar(max) NULL
);

CREATE TABLE [CustomPropertiesTable] (
    [DeviceId] uniqueidentifier NULL,
    [CustomPropertyId] uniqueidentifier NULL,
    [CustomPropertyName] nvarchar(max) NULL,
    [CustomPropertyValue] nvarchar(max) NULL,
    [IsAttribute] bit NULL,
    [LabelOrder] int NULL
);

CREATE TABLE [TemplateDevices] (
    [TemplateDeviceId] uniqueidentifier NULL,
    [DeviceId] uniqueidentifier NULL,
    [TemplateId] uniqueidentifier NULL
);

CREATE TABLE [TemplateFiles] (
    [TemplateFileId] uniqueidentifier NULL,
    [TemplateId] uniqueidentifier NULL,
    [FileName] nvarchar(max) NULL,
    [FileBytes] varbinary(max) NULL,
    [FileExtension] nvarchar(max) NULL,
    [SubDirectoryName] nvarchar(max) NULL
);

CREATE TABLE [AssemblyPartsTable] (
    [AssemblyPartsTableId] uniqueidentifier NULL,
    [AssemblyDeviceId] uniqueidentifier NULL,
    [SubPartDeviceId] uniqueidentifier NULL,
    [NodeName] nvarchar(max) NULL
);

CREATE TABLE [CircuitTemplateDevices] (
    [CircuitTemplateDeviceId] uniqueidentifier NULL,
    [DeviceId] uniqueidentifier NULL,
    [CircuitTemplateGroupId] uniqueidentifier NULL
);

CREATE TABLE [DeviceTypeTemplateDevices] (
    [DeviceTypeTemplateDeviceId] uniqueidentifier NULL,
    [DeviceId] uniqueidentifier NULL,
    [DeviceTypeTemplateGroupId] uniqueidentifier NULL
);

CREATE TABLE [CircuitTemplates] (
    [CircuitTemplateId] uniqueidentifier NULL,
    [CircuitName] nvarchar(max) NULL,
    [CircuitLabel] nvarchar(max) NULL,
    [CableId] uniqueidentifier NULL,
    [CircuitLimit] decimal(18, 4) NULL,
    [ClassId] int NULL,
    [CurrentLimit] decimal(18, 4) NULL,
    [Voltage] decimal(18, 4) NULL,
    [Watts] decimal(18, 4) NULL,
    [GenerateCircuitReport] bit NULL,
    [Panel] nvarchar(max) NULL,
    [Building] nvarchar(max) NULL,
    [ReportOrder] int NULL,
    [IncludeInDeviceScheduleReport] bit NULL,
    [IncludeInDecibelLossReport] bit NULL,
    [TTapWirefill] bit NULL,
    [MaxCircuitLength] decimal(18, 4) NULL,
    [MinVoltage] decimal(18, 4) NULL,
    [CurrentThreshhold] decimal(18, 4) NULL,
    [WattThreshhold] decimal(18, 4) NULL,
    [LockAddresses] bit NULL,
    [ShowEOL] bit NULL,
    [EOLValueString] nvarchar(max) NULL,
    [CircuitTemplateGroupId] uniqueidentifier NULL,
    [ClassGuid] uniqueidentifier NULL,
    [UseSubPointAddressing] bit NULL,
    [MainCircuitTypeId] uniqueidentifier NULL,
    [CircuitCategoryId] uniqueidentifier NULL,
    [DefaultLayer] nvarchar(max) NULL,
    [DefaultColorIndex] int NULL,
    [UsePowerLimitedCurrent] bit NULL,
    [PowerLimitedCurrent] decimal(18, 4) NULL,
    [PowerLimitedStandbyCurrent] decimal(18, 4) NULL,
    [UsePowerLimitedStandbyCurrent] bit NULL,
    [pnl_LoopTypeId] int NULL,
    [BatteryStandbyMultiplier] float NULL,
    [BatteryAlarmMultiplier] float NULL,
    [WarnVoltage] decimal(18, 4) NULL,
    [MaxBranchLength] float NULL,
    [ChannelCaps] nvarchar(max) NULL,
    [CircuitLinesStyle] int NULL
);

CREATE TABLE [DeviceTypeTemplates] (
    [DeviceTypeTemplateId] uniqueidentifier NULL,
    [Name] nvarchar(max) NULL,
    [Description] nvarchar(max) NULL,
    [TypeId] uniqueidentifier NULL,
    [ReqdQuantity] decimal(18, 4) NULL,
    [ReqdStandbyCurrent] decimal(18, 4) NULL,
    [ReqdAlarmCurrent] decimal(18, 4) NULL,
    [ShowLabel] bit NULL,
    [LabelFormat] nvarchar(max) NULL,
    [ReqWatts] decimal(18, 4) NULL,
    [Candelas] decimal(18, 4) NULL,
    [Temp] decimal(18, 4) NULL,
    [Decibels] decimal(18, 4) NULL,
    [CAX] decimal(18, 4) NULL,
    [CAY] decimal(18, 4) NULL,
    [CAZ] decimal(18, 4) NULL,
    [DBDisp] decimal(18, 4) NULL,
    [DBDist] decimal(18, 4) NULL,
    [Area] decimal(18, 4) NULL,
    [WattString] nvarchar(max) NULL,
    [CandelaString] nvarchar(max) NULL,
    [ReqdBatteryCurrent] decimal(18, 4) NULL,
    [MainCircuitTypeId] uniqueidentifier NULL,
    [CircuitIndex] int NULL,
    [VoltageTypeId] int NULL,
    [CircuitGroup] int NULL,
    [CircuitSubGroup] nvarchar(max) NULL,
    [CircuitDescription] nvarchar(max) NULL,
    [PassthroughCurrent] decimal(18, 4) NULL,
    [Voltage] decimal(18, 4) NULL,
    [MinVoltage] decimal(18, 4) NULL,
    [MaxQtyPerCircuit] int NULL,
    [DeviceTypeTemplateGroupId] uniqueidentifier NULL,
    [VoltageTypeGuid] uniqueidentifier NULL,
    [UseDeviceBatteryCurrentValues] bit NULL,
    [UseSubPointAddressing] bit NULL,
    [AdditionalCurrentAlarm] decimal(18, 4) NULL,
    [AdditionalCurrentStandby] decimal(18, 4) NULL,
    [AdditionalWatts] decimal(18, 4) NULL,
    [ResetCircuitVoltage] bit NULL,
    [UseStandbyCurrentForVoltageCalcs] bit NULL
);

CREATE TABLE [CircuitLimitTemplates] (
    [CircuitTemplateId] uniqueidentifier NULL,
    [TypeId] uniqueidentifier NULL,
    [LimitTemplateId] uniqueidentifier NULL,
    [QuantityLimit] decimal(18, 4) NULL,
    [QuantityThreshhold] decimal(18, 4) NULL,
    [AddressStartOverride] int NULL,
    [UnitLoadLimit] decimal(18, 4) NULL
);

CREATE TABLE [Drawings] (
    [DrawingId] uniqueidentifier NULL,
    [Path] nvarchar(max) NULL,
    [Elevation] decimal(18, 4) NULL,
    [IsMissing] bit NULL,
    [IsRemoved] bit NULL,
    [DrawingUnits] int NULL,
    [DrawingUnitsName] nvarchar(max) NULL
);

CREATE TABLE [EntitiesTable] (
    [DrawingId] uniqueidentifier NULL,
    [EntityHandle] nvarchar(max) NULL,
    [DeviceId] uniqueidentifier NULL,
    [LocX] decimal(18, 4) NULL,
    [LocY] decimal(18, 4) NULL,
    [MinX] decimal(18, 4) NULL,
    [MinY] decimal(18, 4) NULL,
    [MaxX] decimal(18, 4) NULL,
    [MaxY] decimal(18, 4) NULL,
    [IsMissing] bit NULL,
    [IsErased] bit NULL,
    [Group] nvarchar(max) NULL,
    [Elevation] decimal(18, 4) NULL,
    [Label] nvarchar(max) NULL,
    [IsSelected] bit NULL,
    [IsExisting] bit NULL,
    [ExcludeFromBOM] bit NULL,
    [RiserColumn] decimal(18, 4) NULL,
    [SuppressPanelLabel] bit NULL,
    [SuppressNodeLabel] bit NULL,
    [SuppressCircuitLabel] bit NULL,
    [SuppressAddressLabel] bit NULL,
    [SuppressWattsLabel] bit NULL,
    [SuppressCandelaLabel] bit NULL,
    [ShowDecibelsLabel] bit NULL,
    [BlockRotation] decimal(18, 4) NULL,
    [BlockScale] decimal(18, 4) NULL,
    [ApplySubAddressing] bit NULL,
    [SuppressEOL] bit NULL,
    [ShowBranchNo] bit NULL,
    [VerticalConstraintGroup] nvarchar(max) NULL
);

CREATE TABLE [EntityPropertiesTable] (
    [EntityPropertyId] uniqueidentifier NULL,
    [EntityPropertyName] nvarchar(max) NULL,
    [EntityPropertyValue] nvarchar(max) NULL,
    [IsAttribute] bit NULL,
    [DrawingId] uniqueidentifier NULL,
    [EntityHandle] nvarchar(max) NULL,
    [LabelOrder] int NULL
);

CREATE TABLE [SegmentTable] (
    [SegmentId] uniqueidentifier NULL,
    [DrawingId] uniqueidentifier NULL,
    [EntityHandle] nvarchar(max) NULL,
    [IsMissing] bit NULL,
    [IsErased] bit NULL,
    [IsVirtual] bit NULL,
    [EntityHandle1] nvarchar(max) NULL,
    [EntityHandle2] nvarchar(max) NULL,
    [DrawingId1] uniqueidentifier NULL,
    [DrawingId2] uniqueidentifier NULL,
    [HideLabel] bit NULL,
    [LabelId] uniqueidentifier NULL,
    [Length] decimal(18, 4) NULL,
    [StartPointX] decimal(18, 4) NULL,
    [StartPointY] decimal(18, 4) NULL,
    [EndPointX] decimal(18, 4) NULL,
    [EndPointY] decimal(18, 4) NULL,
    [Label] nvarchar(max) NULL,
    [ConduitId] uniqueidentifier NULL,
    [ShowFill] bit NULL,
    [ShowWireFill] bit NULL,
    [ShowConductorCount] bit NULL,
    [ShowLength] bit NULL,
    [IsLocked] bit NULL,
    [ShowConduitId] bit NULL,
    [LabelOverride] nvarchar(max) NULL
);

CREATE TABLE [LabelTable] (
    [LabelId] uniqueidentifier NULL,
    [DrawingId] uniqueidentifier NULL,
    [EntityHandle] nvarchar(max) NULL,
    [IsMissing] bit NULL,
    [IsErased] bit NULL,
    [SegmentId] uniqueidentifier NULL
);

CREATE TABLE [SegmentTypes] (
    [DrawingId] uniqueidentifier NULL,
    [EntityHandle] nvarchar(max) NULL,
    [AllowedTypeId] uniqueidentifier NULL,
    [SegmentTypeId] uniqueidentifier NULL,
    [SegmentId] uniqueidentifier NULL
);

CREATE TABLE [AssemblyConfiguration] (
    [AssemblyConfigurationId] uniqueidentifier NULL,
    [AssemblyDeviceId] uniqueidentifier NULL,
    [SubPartDeviceId] uniqueidentifier NULL,
    [DrawingId] uniqueidentifier NULL,
    [EntityHandle] nvarchar(max) NULL,
    [NodeName] nvarchar(max) NULL
);

CREATE TABLE [Circuits] (
    [CircuitId] uniqueidentifier NULL,
    [CircuitName] nvarchar(max) NULL,
    [CircuitLabel] nvarchar(max) NULL,
    [CableId] uniqueidentifier NULL,
    [CircuitLimit] decimal(18, 4) NULL,
    [ClassId] int NULL,
    [CurrentLimit] decimal(18, 4) NULL,
    [Voltage] decimal(18, 4) NULL,
    [Watts] decimal(18, 4) NULL,
    [GenerateCircuitReport] bit NULL,
    [Panel] nvarchar(max) NULL,
    [Building] nvarchar(max) NULL,
    [ReportOrder] int NULL,
    [IncludeInDeviceScheduleReport] bit NULL,
    [IncludeInDecibelLossReport] bit NULL,
    [TTapWirefill] bit NULL,
    [MaxCircuitLength] decimal(18, 4) NULL,
    [MinVoltage] decimal(18, 4) NULL,
    [CurrentThreshhold] decimal(18, 4) NULL,
    [WattThreshhold] decimal(18, 4) NULL,
    [LockAddresses] bit NULL,
    [ShowEOL] bit NULL,
    [EOLValueString] nvarchar(max) NULL,
    [CircuitTemplateId] uniqueidentifier NULL,
    [DrawingId] uniqueidentifier NULL,
    [EntityHandle] nvarchar(max) NULL,
    [AssemblyConfigurationId] uniqueidentifier NULL,
    [ClassGuid] uniqueidentifier NULL,
    [IsHidden] bit NULL,
    [IsLocked] bit NULL,
    [UseSubPointAddressing] bit NULL,
    [OverrideTemplate] bit NULL,
    [DefaultLayer] nvarchar(max) NULL,
    [DefaultColorIndex] int NULL,
    [UsePowerLimitedCurrent] bit NULL,
    [PowerLimitedCurrent] decimal(18, 4) NULL,
    [PowerLimitedStandbyCurrent] decimal(18, 4) NULL,
    [UsePowerLimitedStandbyCurrent] bit NULL,
    [BatteryStandbyMultiplier] float NULL,
    [BatteryAlarmMultiplier] float NULL,
    [WarnVoltage] decimal(18, 4) NULL
);

CREATE TABLE [CircuitLimits] (
    [CircuitId] uniqueidentifier NULL,
    [TypeId] uniqueidentifier NULL,
    [LimitId] uniqueidentifier NULL,
    [QuantityLimit] decimal(18, 4) NULL,
    [QuantityThreshhold] decimal(18, 4) NULL,
    [LimitTemplateId] uniqueidentifier NULL,
    [AddressStartOverride] int NULL,
    [IsHidden] bit NULL,
    [IsLocked] bit NULL,
    [UnitLoadLimit] decimal(18, 4) NULL
);

CREATE TABLE [DeviceTypes] (
    [DeviceTypeId] uniqueidentifier NULL,
    [DeviceId] uniqueidentifier NULL,
    [Name] nvarchar(max) NULL,
    [Description] nvarchar(max) NULL,
    [TypeId] uniqueidentifier NULL,
    [ReqdQuantity] decimal(18, 4) NULL,
    [ReqdStandbyCurrent] decimal(18, 4) NULL,
    [ReqdAlarmCurrent] decimal(18, 4) NULL,
    [ShowLabel] bit NULL,
    [LabelFormat] nvarchar(max) NULL,
    [ReqWatts] decimal(18, 4) NULL,
    [Candelas] decimal(18, 4) NULL,
    [Temp] decimal(18, 4) NULL,
    [Decibels] decimal(18, 4) NULL,
    [CAX] decimal(18, 4) NULL,
    [CAY] decimal(18, 4) NULL,
    [CAZ] decimal(18, 4) NULL,
    [DBDisp] decimal(18, 4) NULL,
    [DBDist] decimal(18, 4) NULL,
    [Area] decimal(18, 4) NULL,
    [WattString] nvarchar(max) NULL,
    [CandelaString] nvarchar(max) NULL,
    [ReqdBatteryCurrent] decimal(18, 4) NULL,
    [MainCircuitTypeId] uniqueidentifier NULL,
    [CircuitIndex] int NULL,
    [VoltageTypeId] int NULL,
    [CircuitGroup] int NULL,
    [CircuitSubGroup] nvarchar(max) NULL,
    [CircuitDescription] nvarchar(max) NULL,
    [PassthroughCurrent] decimal(18, 4) NULL,
    [Voltage] decimal(18, 4) NULL,
    [MinVoltage] decimal(18, 4) NULL,
    [MaxQtyPerCircuit] int NULL,
    [DeviceTypeTemplateId] uniqueidentifier NULL,
    [EntityHandle] nvarchar(max) NULL,
    [DrawingId] uniqueidentifier NULL,
    [AssemblyConfigurationId] uniqueidentifier NULL,
    [VoltageTypeGuid] uniqueidentifier NULL,
    [IsHidden] bit NULL,
    [IsLocked] bit NULL,
    [UseDeviceBatteryCurrentValues] bit NULL,
    [UseSubPointAddressing] bit NULL,
    [AdditionalCurrentAlarm] decimal(18, 4) NULL,
    [AdditionalCurrentStandby] decimal(18, 4) NULL,
    [AdditionalWatts] decimal(18, 4) NULL,
    [ResetCircuitVoltage] bit NULL,
    [UseStandbyCurrentForVoltageCalcs] bit NULL
);

CREATE TABLE [CircuitDevices] (
    [DrawingId] uniqueidentifier NULL,
    [EntityHandle] nvarchar(max) NULL,
    [CircuitDeviceId] uniqueidentifier NULL,
    [DeviceTypeId] uniqueidentifier NULL,
    [Sequence] int NULL,
    [IsOrigin] bit NULL,
    [IsEol] bit NULL,
    [CircuitId] uniqueidentifier NULL,
    [LimitId] uniqueidentifier NULL,
    [TypeId] uniqueidentifier NULL,
    [DeviceId] uniqueidentifier NULL,
    [MasterSequence] int NULL,
    [OverrideLength] bit NULL,
    [PrevLength] decimal(18, 4) NULL,
    [OverideAddress] bit NULL,
    [Address] nvarchar(max) NULL,
    [BranchNo] int NULL,
    [BranchCircuitDeviceId] uniqueidentifier NULL,
    [BranchNoLocked] bit NULL
);

CREATE TABLE [PreviousSegmentsTable] (
    [Id] uniqueidentifier NULL,
    [CircuitDeviceId] uniqueidentifier NULL,
    [SegmentId] uniqueidentifier NULL,
    [IsVirtual] bit NULL,
    [CircuitId] uniqueidentifier NULL
);

CREATE TABLE [LockedAddresses] (
    [Id] int NULL,
    [CircuitId] uniqueidentifier NULL,
    [CircuitDeviceId] uniqueidentifier NULL,
    [Address] int NULL,
    [TypeId] uniqueidentifier NULL,
    [Guid] uniqueidentifier NULL
);

CREATE TABLE [SegmentCircuits] (
    [DrawingId] uniqueidentifier NULL,
    [EntityHandle] nvarchar(max) NULL,
    [AllowedCircuitId] uniqueidentifier NULL,
    [SegmentCircuitId] uniqueidentifier NULL,
    [SegmentId] uniqueidentifier NULL
);
