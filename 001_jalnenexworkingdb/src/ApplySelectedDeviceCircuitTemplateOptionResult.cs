/*
 * Holds one flat record of device, circuit-template and selection values, with no behavior of its
 * own; every member is a public auto-property that callers set and read freely. The same group of
 * fields repeats in several blocks. Repeats are told apart only by a numeric suffix, or by an
 * Alternate or Secondary prefix on the coordinate fields. Nothing in the code ties the blocks
 * together, so any agreement between, say, DeviceId and DeviceId1 depends entirely on whatever
 * fills the object.
 */
namespace jalnenex.workingdb;
using System;

/// <summary>
/// There is no constructor and there are no initializers. A new instance therefore holds
/// Guid.Empty, 0 and false in its non-nullable members, and null in every string and nullable
/// member until it is set.
/// </summary>
public class ApplySelectedDeviceCircuitTemplateOptionResult
{
    /// <summary>
    /// DeviceTypeId and DeviceId are non-nullable, so an unset value reads as Guid.Empty rather
    /// than null; code looking for a missing id has to compare against Guid.Empty.
    /// </summary>
    public System.Guid DeviceTypeId { get; set; }

    public System.Guid DeviceId { get; set; }

    public string Name { get; set; }

    public string Description { get; set; }

    /// <summary>
    /// TypeId is nullable, unlike the two ids above, so here null rather than Guid.Empty marks an
    /// absent value.
    /// </summary>
    public System.Guid? TypeId { get; set; }

    /// <summary>
    /// The Reqd quantity and current members are plain decimals, so an unset value reads as 0 and
    /// cannot be told apart from a real zero, whereas the nullable measurements that follow can be
    /// null.
    /// </summary>
    public decimal ReqdQuantity { get; set; }

    public decimal ReqdStandbyCurrent { get; set; }

    public decimal ReqdAlarmCurrent { get; set; }

    public bool ShowLabel { get; set; }

    public string LabelFormat { get; set; }

    public decimal? ReqWatts { get; set; }

    public decimal? Candelas { get; set; }

    public decimal? Temp { get; set; }

    public decimal? Decibels { get; set; }

    /// <summary>
    /// CAX, CAY and CAZ form a triple; later blocks carry the same triple as AlternateCAX/CAY/CAZ
    /// and SecondaryCAX/CAY/CAZ instead of using numeric suffixes.
    /// </summary>
    public decimal? CAX { get; set; }

    public decimal? CAY { get; set; }

    public decimal? CAZ { get; set; }

    public decimal? DBDisp { get; set; }

    public decimal? DBDist { get; set; }

    public decimal? Area { get; set; }

    /// <summary>
    /// WattString and CandelaString are separate text members; nothing here keeps them in step with
    /// ReqWatts or Candelas, so changing one leaves the other unchanged.
    /// </summary>
    public string WattString { get; set; }

    public string CandelaString { get; set; }

    /// <summary>
    /// ReqdBatteryCurrent is placed apart from the other Reqd members but shares their non-nullable
    /// decimal type, so it defaults to 0.
    /// </summary>
    public decimal ReqdBatteryCurrent { get; set; }

    public System.Guid? MainCircuitTypeId { get; set; }

    public int? CircuitIndex { get; set; }

    public int? VoltageTypeId { get; set; }

    public int? CircuitGroup { get; set; }

    public string CircuitSubGroup { get; set; }

    public string CircuitDescription { get; set; }

    public decimal? PassthroughCurrent { get; set; }

    public decimal? Voltage { get; set; }

    public decimal? MinVoltage { get; set; }

    public int? MaxQtyPerCircuit { get; set; }

    public System.Guid? DeviceTypeTemplateId { get; set; }

    public string EntityHandle { get; set; }

    public System.Guid? DrawingId { get; set; }

    public System.Guid? AssemblyConfigurationId { get; set; }

    public System.Guid? VoltageTypeGuid { get; set; }

    public string DynNode { get; set; }

    public int? DynConnectionCount { get; set; }

    /// <summary>
    /// IsHidden and the flags below are bool?, so each has three states; a test written as == true
    /// treats null the same as false.
    /// </summary>
    public bool? IsHidden { get; set; }

    public bool? IsLocked { get; set; }

    public bool? UseDeviceBatteryCurrentValues { get; set; }

    public bool? UseSubPointAddressing { get; set; }

    public decimal? AdditionalCurrentAlarm { get; set; }

    public decimal? AdditionalCurrentStandby { get; set; }

