using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;

namespace jalnenex.workingdb
{
    public partial class Circuit
    {
        /// <summary>
        /// Level 0 data type. Do not use this for checking if null or not. Use HasPhantomOrigin instead.
        /// </summary>
        private EntitiesTable? _origin;

        /// <summary>
        /// <para><em>PROPERTY:</em> Represents the entities at the beginning of a circuit, accounting for the properties of the origin device.<br/>
        /// For example, if you have a circuit that begins with a three wire smoke detector, the level 0 entity is likely a smoke point. If you have a circuit that begins with
        /// an addressable module, the level 0 entities are likely points. If you have a circuit that begins with a power supply, then the level 0 entity would be loop.</para>
        /// <em>NOTE:</em> Do not use this property for checking if a circuit is powered or not. Use the <c>Powered</c> property instead.
        /// </summary>
        [NotMapped]
        public EntitiesTable? Origin
        {
            get => _origin;
            set
            {
                _origin = value;
                // Raised on every set, even when the value is unchanged.
                OnPropertyChanged(nameof(Origin));
            }
        }

        private PhantomOrigin? _phantomOrigin;

        /// <summary>
        /// <para><em>PROPERTY:</em> Represents the first entity in the loop because of the amps available via the PowerLimitedCurrent properties. For example, if the loop is powered by
        /// UUTILITY_2WS, then the power limited 2-wire NAC can provide power to the NFPS (at a max of 1.5A). This change would be reflected in the database with
        /// the EntitiesId of the NFPS replacing the EntitiesId of the UUTILITY_2WS.</para>
        /// <em>NOTE:</em> Do not use this property for checking if a circuit is powered or not, or accessing the actual origin of the circuit (the power supply). Use the <c>Powered</c>
        /// property or <c>Origin</c>, respectively instead.
        /// </summary>
        [NotMapped]
        public PhantomOrigin? PhantomOrigin
        {
            get => _phantomOrigin;
            set
            {
                // Reference equality guard, so setting the same instance raises no notices.
                if (_phantomOrigin == value)
                    return;

                _phantomOrigin = value;
                // HasPhantomOrigin and OriginStatus are computed from this field and have no
                // setters, so their change notices must be raised here or bound views keep stale
                // text.
                OnPropertyChanged(nameof(PhantomOrigin));
                OnPropertyChanged(nameof(HasPhantomOrigin));
                OnPropertyChanged(nameof(OriginStatus));
            }
        }

        /// <summary>
        /// Quick check if circuit has phantom origin (battery powering circuit)
        /// </summary>
        [NotMapped]
        public bool HasPhantomOrigin => PhantomOrigin != null;

