/*
 * Holds one flat row describing a selectable template item for a device. It covers selection
 * grouping, assembly and part numbers, drawing location and electrical ratings. It has no
 * navigation properties and no constructor logic. TemplateItemId and DeviceId are required; every
 * other value type is nullable, so readers must allow missing values.
 */
namespace jalnenex.workingdb
{
    using System;
    
    public class TmpDeviceTemplateItem
    {
        public TmpDeviceTemplateItem()
        {
        }
    
        public System.Guid TemplateItemId { get; set; }
        public System.Guid DeviceId { get; set; }
        public string TemplateName { get; set; }
        /// <summary>
        /// SelectionGroup, SingleSelectionOnly and IsSelected together describe how items in one
        /// group are chosen. A null SingleSelectionOnly or IsSelected carries no choice at all.
        /// </summary>
        public string SelectionGroup { get; set; }
        public Nullable<bool> SingleSelectionOnly { get; set; }
        public Nullable<System.Guid> DrawingId { get; set; }
        public string EntityHandle { get; set; }
        public Nullable<System.Guid> AssemblyConfigurationId { get; set; }
        public Nullable<System.Guid> AssemblyDeviceId { get; set; }
        public string PartNo { get; set; }
        public Nullable<System.Guid> DeviceTypeTemplateId { get; set; }
        public Nullable<System.Guid> DeviceTypeTemplateGroupId { get; set; }
        public string AssemblyPartNo { get; set; }
        public Nullable<bool> IsSelected { get; set; }
        public string Description { get; set; }
        public Nullable<decimal> Candelas { get; set; }
        public Nullable<decimal> ReqWatts { get; set; }
        public Nullable<decimal> ReqdAlarmCurrent { get; set; }
        public string DisplayName { get; set; }
        public string SelectionGroupPartNo { get; set; }
        public string AssemblyIdSelectionGroup { get; set; }
        public string CardName { get; set; }
    }
}