    public decimal? AdditionalWatts { get; set; }

    public bool? ResetCircuitVoltage { get; set; }

    public bool? UseStandbyCurrentForVoltageCalcs { get; set; }

    /// <summary>
    /// Starts the block with suffix 1, which repeats the template fields above.
    /// DeviceTypeTemplateId1 is non-nullable while DeviceTypeTemplateId is nullable, so the two
    /// report a missing value differently (Guid.Empty versus null).
    /// </summary>
    public System.Guid DeviceTypeTemplateId1 { get; set; }

    public string Name1 { get; set; }

    public string Description1 { get; set; }

    public System.Guid? TypeId1 { get; set; }

    public decimal ReqdQuantity1 { get; set; }

    public decimal ReqdStandbyCurrent1 { get; set; }

    public decimal ReqdAlarmCurrent1 { get; set; }

    public bool ShowLabel1 { get; set; }

    public string LabelFormat1 { get; set; }

    public decimal? ReqWatts1 { get; set; }

    public decimal? Candelas1 { get; set; }

    public decimal? Temp1 { get; set; }

    public decimal? Decibels1 { get; set; }

    /// <summary>
    /// AlternateCAX, AlternateCAY and AlternateCAZ are this block's counterparts of CAX, CAY and
    /// CAZ.
    /// </summary>
    public decimal? AlternateCAX { get; set; }

    public decimal? AlternateCAY { get; set; }

    public decimal? AlternateCAZ { get; set; }

    public decimal? DBDisp1 { get; set; }

    public decimal? DBDist1 { get; set; }

    public decimal? Area1 { get; set; }

    public string WattString1 { get; set; }

    public string CandelaString1 { get; set; }

    public decimal ReqdBatteryCurrent1 { get; set; }

    public System.Guid? MainCircuitTypeId1 { get; set; }

    public int? CircuitIndex1 { get; set; }

    public int? VoltageTypeId1 { get; set; }

    public int? CircuitGroup1 { get; set; }

    public string CircuitSubGroup1 { get; set; }

    public string CircuitDescription1 { get; set; }

    public decimal? PassthroughCurrent1 { get; set; }

    public decimal? Voltage1 { get; set; }

    public decimal? MinVoltage1 { get; set; }

    public int? MaxQtyPerCircuit1 { get; set; }

    public System.Guid? DeviceTypeTemplateGroupId { get; set; }

    public System.Guid? VoltageTypeGuid1 { get; set; }

    public bool? UseDeviceBatteryCurrentValues1 { get; set; }

    public bool? UseSubPointAddressing1 { get; set; }

    public decimal? AdditionalCurrentAlarm1 { get; set; }

    public decimal? AdditionalCurrentStandby1 { get; set; }

    public decimal? AdditionalWatts1 { get; set; }

    public bool? ResetCircuitVoltage1 { get; set; }

    public bool? UseStandbyCurrentForVoltageCalcs1 { get; set; }

    public string TemplateName { get; set; }

    /// <summary>
    /// DeviceTypeTemplateGroupId1 is non-nullable, whereas DeviceTypeTemplateGroupId is nullable.
    /// Likewise SingleSelectionOnly here is a plain bool, but SingleSelectionOnly1 and
    /// SingleSelectionOnly2 further down are bool?.
    /// </summary>
    public System.Guid DeviceTypeTemplateGroupId1 { get; set; }

    public bool SingleSelectionOnly { get; set; }

    public string SelectionGroup { get; set; }

    public string PartsList { get; set; }

    public System.Guid DeviceId1 { get; set; }

    public string DisplayName { get; set; }

    /// <summary>
    /// RecordId and AlternateRecordId are non-nullable Guids, and both read Guid.Empty when unset.
    /// </summary>
    public System.Guid RecordId { get; set; }

    public System.Guid? DeviceTypeTemplateId2 { get; set; }

    public System.Guid? AssemblyConfigurationId1 { get; set; }

    public System.Guid? AssemblyDeviceId { get; set; }

    public string SelectionGroup1 { get; set; }

    public string TemplateName1 { get; set; }

    public bool? SingleSelectionOnly1 { get; set; }

    public string PartNo { get; set; }

    public System.Guid? DeviceTypeTemplateGroupId2 { get; set; }

    public string AssemblyPartNo { get; set; }

    /// <summary>
    /// IsSelected and IsSelected1 are bool?, so null stays distinct from an explicit false.
    /// </summary>
    public bool? IsSelected { get; set; }

