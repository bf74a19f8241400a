using System;

namespace AlriMex.EntityCache.CircuitCalculations;

/// <summary>
/// Represents device and circuit calculation data for a device on a circuit.
/// This class holds all the calculated values and root values needed for voltage drop calculations
/// along a circuit path.
/// </summary>
public class CircuitDeviceData
{
  // Identity
  public Guid CircuitDeviceId { get; set; }

  public Guid DrawingId { get; set; }
  public string EntityHandle { get; set; } = string.Empty;
  public Guid CircuitId { get; set; }
  public Guid DeviceId { get; set; }
  /// <summary>
  /// This may differ from DeviceId; the code here holds both without any rule linking them.
  /// </summary>
  public Guid EffectiveDeviceId { get; set; }
  public bool IsClassAReturnCard { get; set; }
  public Guid? DeviceTypeId { get; set; }
  public int Sequence { get; set; }
  public int MasterSequence { get; set; }
  public bool IsOrigin { get; set; }
  public bool IsEol { get; set; }
  public bool IsLumpSumSource { get; set; }
  public int? BranchNo { get; set; }
  public Guid? BranchCircuitDeviceId { get; set; }



  // Circuit Properties
  public decimal NominalCircuitVoltage { get; set; }



  // Device Properties
  public string WattString { get; set; } = string.Empty;

  public string CandelaString { get; set; } = string.Empty;
  public string DecibelString { get; set; } = string.Empty;
  public string Manufacturer { get; set; } = string.Empty;
  public string PartNo { get; set; } = string.Empty;
  public string Description { get; set; } = string.Empty;
  /// <summary>
  /// Defaults to 1 so that a device with no quantity set still counts as one address.
  /// </summary>
  public int AddressQuantity { get; set; } = 1;
  public bool ExcludeFromReport { get; set; }
  public bool ExcludeFromRiser { get; set; }

  // BST Properties
  public string LocationString { get; set; } = string.Empty;

  public string BuildingString { get; set; } = string.Empty;
  public string FloorString { get; set; } = string.Empty;
  public bool IsExisting { get; set; }
  public bool ApplySubAddressing { get; set; }
  public bool HasWirepathFromPrevious { get; set; }
  public bool HasWirepathToNext { get; set; }

  // Wirepath Properties
  public decimal LengthFromPrevious { get; set; }

  // Calculated Properties - Power and Current
  public decimal RequiredWatts { get; set; }

  public decimal StandbyCurrent { get; set; }
  public decimal RequiredCurrent { get; set; }
  public decimal WattsAtDevice { get; set; }
  public decimal StandbyCurrentAtDevice { get; set; }
  public decimal RequiredCurrentAtDevice { get; set; }

  // Calculated Properties - Resistance and Voltage
  public decimal ResistanceFromPrevious { get; set; }

  public decimal VoltageDropFromPrevious { get; set; }
  public decimal TotalVoltageDrop { get; set; }
  public decimal StartVoltage { get; set; }
  public decimal VoltageAtDevice { get; set; }
  public decimal ForwardVoltageAtDevice { get; set; }
  public decimal ForwardTotalVoltageDrop { get; set; }
  /// <summary>
  /// These stay null when no reverse calculation was made, which is distinct from a computed zero.
  /// </summary>
  public decimal? ReverseVoltageAtDevice { get; set; }
  public decimal? ReverseTotalVoltageDrop { get; set; }
  /// <summary>
  /// A zero or negative nominal voltage yields 0 rather than throwing on division, so such devices
  /// never report as over the limit; for example a 2.4 drop on 24 gives 10.
  /// </summary>
  public decimal VoltageDropPercent =>
    NominalCircuitVoltage > 0
      ? TotalVoltageDrop / NominalCircuitVoltage * 100
      : 0; // Percentage

  /// <summary>
  /// The limit is strictly greater than 10 percent, so a drop of exactly 10 percent does not count
  /// as over the limit.
  /// </summary>
  public bool IsOverVoltageDropLimit =>
    VoltageDropPercent
    > new decimal(10);

  // Calculated Properties - Active Values (considering branches)
  public decimal EffectiveCurrentAtDevice { get; set; }

  // KitComponent Type Description
  public string ProductLineDescription { get; set; } = string.Empty;

  public string CategoryDescription { get; set; } = string.Empty;
  public string BlockName { get; set; } = string.Empty;
  public bool IsMissing { get; set; }
  public bool IsErased { get; set; }
  public bool IsRemovedInFolder { get; set; }
  public string? Config { get; set; }

  // Audible Calculation Fields
  public decimal DecibelLoss { get; set; } // Accumulated loss for audible devices along circuit

  /// <summary>
  /// For example a native level of 85 with an accumulated loss of 3 gives 82.
  /// </summary>
  public decimal DecibelAtDevice { get; set; } // Decibel minus DecibelLoss at this device
  public decimal Decibel { get; set; } // Device's native decibel level

  /// <summary>
  /// Creates a shallow copy of this CircuitDeviceData.
  /// Uses MemberwiseClone for performance - all value types and references are copied as-is.
  /// </summary>
  public CircuitDeviceData ShallowClone()
  {
    // Guid, decimal and nullable members are copied by value, and the strings are immutable, so
    // changing the clone never alters the original.
    return (CircuitDeviceData)MemberwiseClone();
  }
}
