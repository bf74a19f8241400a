/*
 * Describes a device category with a Guid, an optional int id and an optional report order. It
 * exposes four separate DeviceTable collections, one for the main category and one for each of
 * sub-categories 1 to 3.
 */
namespace jalnenex.serverdb.Models;

public class Category
{
    private string _categoryName;
    private Guid _categoryGuid;
    private int? _categoryId;
    private int? _categoryReportOrder;

    public string CategoryName { get => _categoryName; set => _categoryName = value; }
    public Guid CategoryGuid { get => _categoryGuid; set => _categoryGuid = value; }
    public int? CategoryId { get => _categoryId; set => _categoryId = value; }
    /// <summary>
    /// Nullable, so any sort by report order must decide where categories without a value go.
    /// </summary>
    public int? CategoryReportOrder { get => _categoryReportOrder; set => _categoryReportOrder = value; }

    public virtual ICollection<DeviceTable> DeviceTableCategories { get; set; } = new List<DeviceTable>();
    public virtual ICollection<DeviceTable> DeviceTableSubCategory1s { get; set; } = new List<DeviceTable>();
    public virtual ICollection<DeviceTable> DeviceTableSubCategory2s { get; set; } = new List<DeviceTable>();
    public virtual ICollection<DeviceTable> DeviceTableSubCategory3s { get; set; } = new List<DeviceTable>();
}
