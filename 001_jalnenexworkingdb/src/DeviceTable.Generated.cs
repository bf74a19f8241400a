/*
 * Holds one device record as a plain data object: catalogue, drawing, electrical and panel
 * settings in private fields behind pass-through properties, plus list and single-object
 * properties that link it to assembly, circuit, template, category, block, manufacturer and
 * product line objects. The constructor sets a few scalar defaults and gives every list property
 * its own empty List, so code that builds a new instance can add related items at once. Two
 * computed strings are marked NotMapped, so a DataAnnotations-aware mapper such as Entity
 * Framework leaves them out of the schema. Both strings are fetched from CacheHelper on every
 * read, using the identifier currently held in deviceId. No property validates or converts its
 * value, or keeps it in step with any other property, so callers must keep scalar identifiers and
 * the matching reference objects consistent.
 */
namespace jalnenex.workingdb {
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;
    
    public class DeviceTable 
    {
        /// <summary>
        /// Seeds defaults only for the fields assigned here. Every other nullable field starts as
        /// null and every string starts as null, so a fresh instance can tell "never set" apart
        /// from an explicit false or zero. For example, new DeviceTable().ExcludeFromLegend is
        /// null, while ExcludeFromReport is false.
        /// </summary>
        public DeviceTable()
        {
            // ExcludeFromReport and ExcludeFromRiser are nullable but start as false, so readers
            // that treat null differently from false see a definite value on new objects. Code
            // that fills the object afterwards can still overwrite either flag with null.
            this.ExcludeFromReport = false;
            this.ExcludeFromRiser = false;
            // PartTypeId starts at 0 rather than null. Nothing here checks 0 against any lookup;
            // it is just the starting number until a caller assigns another value.
            this.PartTypeId = 0;
            // IsPassThrough is the only nullable flag that starts as true. Changing this default
            // changes every newly built device whose flag is not assigned explicitly.
            this.IsPassThrough = true;
            // DefaultColorIndex starts at 256 while DefaultColor stays null. The two properties
            // are stored separately, and nothing in this class derives one from the other.
            this.DefaultColorIndex = 256;
            // AddressQuantity holds 1 on a new instance. The setter later accepts any value,
            // including 0, negative numbers or null, without a check.
            this.AddressQuantity = 1;
            // Each list property gets a new List of its own, so adding to one instance's list
            // never touches another instance. The setters are public, so a caller may later
            // replace a list or set it to null, and readers cannot count on a non-null list after
            // that.
            this.AssemblyConfigurations_SubPartDeviceId = new List<jalnenex.workingdb.AssemblyConfiguration>();
            // The two AssemblyConfiguration lists are separate List objects of the same element
            // type. Adding an item to one does not add it to its partner, and the same holds for
            // the two AssemblyPartsTable lists that follow.
            this.AssemblyConfigurations_AssemblyDeviceId = new List<jalnenex.workingdb.AssemblyConfiguration>();
            this.AssemblyPartsTables_AssemblyDeviceId = new List<jalnenex.workingdb.AssemblyPartsTable>();
            this.AssemblyPartsTables_SubPartDeviceId = new List<jalnenex.workingdb.AssemblyPartsTable>();
            this.CircuitDevices = new List<jalnenex.workingdb.CircuitDevice>();
            this.CircuitTemplateDevices = new List<jalnenex.workingdb.CircuitTemplateDevice>();
            this.CustomPropertiesTables = new List<jalnenex.workingdb.CustomPropertiesTable>();
            this.DeviceDetails = new List<jalnenex.workingdb.DeviceDetail>();
            this.DeviceTypes = new List<jalnenex.workingdb.DeviceType>();
            this.DeviceTypeTemplateDevices = new List<jalnenex.workingdb.DeviceTypeTemplateDevice>();
            this.EntitiesTables = new List<jalnenex.workingdb.EntitiesTable>();
            // Only the list properties are created here. The single-object properties at the end
            // of the class, such as Manufacturer, ProductLine and the Category_ and
            // DefaultBlockDefinition_ references, stay null until assigned.
            this.TemplateDevices = new List<jalnenex.workingdb.TemplateDevice>();
        }
    
        // DbManager Default Custom Properties String
        [NotMapped]
        public string DynDefaultDeviceString
        {
            // Computed on every read by passing the deviceId backing field to CacheHelper. Nothing
            // is kept on this object, so two reads can return different strings if CacheHelper's
            // answer changes between them.
            get
            {
                return CacheHelper.GetCustomPropertiesString(deviceId);
            }
        }