        /// <summary>
        /// Display-friendly status text
        /// </summary>
        [NotMapped]
        public string OriginStatus
        {
            get
            {
                // Empty text when there is no phantom origin, so a bound label shows nothing
                // rather than a prefix alone.
                if (PhantomOrigin != null)
                {
                    return "Temporary Origin: " + PhantomOrigin.StateText;
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Defaults to checked for new and loaded circuits alike.
        /// </summary>
        [NotMapped]
        private bool? _isChecked = true;

        [NotMapped]
        public bool? IsChecked
        {
            get => _isChecked;
            set
            {
                _isChecked = value;
                OnPropertyChanged(nameof(IsChecked));
            }
        }
        
        [NotMapped]
        public string DisplayName => CacheHelper.BuildCircuitDisplayName(CircuitId, CircuitName);

        [NotMapped]
        public string DynPanel => CacheHelper.GetPanelName(CircuitId);

        [NotMapped]
        public string DynNode => CacheHelper.GetNodeName(CircuitId);

        [NotMapped]
        public string LimitTypes
        {
            get
            {
                // Limits with no LimitTypeId are skipped; names are de-duplicated and sorted, so
                // two limits of one type show once. Empty list gives an empty string.
                var limitTypes = CircuitLimits.Where(c => c.TypeId != null).Select(c => c.LimitType.TypeName).Distinct().OrderBy(c => c).ToList();
                return string.Join(" | ", limitTypes);
            }
        }

        [NotMapped]
        public string DisplayLayerName =>
            CacheHelper.BuildCircuitDisplayName(CircuitId, CircuitName, separator: " ");

        [NotMapped]
        public string DisplayNameWithQty =>
            $"{CacheHelper.BuildCircuitDisplayName(CircuitId, CircuitName)} [Qty: {CircuitDevices?.Count(c => c.DeviceId != null) ?? 0}]";

        [NotMapped]
        public string OriginPartNumber => EntitiesTable?.DeviceTable?.PartNo ?? string.Empty;


        [NotMapped]
        public int? DynGetConnectionCountCircuitId => CacheHelper.GetCircuitConnectionCount(this.CircuitId);

        /// <summary>
        /// Defaults for a new circuit; EF Core materialisation also runs this, then overwrites
        /// mapped values with stored ones.
        /// </summary>
        public Circuit()
        {
            this.CircuitLimit = 0;
            this.ReportOrder = 0;
            this.IncludeInDeviceScheduleReport = false;
            this.IncludeInDecibelLossReport = false;
            this.LockAddresses = false;
            this.ShowEOL = false;
            this.UseSubPointAddressing = false;
            this.OverrideTemplate = false;
            // Stored as the default colour index for new circuits.
            this.DefaultColorIndex = 256;

            // Collections start empty, not null, so LimitTypes and the passthrough queries can
            // enumerate without a null check.
            this.CircuitDevices = new List<CircuitDevice>();
            this.CircuitLimits = new List<CircuitLimit>();
        }

        /// <summary>
        /// Call this ONCE after loading the circuit's dbcontext.
        /// </summary>
        public static void EnsurePassthroughLookupsLoaded(WorkingDbModel dc)
        {
            // Loads whole tables into the context so the Local-only queries in
            // GetPassthroughSubCircuitIds_CircuitDeviceId can see them.
            dc.LimitTypes.Load();
            dc.CircuitDevices.Load();
            dc.CircuitLimits.Load();
            dc.Circuits.Load();
        }

        public System.Guid CircuitId { get; set; }
        public string CircuitName { get; set; }
        public string CircuitLabel { get; set; }
        public Nullable<System.Guid> CableId { get; set; }
        public Nullable<decimal> CircuitLimit { get; set; }
        public Nullable<int> ClassId { get; set; }
        public decimal CurrentLimit { get; set; }
        public decimal Voltage { get; set; }
        public decimal Watts { get; set; }
        public bool GenerateCircuitReport { get; set; }
        public string Panel { get; set; }
        public string Building { get; set; }
        public int ReportOrder { get; set; }
        public Nullable<bool> IncludeInDeviceScheduleReport { get; set; }
        public Nullable<bool> IncludeInDecibelLossReport { get; set; }
        public Nullable<bool> TTapWirefill { get; set; }
        public Nullable<decimal> MaxCircuitLength { get; set; }
        public Nullable<decimal> MinVoltage { get; set; }
        public Nullable<decimal> CurrentThreshhold { get; set; }
        public Nullable<decimal> WattThreshhold { get; set; }
        public Nullable<bool> LockAddresses { get; set; }
        public Nullable<bool> ShowEOL { get; set; }
        public string EOLValueString { get; set; }
        public Nullable<System.Guid> CircuitTemplateId { get; set; }
        public Nullable<System.Guid> DrawingId { get; set; }
        public string EntityHandle { get; set; }
        public Nullable<System.Guid> AssemblyConfigurationId { get; set; }
        public Nullable<System.Guid> ClassGuid { get; set; }
        public Nullable<bool> IsHidden { get; set; }
        public Nullable<bool> IsLocked { get; set; }
        public Nullable<bool> UseSubPointAddressing { get; set; }
        public Nullable<bool> OverrideTemplate { get; set; }
        public string DefaultLayer { get; set; }
        public Nullable<int> DefaultColorIndex { get; set; }
        public Nullable<bool> UsePowerLimitedCurrent { get; set; }
        public Nullable<decimal> PowerLimitedCurrent { get; set; }
        public Nullable<decimal> PowerLimitedStandbyCurrent { get; set; }
        public Nullable<bool> UsePowerLimitedStandbyCurrent { get; set; }
        public Nullable<double> BatteryStandbyMultiplier { get; set; }
        public Nullable<double> BatteryAlarmMultiplier { get; set; }
        public Nullable<decimal> WarnVoltage { get; set; }
        public Nullable<decimal> MaxCircuitDecibelLoss { get; set; }
        public string OutputDevType { get; set; }
        public bool IsDeleted { get; set; }

        public virtual IList<CircuitDevice> CircuitDevices { get; set; }
        public virtual IList<CircuitLimit> CircuitLimits { get; set; }
        public virtual Cable Cable { get; set; }
        public virtual CircuitClass CircuitClass { get; set; }
        public virtual CircuitTemplate CircuitTemplate { get; set; }
        public virtual EntitiesTable EntitiesTable { get; set; }
        public virtual AssemblyConfiguration AssemblyConfiguration { get; set; }
        public virtual Drawing Drawing { get; set; }

        /// <summary>
        /// The circuits paired with this one: those that hold this circuit's origin entity as one of
        /// their devices (a loop that starts at a device of another circuit).
        /// </summary>
        [NotMapped]
        public List<Circuit> CircuitPairs =>
            EntitiesTable?.CircuitDevices.Select(cd => cd.Circuit).Where(c => c != null && c.CircuitId != CircuitId).Distinct().ToList() ?? new List<Circuit>();
    }
}
