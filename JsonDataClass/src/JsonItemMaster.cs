/*
 * Item master record with its id and code, description, image string, active flag, and the id and
 * code of its unit.
 */
namespace JsonDataClass
{
    public class JsonItemMaster
    {
        public string Description { get; set; }
        public string Image { get; set; }
        public bool IsActive { get; set; }
        public string ItemMasterCode { get; set; }
        public int ItemMasterId { get; set; }
        public string ItemUomCode { get; set; }
        public int ItemUomId { get; set; }
    }
}
