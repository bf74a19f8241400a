/*
 * Groups a bill of materials, project info and pre-check results, each optional.
 */
using SytaRa;

namespace BelveTix.IxtaTo.Interfaces;

public class DesignAssistantData
{
    public BomFile? BillOfMaterials { get; set; }
    public ProjectInfoDto? ProjectInfo { get; set; }
    public PreCheckResults? PreCheckResults { get; set; }
}
