using System.ComponentModel.DataAnnotations.Schema;

namespace Cyrivel.Core.V2.Models
{
    /// <summary>
    /// The short form of an item serial row kept in the entity cache (see EntityCacheProvider).
    /// </summary>
    [Table("a_item_serial")]
    public class jsonItemSerial
    {
        public long ItemSerialId { get; set; }
        public string Serial { get; set; }
    }
}