        // DbManager Delimited Default Custom Properties String
        [NotMapped]
        public string DynDelimitedDeviceString
        {
            get
            {
                // Follows the same pattern as DynDefaultDeviceString but calls
                // GetDelimitedCustomPropertiesString. Both getters read the field directly, so the
                // value last assigned through DeviceId decides which identifier is passed.
                return CacheHelper.GetDelimitedCustomPropertiesString(deviceId);
            }
        }

        /// <summary>
        /// DeviceId is the only Guid in the class that cannot be null, and it is the identifier the
        /// two computed strings above pass to CacheHelper.
        /// </summary>
        private System.Guid deviceId;
        /// <summary>
        /// A plain pass-through property: the setter stores the value unchanged, with no validation
        /// and no change notification. Every backing-field property below follows the same pattern.
        /// </summary>
        public System.Guid DeviceId
        {
            get
            {
                return this.deviceId;
            }
            set
            {
                this.deviceId = value;
            }
        }

        /// <summary>
        /// BlockId, PtpBlockId and RiserBlockId are three independent nullable Guids. The
        /// DefaultBlockDefinition reference properties at the end of the class are held separately
        /// and are not updated when these change.
        /// </summary>
        private System.Nullable<System.Guid> blockId;
        public System.Nullable<System.Guid> BlockId
        {
            get
            {
                return this.blockId;
            }
            set
            {
                this.blockId = value;
            }
        }

        private string partNo;
        public string PartNo
        {
            get
            {
                return this.partNo;
            }
            set
            {
                this.partNo = value;
            }
        }

        /// <summary>
        /// Nullable, so a device can carry no sequence at all. Nothing in this class sorts by it or
        /// decides where null values fall in an ordering.
        /// </summary>
        private System.Nullable<int> reportSequence;
        public System.Nullable<int> ReportSequence
        {
            get
            {
                return this.reportSequence;
            }
            set
            {
                this.reportSequence = value;
            }
        }

        private string defaultLayer;
        public string DefaultLayer
        {
            get
            {
                return this.defaultLayer;
            }
            set
            {
                this.defaultLayer = value;
            }
        }

        /// <summary>
        /// Independent of DefaultColorIndex further down; a device can hold one, both or neither.
        /// </summary>
        private System.Nullable<int> defaultColor;
        public System.Nullable<int> DefaultColor
        {
            get
            {
                return this.defaultColor;
            }
            set
            {
                this.defaultColor = value;
            }
        }

        /// <summary>
        /// A nullable decimal with no range check, so zero or negative scales are stored as given.
        /// </summary>
        private System.Nullable<decimal> defaultScale;
        public System.Nullable<decimal> DefaultScale
        {
            get
            {
                return this.defaultScale;
            }
            set
            {
                this.defaultScale = value;
            }
        }

        private System.Nullable<bool> excludeFromReport;
        public System.Nullable<bool> ExcludeFromReport
        {
            get
            {
                return this.excludeFromReport;
            }
            set
            {
                this.excludeFromReport = value;
            }
        }

        private System.Nullable<bool> excludeFromRiser;
        public System.Nullable<bool> ExcludeFromRiser
        {
            get
            {
                return this.excludeFromRiser;
            }
            set
            {
                this.excludeFromRiser = value;
            }
        }

        private System.Nullable<System.Guid> ptpBlockId;
        public System.Nullable<System.Guid> PtpBlockId
        {
            get
            {
                return this.ptpBlockId;
            }
            set
            {
                this.ptpBlockId = value;
            }
        }

        /// <summary>
        /// A free-text string stored unchanged; an empty string and null remain distinct values.
        /// </summary>
        private string description;
        public string Description
        {
            get
            {
                return this.description;
            }
            set
            {
                this.description = value;
            }
        }

        /// <summary>
        /// ManufacturerId and ManufacturerGuid, further down, are separate fields. Setting one
        /// leaves the other unchanged, and neither is kept in step with the Manufacturer reference
        /// property.
        /// </summary>
        private System.Nullable<int> manufacturerId;
        public System.Nullable<int> ManufacturerId
        {
            get
            {
                return this.manufacturerId;
            }
            set
            {
                this.manufacturerId = value;
            }
        }

