/*
 * Holds one cable's catalogue data: part identity, electrical figures and optional manufacturer
 * links. It also builds a display string from those values, and CircuitTemplates lists the circuit
 * templates that use this cable.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace jalnenex.serverdb.Models;

public class Cable
{
    private Guid _cableId;
    private string _manufacturer;
    private string _partNumber;
    private decimal _capacitancePfFt;
    private decimal _resistanceMft;
    private int _awg;
    private decimal? _nominalOd;
    /// <summary>
    /// The manufacturer appears three ways: the Manufacturer string, the int? ManufacturerId and
    /// the Guid? ManufacturerGuid. ManufacturerNavigation is nullable, so callers must handle a
    /// cable with no linked Manufacturer row.
    /// </summary>
    private int? _manufacturerId;
    private int? _productLineId;
    private string _model;
    private string _description;
    private int? _conductors;
    private string _label;
    private Guid? _manufacturerGuid;

    public Guid CableId { get => _cableId; set => _cableId = value; }
    public string Manufacturer { get => _manufacturer; set => _manufacturer = value; }
    public string PartNumber { get => _partNumber; set => _partNumber = value; }
    public decimal CapacitancePfFt { get => _capacitancePfFt; set => _capacitancePfFt = value; }
    public decimal ResistanceMft { get => _resistanceMft; set => _resistanceMft = value; }
    public int Awg { get => _awg; set => _awg = value; }
    public decimal? NominalOd { get => _nominalOd; set => _nominalOd = value; }
    public int? ManufacturerId { get => _manufacturerId; set => _manufacturerId = value; }
    public int? ProductLineId { get => _productLineId; set => _productLineId = value; }
    public string? Model { get => _model; set => _model = value; }
    public string? Description { get => _description; set => _description = value; }
    public int? Conductors { get => _conductors; set => _conductors = value; }
    public string? Label { get => _label; set => _label = value; }
    public Guid? ManufacturerGuid { get => _manufacturerGuid; set => _manufacturerGuid = value; }

    public virtual ICollection<CircuitTemplate> CircuitTemplates { get; set; } = new List<CircuitTemplate>();
    public virtual Manufacturer? ManufacturerNavigation { get; set; }

    /// <summary>
    /// This value is computed and not stored in the database. Each segment is skipped when its
    /// value is null or empty. For example, Label "A", PartNumber "P1" and Awg 18, with Model and
    /// Description null, give "Label - A P1, 18 AWG " with a trailing space. Awg is an int, so its
    /// text is never empty and its segment always appears, even as "0 AWG ".
    /// </summary>
    [NotMapped]
    public string CableFriendlyName => 
        (string.IsNullOrEmpty(Label) ? string.Empty : $"Label - {Label} ") +
        (string.IsNullOrEmpty(PartNumber) ? string.Empty : $"{PartNumber}, ") +
        (string.IsNullOrEmpty(Model) ? string.Empty : $"{Model}, ") +
        (string.IsNullOrEmpty(Awg.ToString()) ? string.Empty : $"{Awg.ToString()} AWG ") +
        (string.IsNullOrEmpty(Description) ? string.Empty : $"Description - {Description}");

}
