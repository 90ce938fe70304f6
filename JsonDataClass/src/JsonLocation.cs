/*
 * Describes a location by code, description and owning entity, with branch, bin and warehouse ids,
 * brand ids, and outlet, virtual and VSFA flags. Only Id is nullable, so a missing id stays null
 * while the other ints read zero.
 */
using System.Collections.Generic;

namespace JsonDataClass
{
    public class JsonLocation
    {
        public int BinId { get; set; }
        public int BranchId { get; set; }
        public List<int> BrandIds { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public string Entity { get; set; }
        public int EntityId { get; set; }
        public int? Id { get; set; }
        public bool IsOutlet { get; set; }
        public bool IsVirtual { get; set; }
        public bool IsVSFA { get; set; }
        public string LocationTypeId { get; set; }
        public int WarehouseId { get; set; }
    }
}