        /// <summary>
        /// The category hierarchy is stored in two forms: four int identifiers here (CategoryId,
        /// then SubCategory1Id to SubCategory3Id) and four Guid identifiers further down. Each form
        /// is assigned independently of the other and of the four Category reference properties.
        /// </summary>
        private System.Nullable<int> categoryId;
        public System.Nullable<int> CategoryId
        {
            get
            {
                return this.categoryId;
            }
            set
            {
                this.categoryId = value;
            }
        }

        /// <summary>
        /// Each subcategory level is its own field, so a deeper level can be set while a shallower
        /// one stays null; nothing here enforces the hierarchy.
        /// </summary>
        private System.Nullable<int> subCategory1Id;
        public System.Nullable<int> SubCategory1Id
        {
            get
            {
                return this.subCategory1Id;
            }
            set
            {
                this.subCategory1Id = value;
            }
        }

        private System.Nullable<int> subCategory2Id;
        public System.Nullable<int> SubCategory2Id
        {
            get
            {
                return this.subCategory2Id;
            }
            set
            {
                this.subCategory2Id = value;
            }
        }

        private System.Nullable<int> subCategory3Id;
        public System.Nullable<int> SubCategory3Id
        {
            get
            {
                return this.subCategory3Id;
            }
            set
            {
                this.subCategory3Id = value;
            }
        }

        /// <summary>
        /// Like the category identifiers, ProductLineId is separate from ProductLineGuid and from
        /// the ProductLine reference object.
        /// </summary>
        private System.Nullable<int> productLineId;
        public System.Nullable<int> ProductLineId
        {
            get
            {
                return this.productLineId;
            }
            set
            {
                this.productLineId = value;
            }
        }

        private System.Nullable<System.Guid> riserBlockId;
        public System.Nullable<System.Guid> RiserBlockId
        {
            get
            {
                return this.riserBlockId;
            }
            set
            {
                this.riserBlockId = value;
            }
        }

        /// <summary>
        /// Model and PnlModel, further down, are two unrelated strings; setting one does not fill
        /// in the other.
        /// </summary>
        private string model;
        public string Model
        {
            get
            {
                return this.model;
            }
            set
            {
                this.model = value;
            }
        }

        /// <summary>
        /// Approvals and the six strings after it, ULC through Chicago, are stored as given. No
        /// format, length or null check happens in this class.
        /// </summary>
        private string approvals;
        public string Approvals
        {
            get
            {
                return this.approvals;
            }
            set
            {
                this.approvals = value;
            }
        }

        private string uLC;
        public string ULC
        {
            get
            {
                return this.uLC;
            }
            set
            {
                this.uLC = value;
            }
        }

        private string uL;
        public string UL
        {
            get
            {
                return this.uL;
            }
            set
            {
                this.uL = value;
            }
        }

        private string fM;
        public string FM
        {
            get
            {
                return this.fM;
            }
            set
            {
                this.fM = value;
            }
        }

        private string cSFM;
        public string CSFM
        {
            get
            {
                return this.cSFM;
            }
            set
            {
                this.cSFM = value;
            }
        }

        private string nYCBSA;
        public string NYCBSA
        {
            get
            {
                return this.nYCBSA;
            }
            set
            {
                this.nYCBSA = value;
            }
        }

        private string nYCMEA;
        public string NYCMEA
        {
            get
            {
                return this.nYCMEA;
            }
            set
            {
                this.nYCMEA = value;
            }
        }

        private string chicago;
        public string Chicago
        {
            get
            {
                return this.chicago;
            }
            set
            {
                this.chicago = value;
            }
        }

        /// <summary>
        /// A nullable int with no lookup or range check in this class; any number or null is
        /// accepted.
        /// </summary>
        private System.Nullable<int> voltageTypeId;
        public System.Nullable<int> VoltageTypeId
        {
            get
            {
                return this.voltageTypeId;
            }
            set
            {
                this.voltageTypeId = value;
            }
        }

        /// <summary>
        /// Starts at 0 from the constructor, but the setter still accepts null, so readers must
        /// handle both 0 and null.
        /// </summary>
        private System.Nullable<int> partTypeId;
        public System.Nullable<int> PartTypeId
        {
            get
            {
                return this.partTypeId;
            }
            set
            {
                this.partTypeId = value;
            }
        }

        /// <summary>
        /// Three-valued: null, false or true. It starts as true, and the field is separate from
        /// PnlAllowCrossTypePassthrough near the end of the class.
        /// </summary>
        private System.Nullable<bool> isPassThrough;
        public System.Nullable<bool> IsPassThrough
        {
            get
            {
                return this.isPassThrough;
            }
            set
            {
                this.isPassThrough = value;
            }
        }