    public string Description2 { get; set; }

    public decimal? Candelas2 { get; set; }

    public decimal? ReqWatts2 { get; set; }

    public decimal? ReqdAlarmCurrent2 { get; set; }

    public string SelectionGroupPartNo { get; set; }

    public string AssemblyIdSelectionGroup { get; set; }

    public string CardName { get; set; }

    public System.Guid DeviceId2 { get; set; }

    public string TemplateName2 { get; set; }

    public string SelectionGroup2 { get; set; }

    public bool? SingleSelectionOnly2 { get; set; }

    public System.Guid AlternateRecordId { get; set; }

    public System.Guid? DrawingId1 { get; set; }

    public string EntityHandle1 { get; set; }

    public System.Guid? AssemblyConfigurationId2 { get; set; }

    public System.Guid? AssemblyDeviceId1 { get; set; }

    public string PartNo1 { get; set; }

    public System.Guid? DeviceTypeTemplateId3 { get; set; }

    public System.Guid? DeviceTypeTemplateGroupId3 { get; set; }

    public string AssemblyPartNo1 { get; set; }

    public bool? IsSelected1 { get; set; }

    public string Description3 { get; set; }

    public decimal? Candelas3 { get; set; }

    public decimal? ReqWatts3 { get; set; }

    public decimal? ReqdAlarmCurrent3 { get; set; }

    public string DisplayName1 { get; set; }

    public string SelectionGroupPartNo1 { get; set; }

    public string AssemblyIdSelectionGroup1 { get; set; }

    public string CardName1 { get; set; }

    /// <summary>
    /// Suffix numbers count how often a name has repeated across the whole class, not which block
    /// it is in. In this block Name carries suffix 2, Description suffix 4 and ReqdAlarmCurrent
    /// suffix 4, so match members by their place in the block, not by their suffix.
    /// </summary>
    public System.Guid DeviceTypeTemplateId4 { get; set; }

    public string Name2 { get; set; }

    public string Description4 { get; set; }

    public System.Guid? TypeId2 { get; set; }

    public decimal ReqdQuantity2 { get; set; }

    public decimal ReqdStandbyCurrent2 { get; set; }

    public decimal ReqdAlarmCurrent4 { get; set; }

    public bool ShowLabel2 { get; set; }

    public string LabelFormat2 { get; set; }

    public decimal? ReqWatts4 { get; set; }

    public decimal? Candelas4 { get; set; }

    public decimal? Temp2 { get; set; }

    public decimal? Decibels2 { get; set; }

    /// <summary>
    /// SecondaryCAX, SecondaryCAY and SecondaryCAZ fill the CAX/CAY/CAZ role in this final block.
    /// </summary>
    public decimal? SecondaryCAX { get; set; }

    public decimal? SecondaryCAY { get; set; }

    public decimal? SecondaryCAZ { get; set; }

    public decimal? DBDisp2 { get; set; }

    public decimal? DBDist2 { get; set; }

    public decimal? Area2 { get; set; }

    public string WattString2 { get; set; }

    public string CandelaString2 { get; set; }

    public decimal ReqdBatteryCurrent2 { get; set; }

    public System.Guid? MainCircuitTypeId2 { get; set; }

    public int? CircuitIndex2 { get; set; }

    public int? VoltageTypeId2 { get; set; }

    public int? CircuitGroup2 { get; set; }

    public string CircuitSubGroup2 { get; set; }

    public string CircuitDescription2 { get; set; }

    public decimal? PassthroughCurrent2 { get; set; }

    public decimal? Voltage2 { get; set; }

    public decimal? MinVoltage2 { get; set; }

    public int? MaxQtyPerCircuit2 { get; set; }

    public System.Guid? DeviceTypeTemplateGroupId4 { get; set; }

    public System.Guid? VoltageTypeGuid2 { get; set; }

    public bool? UseDeviceBatteryCurrentValues2 { get; set; }

    public bool? UseSubPointAddressing2 { get; set; }

    public decimal? AdditionalCurrentAlarm2 { get; set; }

    public decimal? AdditionalCurrentStandby2 { get; set; }

    public decimal? AdditionalWatts2 { get; set; }

    public bool? ResetCircuitVoltage2 { get; set; }

    /// <summary>
    /// Closes the last repeated block. Adding a field to one block does not add it to the others,
    /// so each block has to be updated by hand to stay parallel.
    /// </summary>
    public bool? UseStandbyCurrentForVoltageCalcs2 { get; set; }
}
