/*
 * Holds one category record serialized as an array of keys 0 to 3; CategoryGuid always carries a
 * value, while CategoryId and CategoryReportOrder may be null.
 */
using MessagePack;
using jalnenex.MessagePack.Attributes;

namespace jalnenex.MessagePack.Models
{
    [TableName("Categories")]
    [MessagePackObject(keyAsPropertyName: false)]
    public class Category
    {
        [Key(0)]
        public string CategoryName { get; set; }

        [Key(1)]
        public Guid CategoryGuid { get; set; }

        [Key(2)]
        public int? CategoryId { get; set; }

        [Key(3)]
        public int? CategoryReportOrder { get; set; }
    }
}