        /// <summary>
        /// Unlike ExcludeFromReport, this flag gets no constructor default and starts as null, as
        /// does IncludeInOriginLoadingReport below.
        /// </summary>
        private System.Nullable<bool> includeInBatteryCalc;
        public System.Nullable<bool> IncludeInBatteryCalc
        {
            get
            {
                return this.includeInBatteryCalc;
            }
            set
            {
                this.includeInBatteryCalc = value;
            }
        }

        private System.Nullable<bool> includeInOriginLoadingReport;
        public System.Nullable<bool> IncludeInOriginLoadingReport
        {
            get
            {
                return this.includeInOriginLoadingReport;
            }
            set
            {
                this.includeInOriginLoadingReport = value;
            }
        }

        /// <summary>
        /// The six Guid fields from here through ProductLineGuid mirror the six int identifiers
        /// above in order (manufacturer, category, three subcategories, product line). Each is
        /// assigned on its own, so an int and its Guid counterpart can disagree.
        /// </summary>
        private System.Nullable<System.Guid> manufacturerGuid;
        public System.Nullable<System.Guid> ManufacturerGuid
        {
            get
            {
                return this.manufacturerGuid;
            }
            set
            {
                this.manufacturerGuid = value;
            }
        }

        private System.Nullable<System.Guid> categoryGuid;
        public System.Nullable<System.Guid> CategoryGuid
        {
            get
            {
                return this.categoryGuid;
            }
            set
            {
                this.categoryGuid = value;
            }
        }

        private System.Nullable<System.Guid> subCategory1Guid;
        public System.Nullable<System.Guid> SubCategory1Guid
        {
            get
            {
                return this.subCategory1Guid;
            }
            set
            {
                this.subCategory1Guid = value;
            }
        }

        private System.Nullable<System.Guid> subCategory2Guid;
        public System.Nullable<System.Guid> SubCategory2Guid
        {
            get
            {
                return this.subCategory2Guid;
            }
            set
            {
                this.subCategory2Guid = value;
            }
        }

        private System.Nullable<System.Guid> subCategory3Guid;
        public System.Nullable<System.Guid> SubCategory3Guid
        {
            get
            {
                return this.subCategory3Guid;
            }
            set
            {
                this.subCategory3Guid = value;
            }
        }

        private System.Nullable<System.Guid> productLineGuid;
        public System.Nullable<System.Guid> ProductLineGuid
        {
            get
            {
                return this.productLineGuid;
            }
            set
            {
                this.productLineGuid = value;
            }
        }

        /// <summary>
        /// A nullable flag with no default, so a new device holds null here rather than false.
        /// </summary>
        private System.Nullable<bool> isCeilingMount;
        public System.Nullable<bool> IsCeilingMount
        {
            get
            {
                return this.isCeilingMount;
            }
            set
            {
                this.isCeilingMount = value;
            }
        }

        /// <summary>
        /// A nullable int stored as given; no normalisation, such as wrapping into a fixed range,
        /// happens here.
        /// </summary>
        private System.Nullable<int> blockOrientation;
        public System.Nullable<int> BlockOrientation
        {
            get
            {
                return this.blockOrientation;
            }
            set
            {
                this.blockOrientation = value;
            }
        }

        /// <summary>
        /// Size, Mounting and Trim are free-text strings with no parsing or validation in this
        /// class.
        /// </summary>
        private string size;
        public string Size
        {
            get
            {
                return this.size;
            }
            set
            {
                this.size = value;
            }
        }

        private string mounting;
        public string Mounting
        {
            get
            {
                return this.mounting;
            }
            set
            {
                this.mounting = value;
            }
        }

        private string trim;
        public string Trim
        {
            get
            {
                return this.trim;
            }
            set
            {
                this.trim = value;
            }
        }

        /// <summary>
        /// A nullable int with no default and no bounds check.
        /// </summary>
        private System.Nullable<int> defaultColumn;
        public System.Nullable<int> DefaultColumn
        {
            get
            {
                return this.defaultColumn;
            }
            set
            {
                this.defaultColumn = value;
            }
        }

