/*
 * Holds the specification of a physical cable (electrical values, gauge, conductor count, outer
 * diameter and identifying text) plus links to a manufacturer and to the circuits and circuit
 * templates that use it. Each stored value sits in a private backing field behind a plain get/set
 * property with no checks. CableFriendlyName builds a display string from the text fields and
 * gauge on every read, and NotMapped keeps it out of the database schema.
 */
using System;
using System.Collections.Generic;

namespace jalnenex.workingdb;

/// <summary>
/// Represents a cable type (physical cable specification).
/// </summary>
public class Cable
{
    /// <summary>
    /// Starts the numeric values at zero and both collections empty, so callers can add circuits to
    /// a new cable without a null check.
    /// </summary>
    public Cable()
    {
        CapacitancePfFt = Decimal.Zero;
        ResistanceMft = Decimal.Zero;
        AWG = 0;

        Circuits = new List<Circuit>();
        CircuitTemplates = new List<CircuitTemplate>();
    }

    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public string CableFriendlyName
    {
        get
        {
            // Joins only the non-empty parts: Label "A", PartNumber "P1", Model null, AWG 18 and
            // Description "shield" give "Label:A, P1, 18 AWG ;shield". AWG.ToString() is never
            // empty, so a new cable still shows "0 AWG ".
            string name =
                (String.IsNullOrEmpty(Label) ? String.Empty : "Label:" + Label + ", ")
                + (String.IsNullOrEmpty(PartNumber) ? String.Empty : PartNumber + ", ")
                + (String.IsNullOrEmpty(Model) ? String.Empty : Model + ", ")
                + (String.IsNullOrEmpty(AWG.ToString()) ? String.Empty : AWG.ToString() + " AWG ")
                + (String.IsNullOrEmpty(Description) ? String.Empty : ";" + Description);
            return (name);
        }
    }

    public Guid CableId
    {
        get => _cableId;
        set
        {
            _cableId = value;
        }
    }
    public String Manufacturer
    {
        get => _manufacturer;
        set
        {
            _manufacturer = value;
        }
    }

    public String PartNumber
    {
        get => _partNumber;
        set
        {
            _partNumber = value;
        }
    }

    public Decimal CapacitancePfFt
    {
        get => _capacitancePfFt;
        set
        {
            _capacitancePfFt = value;
        }
    }

    public Decimal ResistanceMft
    {
        get => _resistanceMft;
        set
        {
            _resistanceMft = value;
        }
    }

    public int AWG
    {
        get => _awg;
        set
        {
            _awg = value;
        }
    }

    public Decimal? NominalOD
    {
        get => _nominalOD;
        set
        {
            _nominalOD = value;
        }
    }

    public int? ManufacturerId
    {
        get => _manufacturerId;
        set
        {
            _manufacturerId = value;
        }
    }

    public int? ProductLineId
    {
        get => _productLineId;
        set
        {
            _productLineId = value;
        }
    }

    public String Model
    {
        get => _model;
        set
        {
            _model = value;
        }
    }

    public String Description
    {
        get => _description;
        set
        {
            _description = value;
        }
    }

    /// <summary>
    /// Distinct from the Manufacturer string; nothing here keeps it, ManufacturerId and
    /// ManufacturerGuid in agreement.
    /// </summary>
    public virtual Manufacturer Manufacturer1 { get; set; }

    public virtual IList<Circuit> Circuits { get; set; }

    public virtual IList<CircuitTemplate> CircuitTemplates { get; set; }

    public int? Conductors
    {
        get => _conductors;
        set
        {
            _conductors = value;
        }
    }

    public String Label
    {
        get => _label;
        set
        {
            _label = value;
        }
    }

    public Guid? ManufacturerGuid
    {
        get => _manufacturerGuid;
        set
        {
            _manufacturerGuid = value;
        }
    }

    private Guid _cableId;

    private String _manufacturer;

    private String _partNumber;

    private Decimal _capacitancePfFt;

    private Decimal _resistanceMft;

    private int _awg;

    /// <summary>
    /// Nullable fields get no constructor default and stay null until set.
    /// </summary>
    private Decimal? _nominalOD;

    private int? _manufacturerId;

    private int? _productLineId;

    private String _model;

    private String _description;

    private int? _conductors;

    private String _label;

    private Guid? _manufacturerGuid;
}