        /// <summary>
        /// A nullable decimal, so an unpriced device holds null rather than 0, and the two are
        /// distinct stored values.
        /// </summary>
        private System.Nullable<decimal> listPrice;
        public System.Nullable<decimal> ListPrice
        {
            get
            {
                return this.listPrice;
            }
            set
            {
                this.listPrice = value;
            }
        }

        /// <summary>
        /// Held as a decimal rather than an integer, so fractional quantities are stored as given.
        /// </summary>
        private System.Nullable<decimal> holeQty;
        public System.Nullable<decimal> HoleQty
        {
            get
            {
                return this.holeQty;
            }
            set
            {
                this.holeQty = value;
            }
        }

        /// <summary>
        /// The creator, editor and the two timestamps below are never filled in automatically.
        /// Changing any property in this class leaves them untouched unless a caller sets them.
        /// </summary>
        private string createdByUser;
        public string CreatedByUser
        {
            get
            {
                return this.createdByUser;
            }
            set
            {
                this.createdByUser = value;
            }
        }

        private string editiedByUser;
        public string EditiedByUser
        {
            get
            {
                return this.editiedByUser;
            }
            set
            {
                this.editiedByUser = value;
            }
        }

        /// <summary>
        /// A nullable DateTime stored as given, with its Kind unchanged; no conversion between
        /// local and universal time happens here.
        /// </summary>
        private System.Nullable<System.DateTime> lastEditDateTime;
        public System.Nullable<System.DateTime> LastEditDateTime
        {
            get
            {
                return this.lastEditDateTime;
            }
            set
            {
                this.lastEditDateTime = value;
            }
        }

        private System.Nullable<System.DateTime> createdDateTime;
        public System.Nullable<System.DateTime> CreatedDateTime
        {
            get
            {
                return this.createdDateTime;
            }
            set
            {
                this.createdDateTime = value;
            }
        }

        private string notes;
        public string Notes
        {
            get
            {
                return this.notes;
            }
            set
            {
                this.notes = value;
            }
        }

        /// <summary>
        /// Alarm current here and standby current (BatteryCalcCurrentStdby, further down) are
        /// separate nullable decimals. The class does not compute either from the other or from the
        /// Additional values.
        /// </summary>
        private System.Nullable<decimal> batteryCalcCurrentAlarm;
        public System.Nullable<decimal> BatteryCalcCurrentAlarm
        {
            get
            {
                return this.batteryCalcCurrentAlarm;
            }
            set
            {
                this.batteryCalcCurrentAlarm = value;
            }
        }

        /// <summary>
        /// AssemblyTotalAvailableCurrent and AssemblyTotalAvailableWatts are stored values, not
        /// totals computed from the assembly lists. Changing the parts lists leaves them as they
        /// were.
        /// </summary>
        private System.Nullable<decimal> assemblyTotalAvailableCurrent;
        public System.Nullable<decimal> AssemblyTotalAvailableCurrent
        {
            get
            {
                return this.assemblyTotalAvailableCurrent;
            }
            set
            {
                this.assemblyTotalAvailableCurrent = value;
            }
        }

        private System.Nullable<decimal> assemblyTotalAvailableWatts;
        public System.Nullable<decimal> AssemblyTotalAvailableWatts
        {
            get
            {
                return this.assemblyTotalAvailableWatts;
            }
            set
            {
                this.assemblyTotalAvailableWatts = value;
            }
        }

        /// <summary>
        /// A single string rather than a collection; nothing in this class splits or parses it.
        /// </summary>
        private string assemblyBatterySizeList;
        public string AssemblyBatterySizeList
        {
            get
            {
                return this.assemblyBatterySizeList;
            }
            set
            {
                this.assemblyBatterySizeList = value;
            }
        }

        /// <summary>
        /// Independent of IncludeInBatteryCalc; the two flags can hold any combination of null,
        /// false and true.
        /// </summary>
        private System.Nullable<bool> generateBatteryCalculation;
        public System.Nullable<bool> GenerateBatteryCalculation
        {
            get
            {
                return this.generateBatteryCalculation;
            }
            set
            {
                this.generateBatteryCalculation = value;
            }
        }

        private System.Nullable<decimal> batteryCalcCurrentStdby;
        public System.Nullable<decimal> BatteryCalcCurrentStdby
        {
            get
            {
                return this.batteryCalcCurrentStdby;
            }
            set
            {
                this.batteryCalcCurrentStdby = value;
            }
        }

        /// <summary>
        /// The only nullable long in the class, while the other numeric identifiers are nullable
        /// ints.
        /// </summary>
        private System.Nullable<long> systemCompatibilityId;
        public System.Nullable<long> SystemCompatibilityId
        {
            get
            {
                return this.systemCompatibilityId;
            }
            set
            {
                this.systemCompatibilityId = value;
            }
        }

        /// <summary>
        /// A free-text string with no link to AssemblyBatteryBoxCapacity or any other field here.
        /// </summary>
        private string box;
        public string Box
        {
            get
            {
                return this.box;
            }
            set
            {
                this.box = value;
            }
        }

        /// <summary>
        /// Starts at 256 from the constructor and is stored independently of DefaultColor.
        /// </summary>
        private System.Nullable<int> defaultColorIndex;
        public System.Nullable<int> DefaultColorIndex
        {
            get
            {
                return this.defaultColorIndex;
            }
            set
            {
                this.defaultColorIndex = value;
            }
        }

        /// <summary>
        /// AdditionalCurrentAlarm, AdditionalCurrentStandby and AdditionalWatts are three
        /// independent nullable decimals. None is added to the BatteryCalc values inside this
        /// class.
        /// </summary>
        private System.Nullable<decimal> additionalCurrentAlarm;
        public System.Nullable<decimal> AdditionalCurrentAlarm
        {
            get
            {
                return this.additionalCurrentAlarm;
            }
            set
            {
                this.additionalCurrentAlarm = value;
            }
        }

        private System.Nullable<decimal> additionalCurrentStandby;
        public System.Nullable<decimal> AdditionalCurrentStandby
        {
            get
            {
                return this.additionalCurrentStandby;
            }
            set
            {
                this.additionalCurrentStandby = value;
            }
        }

        private System.Nullable<decimal> additionalWatts;
        public System.Nullable<decimal> AdditionalWatts
        {
            get
            {
                return this.additionalWatts;
            }
            set
            {
                this.additionalWatts = value;
            }
        }

        /// <summary>
        /// A nullable flag with no default and no effect on MinimumVoltage or RequiredVoltage
        /// inside this class.
        /// </summary>
        private System.Nullable<bool> resetCircuitVoltage;
        public System.Nullable<bool> ResetCircuitVoltage
        {
            get
            {
                return this.resetCircuitVoltage;
            }
            set
            {
                this.resetCircuitVoltage = value;
            }
        }

        /// <summary>
        /// MinimumVoltage and RequiredVoltage are independent nullable decimals. Nothing here
        /// checks that one is at most the other or that either is positive.
        /// </summary>
        private System.Nullable<decimal> minimumVoltage;
        public System.Nullable<decimal> MinimumVoltage
        {
            get
            {
                return this.minimumVoltage;
            }
            set
            {
                this.minimumVoltage = value;
            }
        }

        private System.Nullable<decimal> requiredVoltage;
        public System.Nullable<decimal> RequiredVoltage
        {
            get
            {
                return this.requiredVoltage;
            }
            set
            {
                this.requiredVoltage = value;
            }
        }

        /// <summary>
        /// Stored as a plain string, as is DetailDWGFilePath. No path is checked for existence or
        /// normalised.
        /// </summary>
        private string pDFFilePath;
        public string PDFFilePath
        {
            get
            {
                return this.pDFFilePath;
            }
            set
            {
                this.pDFFilePath = value;
            }
        }

        private string detailDWGFilePath;
        public string DetailDWGFilePath
        {
            get
            {
                return this.detailDWGFilePath;
            }
            set
            {
                this.detailDWGFilePath = value;
            }
        }

        /// <summary>
        /// The battery quantity is an int while AssemblyBatteryBoxCapacity below is a string, so
        /// any comparison between them needs a conversion done outside this class.
        /// </summary>
        private System.Nullable<int> assemblyBatteryQuantity;
        public System.Nullable<int> AssemblyBatteryQuantity
        {
            get
            {
                return this.assemblyBatteryQuantity;
            }
            set
            {
                this.assemblyBatteryQuantity = value;
            }
        }

        private string assemblyBatteryBoxCapacity;
        public string AssemblyBatteryBoxCapacity
        {
            get
            {
                return this.assemblyBatteryBoxCapacity;
            }
            set
            {
                this.assemblyBatteryBoxCapacity = value;
            }
        }

        /// <summary>
        /// Unlike ExcludeFromReport and ExcludeFromRiser, this flag has no constructor default and
        /// starts as null.
        /// </summary>
        private System.Nullable<bool> excludeFromLegend;
        public System.Nullable<bool> ExcludeFromLegend
        {
            get
            {
                return this.excludeFromLegend;
            }
            set
            {
                this.excludeFromLegend = value;
            }
        }

        /// <summary>
        /// Holds 1 from the constructor. The field stays a nullable int, so null, 0 or negative
        /// values are still accepted.
        /// </summary>
        private System.Nullable<int> addressQuantity;
        public System.Nullable<int> AddressQuantity
        {
            get
            {
                return this.addressQuantity;
            }
            set
            {
                this.addressQuantity = value;
            }
        }

        /// <summary>
        /// RequiredConnectionQty and UnitLoads below are nullable ints with no default and no range
        /// check.
        /// </summary>
        private System.Nullable<int> requiredConnectionQty;
        public System.Nullable<int> RequiredConnectionQty
        {
            get
            {
                return this.requiredConnectionQty;
            }
            set
            {
                this.requiredConnectionQty = value;
            }
        }

        private System.Nullable<int> unitLoads;
        public System.Nullable<int> UnitLoads
        {
            get
            {
                return this.unitLoads;
            }
            set
            {
                this.unitLoads = value;
            }
        }

        /// <summary>
        /// A free-text role string with no fixed set of accepted values in this class.
        /// </summary>
        private string channelRole;
        public string ChannelRole
        {
            get
            {
                return this.channelRole;
            }
            set
            {
                this.channelRole = value;
            }
        }

        /// <summary>
        /// One main function type plus four numbered sub slots, Sub1 to Sub4, with the same layout
        /// for point types below. Each slot is a separate nullable int, so slots can be filled out
        /// of order and gaps stay null.
        /// </summary>
        private System.Nullable<int> pnlFunctionTypeId;
        public System.Nullable<int> PnlFunctionTypeId
        {
            get
            {
                return this.pnlFunctionTypeId;
            }
            set
            {
                this.pnlFunctionTypeId = value;
            }
        }

        /// <summary>
        /// The main point type is independent of the main function type; nothing here pairs a
        /// function slot with its point slot.
        /// </summary>
        private System.Nullable<int> pnlPointTypeId;
        public System.Nullable<int> PnlPointTypeId
        {
            get
            {
                return this.pnlPointTypeId;
            }
            set
            {
                this.pnlPointTypeId = value;
            }
        }

        private System.Nullable<int> pnlFunctionTypeIdSub1;
        public System.Nullable<int> PnlFunctionTypeIdSub1
        {
            get
            {
                return this.pnlFunctionTypeIdSub1;
            }
            set
            {
                this.pnlFunctionTypeIdSub1 = value;
            }
        }

        private System.Nullable<int> pnlFunctionTypeIdSub2;
        public System.Nullable<int> PnlFunctionTypeIdSub2
        {
            get
            {
                return this.pnlFunctionTypeIdSub2;
            }
            set
            {
                this.pnlFunctionTypeIdSub2 = value;
            }
        }

        private System.Nullable<int> pnlFunctionTypeIdSub3;
        public System.Nullable<int> PnlFunctionTypeIdSub3
        {
            get
            {
                return this.pnlFunctionTypeIdSub3;
            }
            set
            {
                this.pnlFunctionTypeIdSub3 = value;
            }
        }

        private System.Nullable<int> pnlFunctionTypeIdSub4;
        public System.Nullable<int> PnlFunctionTypeIdSub4
        {
            get
            {
                return this.pnlFunctionTypeIdSub4;
            }
            set
            {
                this.pnlFunctionTypeIdSub4 = value;
            }
        }

        /// <summary>
        /// The point sub slots match the function sub slots by number only; setting
        /// PnlPointTypeIdSub1 does not require or change PnlFunctionTypeIdSub1.
        /// </summary>
        private System.Nullable<int> pnlPointTypeIdSub1;
        public System.Nullable<int> PnlPointTypeIdSub1
        {
            get
            {
                return this.pnlPointTypeIdSub1;
            }
            set
            {
                this.pnlPointTypeIdSub1 = value;
            }
        }

        private System.Nullable<int> pnlPointTypeIdSub2;
        public System.Nullable<int> PnlPointTypeIdSub2
        {
            get
            {
                return this.pnlPointTypeIdSub2;
            }
            set
            {
                this.pnlPointTypeIdSub2 = value;
            }
        }

        private System.Nullable<int> pnlPointTypeIdSub3;
        public System.Nullable<int> PnlPointTypeIdSub3
        {
            get
            {
                return this.pnlPointTypeIdSub3;
            }
            set
            {
                this.pnlPointTypeIdSub3 = value;
            }
        }

        private System.Nullable<int> pnlPointTypeIdSub4;
        public System.Nullable<int> PnlPointTypeIdSub4
        {
            get
            {
                return this.pnlPointTypeIdSub4;
            }
            set
            {
                this.pnlPointTypeIdSub4 = value;
            }
        }

        /// <summary>
        /// PnlUseSubAddress and PnlSubAddressStart are separate fields. Setting a start value does
        /// not switch the flag on, and neither is checked against the numbered sub slots.
        /// </summary>
        private System.Nullable<bool> pnlUseSubAddress;
        public System.Nullable<bool> PnlUseSubAddress
        {
            get
            {
                return this.pnlUseSubAddress;
            }
            set
            {
                this.pnlUseSubAddress = value;
            }
        }

        /// <summary>
        /// A nullable int with no lower bound enforced, so 0 or negative starts are stored as
        /// given.
        /// </summary>
        private System.Nullable<int> pnlSubAddressStart;
        public System.Nullable<int> PnlSubAddressStart
        {
            get
            {
                return this.pnlSubAddressStart;
            }
            set
            {
                this.pnlSubAddressStart = value;
            }
        }

        private string pnlModel;
        public string PnlModel
        {
            get
            {
                return this.pnlModel;
            }
            set
            {
                this.pnlModel = value;
            }
        }

        /// <summary>
        /// Separate from IsPassThrough; it has no constructor default and starts as null.
        /// </summary>
        private System.Nullable<bool> pnlAllowCrossTypePassthrough;
        public System.Nullable<bool> PnlAllowCrossTypePassthrough
        {
            get
            {
                return this.pnlAllowCrossTypePassthrough;
            }
            set
            {
                this.pnlAllowCrossTypePassthrough = value;
            }
        }

        /// <summary>
        /// The only non-nullable bool and the only auto-property among the scalar flags. It has no
        /// backing field, starts as false and cannot hold null, unlike the flags above. The
        /// relation properties that follow are virtual, so a derived type can override them.
        /// </summary>
        public bool IsControlDevice { get; set; }

        // FK
        public virtual IList<AssemblyConfiguration> AssemblyConfigurations_SubPartDeviceId { get; set; }

        // FK
        public virtual IList<AssemblyConfiguration> AssemblyConfigurations_AssemblyDeviceId { get; set; }

        // FK
        public virtual IList<AssemblyPartsTable> AssemblyPartsTables_AssemblyDeviceId { get; set; }

        // FK
        public virtual IList<AssemblyPartsTable> AssemblyPartsTables_SubPartDeviceId { get; set; }

        // FK
        public virtual IList<CircuitDevice> CircuitDevices { get; set; }

        // FK
        public virtual IList<CircuitTemplateDevice> CircuitTemplateDevices { get; set; }

        // FK
        public virtual IList<CustomPropertiesTable> CustomPropertiesTables { get; set; }

        // FK
        public virtual IList<DeviceDetail> DeviceDetails { get; set; }

        // FK
        public virtual Category Category_CategoryGuid { get; set; }

        // FK
        public virtual Category Category_SubCategory1Guid { get; set; }

        // FK
        public virtual Category Category_SubCategory2Guid { get; set; }

        // FK
        public virtual Category Category_SubCategory3Guid { get; set; }

        // FK
        public virtual DefaultBlockDefinition DefaultBlockDefinition_BlockId { get; set; }

        // FK
        public virtual DefaultBlockDefinition DefaultBlockDefinition_RiserBlockId { get; set; }

        // FK
        public virtual Manufacturer Manufacturer { get; set; }

        // FK
        public virtual ProductLine ProductLine { get; set; }

        // FK
        public virtual DefaultBlockDefinition DefaultBlockDefinition_PtpBlockId { get; set; }

        // FK
        public virtual IList<DeviceType> DeviceTypes { get; set; }

        // FK
        public virtual IList<DeviceTypeTemplateDevice> DeviceTypeTemplateDevices { get; set; }

        // FK
        public virtual IList<EntitiesTable> EntitiesTables { get; set; }

        // FK
        public virtual IList<TemplateDevice> TemplateDevices { get; set; }
    
    }
}
